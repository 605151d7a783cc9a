// The navigation web parts' menus, and the library navigation links editor.
var LPNW_menuTimer = null;
var LPNW_openMenu = null;

function LPNW_NavigateTo(url) {
    if (url) window.location.href = url;
}

function LPNW_SwapImage(element, imageUrl) {
    element.style.backgroundImage = "url('" + imageUrl + "')";
}

function LPNW_MenuShowMenu(element, containerId, menuId, offsetX, offsetY, title) {
    LPNW_MenuResetTimeout();
    LPNW_MenuHide();
    var container = document.getElementById(containerId);
    if (!container) return;
    var rect = element.getBoundingClientRect();
    container.style.left = (rect.left + window.pageXOffset + offsetX) + "px";
    container.style.top = (rect.bottom + window.pageYOffset + offsetY) + "px";
    container.style.display = "block";
    LPNW_openMenu = container;
}

function LPNW_MenuHide() {
    if (LPNW_openMenu) LPNW_openMenu.style.display = "none";
    LPNW_openMenu = null;
}

function LPNW_MenuStartTimeout(milliseconds) {
    LPNW_MenuResetTimeout();
    LPNW_menuTimer = window.setTimeout(LPNW_MenuHide, milliseconds * 50);
}

function LPNW_MenuResetTimeout() {
    if (LPNW_menuTimer) window.clearTimeout(LPNW_menuTimer);
    LPNW_menuTimer = null;
}

function LPNW_MenuOverMenuItem(menuId) {
    LPNW_MenuResetTimeout();
}

// Links editor: the links are kept as XML (<Links><LibNavLink id title listUrl displayField><Query/></LibNavLink></Links>)
// in the editor's hidden box, which the editor part applies to the web part.
var LPNW_editors = {};

function LPNW_InitConfiguration(boxId, clientId) {
    var box = document.getElementById(boxId);
    var xml = new DOMParser().parseFromString(box.value || "<Links></Links>", "text/xml");
    LPNW_editors[clientId] = { box: box, xml: xml };
    LPNW_Render(clientId, -1);
}

function LPNW_Links(clientId) {
    return LPNW_editors[clientId].xml.documentElement.getElementsByTagName("LibNavLink");
}

function LPNW_Save(clientId) {
    var editor = LPNW_editors[clientId];
    editor.box.value = new XMLSerializer().serializeToString(editor.xml);
}

function LPNW_Render(clientId, selected) {
    var select = document.getElementById(clientId + "_links");
    var links = LPNW_Links(clientId);
    select.options.length = 0;
    for (var i = 0; i < links.length; i++)
        select.options[i] = new Option(links[i].getAttribute("title") || "(no title)", i);
    select.selectedIndex = selected;
    LPNW_SelectLink(clientId);
}

function LPNW_Selected(clientId) {
    var index = document.getElementById(clientId + "_links").selectedIndex;
    return index < 0 ? null : LPNW_Links(clientId)[index];
}

function LPNW_Query(link) {
    var query = link.getElementsByTagName("Query")[0];
    if (!query) {
        query = link.ownerDocument.createElement("Query");
        link.appendChild(query);
    }
    return query;
}

function LPNW_SelectLink(clientId) {
    var link = LPNW_Selected(clientId);
    var names = ["title", "listUrl", "displayField"];
    for (var i = 0; i < names.length; i++)
        document.getElementById(clientId + "_" + names[i]).value = link ? (link.getAttribute(names[i]) || "") : "";
    document.getElementById(clientId + "_query").value = link ? LPNW_Query(link).textContent : "";
}

function LPNW_UpdateLink(clientId) {
    var link = LPNW_Selected(clientId);
    if (!link) return;
    var names = ["title", "listUrl", "displayField"];
    for (var i = 0; i < names.length; i++)
        link.setAttribute(names[i], document.getElementById(clientId + "_" + names[i]).value);
    LPNW_Query(link).textContent = document.getElementById(clientId + "_query").value;
    LPNW_Save(clientId);
    LPNW_Render(clientId, document.getElementById(clientId + "_links").selectedIndex);
}

function LPNW_AddLink(clientId) {
    var xml = LPNW_editors[clientId].xml;
    var link = xml.createElement("LibNavLink");
    link.setAttribute("id", LPNW_NewGuid());
    link.setAttribute("title", "New link");
    link.setAttribute("listUrl", "");
    link.setAttribute("displayField", "Title");
    xml.documentElement.appendChild(link);
    LPNW_Save(clientId);
    LPNW_Render(clientId, LPNW_Links(clientId).length - 1);
}

function LPNW_RemoveLink(clientId) {
    var link = LPNW_Selected(clientId);
    if (!link) return;
    link.parentNode.removeChild(link);
    LPNW_Save(clientId);
    LPNW_Render(clientId, -1);
}

function LPNW_MoveLink(clientId, step) {
    var links = LPNW_Links(clientId);
    var index = document.getElementById(clientId + "_links").selectedIndex;
    var target = index + step;
    if (index < 0 || target < 0 || target >= links.length) return;
    var link = links[index], other = links[target];
    if (step < 0) link.parentNode.insertBefore(link, other);
    else link.parentNode.insertBefore(other, link);
    LPNW_Save(clientId);
    LPNW_Render(clientId, target);
}

function LPNW_EditQuery(clientId, webUrl) {
    if (!LPNW_Selected(clientId)) return;
    PRSV_EditInPlace(clientId + "_query", "Query (CAML Where):");
    LPNW_UpdateLink(clientId);
}

function LPNW_LaunchListPicker(clientId, webUrl) {
    if (!LPNW_Selected(clientId)) return;
    PRSV_EditInPlace(clientId + "_listUrl", "List (web URL and list title, such as /Shared Documents):");
    LPNW_UpdateLink(clientId);
}

function LPNW_NewGuid() {
    return "xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx".replace(/[xy]/g, function (c) {
        var r = Math.random() * 16 | 0;
        return (c == "x" ? r : (r & 0x3 | 0x8)).toString(16);
    });
}
