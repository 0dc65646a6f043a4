// The visual OtterScript editor's page (/osve): t is (script id, script name).
var VisualPlanEditor2Page = {
    Init: function (t) {
        var root = $('.osve-page')[0];
        $(root).closest('form').on('submit', function () {
            return false;
        });
        var editor = new OSVE.Editor(t.Item1, t.Item2, root);
        ko.applyBindings(editor, root);
        editor.load();
    }
};
