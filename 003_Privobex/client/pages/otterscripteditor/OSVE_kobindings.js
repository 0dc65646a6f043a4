// The knockout bindings of the visual editor's statement forms (/osve/get-statement-editor):
// osve_required: an expression that makes the field required;
// osve_dicvalue: {Dic, Key}: the field edits one entry of a dictionary of the statement;
// osve_list: suggestions, from a list or from /osve/auto-complete by the list's name;
// osve_filebrowser: {files}: the field names a file (true) or a directory (false).
(function ($, ko) {
    ko.bindingHandlers.osve_required = {
        update: function (element, valueAccessor) {
            element.required = !!ko.unwrap(valueAccessor());
        }
    };

    ko.bindingHandlers.osve_dicvalue = {
        init: function (element, valueAccessor, allBindings, viewModel, bindingContext) {
            var options = valueAccessor();
            var owner = bindingContext.$data;
            var dictionary = function () {
                var dic = ko.unwrap(owner[options.Dic]);
                if (!dic) {
                    dic = {};
                    if (ko.isObservable(owner[options.Dic]))
                        owner[options.Dic](dic);
                    else
                        owner[options.Dic] = dic;
                }
                return dic;
            };
            $(element).val(dictionary()[options.Key] || '');
            $(element).on('change', function () {
                var value = $(element).val();
                if (value)
                    dictionary()[options.Key] = value;
                else
                    delete dictionary()[options.Key];
            });
        }
    };

    ko.bindingHandlers.osve_list = {
        init: function (element, valueAccessor, allBindings, viewModel, bindingContext) {
            var list = valueAccessor();
            if (!$.fn.autocomplete)
                return;
            $(element).autocomplete({
                minLength: 0,
                source: function (request, response) {
                    if ($.isArray(list)) {
                        response($.ui.autocomplete.filter(list, request.term));
                        return;
                    }
                    OSVE.post('/osve/auto-complete', {
                        SearchString: request.term,
                        ListType: list,
                        Statement: OSVE.fromEditModel(bindingContext.$root)
                    }).done(response).fail(function () {
                        response([]);
                    });
                },
                select: function (event, ui) {
                    $(element).val(ui.item.value).trigger('change');
                }
            }).on('focus', function () {
                $(element).autocomplete('search', $(element).val());
            });
        }
    };

    ko.bindingHandlers.osve_filebrowser = {
        init: function (element, valueAccessor) {
            var options = ko.unwrap(valueAccessor()) || {};
            if (!element.placeholder)
                element.placeholder = options.files ? 'file path' : 'directory path';
        }
    };
})(jQuery, ko);
