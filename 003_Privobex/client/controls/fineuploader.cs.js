var FineUploaderControl = {
    Init: function (o) {
        var uploader = new qq.FineUploader({
            element: document.getElementById(o.ContainerId),
            template: 'qq-template-otter',
            autoUpload: false,
            request: {
                endpoint: o.Endpoint,
                forceMultipart: false,
                paramsInBody: false
            },
            chunking: {
                enabled: !!o.PartSize,
                partSize: o.PartSize || 2000000
            }
        });

        $('#' + o.UploadButtonId).click(function () {
            var params = { Path: $('#' + o.PathControlId).val() || '' };
            var raftId = $('#' + o.RaftControlId).val();
            if (raftId)
                params.RaftId = raftId;
            uploader.setParams(params);
            uploader.uploadStoredFiles();
            return false;
        });
    }
};
