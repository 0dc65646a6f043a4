// The OtterScript language for the Monaco editor: its tokens, brackets and comments, and the
// completions of the page's operations and variables. Loaded before Monaco's loader, so the pages
// call OtterScriptLanguageConfig.load(options, callback), which loads Monaco and registers it.
var OtterScriptLanguageConfig = {
    registered: false,
    load: function (options, callback) {
        require.config({ paths: { vs: '/resources/Monaco/vs' } });
        require(['vs/editor/editor.main'], function () {
            OtterScriptLanguageConfig.register(monaco, options);
            callback(monaco);
        });
    },
    register: function (monaco, options) {
        if (OtterScriptLanguageConfig.registered)
            return;
        OtterScriptLanguageConfig.registered = true;
        options = options || {};

        monaco.languages.register({ id: 'otterscript', extensions: ['.otter'], aliases: ['OtterScript'] });
        monaco.languages.setLanguageConfiguration('otterscript', {
            comments: { lineComment: '#', blockComment: ['/*', '*/'] },
            wordPattern: /[A-Za-z_][\w-]*(?:::[\w-]*)?|\w+/g,
            brackets: [['{', '}'], ['(', ')']],
            autoClosingPairs: [
                { open: '{', close: '}' },
                { open: '(', close: ')' },
                { open: '"', close: '"' },
                { open: "'", close: "'" }
            ]
        });
        monaco.languages.setMonarchTokensProvider('otterscript', {
            keywords: ['set', 'local', 'global', 'if', 'else', 'for', 'foreach', 'in', 'with', 'try', 'catch',
                'call', 'await', 'throw', 'force', 'error', 'fail', 'warn', 'break', 'continue', 'return',
                'module', 'async', 'retry', 'timeout', 'lock', 'server', 'role', 'directory', 'executionPolicy',
                'credentials', 'isolation', 'true', 'false'],
            tokenizer: {
                root: [
                    [/##AH:.*$/, 'annotation'],
                    [/#.*$/, 'comment'],
                    [/\/\*/, 'comment', '@comment'],
                    [/[$@%]\{[^}]*\}/, 'variable'],
                    [/[$@%][A-Za-z_][\w-]*/, 'variable'],
                    [/>>/, 'string', '@swim'],
                    [/"/, 'string', '@dstring'],
                    [/'[^']*'/, 'string'],
                    [/[A-Za-z_][\w-]*::[A-Za-z_][\w-]*/, 'type.identifier'],
                    [/[A-Za-z_][\w-]*/, { cases: { '@keywords': 'keyword', '@default': 'identifier' } }],
                    [/\d+/, 'number'],
                    [/[{}()]/, '@brackets']
                ],
                comment: [
                    [/\*\//, 'comment', '@pop'],
                    [/./, 'comment']
                ],
                dstring: [
                    [/\\./, 'string.escape'],
                    [/[$@%]\{[^}]*\}|[$@%][A-Za-z_][\w-]*/, 'variable'],
                    [/"/, 'string', '@pop'],
                    [/./, 'string']
                ],
                swim: [
                    [/>>/, 'string', '@pop'],
                    [/./, 'string']
                ]
            }
        });

        var operations = options.Operations || [];
        var variables = options.Variables || [];
        monaco.languages.registerCompletionItemProvider('otterscript', {
            triggerCharacters: ['$', '@', '%'],
            provideCompletionItems: function (model, position) {
                var word = model.getWordUntilPosition(position);
                var range = new monaco.Range(position.lineNumber, word.startColumn, position.lineNumber, word.endColumn);
                var before = model.getLineContent(position.lineNumber).substring(0, word.startColumn - 1);
                var suggestions = [];

                if (/[$@%]$/.test(before)) {
                    variables.forEach(function (v) {
                        var args = (v.Arguments || []).map(function (a) { return a.Name; });
                        suggestions.push({
                            label: v.Name,
                            kind: v.Arguments ? monaco.languages.CompletionItemKind.Function : monaco.languages.CompletionItemKind.Variable,
                            detail: (v.Type || '$') + v.Name + (v.Arguments ? '(' + args.join(', ') + ')' : ''),
                            documentation: v.Description || '',
                            insertText: v.Name,
                            range: range
                        });
                    });
                    return { suggestions: suggestions };
                }

                var param = OtterScriptLanguageConfig.findParameter(operations, model.getValueInRange(new monaco.Range(1, 1, position.lineNumber, word.startColumn)));
                if (param && param.Suggestions) {
                    var values = function (list) {
                        return {
                            suggestions: $.map(list || [], function (v) {
                                return { label: v, kind: monaco.languages.CompletionItemKind.Value, insertText: v, range: range };
                            })
                        };
                    };
                    if ($.isArray(param.Suggestions))
                        return values(param.Suggestions);
                    if (options.SuggestionsUrl)
                        return $.getJSON(options.SuggestionsUrl + '?' + $.param({ type: param.Suggestions })).then(values, function () { return values([]); });
                }

                operations.forEach(function (o) {
                    if (!o.Name)
                        return;
                    suggestions.push({
                        label: o.PreferUnqualified || !o.Namespace ? o.Name : o.Namespace + '::' + o.Name,
                        kind: monaco.languages.CompletionItemKind.Function,
                        detail: o.DisplayName || '',
                        documentation: o.Description || '',
                        insertText: o.Snippet,
                        insertTextRules: monaco.languages.CompletionItemInsertTextRule.InsertAsSnippet,
                        range: range
                    });
                });
                return { suggestions: suggestions };
            }
        });
    },
    // The named parameter whose value the text before the cursor ends in ("Operation(... Name: "),
    // or null.
    findParameter: function (operations, before) {
        var name = /([A-Za-z_][\w-]*)\s*:\s*$/.exec(before);
        var calls = before.match(/[A-Za-z_][\w-]*(?:::[A-Za-z_][\w-]*)?\s*\(/g);
        if (!name || !calls)
            return null;
        var call = calls[calls.length - 1].replace(/\s*\($/, '').toLowerCase();
        var found = null;
        $.each(operations, function (i, o) {
            if (o.Name && (o.Name.toLowerCase() === call || (o.Namespace + '::' + o.Name).toLowerCase() === call)) {
                $.each(o.NamedParams || [], function (j, p) {
                    if (p.Name.toLowerCase() === name[1].toLowerCase())
                        found = p;
                });
            }
        });
        return found;
    }
};
