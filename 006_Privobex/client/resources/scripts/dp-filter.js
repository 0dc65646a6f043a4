/* DP filter: binding "dpfilter: {param}" puts the input's value in the query string and reloads
   the page when it changes. */
(function ($, ko) {
    'use strict';
    ko.bindingHandlers.dpfilter = {
        init: function (element, valueAccessor) {
            var options = ko.unwrap(valueAccessor()) || {};
            var param = typeof options === 'string' ? options : options.param || element.name;
            $(element).on('change', function () {
                var filter = {};
                filter[param] = $(element).val();
                var params = $.grep(window.location.search.replace(/^\?/, '').split('&'), function (pair) {
                    return pair && decodeURIComponent(pair.split('=')[0]) !== param;
                });
                if (filter[param])
                    params.push($.param(filter));
                window.location.search = params.join('&');
            });
        }
    };
})(jQuery, ko);
