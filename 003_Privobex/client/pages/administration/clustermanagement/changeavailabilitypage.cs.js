function ChangeAvailabilityPageViewModel(t) {
    var self = this;
    self.highAvailability = t.Item1;
    self.settingName = t.Item1 ? 'High availability' : 'Load balancing';
    self.enabled = ko.observable(t.Item2);
    self.restarting = ko.observable(t.Item3);
    self.licensed = t.Item4;
    self.error = ko.observable('');

    function waitForRestart() {
        $.ajax({ url: t.Item6, cache: false }).done(function () {
            self.restarting(false);
            window.location.reload();
        }).fail(function () {
            setTimeout(waitForRestart, 1000);
        });
    }

    self.toggle = function () {
        var enabled = !self.enabled();
        self.restarting(true);
        self.error('');
        $.post(t.Item5, { highAvailability: self.highAvailability, enabled: enabled }).done(function (delay) {
            self.enabled(enabled);
            setTimeout(waitForRestart, delay || 1000);
        }).fail(function (xhr) {
            self.restarting(false);
            self.error(xhr.responseText || xhr.statusText);
        });
    };
}
