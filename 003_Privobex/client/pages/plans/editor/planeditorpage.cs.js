// The plan editor page's binder: Save posts the plan back to the page (as text when it is edited
// as text, else as its statements); the page answers null once it is saved, or the plan with its
// validation errors.
function PlanEditorPage(model) {
    model.status = ko.observable('');
    model.save = function () {
        var data = ko.toJS(model);
        delete data.$dpContext;
        delete data.__ko_mapping__;
        data.DoSave = true;
        if (data.TextMode)
            data.Statements = [];
        model.status('saving...');
        $.ajax({
            url: window.location.href,
            type: 'POST',
            contentType: 'application/json',
            dataType: 'json',
            headers: { 'x-inedodp-ptype': 'default' },
            data: JSON.stringify(data)
        }).done(function (result) {
            if (!result) {
                if (window.parent !== window && typeof window.parent.inedojq_closeModal === 'function')
                    window.parent.inedojq_closeModal(null, true);
                model.status('saved');
                return;
            }
            ko.mapping.fromJS(result, model);
            model.status('not saved; see the errors above');
        }).fail(function (xhr) {
            model.status('not saved: ' + xhr.responseText);
        });
    };
}
