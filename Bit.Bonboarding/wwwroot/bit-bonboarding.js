// Browser side of Bit.Bonboarding: finds and measures step targets, waits for them, follows
// scrolling and resizing, keeps focus in the popover, reports keys and advance triggers, and
// reads and writes tour records in web storage. Sessions are keyed by id; every report of a
// step carries the activation number it was started with, so .NET can drop stale ones.

const sessions = new Map();
const beacons = new Map();
let diagnostics = false;
let sequence = 0;

const FOCUSABLE = 'a[href],button:not([disabled]),input:not([disabled]),select:not([disabled]),textarea:not([disabled]),[tabindex]:not([tabindex="-1"])';

function log(...args) {
    if (diagnostics) console.debug('[bit-bonboarding]', ...args);
}

function environment() {
    const media = q => window.matchMedia ? window.matchMedia(q).matches : false;
    return {
        reducedMotion: media('(prefers-reduced-motion: reduce)'),
        rightToLeft: getComputedStyle(document.documentElement).direction === 'rtl',
        viewport: { width: window.innerWidth, height: window.innerHeight },
        coarsePointer: media('(pointer: coarse)')
    };
}

export function initialize(options) {
    diagnostics = !!(options && options.enableJsDiagnostics);
    return environment();
}

function call(session, method, ...args) {
    if (!session.ref) return;
    session.ref.invokeMethodAsync(method, session.id, ...args).catch(e => log(method, e));
}

export function attach(id, ref) {
    const session = sessions.get(id) || { id };
    session.ref = ref;
    if (!session.onKey) {
        session.onKey = e => onKey(session, e);
        document.addEventListener('keydown', session.onKey, true);
    }
    sessions.set(id, session);
}

export function detach(id) {
    const session = sessions.get(id);
    if (!session) return;
    deactivateStep(id);
    document.removeEventListener('keydown', session.onKey, true);
    session.popoverObserver?.disconnect();
    sessions.delete(id);
}

// Finds the element a descriptor names: { kind: 'Selector' | 'Element' | 'None', selector, element }.
function resolve(descriptor) {
    if (!descriptor || descriptor.kind === 'None') return { element: null, issue: 'none' };
    if (descriptor.kind === 'Element') {
        const element = descriptor.element instanceof Element ? descriptor.element : null;
        return { element, issue: element ? (isVisible(element) ? null : 'hidden') : 'none' };
    }
    let matches;
    try {
        matches = Array.from(document.querySelectorAll(descriptor.selector));
    } catch {
        return { element: null, issue: 'invalid-selector', invalid: descriptor.selector };
    }
    if (matches.length === 0) return { element: null, issue: 'none' };
    const visible = matches.find(isVisible);
    return visible ? { element: visible, issue: null } : { element: null, issue: 'hidden' };
}

function isVisible(element) {
    if (!element.isConnected) return false;
    const rect = element.getBoundingClientRect();
    if (rect.width <= 0 && rect.height <= 0) return false;
    const style = getComputedStyle(element);
    return style.visibility !== 'hidden' && style.display !== 'none';
}

function rectOf(element) {
    const r = element.getBoundingClientRect();
    return { x: r.left, y: r.top, width: r.width, height: r.height };
}

function geometry(session) {
    const act = session.act;
    const target = session.target && isVisible(session.target) ? session.target : null;
    const popover = session.popover;
    return {
        found: !!target,
        target: target ? rectOf(target) : { x: 0, y: 0, width: 0, height: 0 },
        viewport: { x: 0, y: 0, width: document.documentElement.clientWidth || window.innerWidth, height: document.documentElement.clientHeight || window.innerHeight },
        popover: popover && popover.isConnected ? { width: popover.offsetWidth, height: popover.offsetHeight } : { width: 0, height: 0 },
        targetVisible: !!target,
        sequence: ++sequence,
        activation: act ? act.activation : 0,
        popoverRadius: popover && popover.isConnected ? parseFloat(getComputedStyle(popover).borderTopLeftRadius) || null : null,
        invalidSelector: session.invalid || null,
        targetIssue: target ? null : (session.issue || 'none')
    };
}

// Reports the geometry once per frame, and only when it changed.
function schedule(session) {
    if (session.frame || !session.act) return;
    session.frame = requestAnimationFrame(() => {
        session.frame = 0;
        if (!session.act) return;
        if (session.target && !session.target.isConnected) {
            lost(session);
            return;
        }
        const g = geometry(session);
        const key = JSON.stringify([g.found, g.target, g.viewport, g.popover]);
        if (key === session.lastKey) return;
        session.lastKey = key;
        call(session, 'OnGeometryChanged', g);
    });
}

