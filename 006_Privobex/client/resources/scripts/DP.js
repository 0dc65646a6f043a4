/* DP: a knockout view model over a control's data. new DpContext({RootElementId, Data, Binder,
   PostUrl, Validators, Computeds, RefreshInterval}).Initialize() binds the model to the root
   element; GetData() reads it back and Post() sends it as JSON to PostUrl. */
(function ($) {
    'use strict';

    if (window.DpContext)
        return;

    function DpContext(invocation) {
        this.invocation = invocation || {};
        this.model = null;
    }

    DpContext.prototype.Initialize = function () {
        var inv = this.invocation;
        var hasMapping = window.ko && ko.mapping;
        var model = hasMapping ? ko.mapping.fromJS(inv.Data || {}) : inv.Data || {};
        model.$dpContext = this;
        this.model = model;

        $.each(inv.Computeds || [], function (i, c) {
            var name = c.Name || c.PropertyName;
            if (name && c.Expression && window.ko && !model[name])
                model[name] = ko.pureComputed(new Function('return ' + c.Expression + ';'), model);
        });

        var binder = inv.Binder && window[inv.Binder];
        if ($.isFunction(binder))
            binder(model, this);

        var root = document.getElementById(inv.RootElementId || 'dp-root');
        if (root && window.ko && !ko.dataFor(root))
            ko.applyBindings(model, root);

        var self = this;
        if (inv.RefreshInterval > 0 && inv.PostUrl) {
            setInterval(function () {
                $.getJSON(inv.PostUrl).done(function (data) {
                    if (hasMapping)
                        ko.mapping.fromJS(data, self.model);
                });
            }, inv.RefreshInterval);
        }
        return this;
    };

    DpContext.prototype.GetData = function () {
        return window.ko && ko.mapping ? ko.mapping.toJS(this.model) : this.model;
    };

    DpContext.prototype.Post = function (url) {
        return $.ajax({
            url: url || this.invocation.PostUrl,
            type: 'POST',
            contentType: 'application/json',
            dataType: 'json',
            data: JSON.stringify(this.GetData())
        });
    };

    DpContext.FromModel = function (model) {
        return model && model.$dpContext || null;
    };

    window.DpContext = DpContext;
})(jQuery);
