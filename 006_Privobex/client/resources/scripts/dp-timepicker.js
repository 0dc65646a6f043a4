/* DP time picker: binding "dptimepicker: observable" puts the time picker on the input. */
(function ($, ko) {
    'use strict';
    ko.bindingHandlers.dptimepicker = {
        init: function (element, valueAccessor) {
            var target = valueAccessor();
            $(element).val(ko.unwrap(target) || '');
            if ($.fn.timepicker)
                $(element).timepicker();
            $(element).on('change', function () {
                if (ko.isWriteableObservable(target))
                    target($(element).val());
            });
        }
    };
})(jQuery, ko);
