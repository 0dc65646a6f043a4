function EditRolePage_Init(nameId, builtInInfoId, builtInNames, scopableInfoId) {
    var $name = $('#' + nameId);
    var $builtIn = $('#' + builtInInfoId);
    var $scopable = $('#' + scopableInfoId);

    function updateBuiltIn() {
        var name = $.trim($name.val()).toLowerCase();
        var match = $.grep(builtInNames, function (n) { return n.toLowerCase() === name; })[0];
        $builtIn.find('b').first().text(match || '');
        $builtIn.toggle(!!match);
    }

    function updateScopable() {
        var systemOnly = $('.role-task-container input[type=checkbox]:checked').filter(function () {
            return $(this).attr('data-environment-scopable') !== 'true';
        }).length > 0;
        $scopable.toggle(systemOnly);
    }

    $name.on('input change', updateBuiltIn);
    $('.role-task-container').on('change', 'input[type=checkbox]', updateScopable);
    updateBuiltIn();
    updateScopable();
}
