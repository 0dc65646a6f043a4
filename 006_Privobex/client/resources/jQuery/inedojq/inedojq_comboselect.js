/* $(select).inedojq_comboselect({doPostBackToEval}): a select2 combo over the select; a change
   runs the postback script (a form submit on simple pages). */
(function ($) {
    'use strict';

    $.fn.inedojq_comboselect = function (options) {
        options = options || {};
        return this.each(function () {
            var select = $(this);
            if ($.fn.select2)
                select.select2({ width: 'resolve' });
            if (options.doPostBackToEval) {
                select.on('change', function () {
                    $.globalEval(options.doPostBackToEval);
                });
            }
        });
    };
})(jQuery);
