var CreateOrEditVariablePage = {
    Init: function (o) {
        var v = o.variable || {};

        function nameOf(list, id) {
            var match = $.grep(list, function (i) { return i.id === id; })[0];
            return match ? match.name : '';
        }

        var model = {
            error: o.error,
            environments: o.environments,
            roles: o.roles,
            servers: o.servers,
            hiddenFieldName: o.hiddenFieldName,
            showScopeTypes: o.showScopeTypes,
            name: ko.observable(v.name || ''),
            value: ko.observable(v.value || ''),
            environmentId: ko.observable(v.environmentId),
            roleId: ko.observable(v.roleId),
            serverId: ko.observable(v.serverId),
            sensitive: ko.observable(!!v.sensitive),
            evaluateVariables: ko.observable(!!v.evaluateVariables)
        };
        model.scopeText = v.environmentId != null ? 'Environment ' + nameOf(o.environments, v.environmentId)
            : v.roleId != null ? 'Role ' + nameOf(o.roles, v.roleId)
            : v.serverId != null ? 'Server ' + nameOf(o.servers, v.serverId)
            : '(global)';
        model.json = ko.computed(function () {
            return ko.toJSON({
                name: model.name(),
                value: model.value(),
                environmentId: model.environmentId() == null ? null : model.environmentId(),
                roleId: model.roleId() == null ? null : model.roleId(),
                serverId: model.serverId() == null ? null : model.serverId(),
                sensitive: model.sensitive(),
                evaluateVariables: model.evaluateVariables()
            });
        });

        ko.applyBindings(model, $('.create-or-edit-variable')[0]);
    }
};
