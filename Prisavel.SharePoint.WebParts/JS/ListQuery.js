// The list query web part editor's launchers: each lets the user edit its box's value in place.
function LQWP_LaunchListPicker(listBoxId, webUrl) {
    PRSV_EditInPlace(listBoxId, "List (web URL and list title, such as /Tasks):");
}

function LQWP_LaunchViewBuilder(listBoxId, viewFieldsBoxId, webUrl) {
    PRSV_EditInPlace(viewFieldsBoxId, "View fields (CAML FieldRef elements):");
}

function LQWP_LaunchQueryBuilder(listBoxId, queryBoxId, webUrl) {
    PRSV_EditInPlace(queryBoxId, "Query (CAML Where, with UserInput for the search form's fields):");
}
