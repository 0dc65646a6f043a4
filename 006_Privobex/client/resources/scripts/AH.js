/* AH: small helpers for page scripts. */
var AH = window.AH || (function ($) {
    'use strict';

    return {
        HtmlEncode: function (text) {
            return $('<div></div>').text(text == null ? '' : String(text)).html();
        },

        /* The value of a query-string argument of the current page, or null. */
        QueryString: function (name) {
            var match = new RegExp('[?&]' + name.replace(/[.*+?^${}()|[\]\\]/g, '\\$&') + '=([^&#]*)', 'i').exec(window.location.search);
            return match ? decodeURIComponent(match[1].replace(/\+/g, ' ')) : null;
        },

        CoalesceString: function () {
            for (var i = 0; i < arguments.length; i++) {
                if (arguments[i])
                    return arguments[i];
            }
            return null;
        }
    };
})(jQuery);
