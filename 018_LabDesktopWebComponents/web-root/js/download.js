// fentatiaDownload: hands a stream from the server to the browser as a file
// (saveAsFile) or opens it in a new tab (openInNewTab, e.g. a PDF report).
(function () {
    'use strict';
    async function blobOf(contentType, streamRef) {
        var buffer = await streamRef.arrayBuffer();
        return new Blob([buffer], { type: contentType || 'application/octet-stream' });
    }
    window.fentatiaDownload = {
        saveAsFile: async function (fileName, contentType, streamRef) {
            var url = URL.createObjectURL(await blobOf(contentType, streamRef));
            var a = document.createElement('a');
            a.href = url;
            a.download = fileName || 'download';
            document.body.appendChild(a);
            a.click();
            a.remove();
            setTimeout(function () { URL.revokeObjectURL(url); }, 60000);
        },
        openInNewTab: async function (fileName, contentType, streamRef) {
            var url = URL.createObjectURL(await blobOf(contentType, streamRef));
            var opened = window.open(url, '_blank');
            // A blocked pop-up still gets the file, as a download.
            if (!opened) {
                var a = document.createElement('a');
                a.href = url;
                a.download = fileName || 'download';
                document.body.appendChild(a);
                a.click();
                a.remove();
            }
            setTimeout(function () { URL.revokeObjectURL(url); }, 300000);
        }
    };
})();
