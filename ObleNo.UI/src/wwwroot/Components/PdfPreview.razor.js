// Module for PdfPreviewInterop: shows the PDF bytes in the iframe through a blob URL, which is
// returned so that release can revoke it.
export function show(frame, bytes) {
    const url = URL.createObjectURL(new Blob([bytes], { type: "application/pdf" }));
    frame.src = url;
    return url;
}

export function release(url) {
    URL.revokeObjectURL(url);
}
