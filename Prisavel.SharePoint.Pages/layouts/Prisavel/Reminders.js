// The reminder pages' and the field value dialog's scripts.

// Field value dialog: hands the value back to the page that opened the dialog, then closes it.
function HandleOkClicked(value) {
    window.returnValue = value;
    if (window.opener && !window.opener.closed && typeof window.opener.FieldValueDialog_Returned == "function")
        window.opener.FieldValueDialog_Returned(value);
    window.close();
}

// The query and view builders are not part of this code: the user edits the box's value in place.
function ReminderSettings_EditInPlace(boxId, title) {
    var box = document.getElementById(boxId);
    if (!box) return;
    var value = window.prompt(title, box.value);
    if (value != null) box.value = value;
    box.focus();
}

function ReminderSettings_LaunchQueryBuilder(queryBoxId, listUrl, serverUrl) {
    ReminderSettings_EditInPlace(queryBoxId, "Query of " + listUrl + " (CAML Where and OrderBy):");
}

function ReminderSettings_LaunchViewBuilder(viewFieldsBoxId, listUrl, serverUrl) {
    ReminderSettings_EditInPlace(viewFieldsBoxId, "View fields of " + listUrl + " (CAML FieldRef elements):");
}
