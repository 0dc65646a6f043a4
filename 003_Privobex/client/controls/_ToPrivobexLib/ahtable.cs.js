/* AhTable: paging, ordering and row selection of a div.ah-table. Rows come from the page's
   callback (ah-callback = the table's ID, ah-callback-event = ahTable, argument {skip, take,
   orderBy, descending}) as an array of row HTML. */
var AhTable = (function ($) {
    'use strict';

    var tables = {};

    function checkedValues(div) {
        return div.find('tbody input[type=checkbox]:checked').map(function () {
            return this.value;
        }).get();
    }

    function showRows(table, rows) {
        var body = table.div.find('table > tbody').first();
        if (!body.length)
            body = $('<tbody></tbody>').appendTo(table.div.find('table').first());
        body.empty();
        if (rows && rows.length) {
            $.each(rows, function (i, html) {
                body.append(html);
            });
        } else {
            var columns = Math.max(table.div.find('table > thead tr').first().children().length, 1);
            $('<tr class="empty"><td></td></tr>').appendTo(body).children().attr('colspan', columns).text(table.div.attr('data-emptyRowsMessage') || 'There are no items.');
        }
        table.div.find('.paging.previous').toggleClass('disabled', table.state.skip <= 0);
        table.div.find('.paging.next').toggleClass('disabled', !table.state.take || !rows || rows.length < table.state.take);
    }

    function load(table) {
        var data = {};
        var name = table.div.attr('name');
        if (name)
            data[name] = checkedValues(table.div);
        table.div.addClass('loading');
        return $.ajax({
            url: window.location.href.split('#')[0],
            type: 'POST',
            traditional: true,
            dataType: 'json',
            data: $.extend(data, { 'ah-callback-argument': JSON.stringify(table.state) }),
            headers: { 'ah-callback': table.id, 'ah-callback-event': 'ahTable' }
        }).done(function (rows) {
            showRows(table, rows);
        }).always(function () {
            table.div.removeClass('loading');
        });
    }

    function markOrder(table) {
        table.div.find('th[data-orderby]').each(function () {
            var th = $(this), current = th.attr('data-orderby') === table.state.orderBy;
            th.toggleClass('asc', current && !table.state.descending).toggleClass('desc', current && table.state.descending);
        });
    }

    function init(id, selected) {
        var div = $('#' + id);
        if (!div.length)
            return;

        var paging = div.attr('data-paging') === 'allow';
        var current = div.find('th[data-orderby].asc, th[data-orderby].desc').first();
        var table = {
            id: id,
            div: div,
            state: {
                skip: 0,
                take: paging ? parseInt(div.find('select.page-size').val() || div.attr('data-pagelength') || '50', 10) : null,
                orderBy: current.length ? current.attr('data-orderby') : null,
                descending: current.hasClass('desc')
            }
        };
        tables[id] = table;

        if (selected && selected.length) {
            div.find('tbody input[type=checkbox]').each(function () {
                this.checked = $.inArray(this.value, selected) >= 0;
            });
        }

        if (div.attr('data-ordering') === 'allow') {
            div.off('click.ahtable', 'th[data-orderby]').on('click.ahtable', 'th[data-orderby]', function () {
                var key = $(this).attr('data-orderby');
                table.state.descending = table.state.orderBy === key ? !table.state.descending : false;
                table.state.orderBy = key;
                table.state.skip = 0;
                markOrder(table);
                load(table);
            });
        }

        if (paging) {
            div.off('click.ahtable', '.paging').on('click.ahtable', '.paging', function () {
                var link = $(this);
                if (!link.hasClass('disabled')) {
                    var step = table.state.take || 0;
                    table.state.skip = Math.max(0, table.state.skip + (link.hasClass('next') ? step : -step));
                    load(table);
                }
                return false;
            });
            div.off('change.ahtable', 'select.page-size').on('change.ahtable', 'select.page-size', function () {
                table.state.take = parseInt($(this).val(), 10) || null;
                table.state.skip = 0;
                load(table);
            });
        }

        if (div.attr('data-selecting') === 'allow') {
            div.off('change.ahtable', 'thead input[type=checkbox]').on('change.ahtable', 'thead input[type=checkbox]', function () {
                div.find('tbody input[type=checkbox]').prop('checked', this.checked);
            });
        }

        if (!div.find('table > tbody > tr').length || paging)
            load(table);
        else
            markOrder(table);
    }

    /* The ticked rows' values, comma-separated and URL-encoded, for a link's query string. */
    function getValues(id) {
        return $.map(checkedValues($('#' + id)), function (value) {
            return encodeURIComponent(value);
        }).join(',');
    }

    return { Init: init, GetValues: getValues };
})(jQuery);
