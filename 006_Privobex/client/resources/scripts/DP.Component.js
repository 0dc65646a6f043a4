/* DP components: the knockout bindings the DP controls write. dpvalue and planargvalue bind an
   input's value to an observable (written back on every change); DP.Component.Register(name,
   viewModel, template) registers a knockout component once. */
(function ($, ko) {
    'use strict';

    window.DP = window.DP || {};
    if (window.DP.Component)
        return;

    var valueBinding = {
        init: function (element, valueAccessor, allBindings, viewModel, bindingContext) {
            ko.bindingHandlers.value.init(element, valueAccessor, allBindings, viewModel, bindingContext);
            $(element).on('keyup', function () {
                var target = valueAccessor();
                if (ko.isWriteableObservable(target))
                    target($(element).val());
            });
        },
        update: function (element, valueAccessor, allBindings, viewModel, bindingContext) {
            ko.bindingHandlers.value.update(element, valueAccessor, allBindings, viewModel, bindingContext);
        }
    };
    ko.bindingHandlers.dpvalue = valueBinding;
    ko.bindingHandlers.planargvalue = valueBinding;

    window.DP.Component = {
        Register: function (name, viewModel, template) {
            if (!ko.components.isRegistered(name))
                ko.components.register(name, { viewModel: viewModel, template: template });
        }
    };
})(jQuery, ko);
