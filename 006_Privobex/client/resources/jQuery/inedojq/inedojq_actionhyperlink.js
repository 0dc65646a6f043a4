/* $.inedojq_actionhyperlink(url, {data, refresh, redirect, confirmation, update: {selector, args}}):
   after an optional confirmation, posts data as form fields to url (an AJAX method), then
   reloads, goes to redirect, or renders update.selector again. */
(function ($) {
    'use strict';

    function formValue(value) {
        if (value === null || value === undefined)
            return '';
        if (typeof value === 'object')
            return JSON.stringify(value);
        return String(value);
    }

    $.inedojq_actionhyperlink = function (url, options) {
        options = options || {};
        if (options.confirmation && !window.confirm(options.confirmation))
            return false;

        var data = {};
        $.each(options.data || {}, function (name, value) {
            data[name] = formValue(value);
        });

        $('body').addClass('ah-working');
        $.ajax({ url: url, type: 'POST', data: data }).done(function () {
            if (options.redirect)
                window.location.href = options.redirect;
            else if (options.update && options.update.selector)
                window.AhWeb.PartialRender(options.update.selector, options.update.args);
            else
                window.location.href = window.location.href.split('#')[0];
        }).fail(function (xhr) {
            window.alert('The action failed: ' + (xhr.status ? xhr.status + ' ' + xhr.statusText : 'no answer from the server') + '.');
        }).always(function () {
            $('body').removeClass('ah-working');
        });
        return false;
    };
})(jQuery);
