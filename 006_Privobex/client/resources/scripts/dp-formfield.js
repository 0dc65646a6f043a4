/* DP form fields: the form-field behaviour of inedojq_formfield.js for fields that knockout
   renders later (binding "dpformfield"). */
(function ($, ko) {
    'use strict';
    ko.bindingHandlers.dpformfield = {
        init: function (element) {
            if ($.fn.inedojq_formfield)
                $(element).inedojq_formfield();
        }
    };
})(jQuery, ko);
