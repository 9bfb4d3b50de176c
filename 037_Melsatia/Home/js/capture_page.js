// The page half of the Melsatia capture button. The button puts hidden fields in the page
// (melsatia_content, melsatia_title, melsatia_url, melsatia_user_choice), loads this script and
// waits for melsatia_user_choice: with "cache" it posts title, url and content to /capture_page,
// with "addmysite" it posts melsatia_content to /savemysubs?request=add. This asks the user which
// (unless melsatia_popup_div says not to ask) and fills the fields; the values go URL-encoded once.
function melsatia_cancelCallback() {
    Litbox.hide();
}

function melsatia_choose(choice) {
    function $(id) { return document.getElementById(id); }
    var title = encodeURIComponent(document.title), url = encodeURIComponent(location.href);
    var box = $("melsatia_no_more_popup_box");
    if (box && box.checked && !$("melsatia_no_more_popup")) {
        var mark = document.createElement("span");
        mark.id = "melsatia_no_more_popup";
        $("melsatia_id").appendChild(mark);
    }
    Litbox.hide(); // not part of the captured page
    if (choice == "cache") {
        $("melsatia_title").value = title;
        $("melsatia_url").value = url;
        $("melsatia_content").value = encodeURIComponent(document.documentElement.outerHTML);
    } else {
        $("melsatia_content").value = "XMLData=<XmlData><Response><Favorites><Favorite><SiteName>" + title +
            "</SiteName><SiteURL>" + url + "</SiteURL><DisplayUrl>" + url + "</DisplayUrl></Favorite></Favorites></Response></XmlData>";
    }
    $("melsatia_user_choice").value = choice;
    return false;
}

(function melsatia_ask() {
    // the button's scripts load in any order: wait for the light box
    if (typeof Litbox == "undefined" || !document.getElementById("melsatia_user_choice"))
        return setTimeout(melsatia_ask, 50);
    var popup = document.getElementById("melsatia_popup_div");
    if (popup && popup.innerHTML != "true")
        return melsatia_choose("cache");
    Litbox.show("<h3>Add to Melsatia</h3><p>Keep a copy of this page, or add the whole web site to My Sites?</p>" +
        "<p><button id='melsatia_capture' onclick='return melsatia_choose(\"cache\")'>Capture this page</button> " +
        "<button id='melsatia_addsite' onclick='return melsatia_choose(\"addmysite\")'>Add this web site</button> " +
        "<button onclick='melsatia_cancelCallback(); return false'>Cancel</button></p>" +
        "<p><label><input type='checkbox' id='melsatia_no_more_popup_box'/> Capture without asking next time</label></p>");
})();
