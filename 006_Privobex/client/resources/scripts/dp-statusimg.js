/* DP status image: binding "dpstatusimg: status" sets the element's class to status-<status>. */
(function ($, ko) {
    'use strict';
    ko.bindingHandlers.dpstatusimg = {
        update: function (element, valueAccessor) {
            var status = String(ko.unwrap(valueAccessor()) || '').toLowerCase();
            element.className = element.className.replace(/\bstatus-\S+/g, '') + ' status-' + status;
            element.title = status;
        }
    };
})(jQuery, ko);
