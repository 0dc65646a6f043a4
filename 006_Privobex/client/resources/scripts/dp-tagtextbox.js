/* DP tag text box: binding "dptagtextbox: observableArray" makes the input a select2 tag box
   whose tags follow the observable array. */
(function ($, ko) {
    'use strict';
    ko.bindingHandlers.dptagtextbox = {
        init: function (element, valueAccessor) {
            var target = valueAccessor();
            $(element).val((ko.unwrap(target) || []).join(',')).select2({ tags: [], tokenSeparators: [','] }).on('change', function () {
                var values = $(element).val() ? $(element).val().split(',') : [];
                if (ko.isWriteableObservable(target))
                    target(values);
            });
        }
    };
})(jQuery, ko);
