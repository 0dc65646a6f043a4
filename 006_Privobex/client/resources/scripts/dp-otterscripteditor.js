/* DP OtterScript editor: binding "dpotterscripteditor: observable" is an Ace editor over the
   element whose text follows the observable. */
(function ($, ko) {
    'use strict';
    ko.bindingHandlers.dpotterscripteditor = {
        init: function (element, valueAccessor) {
            var target = valueAccessor();
            var editor = window.ace.edit(element);
            editor.getSession().setValue(ko.unwrap(target) || '');
            editor.getSession().on('change', function () {
                if (ko.isWriteableObservable(target))
                    target(editor.getSession().getValue());
            });
        }
    };
})(jQuery, ko);
