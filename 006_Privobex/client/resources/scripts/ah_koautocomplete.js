/* Knockout binding "ahautocomplete": jQuery UI autocomplete on an input, with the suggestions
   given as an array, a function(term, callback), or a URL that answers a JSON array for ?term=. */
(function ($, ko) {
    'use strict';

    ko.bindingHandlers.ahautocomplete = {
        init: function (element, valueAccessor) {
            var source = ko.unwrap(valueAccessor());
            $(element).autocomplete({
                minLength: 0,
                source: function (request, response) {
                    var current = ko.unwrap(source);
                    if ($.isArray(current))
                        response($.ui.autocomplete.filter(current, request.term));
                    else if ($.isFunction(current))
                        current(request.term, response);
                    else if (current)
                        $.getJSON(current, { term: request.term }).done(response).fail(function () { response([]); });
                    else
                        response([]);
                },
                select: function (event, ui) {
                    $(element).val(ui.item.value).trigger('change');
                }
            }).on('focus', function () {
                $(this).autocomplete('search', $(this).val());
            });
        }
    };
})(jQuery, ko);
