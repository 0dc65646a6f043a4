// The statement tree of a plan, shared by the plan editor page and the plan viewer: the binding
// "planstatements: Statements" lists the statements, with their nested blocks beneath them.
var PlanEditor = {
    describe: function (s) {
        var text = s.ShortDescription;
        if (!text && s.ActionName)
            text = s.ActionName + ' ' + (s.PositionalArguments || []).join(' ');
        if (!text && s.TemplateName)
            text = 'call ' + s.TemplateName;
        if (!text && s.VariableName)
            text = 'set ' + s.VariableName + ' = ' + (s.VariableValue || '');
        if (!text && s.LogText)
            text = 'Log-' + (s.LogLevel || 'Information') + ' ' + s.LogText;
        return (text || s.StatementType) + (s.Disabled ? ' (disabled)' : '');
    },
    render: function (statements) {
        var list = $('<ul class="plan-statements"></ul>');
        $.each(statements || [], function (i, s) {
            var item = $('<li class="plan-statement"></li>').text(PlanEditor.describe(s)).appendTo(list);
            if (s.AdditionalComments)
                $('<em></em>').text(' ' + s.AdditionalComments).appendTo(item);
            if (s.Body && s.Body.length)
                item.append(PlanEditor.render(s.Body));
            if (s.AltBody && s.AltBody.length)
                item.append($('<div>else:</div>'), PlanEditor.render(s.AltBody));
        });
        return list;
    }
};

ko.bindingHandlers.planstatements = {
    update: function (element, valueAccessor) {
        $(element).empty().append(PlanEditor.render(ko.toJS(valueAccessor())));
    }
};
