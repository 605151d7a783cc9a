// Helpers shared by the web parts' editors.

// Lets the user edit a box's value in place (the pickers and builders of SharePoint are not part of this code).
function PRSV_EditInPlace(boxId, title) {
    var box = document.getElementById(boxId);
    if (!box) return;
    var value = window.prompt(title, box.value);
    if (value != null) box.value = value;
    box.focus();
}
