/* DP validation summary: binding "dpvalidationsummary: errors" lists the messages of an array
   (or shows nothing when it is empty). */
(function ($, ko) {
    'use strict';
    ko.bindingHandlers.dpvalidationsummary = {
        update: function (element, valueAccessor) {
            var errors = ko.toJS(valueAccessor()) || [];
            var list = $('<ul></ul>');
            $.each(errors, function (i, error) {
                $('<li></li>').text(error && error.Message || error).appendTo(list);
            });
            $(element).empty().toggle(errors.length > 0).append(list);
        }
    };
})(jQuery, ko);
