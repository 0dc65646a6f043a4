$(function () {
    $(document).on('click', 'a.raft-folder-expander', function () {
        $('.folder-group-' + $(this).attr('data-folder-group')).toggle();
        return false;
    });
});
