// Downloads for FileDownloadService: a file made from Base64 bytes, or a file at a URL.
function clickLink(href, fileName) {
    const link = document.createElement("a");
    link.href = href;
    link.download = fileName ?? "";
    document.body.appendChild(link);
    link.click();
    link.remove();
}

export function downloadByteArray(contentType, fileName, base64) {
    const text = atob(base64);
    const bytes = new Uint8Array(text.length);
    for (let i = 0; i < text.length; i++) {
        bytes[i] = text.charCodeAt(i);
    }
    const url = URL.createObjectURL(new Blob([bytes], { type: contentType }));
    clickLink(url, fileName);
    URL.revokeObjectURL(url);
}

export function downloadUrl(options) {
    clickLink(options.url, options.fileName);
}
