/* Runs inside a modal page: tells the dialog that holds it its sizes and help link. */
function inedojq_initmodal(options) {
    'use strict';
    var parentWindow = window.parent;
    if (!parentWindow || parentWindow === window)
        return;
    try {
        if (parentWindow.AhModal)
            parentWindow.AhModal.Init(window.name, options || {});
    } catch (e) {
    }
}