function scrollTo(session, element) {
    const act = session.act;
    const mode = act.scroll;
    if (mode === 'none') return;
    const r = element.getBoundingClientRect();
    const pad = act.scrollPadding || 0;
    const inView = r.top >= pad && r.left >= 0 && r.bottom <= window.innerHeight - pad && r.right <= window.innerWidth;
    if (inView && mode !== 'always') return;
    const reduced = window.matchMedia && window.matchMedia('(prefers-reduced-motion: reduce)').matches;
    const behavior = reduced || mode === 'instant' ? 'instant' : mode === 'auto' ? 'auto' : 'smooth';
    element.scrollIntoView({ behavior, block: 'center', inline: 'nearest' });
}

function track(session, element) {
    session.target = element;
    session.issue = null;
    session.invalid = null;
    stopWaiting(session);
    scrollTo(session, element);
    session.targetObserver?.disconnect();
    session.targetObserver = new ResizeObserver(() => schedule(session));
    session.targetObserver.observe(element);
    // A removed target is noticed on the next mutation of the page.
    session.domObserver?.disconnect();
    session.domObserver = new MutationObserver(() => { if (!element.isConnected || !isVisible(element)) schedule(session); });
    session.domObserver.observe(document.body, { childList: true, subtree: true, attributes: true, attributeFilter: ['class', 'style', 'hidden'] });
}

// Target gone: a replacement matching the same selector is taken silently, else .NET is told.
function lost(session) {
    const act = session.act;
    const found = resolve(act.target);
    if (found.element) {
        track(session, found.element);
        schedule(session);
        return;
    }
    session.target = null;
    session.issue = found.issue;
    session.invalid = found.invalid;
    session.targetObserver?.disconnect();
    session.domObserver?.disconnect();
    call(session, 'OnTargetLost', act.activation, found.issue);
    if (act.waitForTarget) wait(session);
}

// Polls for the target until it appears; the timeout is reported once.
function wait(session) {
    const act = session.act;
    stopWaiting(session);
    session.waitTimer = setInterval(() => {
        const found = resolve(act.target);
        if (found.element) {
            track(session, found.element);
            session.lastKey = null;
            schedule(session);
        }
    }, 150);
    if (act.waitTimeoutMs > 0 && !session.timedOut) {
        session.timeout = setTimeout(() => {
            session.timedOut = true;
            call(session, 'OnWaitTimedOut', act.activation, session.issue || 'none');
        }, act.waitTimeoutMs);
    }
}

function stopWaiting(session) {
    clearInterval(session.waitTimer);
    clearTimeout(session.timeout);
    session.waitTimer = 0;
    session.timeout = 0;
}

function installAdvance(session) {
    const trigger = session.act.advanceOn;
    if (!trigger || !trigger.eventName) return;
    const since = performance.now();
    session.onAdvance = e => {
        if (performance.now() - since < (trigger.delayMs || 0)) return;
        const host = trigger.selector ? document.querySelector(trigger.selector) : session.target;
        if (!host || !(e.target instanceof Node) || !host.contains(e.target)) return;
        if (trigger.matchSelector && !(e.target instanceof Element && e.target.closest(trigger.matchSelector))) return;
        call(session, 'OnAdvanceTriggered', session.act.activation);
    };
    document.addEventListener(trigger.eventName, session.onAdvance, true);
}

export function activateStep(act) {
    const session = sessions.get(act.sessionId) || { id: act.sessionId };
    sessions.set(act.sessionId, session);
    deactivateStep(act.sessionId);
    session.act = act;
    session.timedOut = false;
    session.lastKey = null;
    session.onViewport = () => schedule(session);
    window.addEventListener('scroll', session.onViewport, { capture: true, passive: true });
    window.addEventListener('resize', session.onViewport, { passive: true });

    const found = resolve(act.target);
    if (found.element) {
        track(session, found.element);
    } else {
        session.target = null;
        session.issue = found.issue;
        session.invalid = found.invalid;
        if (act.target && act.target.kind !== 'None' && act.waitForTarget) wait(session);
    }
    installAdvance(session);
    const g = geometry(session);
    session.lastKey = JSON.stringify([g.found, g.target, g.viewport, g.popover]);
    log('activate', act, g);
    return g;
}

export function deactivateStep(id) {
    const session = sessions.get(id);
    if (!session) return;
    stopWaiting(session);
    cancelAnimationFrame(session.frame);
    session.frame = 0;
    session.targetObserver?.disconnect();
    session.domObserver?.disconnect();
    if (session.onViewport) {
        window.removeEventListener('scroll', session.onViewport, { capture: true });
        window.removeEventListener('resize', session.onViewport);
    }
    if (session.onAdvance && session.act?.advanceOn) {
        document.removeEventListener(session.act.advanceOn.eventName, session.onAdvance, true);
    }
    session.onAdvance = null;
    session.target = null;
    session.act = null;
}

export function measure(id) {
    const session = sessions.get(id);
    return session ? geometry(session) : { found: false, target: { x: 0, y: 0, width: 0, height: 0 }, viewport: { x: 0, y: 0, width: window.innerWidth, height: window.innerHeight }, popover: { width: 0, height: 0 } };
}

