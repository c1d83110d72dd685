// Calls a handler of this page: its arguments go as {"Param0": …, "Param1": …} (the parameter classes'
// JSON names), or as form fields for handlers that take plain values; the antiforgery token goes in a header.
function callHandler(handler, values, asForm) {
    const token = document.querySelector("input[name=__RequestVerificationToken]").value;
    const body = asForm ? new URLSearchParams(values) : JSON.stringify(Object.fromEntries(values.map((value, index) => ["Param" + index, value])));
    const headers = { "RequestVerificationToken": token };
    if (!asForm) headers["Content-Type"] = "application/json";
    return fetch("?handler=" + handler, { method: "POST", headers: headers, body: body }).then(response => {
        if (!response.ok) throw new Error(handler + " answered " + response.status);
        return response.text().then(text => text ? JSON.parse(text) : null);
    });
}

// Shows the thumbnails of an exam, each linking to its image.
function showExam(examId) {
    return callHandler("GetAllImages", { examId: examId }, true).then(images => {
        const gallery = document.getElementById("gallery");
        gallery.replaceChildren();
        for (const image of images) {
            const figure = document.getElementById("gallery-image").content.cloneNode(true);
            figure.querySelector("a").href = image.ImageSrc;
            figure.querySelector("img").src = image.ThumbnailSrc;
            gallery.appendChild(figure);
        }
    });
}
