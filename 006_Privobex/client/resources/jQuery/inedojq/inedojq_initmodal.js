/* Runs inside a modal page: tells the dialog that holds it its sizes and help link (the dialog
   shows the page's title, so the page marks itself framed). */
function inedojq_initmodal(options) {
    'use strict';
    var parentWindow = window.parent;
    if (!parentWindow || parentWindow === window)
        return;
    jQuery(function () {
        jQuery('body').addClass('framed');
    });
    try {
        if (parentWindow.AhModal)
            parentWindow.AhModal.Init(window.name, options || {});
    } catch (e) {
    }
}
