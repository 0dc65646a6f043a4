var ImportDatabasePage = {
    importDatabase: function (o) {
        var $error = $('#' + o.errorBlock);
        var $button = $('#' + o.importButton);

        function showError(xhr) {
            var title = /<title>([^<]*)<\/title>/i.exec(xhr.responseText || '');
            var text = title ? $('<div>').html(title[1]).text() : (xhr.responseText || xhr.statusText);
            $('#status').hide();
            $error.text(text).show();
            $button.show();
        }

        function waitForRestart() {
            $.ajax({ url: '/', cache: false }).done(function () {
                $('#upload-status').text('The database was imported.');
            }).fail(function () {
                setTimeout(waitForRestart, 2000);
            });
        }

        var data = new FormData();
        data.append('uploadType', $('#' + o.source).val());
        data.append('filename', $('#' + o.filename).val() || '');
        var file = $('#' + o.file)[0];
        if (file && file.files && file.files.length)
            data.append('file', file.files[0]);

        $error.hide();
        $button.hide();
        $('#upload-status').text('Uploading...');
        $('#status').show();

        $.ajax({
            type: 'POST',
            url: o.importUrl,
            data: data,
            processData: false,
            contentType: false,
            dataType: 'json',
            xhr: function () {
                var xhr = $.ajaxSettings.xhr();
                if (xhr.upload) {
                    xhr.upload.addEventListener('progress', function (e) {
                        if (e.lengthComputable)
                            $('#upload-status').text('Uploading... ' + Math.round(e.loaded * 100 / e.total) + '%');
                    });
                }
                return xhr;
            }
        }).done(function (result) {
            $('#upload-status').text('Restarting Otter to import the database...');
            $.ajax({ url: o.restartUrl, data: { path: result.filename }, cache: false })
                .done(function () { setTimeout(waitForRestart, 2000); })
                .fail(showError);
        }).fail(showError);
    }
};
