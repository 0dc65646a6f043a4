var InstallExtensionsStatusPage = {
    Init: function (o) {
        var model = {
            message: ko.observable('Waiting for the installation to start...'),
            error: ko.observable(false),
            done: ko.observable(false),
            restarting: ko.observable(false),
            restart: function () {
                model.restarting(true);
                $.post(o.restartUrl).always(waitForRestart);
            }
        };

        function waitForRestart() {
            $.ajax({ url: o.statusUrl, cache: false }).done(function () {
                model.restarting(false);
                model.done(false);
                model.message('Otter has restarted.');
            }).fail(function () {
                setTimeout(waitForRestart, 1000);
            });
        }

        function poll() {
            $.ajax({ url: o.statusUrl, cache: false, dataType: 'json' }).done(function (data) {
                if (data) {
                    model.message(data.LatestMessage || '');
                    model.error(data.Status && data.Status.Error);
                    model.done(data.Done);
                }
                if (!data || !data.Done)
                    setTimeout(poll, 1000);
            }).fail(function (xhr) {
                model.message(xhr.responseText || xhr.statusText);
            });
        }

        ko.applyBindings(model, $('.install-extensions-status')[0]);
        poll();
    }
};
