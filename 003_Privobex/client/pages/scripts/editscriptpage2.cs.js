// The script editor (/scripts/edit): the script's working copy in Monaco, saved through SaveUrl;
// Commit saves it and goes on to the commit page.
var EditScriptPage2 = {
    Init: function (o) {
        var root = $('.edit-script-page')[0];
        var editor = null;
        var monacoApi = null;
        var showErrors = function (errors) {
            if (!editor)
                return;
            monacoApi.editor.setModelMarkers(editor.getModel(), 'otterscript', $.map(errors || [], function (e) {
                var line = e.LineNumber && e.LineNumber > 0 ? e.LineNumber : 1;
                return {
                    severity: e.Level === 1 || e.Level === 'Error' ? monacoApi.MarkerSeverity.Error : monacoApi.MarkerSeverity.Warning,
                    message: e.Message,
                    startLineNumber: line,
                    startColumn: 1,
                    endLineNumber: line,
                    endColumn: editor.getModel().getLineMaxColumn(Math.min(line, editor.getModel().getLineCount()))
                };
            }));
        };

        var vm = {
            ScriptName: o.ScriptName,
            Mode: o.Mode,
            ReadOnly: o.ReadOnly,
            RenameUrl: o.RenameUrl,
            VisualEditorUrl: o.VisualEditorUrl,
            ErrorMessages: ko.observableArray(o.ErrorMessages || []),
            Changed: ko.observable(o.Changed),
            status: ko.observable(o.Changed ? 'uncommitted changes' : '')
        };
        vm.save = function () {
            vm.status('saving...');
            return $.ajax({
                url: o.SaveUrl + '?' + $.param({ scriptId: o.ScriptId }),
                type: 'POST',
                data: editor.getValue(),
                contentType: 'text/plain; charset=utf-8',
                dataType: 'json'
            }).done(function (result) {
                vm.Changed(result.Changed);
                vm.ErrorMessages(result.ErrorMessages || []);
                showErrors(result.DetailedErrors);
                vm.status(result.Changed ? 'saved; uncommitted changes' : 'saved; no changes');
            }).fail(function (xhr) {
                vm.status('not saved: ' + xhr.responseText);
            });
        };
        vm.commit = function () {
            vm.save().done(function () {
                window.location.href = o.CommitUrl;
            });
        };
        ko.applyBindings(vm, root);

        OtterScriptLanguageConfig.load(o, function (monaco) {
            monacoApi = monaco;
            editor = monaco.editor.create($(root).find('.script-editor')[0], {
                language: o.Mode || 'plaintext',
                readOnly: o.ReadOnly,
                theme: o.DarkMode ? 'vs-dark' : 'vs',
                automaticLayout: true
            });
            $.get(o.LoadUrl + '?' + $.param({ scriptId: o.ScriptId }), function (text) {
                editor.setValue(text);
                showErrors(o.DetailedErrors);
            }, 'text');
        });
    }
};
