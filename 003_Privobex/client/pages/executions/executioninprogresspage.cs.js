var ExecutionInProgressPage = {
    Init: function (o) {
        var nextSeq = 0;
        var model = {
            detailsUrl: o.DetailsUrl,
            redirectUrl: o.RedirectUrl,
            cancelUrl: o.CancelUrl,
            state: ko.observable('Loading...'),
            startDate: ko.observable(''),
            duration: ko.observable(''),
            percentComplete: ko.observable(null),
            currentOperation: ko.observable(''),
            serviceError: ko.observable(''),
            isCanceled: ko.observable(false),
            showDebug: ko.observable(document.cookie.indexOf('ShowLiveDebug=N') < 0),
            log: ko.observableArray([])
        };
        model.showDebug.subscribe(function (value) {
            document.cookie = 'ShowLiveDebug=' + (value ? 'Y' : 'N') + '; path=/';
        });

        function update() {
            $.ajax({
                type: 'POST',
                url: o.UpdateUrl,
                dataType: 'json',
                data: { executionId: o.ExecutionId, minimumEntrySeq: nextSeq, showDebug: model.showDebug() }
            }).done(function (data) {
                var runState = { P: 'Pending', X: 'Executing', C: 'Completed' }[data.executionRunState] || data.executionRunState;
                model.state(runState + (data.isCanceled ? ' (canceled)' : ''));
                model.startDate(data.startDate || '');
                model.duration(data.duration || '');
                model.percentComplete(data.percentComplete);
                model.currentOperation(data.currentOperation || '');
                model.serviceError(data.serviceError || '');
                model.isCanceled(data.isCanceled);
                $.each(data.log || [], function (i, entry) { model.log.push(entry); });
                if (data.nextMinimumEntrySeq != null)
                    nextSeq = data.nextMinimumEntrySeq;

                if (data.executionRunState === 'C')
                    setTimeout(function () { window.location.href = o.DetailsUrl; }, 2000);
                else
                    setTimeout(update, 1000);
            }).fail(function (xhr) {
                model.serviceError(xhr.responseText || xhr.statusText);
                setTimeout(update, 5000);
            });
        }

        ko.applyBindings(model, $('.execution-in-progress')[0]);
        update();
    }
};
