/* $(input).inedojq_defaulter(): the box shows its placeholder text while it is empty; browsers
   without placeholder support get the text as a grey value that goes away on focus. */
(function ($) {
    'use strict';

    $.fn.inedojq_defaulter = function () {
        return this.each(function () {
            var input = $(this);
            var text = input.attr('placeholder');
            if (!text || 'placeholder' in document.createElement('input'))
                return;

            var show = function () {
                if (!input.val())
                    input.val(text).addClass('defaulted');
            };
            input.on('focus', function () {
                if (input.hasClass('defaulted'))
                    input.val('').removeClass('defaulted');
            }).on('blur', show);
            input.closest('form').on('submit', function () {
                if (input.hasClass('defaulted'))
                    input.val('');
            });
            show();
        });
    };
})(jQuery);
