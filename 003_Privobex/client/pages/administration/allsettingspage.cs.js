var AdvancedSettingsPage = {
    Init: function (t) {
        var changeUrl = t.Item2;

        function Setting(entry) {
            var self = this;
            var initial = entry.ControlType === 'Array'
                ? (entry.Value || []).join('\n')
                : entry.ControlType === 'Checkbox' ? !!entry.Value : (entry.Value == null ? '' : String(entry.Value));

            self.name = entry.Name;
            self.description = entry.Description;
            self.controlType = entry.ControlType;
            self.value = ko.observable(initial);
            self.savedValue = ko.observable(initial);
            self.changed = ko.computed(function () { return self.value() !== self.savedValue(); });
            self.saving = ko.observable(false);
            self.saved = ko.observable(false);
            self.error = ko.observable('');
            self.value.subscribe(function () { self.saved(false); });

            self.save = function () {
                var value = self.value();
                self.saving(true);
                self.error('');
                $.ajax({
                    type: 'POST',
                    url: changeUrl,
                    data: { name: self.name, newValue: String(value) }
                }).done(function () {
                    self.savedValue(value);
                    self.saved(true);
                }).fail(function (xhr) {
                    self.error(xhr.responseText || xhr.statusText);
                }).always(function () {
                    self.saving(false);
                });
            };
        }

        var model = {
            backUrl: t.Item1,
            settings: $.map(t.Item3, function (e) { return new Setting(e); })
        };

        ko.applyBindings(model, $('.advanced-settings')[0]);
    }
};
