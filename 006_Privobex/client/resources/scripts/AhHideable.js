/* Hideable parts (div.hideable[data-hideable]) follow their rules as PrivobexLibWebSimplePage.js
   applies them; this file renders them again for parts that a script adds later:
   AhHideable.Init(root). */
var AhHideable = window.AhHideable || {
    Init: function (root) {
        'use strict';
        jQuery(root || document).find('.hideable[data-hideable]').each(function () {
            jQuery(this).find('input,select,textarea').first().trigger('change');
        });
    }
};
