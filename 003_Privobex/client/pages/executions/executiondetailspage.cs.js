var BmOtterScriptExecutionDetailsPage = {
    Init: function (o) {
        var showDebug = ko.observable(false);

        function Scope(node) {
            var self = this;
            var data = node.data;
            self.seq = data.seq;
            self.name = data.name;
            self.start = data.start;
            self.imgCssClass = data.imgCssClass || '';
            self.loaded = data.entries != null;
            self.entries = ko.observableArray(data.entries || []);
            self.expanded = ko.observable(!data.initiallyCollapsed);
            self.children = $.map(node.children || [], function (c) { return new Scope(c); });
            self.visibleEntries = ko.computed(function () {
                var debug = showDebug();
                return $.grep(self.entries(), function (e) { return debug || e.level > 0; });
            });
            self.load = function () {
                self.loaded = true;
                $.ajax({
                    type: 'POST',
                    url: o.getLogEntriesUrl,
                    dataType: 'json',
                    data: { executionId: o.executionId, scopeSequence: self.seq }
                }).done(function (entries) {
                    self.entries(entries);
                });
            };
            self.toggle = function () {
                self.expanded(!self.expanded());
                if (self.expanded() && !self.loaded)
                    self.load();
            };
            if (self.expanded() && !self.loaded)
                self.load();
        }

        var model = {
            execution: o.execution,
            cancelUrl: o.cancelUrl,
            downloadUrl: o.downloadUrl,
            viewTextUrl: o.viewTextUrl,
            canViewDebugLogs: o.canViewDebugLogs,
            showDebug: showDebug,
            scopes: o.logs && o.logs.root ? $.map(o.logs.root.children || [], function (c) { return new Scope(c); }) : []
        };

        ko.applyBindings(model, $('.execution-details')[0]);
    }
};
