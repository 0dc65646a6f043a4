/* DP content: an element with data-dp-url loads its HTML from that URL when the page is ready. */
jQuery(function ($) {
    'use strict';
    $('[data-dp-url]').each(function () {
        var el = $(this);
        el.load(el.attr('data-dp-url'));
    });
});
