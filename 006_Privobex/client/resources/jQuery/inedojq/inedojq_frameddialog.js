/* The older modal: $.inedojq_frameddialog(url, {resizable, refreshOnClose, redirectToOnClose,
   partialrender: {selector, headerArgs}, width, height}) opens url in the page's iframe dialog. */
(function ($) {
    'use strict';

    $.inedojq_frameddialog = function (url, options) {
        options = options || {};
        return window.AhModal.Create(
            url,
            {
                refreshOnClose: options.refreshOnClose,
                redirectToOnClose: options.redirectToOnClose,
                partialrender: options.partialrender
            },
            { width: options.width, height: options.height }
        );
    };

    /* As a plugin: opens each link's href. */
    $.fn.inedojq_frameddialog = function (options) {
        return this.each(function () {
            $(this).on('click', function () {
                return $.inedojq_frameddialog(this.href, options);
            });
        });
    };
})(jQuery);
