/* Knockout binding "filebrowser: {files, serverId}": a Browse link after the input opens a
   jstree of the server's folders (and files) that /_h/file-browser lists; picking a node fills
   the input with its path. */
(function ($, ko) {
    'use strict';

    ko.bindingHandlers.filebrowser = {
        init: function (element, valueAccessor) {
            var options = ko.unwrap(valueAccessor()) || {};
            var input = $(element);
            var tree = $('<div class="file-browser-tree"></div>').hide();
            var link = $('<a href="#" class="file-browser-link">Browse...</a>');
            input.after(link, tree);

            function list(node, callback) {
                $.ajax({
                    url: '/_h/file-browser',
                    type: 'POST',
                    dataType: 'json',
                    data: { path: node.id === '#' ? '/' : node.id, serverId: ko.unwrap(options.serverId), files: !!ko.unwrap(options.files) }
                }).done(function (items) {
                    callback($.map(items || [], function (item) {
                        return { id: item.text, text: item.value, children: !!item.dir, icon: item.dir ? undefined : 'jstree-file' };
                    }));
                }).fail(function () {
                    callback([]);
                });
            }

            link.on('click', function () {
                tree.toggle();
                if (tree.is(':visible') && !tree.data('jstree')) {
                    tree.jstree({ core: { data: function (node, callback) { list(node, callback); } } })
                        .on('select_node.jstree', function (e, data) {
                            input.val(data.node.id).trigger('change');
                        });
                }
                return false;
            });
        }
    };
})(jQuery, ko);
