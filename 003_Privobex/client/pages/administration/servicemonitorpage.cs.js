function BmServiceMonitorPage(o) {
    var model = {
        serviceName: o.serviceName,
        serviceStatus: ko.observable('loading...'),
        errorText: ko.observable(''),
        taskRunners: ko.observableArray([]),
        run: function (runner) {
            $.post(runner.RunUrl);
        }
    };

    function update() {
        $.ajax({ url: o.liveOutputUrl, cache: false, dataType: 'json' }).done(function (data) {
            model.serviceStatus(data.ServiceStatus);
            model.errorText(data.ErrorText || '');
            model.taskRunners(data.TaskRunners || []);
            var $output = $('.live-output');
            $.each(data.ServiceOutput || [], function (i, m) {
                $('<div>').addClass(m.MessageClasses).text(m.MessageText).appendTo($output);
            });
        }).fail(function (xhr) {
            model.errorText(xhr.responseText || xhr.statusText);
        }).always(function () {
            setTimeout(update, 3000);
        });
    }

    ko.applyBindings(model, $('.service-monitor')[0]);
    update();
}
