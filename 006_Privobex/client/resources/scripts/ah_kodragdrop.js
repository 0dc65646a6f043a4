/* Knockout bindings over jQuery UI drag and drop: ahdraggable: {scope} makes the element
   draggable; ahdroppable: {scope, handleDrop, tolerance} calls handleDrop(draggedData,
   targetData, event) when an element of the same scope is dropped on it. */
(function ($, ko) {
    'use strict';

    ko.bindingHandlers.ahdraggable = {
        init: function (element, valueAccessor) {
            var options = ko.unwrap(valueAccessor()) || {};
            $(element).addClass('ah-draggable').draggable({
                scope: options.scope || 'default',
                helper: 'clone',
                revert: 'invalid',
                appendTo: 'body',
                zIndex: 1000
            });
        }
    };

    ko.bindingHandlers.ahdroppable = {
        init: function (element, valueAccessor, allBindings, viewModel, bindingContext) {
            var options = ko.unwrap(valueAccessor()) || {};
            $(element).addClass('ah-droppable').droppable({
                scope: options.scope || 'default',
                tolerance: options.tolerance || 'intersect',
                hoverClass: 'ah-drop-hover',
                drop: function (event, ui) {
                    if ($.isFunction(options.handleDrop))
                        options.handleDrop(ko.dataFor(ui.draggable[0]), bindingContext.$data, event);
                }
            });
        }
    };
})(jQuery, ko);
