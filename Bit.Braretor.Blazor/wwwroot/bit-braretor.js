// Browser side of Bit.Braretor.Blazor (BraretorBrowserImageInterop imports this module):
// canvas painting, the canvas' pointer and wheel plumbing, the capability probe, browser codecs,
// download, clipboard and text drawing. Importing it also installs globalThis.BitBraretorPixels, which the
// WebAssembly build calls through [JSImport].

const toImageData = (rgba, width, height) =>
    new ImageData(new Uint8ClampedArray(rgba.buffer, rgba.byteOffset, width * height * 4), width, height);

function canvasOf(width, height) {
    const canvas = document.createElement('canvas');
    canvas.width = width;
    canvas.height = height;
    return canvas;
}

/** Draws RGBA pixels into the canvas, resizing its bitmap to the image. */
export function paint(canvas, rgba, width, height) {
    if (!canvas || !rgba) return;
    if (canvas.width !== width) canvas.width = width;
    if (canvas.height !== height) canvas.height = height;
    canvas.getContext('2d').putImageData(toImageData(rgba, width, height), 0, 0);
}

/** The element's layout rectangle in viewport pixels. */
export function getElementMetrics(element) {
    if (!element || !element.getBoundingClientRect) return null;
    const r = element.getBoundingClientRect();
    return { left: r.left, top: r.top, width: r.width, height: r.height };
}

const hosts = new WeakMap();

/**
 * Keeps touch drags on the canvas host from scrolling the page, captures the pointer of a drag,
 * and reports its moves and wheel zooms to .NET. While a move is on its way, newer moves replace
 * the waiting one, so a slow connection gets the latest position instead of a backlog.
 */
export function suppressTouchScrolling(host, dotNetRef) {
    if (!host || hosts.has(host)) return;
    const state = { touchAction: host.style.touchAction, waiting: null, sending: false };
    const send = async () => {
        state.sending = true;
        while (state.waiting) {
            const args = state.waiting;
            state.waiting = null;
            try {
                await dotNetRef.invokeMethodAsync('OnDragPointerMove', ...args);
            } catch {
                state.waiting = null;
            }
        }
        state.sending = false;
    };
    state.down = e => {
        if (e.button === 0) {
            try { host.setPointerCapture(e.pointerId); } catch { /* the pointer is gone already */ }
        }
    };
    state.move = e => {
        if (!host.hasPointerCapture(e.pointerId)) return;
        state.waiting = [e.pointerId, e.clientX, e.clientY, e.shiftKey, e.altKey, e.ctrlKey, e.pointerType, e.pressure];
        if (!state.sending) send();
    };
    state.wheel = e => {
        e.preventDefault();
        const r = host.getBoundingClientRect();
        const delta = e.deltaMode === 1 ? e.deltaY * 16 : e.deltaY;
        dotNetRef.invokeMethodAsync('OnWheelZoom', Math.exp(-delta / 500), e.clientX - r.left, e.clientY - r.top).catch(() => { });
    };
    host.style.touchAction = 'none';
    host.addEventListener('pointerdown', state.down);
    host.addEventListener('pointermove', state.move);
    host.addEventListener('wheel', state.wheel, { passive: false });
    hosts.set(host, state);
}

export function restoreTouchScrolling(host) {
    const state = host && hosts.get(host);
    if (!state) return;
    host.removeEventListener('pointerdown', state.down);
    host.removeEventListener('pointermove', state.move);
    host.removeEventListener('wheel', state.wheel);
    host.style.touchAction = state.touchAction;
    hosts.delete(host);
}

/** What this browser can decode and encode, and whether it can write images to the clipboard. */
export function probe() {
    const canvas = canvasOf(1, 1);
    const encodable = ['image/png', 'image/jpeg', 'image/webp', 'image/avif']
        .filter(type => canvas.toDataURL(type).startsWith('data:' + type));
    const decodable = ['image/png', 'image/jpeg', 'image/gif', 'image/bmp', 'image/webp', 'image/x-icon', 'image/avif'];
    return { decodable, encodable, clipboardWrite: !!(navigator.clipboard && navigator.clipboard.write && window.ClipboardItem) };
}

/** Encodes RGBA pixels with the canvas; null when the browser does not write that type. */
export async function encode(rgba, width, height, mimeType, quality) {
    const canvas = canvasOf(width, height);
    canvas.getContext('2d').putImageData(toImageData(rgba, width, height), 0, 0);
    const blob = await new Promise(resolve => canvas.toBlob(resolve, mimeType, quality ?? undefined));
    return blob && blob.type === mimeType ? new Uint8Array(await blob.arrayBuffer()) : null;
}