export function setPopover(id, element, trapFocus) {
    const session = sessions.get(id);
    if (!session) return;
    session.popoverObserver?.disconnect();
    session.popover = element || null;
    session.trapFocus = trapFocus !== false;
    if (session.popover) {
        session.popoverObserver = new ResizeObserver(() => schedule(session));
        session.popoverObserver.observe(session.popover);
    }
    session.lastKey = null;
    schedule(session);
}

export function captureFocus(id) {
    const session = sessions.get(id);
    if (session) session.restoreTo = document.activeElement;
}

export function restoreFocus(id) {
    const session = sessions.get(id);
    const element = session && session.restoreTo;
    if (element && element.isConnected && typeof element.focus === 'function') element.focus({ preventScroll: true });
    if (session) session.restoreTo = null;
}

// Focuses the element marked data-bonboarding-autofocus (or the first focusable inside it),
// else the popover itself.
export function focusPopover(id) {
    const popover = sessions.get(id)?.popover;
    if (!popover || !popover.isConnected) return;
    const marked = popover.querySelector('[data-bonboarding-autofocus]:not([data-bonboarding-autofocus="false"])');
    const target = marked ? (marked.matches(FOCUSABLE) ? marked : marked.querySelector(FOCUSABLE) || marked) : popover;
    target.focus({ preventScroll: true });
}

export function focusTarget(descriptor) {
    const element = resolve(descriptor).element;
    if (element) element.focus({ preventScroll: false });
}

function onKey(session, e) {
    const act = session.act;
    const popover = session.popover;
    if (!act) return;
    const inside = popover && popover.contains(document.activeElement);
    const free = document.activeElement === document.body || document.activeElement === null;
    if (e.key === 'Tab' && inside && session.trapFocus) {
        const items = Array.from(popover.querySelectorAll(FOCUSABLE)).filter(isVisible);
        if (items.length === 0) { e.preventDefault(); return; }
        const first = items[0], last = items[items.length - 1];
        if (e.shiftKey && (document.activeElement === first || document.activeElement === popover)) { e.preventDefault(); last.focus(); }
        else if (!e.shiftKey && document.activeElement === last) { e.preventDefault(); first.focus(); }
        return;
    }
    if (e.key === 'Escape' && (inside || free)) {
        call(session, 'OnKey', { key: e.key, shiftKey: e.shiftKey });
    } else if ((e.key === 'ArrowLeft' || e.key === 'ArrowRight') && inside && act && act.keyboardNavigation) {
        e.preventDefault();
        call(session, 'OnKey', { key: e.key, shiftKey: e.shiftKey });
    }
}

function area(name) {
    try {
        return name === 'session' ? window.sessionStorage : window.localStorage;
    } catch {
        return null;
    }
}

export function storageGet(key, name) {
    try { return area(name)?.getItem(key) ?? null; } catch { return null; }
}

export function storageSet(key, value, name) {
    try { area(name)?.setItem(key, value); } catch (e) { log('storageSet', e); }
}

export function storageRemove(key, name) {
    try { area(name)?.removeItem(key); } catch (e) { log('storageRemove', e); }
}

export function storageKeys(prefix, name) {
    const storage = area(name);
    const keys = [];
    if (!storage) return keys;
    for (let i = 0; i < storage.length; i++) {
        const key = storage.key(i);
        if (key && key.startsWith(prefix)) keys.push(key);
    }
    return keys;
}

// Records written by other tabs arrive as 'storage' events; a cleared area has a null key.
export function watchStorage(ref, name) {
    const storage = area(name);
    window.addEventListener('storage', e => {
        if (e.storageArea !== storage) return;
        ref.invokeMethodAsync('OnStorageChanged', e.key).catch(err => log('OnStorageChanged', err));
    });
}

// A beacon is a small marker kept next to an element; position is e.g. 'top-end'.
export function attachBeacon(activation, element) {
    detachBeacon(activation.beaconId);
    const place = () => {
        const target = resolve(activation.target).element;
        element.hidden = !target;
        if (!target) return;
        const r = target.getBoundingClientRect();
        const [v, h] = (activation.position || 'top-end').split('-');
        const x = h === 'start' ? r.left : h === 'center' ? r.left + r.width / 2 : r.right;
        const y = v === 'bottom' ? r.bottom : v === 'center' ? r.top + r.height / 2 : r.top;
        element.style.position = 'fixed';
        element.style.left = `${x + (activation.offsetX || 0)}px`;
        element.style.top = `${y + (activation.offsetY || 0)}px`;
    };
    window.addEventListener('scroll', place, { capture: true, passive: true });
    window.addEventListener('resize', place, { passive: true });
    const timer = setInterval(place, 500);
    beacons.set(activation.beaconId, { place, timer });
    place();
}

export function detachBeacon(id) {
    const beacon = beacons.get(id);
    if (!beacon) return;
    window.removeEventListener('scroll', beacon.place, { capture: true });
    window.removeEventListener('resize', beacon.place);
    clearInterval(beacon.timer);
    beacons.delete(id);
}
