/* Knockout binding "modal": a click opens the bound URL (or {url, refreshOnClose,
   redirectToOnClose, width, height}) in the page's modal dialog. */
(function ($, ko) {
    'use strict';

    ko.bindingHandlers.modal = {
        init: function (element, valueAccessor) {
            $(element).on('click', function () {
                var value = ko.unwrap(valueAccessor());
                var options = typeof value === 'string' ? { url: value } : ko.toJS(value) || {};
                var url = options.url || element.href;
                if (!url)
                    return true;
                return window.AhModal.Create(
                    url,
                    { refreshOnClose: options.refreshOnClose, redirectToOnClose: options.redirectToOnClose },
                    { width: options.width, height: options.height }
                );
            });
        }
    };
})(jQuery, ko);
