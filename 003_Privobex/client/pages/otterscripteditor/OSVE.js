// The visual OtterScript editor (/osve): the script's statements as a tree, loaded and saved
// through /osve/load-script and /osve/save-script; statements are found with /osve/find-statements
// and edited in the form that /osve/get-statement-editor returns, then rebuilt with
// /osve/rebuild-statement. The OSVE.* handlers are the ones that form's HTML names.
var OSVE = {
    editing: null,
    blockTypes: ['GeneralBlock', 'ForEachBlock', 'IfElseBlock', 'TryCatchBlock', 'NamedTemplate'],
    altBodyTypes: ['IfElseBlock', 'TryCatchBlock'],
    dictionaries: ['Arguments', 'OutArguments', 'ScriptParameters', 'ScriptEnvironmentVariables', 'ScriptInputVariables', 'ScriptOutputVariables', 'Tags'],

    post: function (url, data) {
        return $.ajax({ url: url, type: 'POST', data: JSON.stringify(data), contentType: 'application/json; charset=utf-8', dataType: 'json' });
    },

    // A statement of the tree: its fields, and its nested statements as observable arrays.
    node: function (statement) {
        var data = $.extend({}, statement);
        var node = {
            data: data,
            hasBody: OSVE.blockTypes.indexOf(data.StatementType) >= 0,
            hasAltBody: OSVE.altBodyTypes.indexOf(data.StatementType) >= 0,
            Body: ko.observableArray($.map(data.Body || [], OSVE.node)),
            AltBody: ko.observableArray($.map(data.AltBody || [], OSVE.node))
        };
        delete data.Body;
        delete data.AltBody;
        return node;
    },
    toJS: function (node) {
        return $.extend({}, node.data, { Body: $.map(node.Body(), OSVE.toJS), AltBody: $.map(node.AltBody(), OSVE.toJS) });
    },
    // The observable array among the tree's that holds the node.
    parentOf: function (list, node) {
        if (list.indexOf(node) >= 0)
            return list;
        var items = list();
        for (var i = 0; i < items.length; i++) {
            var found = OSVE.parentOf(items[i].Body, node) || OSVE.parentOf(items[i].AltBody, node);
            if (found)
                return found;
        }
        return null;
    },

    // The statement being edited, as the statement editor's bindings read it.
    predicate: function (p) {
        return {
            PredicateType: ko.observable(p.PredicateType),
            Value1: ko.observable(p.Value1),
            Value2: ko.observable(p.Value2),
            Predicates: ko.observableArray($.map(p.Predicates || [], OSVE.predicate))
        };
    },
    argument: function (a) {
        var hasDefault = ko.observable(a.Default != null);
        return {
            Name: ko.observable(a.Name),
            Type: ko.observable(a.Type || 'Scalar'),
            IsOut: a.IsOut,
            Default: ko.observable(a.Default),
            HasDefaultValue: hasDefault,
            DisplayValue: hasDefault
        };
    },
    editModel: function (statement) {
        var vm = ko.mapping.fromJS(statement, { copy: OSVE.dictionaries, ignore: ['Predicates', 'TemplateParameters'] });
        $.each(['Arguments', 'OutArguments'], function (i, name) {
            vm[name] = vm[name] || {};
        });
        vm.Predicates = ko.observableArray($.map(statement.Predicates || [], OSVE.predicate));
        vm.TemplateParameters = ko.observableArray($.map(statement.TemplateParameters || [], OSVE.argument));
        vm.TimeoutChecked = ko.observable(statement.Timeout != null);
        vm.DisplayTimeout = vm.TimeoutChecked;
        vm.RetryChecked = ko.observable(statement.RetryCount != null);
        vm.DisplayRetry = vm.RetryChecked;
        return vm;
    },
    fromEditModel: function (vm) {
        var data = ko.toJS(vm);
        delete data.__ko_mapping__;
        if (!data.TimeoutChecked)
            data.Timeout = null;
        if (!data.RetryChecked)
            data.RetryCount = null;
        $.each(data.TemplateParameters || [], function (i, a) {
            if (!a.HasDefaultValue)
                a.Default = null;
        });
        return data;
    },
    removePredicate: function (list, predicate) {
        if (list.indexOf(predicate) >= 0) {
            list.remove(predicate);
            return true;
        }
        var items = list();
        for (var i = 0; i < items.length; i++) {
            if (OSVE.removePredicate(items[i].Predicates, predicate))
                return true;
        }
        return false;
    },
    contains: function (predicate, other) {
        return predicate === other || $.grep(predicate.Predicates(), function (p) { return OSVE.contains(p, other); }).length > 0;
    },

    DeletePredicate: function (predicate) {
        OSVE.removePredicate(OSVE.editing.Predicates, predicate);
    },
    // A drop on a group reaches the lists around it too, outermost first: the predicate moves once
    // they all have it, into the innermost.
    DropPredicate: function (predicate, target, event) {
        if (!predicate || !predicate.Predicates || OSVE.contains(predicate, target))
            return;
        var pending = OSVE.pendingDrop;
        if (pending && pending.event === event.originalEvent) {
            if (OSVE.contains(pending.target, target))
                pending.target = target;
            return;
        }
        OSVE.pendingDrop = pending = { event: event.originalEvent, target: target };
        setTimeout(function () {
            OSVE.pendingDrop = null;
            OSVE.removePredicate(OSVE.editing.Predicates, predicate);
            pending.target.Predicates.push(predicate);
        }, 0);
    },
    AddPredicateGroup: function (target) {
        target.Predicates.push(OSVE.predicate({ PredicateType: 'AndGroup', Predicates: [] }));
    },
    AddPredicate: function (target) {
        target.Predicates.push(OSVE.predicate({ PredicateType: 'ValuesEqual', Value1: '', Value2: '' }));
    },
    AddArgumentNested: function (target) {
        target.TemplateParameters.push(OSVE.argument({ Name: '', Type: 'Scalar', IsOut: false }));
    },
    AddOutArgumentNested: function (target) {
        target.TemplateParameters.push(OSVE.argument({ Name: '', Type: 'Scalar', IsOut: true }));
    },
    DeleteArgument: function (argument) {
        OSVE.editing.TemplateParameters.remove(argument);
    },

    Editor: function (scriptId, name, root) {
        var self = this;
        var dialogBody = $(root).find('.osve-dialog-body')[0];
        var dialogTarget = null;
        var dialogNode = null;

        self.name = name;
        self.Statements = ko.observableArray([]);
        self.Description = ko.observable('');
        self.AdditionalHeaders = [];
        self.HasChanges = ko.observable(false);
        self.errors = ko.observableArray([]);
        self.status = ko.observable('loading...');

        self.paletteTarget = ko.observable(null);
        self.searchString = ko.observable('').extend({ rateLimit: 300 });
        self.foundStatements = ko.observableArray([]);
        self.tags = ko.observableArray([]);

        self.dialogTitle = ko.observable('');
        self.dialogVisible = ko.observable(false);
        self.dialogError = ko.observable('');

        self.load = function () {
            OSVE.post('/osve/load-script', { ScriptId: scriptId }).done(function (script) {
                self.Statements($.map(script.Statements || [], OSVE.node));
                self.Description(script.Description || '');
                self.AdditionalHeaders = script.AdditionalHeaders || [];
                self.HasChanges(script.HasChanges);
                self.errors((script.CompilationErrors || []).concat(script.ValidationErrors || []));
                self.status(script.HasChanges ? 'uncommitted changes' : '');
            }).fail(function (xhr) {
                self.status('not loaded: ' + xhr.responseText);
            });
        };
        var save = function (commit) {
            self.status('saving...');
            OSVE.post('/osve/save-script', {
                ScriptId: scriptId,
                TextMode: false,
                Commit: commit,
                Script: { Description: self.Description(), AdditionalHeaders: self.AdditionalHeaders, Statements: $.map(self.Statements(), OSVE.toJS) }
            }).done(function (result) {
                self.HasChanges(result.HasChanges);
                self.errors(result.Errors || []);
                self.status(result.HasChanges ? 'saved; uncommitted changes' : commit ? 'committed' : 'saved; no changes');
            }).fail(function (xhr) {
                self.status('not saved: ' + xhr.responseText);
            });
        };
        self.save = function () {
            save(false);
        };
        self.commit = function () {
            save(true);
        };

        self.search = function () {
            OSVE.post('/osve/find-statements', { ScriptId: scriptId, SearchString: self.searchString() }).done(function (result) {
                self.foundStatements(result.Statements || []);
                self.tags(result.Tags || []);
            });
        };
        self.searchString.subscribe(self.search);
        self.openPalette = function (target) {
            self.paletteTarget(target);
            self.search();
        };
        self.closePalette = function () {
            self.paletteTarget(null);
        };
        self.searchTag = function (tag) {
            self.searchString('[' + tag + ']');
        };
        self.choose = function (statement) {
            var target = self.paletteTarget();
            self.paletteTarget(null);
            openDialog(OSVE.node($.extend({ Body: [], AltBody: [] }, statement)), target);
        };

        self.edit = function (node) {
            openDialog(node, null);
        };
        self.remove = function (node) {
            OSVE.parentOf(self.Statements, node).remove(node);
        };

        var openDialog = function (node, target) {
            OSVE.post('/osve/get-statement-editor', { ScriptId: scriptId, Statement: OSVE.toJS(node) }).done(function (editor) {
                dialogNode = node;
                dialogTarget = target;
                OSVE.editing = OSVE.editModel(node.data);
                self.dialogTitle(editor.DialogTitle);
                self.dialogError('');
                dialogBody.innerHTML = editor.ViewHtml;
                ko.applyBindings(OSVE.editing, dialogBody);
                self.dialogVisible(true);
            }).fail(function (xhr) {
                self.status('no editor: ' + xhr.responseText);
            });
        };
        var closeDialog = function () {
            self.dialogVisible(false);
            ko.cleanNode(dialogBody);
            dialogBody.innerHTML = '';
            OSVE.editing = null;
        };
        self.dialogOk = function () {
            var invalid = $(dialogBody).find('input, select, textarea').filter(function () { return !this.checkValidity(); });
            if (invalid.length) {
                invalid[0].reportValidity();
                return;
            }
            var statement = $.extend(OSVE.fromEditModel(OSVE.editing), { Body: $.map(dialogNode.Body(), OSVE.toJS), AltBody: $.map(dialogNode.AltBody(), OSVE.toJS) });
            OSVE.post('/osve/rebuild-statement', { ScriptId: scriptId, Statement: statement }).done(function (result) {
                var node = OSVE.node(result.Statement);
                if (dialogTarget)
                    dialogTarget.push(node);
                else
                    OSVE.parentOf(self.Statements, dialogNode).replace(dialogNode, node);
                closeDialog();
            }).fail(function (xhr) {
                self.dialogError(xhr.responseText);
            });
        };
        self.dialogCancel = closeDialog;
    }
};
