// Page helpers of the desktop web root: reading the server's XML and JSON replies, and sending the
// XMLData that /savemysubs and /settings parse.
var MELSATIA = "/melsatia/e29f1fe6";

function get(url, done) {
    var x = new XMLHttpRequest();
    x.open("GET", url, true);
    x.onload = function () { done(x.responseText); };
    x.send();
}

function xmlOf(text) { return new DOMParser().parseFromString(text, "text/xml"); }
function textOf(node, name) { var n = node.getElementsByTagName(name)[0]; return n ? n.textContent : ""; }
function esc(s) { return String(s).replace(/&/g, "&amp;").replace(/</g, "&lt;").replace(/>/g, "&gt;").replace(/"/g, "&quot;"); }
function fld(name, value) { return "<" + name + ">" + esc(value) + "</" + name + ">"; }
// For the fields the handlers URL-decode (names, URLs, tags).
function encFld(name, value) { return "<" + name + ">" + encodeURIComponent(value) + "</" + name + ">"; }
function val(id) { return document.getElementById(id).value; }
function show(id, html) { document.getElementById(id).innerHTML = html; }

// /savemysubs reads XMLData as it comes (no URL-decoding), so it goes unencoded in a form body.
function sendSubs(request, storeXml, listXml) {
    var x = new XMLHttpRequest();
    x.open("POST", MELSATIA + "/savemysubs?request=" + request, true);
    x.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
    x.onload = function () { show("reply", esc(x.responseText)); if (window.loadLibrary) loadLibrary(); };
    x.send("XMLData=<XmlData>" + storeXml + "<Response>" + listXml + "</Response></XmlData>");
    return false;
}

function siteXml(id, name, url, level, updateTime, tags, more) {
    return "<Favorites><Favorite>" + (id ? fld("ID", id) : "") + encFld("SiteName", name) + encFld("SiteURL", url) +
        encFld("DisplayUrl", url) + fld("SiteLinkLevel", level) + fld("UpdateTime", updateTime) + encFld("TAG", tags) +
        (more || "") + "</Favorite></Favorites>";
}

function packXml(id, name, updateServer, categories) {
    return "<Subscriptions><Subscription>" + fld("Subscription-id", id) + encFld("Name", name) +
        (updateServer ? fld("Updateserver-uri", updateServer) : "") + (categories ? fld("Categories", categories) : "") +
        "</Subscription></Subscriptions>";
}

function ShowAddFavorite(url) { location.href = MELSATIA + "/content#addsite"; }
function launchProductTour() { location.href = MELSATIA + "/demo"; }

// /search#<route>: the topic views that pack links open ("#/melsatia/e29f1fe6/topics?searcherid=..",
// "#/toptopics?flt=..&slt=..&searcherid=.."), read from /topics, /editorpick and /topicqr.
function showHashView() {
    var hash = location.href.split("#")[1] || "", q = hash.indexOf("?"), p = {};
    var path = q < 0 ? hash : hash.substring(0, q);
    (q < 0 ? "" : hash.substring(q + 1)).split("&").forEach(function (kv) {
        var i = kv.indexOf("=");
        if (i > 0) p[kv.substring(0, i)] = kv.substring(i + 1);
    });
    var sid = "searcherid=" + p.searcherid + "&channelid=" + p.channelid;
    if (/\/topics$/.test(path)) {
        get(MELSATIA + "/topics?" + sid, function (t) { show("view", topicList(xmlOf(t), sid)); });
        get(MELSATIA + "/editorpick?searcherid=" + p.searcherid, function (t) { show("picks", pickList(xmlOf(t), p.searcherid)); });
    } else if (path == "/toptopics") {
        get(MELSATIA + "/topics?" + sid + "&flt=" + p.flt, function (t) { show("view", topicList(xmlOf(t), sid)); });
        document.getElementById("results").src = MELSATIA + "/topicqr?searcherid=" + p.searcherid + "&flt=" + p.flt + "&slt=" + p.slt;
    }
}

function topicList(doc, sid) {
    var html = "<ul>", topics = doc.getElementsByTagName("topic");
    for (var i = 0; i < topics.length; i++) {
        var flt = textOf(topics[i], "flt"), slt = textOf(topics[i], "slt");
        html += "<li><a href=\"#/toptopics?flt=" + flt + "&slt=" + (slt || flt) + "&level=" + (slt ? 2 : 1) + "&" + sid + "\">" +
            esc(textOf(topics[i], "display")) + "</a></li>";
    }
    return html + "</ul>";
}

function pickList(doc, searcherid) {
    var html = "<ul>", r = doc.getElementsByTagName("result");
    for (var i = 0; i < r.length; i++) {
        html += "<li><a href=\"" + MELSATIA + "/page?name=" + textOf(r[i], "packagename") + "&chunkid=" +
            textOf(r[i], "url") + "&searcherid=" + searcherid + "&url=" +
            encodeURIComponent(encodeURIComponent(textOf(r[i], "originalurl"))) + "\">" + esc(textOf(r[i], "title")) + "</a> " +
            esc(textOf(r[i], "excerpt")) + "</li>";
    }
    return html + "</ul>" + esc(textOf(doc, "message"));
}

// The library page (/content): places from /xml?request=leftmenu, the packs and sites of the chosen
// place from /myplaces, the site form from /mysites, and delete/edit/add through /savemysubs.
var store = { id: "", card: "" };

function storeXml() { return store.id ? fld("StoreID", store.id) + encFld("CardName", store.card) : ""; }

function loadPlaces() {
    get(MELSATIA + "/myplaces?resourceType=html", function (html) {
        show("places", html);
        get(MELSATIA + "/xml?request=leftmenu", function (t) {
            var menus = xmlOf(t).getElementsByTagName("Menu"), list = "";
            for (var i = 0; i < menus.length; i++) {
                var id = textOf(menus[i], "ID");
                list += "<li><a href=\"#\" data-id=\"" + esc(textOf(menus[i], "CardType") == "Local" ? "" : id) + "\" data-card=\"" + esc(textOf(menus[i], "Name")) +
                    "\" onclick=\"return pickStore(this)\">" + esc(textOf(menus[i], "Name")) + "</a> " + esc(textOf(menus[i], "LibrarySize")) +
                    " / " + esc(textOf(menus[i], "AvailableSpace")) + " / " + esc(textOf(menus[i], "TotalStorage")) + "</li>";
            }
            show("placelist", list);
        });
    });
    get(MELSATIA + "/mysites?resourceType=html", function (html) {
        show("siteform", html);
        var hash = location.hash;
        if (hash.indexOf("#edit=") == 0) editSite(hash.substring(6));
    });
}

function pickStore(a) {
    store = { id: a.getAttribute("data-id"), card: a.getAttribute("data-id") ? a.getAttribute("data-card") : "" };
    loadLibrary();
    return false;
}

function button(label, call, attrs) { return "<button " + attrs + " onclick=\"return " + call + "(this)\">" + label + "</button>"; }
function data(name, value) { return " data-" + name + "=\"" + esc(value) + "\""; }

function loadLibrary() {
    get(MELSATIA + "/myplaces?resourceType=storeSubFavJSON&storeID=" + encodeURIComponent(store.id) + "&cardName=" +
        encodeURIComponent(encodeURIComponent(store.card)), function (t) {
        var lib = new Function("return (" + t + ");")(), filter = val("filter").toLowerCase(), packs = "", sites = "";
        for (var id in lib.Subscriptions || {}) {
            var p = lib.Subscriptions[id];
            if (String(p.Topic).toLowerCase().indexOf(filter) < 0) continue;
            packs += "<li>" + esc(p.Topic) + " - " + esc(p.Size) + " " + p.SizeUnit + " - " + esc(p.LastUpdate) + " " +
                button("Delete", "deletePack", data("id", p.SubscriptionID) + data("name", p.Topic)) + "</li>";
        }
        for (var sid in lib.Favorites || {}) {
            var s = lib.Favorites[sid];
            if (String(s.SiteName).toLowerCase().indexOf(filter) < 0) continue;
            sites += "<li>" + esc(s.SiteName) + " - " + esc(s.SiteURL) + " - " + esc(s.Tag) + " - " + esc(s.LastUpdate) + " " +
                button("Delete", "deleteSite", data("id", s.ID) + data("name", s.SiteName) + data("url", s.SiteURL) +
                    data("level", s.SiteLinkLevel) + data("tag", s.Tag)) + " " + button("Edit", "editSite", data("id", s.ID)) + "</li>";
        }
        show("packs", "<ul>" + packs + "</ul>" + esc(lib.ErrorMessage || ""));
        show("sites", "<ul>" + sites + "</ul>");
    });
    get(MELSATIA + "/nvstatus", function (t) { show("status", esc(t)); });
}

function deletePack(b) { return sendSubs("delete", storeXml(), packXml(b.getAttribute("data-id"), b.getAttribute("data-name"))); }

function deleteSite(b) {
    return sendSubs("delete", storeXml(), siteXml(b.getAttribute("data-id"), b.getAttribute("data-name"), b.getAttribute("data-url"),
        b.getAttribute("data-level"), -1, b.getAttribute("data-tag")));
}

// /mysites?edit= gives the site as /savemysubs reads it; the fields the form does not show go back as
// they came.
var KEPT = ["ImageCopyFlag", "DomainFilterFlag", "FileTypes", "MaxSize", "MaxPages", "FileSize"], kept = "";

function editSite(b) {
    var id = typeof b == "string" ? b : b.getAttribute("data-id");
    get(MELSATIA + "/mysites?edit=" + id, function (t) {
        var doc = xmlOf(t), dec = function (s) { return decodeURIComponent(s.replace(/\+/g, " ")); };
        document.getElementById("siteid").value = id;
        document.getElementById("sitename").value = dec(textOf(doc, "SiteName"));
        document.getElementById("siteurl").value = dec(textOf(doc, "SiteURL"));
        document.getElementById("sitelevel").value = textOf(doc, "SiteLinkLevel");
        document.getElementById("sitehour").value = textOf(doc, "UpdateTime");
        document.getElementById("sitetags").value = dec(textOf(doc, "TAG"));
        kept = KEPT.map(function (n) { return textOf(doc, n) ? fld(n, textOf(doc, n)) : ""; }).join("");
    });
    return false;
}

function saveSite(request) {
    return sendSubs(request, storeXml(), siteXml(request == "edit" ? val("siteid") : "", val("sitename"), val("siteurl"),
        val("sitelevel"), val("sitehour"), val("sitetags"), request == "edit" ? kept : ""));
}

// The preferences page: /settings?request=get fills the form; saving sends the XMLData that
// /settings?request=set reads (URL-decoded once there, the names and proxy fields once more).
var PREFS = ["ProxyName", "ProxyPort", "NoProxyList", "ProxyUser", "ProxyPassword", "LaunchMelsatia", "StartMelsatia",
    "AutoUpdate", "MySitesAutoUpdate", "ContentLocation", "ShowPopupForCapturePage", "CurrentLanguage", "P2PState", "CurrentTab"];
var ENCODED_PREFS = ["ProxyName", "NoProxyList", "ProxyUser", "ProxyPassword", "CurrentLanguage"];

function loadPrefs() {
    get(MELSATIA + "/settings?request=get", function (t) {
        var doc = xmlOf(t);
        PREFS.forEach(function (name) {
            var input = document.getElementById(name), value = textOf(doc, name == "ContentLocation" ? "CurrentContentLocation" : name);
            if (input.type == "checkbox") input.checked = value == "true"; else input.value = value;
        });
        show("ContentLocations", esc(textOf(doc, "ContentLocations")));
        show("LanguageList", esc(textOf(doc, "LanguageList")));
    });
}

function savePrefs() {
    var xml = "";
    PREFS.forEach(function (name) {
        var input = document.getElementById(name), value = input.type == "checkbox" ? String(input.checked) : input.value;
        xml += ENCODED_PREFS.indexOf(name) >= 0 ? encFld(name, value) : fld(name, value);
    });
    location.href = MELSATIA + "/settings?request=set&XMLData=" + encodeURIComponent("<XmlData><Response>" + xml + "</Response></XmlData>");
    return false;
}
