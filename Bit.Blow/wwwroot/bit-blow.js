// The browser side of the Blow canvas (BlowInterop): measuring, hit tests, observers and input guards.

const downRects = new Map();
const lastMeasured = new WeakMap();

function rectOf(el) {
    const r = el.getBoundingClientRect();
    return { left: r.left, top: r.top, width: r.width, height: r.height };
}

function handleData(el) {
    if (!el) return null;
    return {
        nodeId: el.dataset.id ?? null,
        handleId: el.dataset.handleId ?? '',
        handleType: el.dataset.handleType ?? 'source',
        position: el.dataset.handlePos ?? 'bottom',
        connectableEnd: el.dataset.connectableEnd === 'false' ? false : null,
    };
}

function ownNodes(viewport) {
    return [...viewport.querySelectorAll('.bit-blow-node[data-id]')]
        .filter(n => n.closest('.bit-blow-viewport') === viewport);
}

export function getRect(el) {
    return el ? rectOf(el) : null;
}

export function paneRectsAtPointerDown(pane, pointerId) {
    const now = rectOf(pane);
    return { down: downRects.get(pointerId) ?? now, now };
}

export function measureNodes(viewport, zoom, changedOnly, include) {
    if (!viewport) return [];
    const z = zoom || 1;
    const forced = new Set(include ?? []);
    const result = [];
    for (const el of ownNodes(viewport)) {
        const id = el.dataset.id;
        const box = el.getBoundingClientRect();
        const handles = [];
        for (const h of el.querySelectorAll('.bit-blow-handle')) {
            if (h.closest('.bit-blow-node') !== el) continue;
            const r = h.getBoundingClientRect();
            handles.push({
                handleId: h.dataset.handleId ?? '',
                type: h.dataset.handleType ?? 'source',
                position: h.dataset.handlePos ?? 'bottom',
                offsetX: (r.left + r.width / 2 - box.left) / z,
                offsetY: (r.top + r.height / 2 - box.top) / z,
                connectableEnd: h.dataset.connectableEnd === 'false' ? false : null,
            });
        }
        const entry = { id, width: el.offsetWidth, height: el.offsetHeight, handles };
        const key = JSON.stringify(entry);
        if (changedOnly && lastMeasured.get(el) === key && !forced.has(id)) continue;
        lastMeasured.set(el, key);
        result.push(entry);
    }
    return result;
}

export function elementDataAtPoint(x, y, selector, pane) {
    for (const el of document.elementsFromPoint(x, y)) {
        const hit = el.closest(selector);
        if (hit && (!pane || pane.contains(hit))) return handleData(hit);
    }
    return null;
}

export function hoveredHandle(pane) {
    const hovered = pane ? pane.querySelectorAll('.bit-blow-handle:hover') : [];
    return hovered.length ? handleData(hovered[hovered.length - 1]) : null;
}

export function observeResize(pane, viewport, dotnetRef) {
    let last = null;
    let frame = 0;
    const report = () => {
        frame = 0;
        const r = rectOf(pane);
        if (last && last.left === r.left && last.top === r.top && last.width === r.width && last.height === r.height) return;
        last = r;
        dotnetRef.invokeMethodAsync('OnPaneResized', r).catch(() => { });
    };
    const schedule = () => { if (!frame) frame = requestAnimationFrame(report); };
    const paneObserver = new ResizeObserver(schedule);
    paneObserver.observe(pane);
    window.addEventListener('scroll', schedule, { capture: true, passive: true });
    window.addEventListener('resize', schedule, { passive: true });
    return {
        dispose() {
            paneObserver.disconnect();
            window.removeEventListener('scroll', schedule, { capture: true });
            window.removeEventListener('resize', schedule);
            if (frame) cancelAnimationFrame(frame);
        }
    };
}

function isEditable(el) {
    return !!el && (el.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(el.tagName));
}

export function installInteractionGuards(pane, noDragClass, noPanClass, noWheelClass, policy) {
    const p = policy ?? {};
    const deleteKeys = (p.deleteKeys ?? '').split('\u001F').filter(k => k);
    const onPointerDown = e => {
        downRects.set(e.pointerId, rectOf(pane));
        if (downRects.size > 16) downRects.delete(downRects.keys().next().value);
        // A press on an element that opts out of dragging or panning never reaches the canvas.
        if ((noDragClass && e.target.closest?.('.' + noDragClass) && e.target.closest('.bit-blow-node'))
            || (noPanClass && e.target.closest?.('.' + noPanClass))) {
            e.stopPropagation();
        }
    };
    const onWheel = e => {
        if (noWheelClass && e.target.closest?.('.' + noWheelClass)) {
            // The element scrolls itself; the canvas neither zooms nor pans.
            e.stopPropagation();
            return;
        }
        if (p.preventScrolling || p.panOnScroll || p.zoomOnScroll || e.ctrlKey) e.preventDefault();
    };
    const onKeyDown = e => {
        if (isEditable(e.target)) return;
        const mod = e.ctrlKey || e.metaKey;
        const key = e.key;
        if ((p.panKey && key === p.panKey)
            || (p.keyboardA11y && key.startsWith('Arrow'))
            || deleteKeys.includes(key)
            || (mod && p.selectAllKey && key.toLowerCase() === 'a')
            || (mod && p.historyKeys && /^[zy]$/i.test(key))
            || (mod && p.clipboardKeys && /^[cxvd]$/i.test(key))) {
            e.preventDefault();
        }
    };
    pane.addEventListener('pointerdown', onPointerDown);
    pane.addEventListener('wheel', onWheel, { passive: false });
    pane.addEventListener('keydown', onKeyDown);
    return {
        dispose() {
            pane.removeEventListener('pointerdown', onPointerDown);
            pane.removeEventListener('wheel', onWheel, { passive: false });
            pane.removeEventListener('keydown', onKeyDown);
        }
    };
}

export function setPointerCapture(el, pointerId) {
    try { el?.setPointerCapture(pointerId); } catch { /* the pointer is already gone */ }
}

export function releasePointerCapture(el, pointerId) {
    try { if (el?.hasPointerCapture(pointerId)) el.releasePointerCapture(pointerId); } catch { /* gone */ }
}

export function prefersReducedMotion() {
    return window.matchMedia?.('(prefers-reduced-motion: reduce)').matches ?? false;
}

export function focusElement(pane, kind, id) {
    if (!pane) return false;
    const selector = (kind === 'edge' ? '.bit-blow-edge' : '.bit-blow-node') + '[data-id="' + CSS.escape(id) + '"]';
    const el = pane.querySelector(selector);
    if (!el) return false;
    el.focus({ preventScroll: true });
    return document.activeElement === el;
}

export function isPointerFocus(pane, nodeId) {
    const el = pane?.querySelector('.bit-blow-node[data-id="' + CSS.escape(nodeId) + '"]');
    return !!el && el.matches(':hover');
}

export function keepFocus(pane) {
    if (pane && !pane.contains(document.activeElement)) pane.focus({ preventScroll: true });
}

export function isEditableFocused() {
    return isEditable(document.activeElement);
}
