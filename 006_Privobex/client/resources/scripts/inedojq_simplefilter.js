/* inedojq_simplefilter({ElementMapping: {param: elementId}, AutoApply, QueryStringAjax: {Selector,
   Data}}): each filter input starts with its query-string argument; a change puts its value in the
   page's query string and renders the Selector element again with the ah-partialrender header Data
   (or reloads without a Selector). */
function inedojq_simplefilter(options) {
    'use strict';
    var $ = jQuery;
    options = options || {};
    var mapping = options.ElementMapping || {};
    var ajax = options.QueryStringAjax || {};

    function value(el) {
        var $el = $(el);
        if ($el.is(':checkbox'))
            return $el.is(':checked') ? $el.val() : '';
        var v = $el.val();
        return $.isArray(v) ? v.join(',') : v || '';
    }

    function queryString() {
        var params = {};
        $.each(window.location.search.replace(/^\?/, '').split('&'), function (i, pair) {
            if (!pair)
                return;
            var parts = pair.split('=');
            params[decodeURIComponent(parts[0])] = decodeURIComponent((parts[1] || '').replace(/\+/g, ' '));
        });
        return params;
    }

    function apply() {
        var params = queryString();
        $.each(mapping, function (param, id) {
            var v = value(document.getElementById(id));
            if (v)
                params[param] = v;
            else
                delete params[param];
        });

        var query = $.param(params);
        var url = window.location.pathname + (query ? '?' + query : '');
        if (!ajax.Selector || !window.history || !window.history.replaceState) {
            window.location.href = url;
            return;
        }
        window.history.replaceState(null, document.title, url);
        AhWeb.PartialRender(ajax.Selector, ajax.Data);
    }

    var initial = queryString();
    $.each(mapping, function (param, id) {
        var el = $(document.getElementById(id));
        if (initial[param] && !value(el[0]) && el.is('input[type=text],input:not([type]),textarea'))
            el.val(initial[param]);
        el.on('change', apply);
        el.on('keydown', function (e) {
            if (e.which === 13) {
                apply();
                return false;
            }
        });
        if (options.AutoApply)
            el.on('keyup', apply);
    });
}
