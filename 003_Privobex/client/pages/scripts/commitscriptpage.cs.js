// The commit page (/scripts/commit): the stored script beside its working copy; Commit writes the
// working copy to the raft, Discard deletes it.
var CommitScriptPage = {
    Init: function (o) {
        var root = $('.commit-script-page')[0];
        var close = function () {
            if (window.parent !== window && typeof window.parent.inedojq_closeModal === 'function')
                window.parent.inedojq_closeModal(null, true);
            else
                window.location.href = '/scripts';
        };
        var post = function (url) {
            vm.status('working...');
            $.ajax({ url: url + '?' + $.param({ scriptId: o.scriptId }), type: 'POST' })
                .done(close)
                .fail(function (xhr) {
                    vm.status('error: ' + xhr.responseText);
                });
        };
        var vm = {
            fileName: o.fileName,
            hasError: o.hasError,
            status: ko.observable(''),
            commit: function () {
                post(o.commitUrl);
            },
            discard: function () {
                post(o.deleteUrl);
            }
        };
        ko.applyBindings(vm, root);

        OtterScriptLanguageConfig.load({}, function (monaco) {
            var language = o.mode || 'plaintext';
            var diff = monaco.editor.createDiffEditor($(root).find('.script-diff')[0], {
                readOnly: true,
                theme: o.isDefault ? 'vs-dark' : 'vs',
                automaticLayout: true
            });
            diff.setModel({
                original: monaco.editor.createModel(o.originalScript || '', language),
                modified: monaco.editor.createModel(o.workingScript || '', language)
            });
        });
    }
};
