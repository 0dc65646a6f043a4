var AutoActivatePage = {
    Init: function (o) {
        var $status = $('#' + o.statusID);
        $.post(o.url).done(function (activated) {
            if (activated) {
                $status.text('Otter has been activated.');
            } else {
                $status.text('Otter could not be activated automatically. ')
                    .append($('<a>').attr('href', o.manualActivationUrl).text('Activate manually'));
            }
        }).fail(function (xhr) {
            $status.text('Activation failed: ' + (xhr.responseText || xhr.statusText) + ' ')
                .append($('<a>').attr('href', o.manualActivationUrl).text('Activate manually'));
        });
    }
};
