// Stand-in for SharePoint's core.js: the few functions the project's HTML calls.
function MSOTlPn_ToggleDisplay(id, imageId, anchorId, expandText, collapseText, imageAnchorId) {
    var e = document.getElementById(id);
    if (e) e.style.display = e.style.display == "none" ? "" : "none";
}

function MSOMenu_KeyboardClick(element, key1, key2) {
    var code = window.event ? window.event.keyCode : 0;
    if (code == key1 || code == key2) element.click();
}
