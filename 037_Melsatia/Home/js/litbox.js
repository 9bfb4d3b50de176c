// A light box: a box of HTML over the page, the page dimmed behind it (css/litbox.css).
var Litbox = {
    show: function (html) {
        Litbox.hide();
        var overlay = document.createElement("div");
        overlay.id = "litbox_overlay";
        var box = document.createElement("div");
        box.id = "litbox";
        box.innerHTML = html;
        document.body.appendChild(overlay);
        document.body.appendChild(box);
        return box;
    },
    hide: function () {
        var ids = ["litbox", "litbox_overlay"];
        for (var i = 0; i < ids.length; i++) {
            var e = document.getElementById(ids[i]);
            if (e) e.parentNode.removeChild(e);
        }
    }
};