/** Saves a .NET stream as a file. */
export async function download(streamRef, fileName, mimeType) {
    const blob = new Blob([await streamRef.arrayBuffer()], { type: mimeType });
    const url = URL.createObjectURL(blob);
    const anchor = document.createElement('a');
    anchor.href = url;
    anchor.download = fileName;
    anchor.style.display = 'none';
    document.body.appendChild(anchor);
    anchor.click();
    anchor.remove();
    setTimeout(() => URL.revokeObjectURL(url), 10000);
}

export async function copyToClipboard(streamRef, mimeType) {
    const blob = streamRef.arrayBuffer().then(buffer => new Blob([buffer], { type: mimeType }));
    await navigator.clipboard.write([new ClipboardItem({ [mimeType]: blob })]);
}

/** The first image on the clipboard, as bytes; empty when there is none. */
export async function readClipboardImage() {
    if (navigator.clipboard && navigator.clipboard.read) {
        for (const item of await navigator.clipboard.read()) {
            const type = item.types.find(t => t.startsWith('image/'));
            if (type) return new Uint8Array(await (await item.getType(type)).arrayBuffer());
        }
    }
    return new Uint8Array(0);
}

/**
 * Draws text with the browser's fonts into a box just large enough for it: lines break at
 * newlines and, with a maximum width, between words. Returns the box size and its RGBA pixels.
 */
export function rasterizeText(text, font, color, maxWidth, letterSpacing, lineHeight, align) {
    const measure = canvasOf(1, 1).getContext('2d');
    const setUp = context => {
        context.font = font;
        if (letterSpacing) context.letterSpacing = letterSpacing + 'px';
    };
    setUp(measure);
    const lines = [];
    for (const paragraph of String(text).split('\n')) {
        let line = '';
        for (const word of paragraph.split(' ')) {
            const next = line ? line + ' ' + word : word;
            if (maxWidth > 0 && line && measure.measureText(next).width > maxWidth) {
                lines.push(line);
                line = word;
            } else {
                line = next;
            }
        }
        lines.push(line);
    }
    const size = parseFloat(/(\d+(\.\d+)?)px/.exec(font)?.[1] ?? '16');
    const step = size * (lineHeight || 1.2);
    const widest = Math.max(...lines.map(line => measure.measureText(line).width));
    const width = Math.max(1, Math.ceil(maxWidth > 0 ? Math.max(maxWidth, widest) : widest));
    const height = Math.max(1, Math.ceil(step * lines.length));
    const canvas = canvasOf(width, height);
    const context = canvas.getContext('2d');
    setUp(context);
    context.fillStyle = color;
    context.textBaseline = 'middle';
    context.textAlign = align === 'center' || align === 'right' ? align : 'left';
    const x = align === 'center' ? width / 2 : align === 'right' ? width : 0;
    lines.forEach((line, index) => context.fillText(line, x, step * (index + 0.5)));
    return { width, height, pixels: new Uint8Array(context.getImageData(0, 0, width, height).data.buffer) };
}

// Pixels staged for the WebAssembly build: .NET hands over a memory view, the browser works on a
// copy, and .NET reads the result back and releases it.
const staged = new Map();
let nextId = 1;

function redraw(entry, source, width, height) {
    const canvas = canvasOf(width, height);
    const context = canvas.getContext('2d');
    context.drawImage(source, 0, 0, width, height);
    entry.data = new Uint8Array(context.getImageData(0, 0, width, height).data.buffer);
    entry.width = width;
    entry.height = height;
}

globalThis.BitBraretorPixels = {
    stage(view, width, height) {
        const id = nextId++;
        staged.set(id, { data: view.slice(), width, height });
        return id;
    },
    async scale(id, width, height) {
        const entry = staged.get(id);
        const source = canvasOf(entry.width, entry.height);
        source.getContext('2d').putImageData(toImageData(entry.data, entry.width, entry.height), 0, 0);
        redraw(entry, source, width, height);
    },
    async decode(id, mimeType, autoOrient, maxWidth, maxHeight, maxPixels, sourceWidth, sourceHeight, resizeRequired) {
        const entry = staged.get(id);
        const bitmap = await createImageBitmap(new Blob([entry.data], { type: mimeType }), { imageOrientation: autoOrient ? 'from-image' : 'none' });
        let width = bitmap.width, height = bitmap.height;
        const scale = Math.min(1, maxWidth / width, maxHeight / height, Math.sqrt(maxPixels / (width * height)));
        if (resizeRequired && scale < 1) {
            width = Math.max(1, Math.round(width * scale));
            height = Math.max(1, Math.round(height * scale));
        }
        redraw(entry, bitmap, width, height);
        bitmap.close();
    },
    width: id => staged.get(id)?.width ?? 0,
    height: id => staged.get(id)?.height ?? 0,
    length: id => staged.get(id)?.data.length ?? 0,
    read(id, view) {
        view.set(staged.get(id).data);
        staged.delete(id);
    },
    release(id) {
        staged.delete(id);
    },
};
