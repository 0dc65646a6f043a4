// The plan viewer's binder: its model is the plan's statements (PlanEditor.js lists them), its
// script when it is edited as text, and its validation errors.
function PlanViewer(model) {
    model.hasErrors = ko.pureComputed(function () {
        return model.ValidationErrors().length > 0;
    });
}
