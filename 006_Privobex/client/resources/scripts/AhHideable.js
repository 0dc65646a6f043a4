/* AhHideable.Init(root): applies the hideable rules (div.hideable[data-hideable], see
   PrivobexLibWebSimplePage.js) of parts that a script adds to the page after it loaded. */
var AhHideable = window.AhHideable || {
    Init: function (root) {
        'use strict';
        window.AhWeb.InitializeHideables(root);
    }
};
