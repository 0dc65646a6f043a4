/* Form fields: a field's help text hides and shows again when its label is clicked. */
(function ($) {
    'use strict';

    $.fn.inedojq_formfield = function () {
        return this.each(function () {
            var field = $(this);
            var help = field.find('.help').first();
            if (!help.length || field.data('ahFormField'))
                return;
            field.data('ahFormField', true);
            field.addClass('has-help');
            field.find('.label').first().on('click', function () {
                field.toggleClass('help-closed');
            });
        });
    };

    $(function () {
        $('.slim-form-field, .form-field').inedojq_formfield();
    });
})(jQuery);
