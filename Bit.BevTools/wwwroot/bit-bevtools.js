// bit-bevtools.js: the browser side of BevTools. BevToolsPanel imports it and calls attach() once it is
// interactive; from then on this module reports what only the browser knows (page health, sockets,
// responsiveness, errors, calls from JS into .NET) to the panel's [JSInvokable] methods, and answers
// its requests (copy, download, highlight, accessibility check, storage read).

const state = {
    dotnet: null,
    options: {},
    timer: 0,
    targetId: null,
    jsErrors: [],
    jsErrorCount: 0,
    resourceLoadErrors: 0,
    cspViolations: 0,
    enhancedNavigations: 0,
    reconnectCount: 0,
    lastReconnect: null,
    frames: [],
    interactions: [],
    support: null,
    observers: [],
    listeners: [],
    sockets: new Map(),
    nextSocketId: 1,
    dotNetCalls: [],
    dotNetCallCount: 0,
    dotNetUnlisted: 0,
    findings: [],
    highlight: null,
};

/** Puts the stylesheet into the page once; true when it is there. */
export function prefetchStylesheet(href) {
    if (!document.querySelector(`link[data-bevtools][href="${href}"]`)) {
        const link = document.createElement('link');
        link.rel = 'stylesheet';
        link.href = href;
        link.setAttribute('data-bevtools', '');
        document.head.appendChild(link);
    }
    return true;
}

/** Starts the bridge for one panel; returns the id of this page. */
export function attach(dotnet, options) {
    detach();
    state.dotnet = dotnet;
    state.options = options || {};
    state.targetId = state.targetId || (crypto.randomUUID ? crypto.randomUUID() : String(Date.now()));

    const shortcut = parseShortcut(state.options.shortcut);
    listen(window, 'keydown', e => {
        if (shortcut && matches(e, shortcut)) {
            e.preventDefault();
            invoke('Toggle');
        } else if ((e.ctrlKey || e.metaKey) && e.key.toLowerCase() === 'k' && document.querySelector('.bev-panel')) {
            e.preventDefault();
            invoke('OpenPalette');
        } else if (['ArrowUp', 'ArrowDown', 'ArrowLeft', 'ArrowRight', 'Home', 'End'].includes(e.key)
            && e.target.closest && e.target.closest('[data-bevtools] [role=tree]')) {
            // The component tree moves its selection on these keys; a flag the panel renders would only hold back
            // the next key, so their scrolling is held back here, and Tab and typing keep theirs.
            e.preventDefault();
        }
    }, true);

    if (state.options.bridge !== false) {
        listen(window, 'error', e => {
            if (e.target && e.target !== window && (e.target.src || e.target.href)) {
                state.resourceLoadErrors++;
                return;
            }
            state.jsErrorCount++;
            state.jsErrors.push(cut(String(e.message || e.error || 'error')));
        }, true);
        listen(window, 'unhandledrejection', e => {
            state.jsErrorCount++;
            state.jsErrors.push(cut('Unhandled rejection: ' + String(e.reason && e.reason.message || e.reason)));
        });
        listen(document, 'securitypolicyviolation', () => state.cspViolations++);
        if (window.Blazor && typeof window.Blazor.addEventListener === 'function') {
            try { window.Blazor.addEventListener('enhancedload', () => state.enhancedNavigations++); } catch { }
        }
        if (state.options.sockets !== false) {
            watchSockets();
        }
        watchDotNetCalls();
        if (state.options.responsiveness !== false) {
            watchResponsiveness();
        }
        state.timer = setInterval(report, 2000);
        setTimeout(report, 50);
    }
    return state.targetId;
}

export function detach() {
    clearInterval(state.timer);
    state.timer = 0;
    for (const [target, type, handler, capture] of state.listeners) {
        target.removeEventListener(type, handler, capture);
    }
    state.listeners = [];
    for (const observer of state.observers) {
        try { observer.disconnect(); } catch { }
    }
    state.observers = [];
    removeHighlight();
    state.dotnet = null;
}

function listen(target, type, handler, capture) {
    target.addEventListener(type, handler, capture);
    state.listeners.push([target, type, handler, capture]);
}

function invoke(method, ...args) {
    if (!state.dotnet) {
        return Promise.resolve();
    }
    return state.dotnet.invokeMethodAsync(method, ...args).catch(() => { });
}

function parseShortcut(text) {
    if (!text) {
        return null;
    }
    const parts = text.split('+').map(p => p.trim().toLowerCase());
    return {
        key: parts[parts.length - 1],
        ctrl: parts.includes('ctrl') || parts.includes('control'),
        alt: parts.includes('alt'),
        shift: parts.includes('shift'),
        meta: parts.includes('meta') || parts.includes('cmd'),
    };
}

function matches(e, s) {
    // With Alt held, e.key may be a composed character (macOS), so the physical key is compared too.
    const key = (e.key || '').toLowerCase();
    const code = (e.code || '').toLowerCase();
    return e.ctrlKey === s.ctrl && e.altKey === s.alt && e.shiftKey === s.shift && e.metaKey === s.meta
        && (key === s.key || code === 'key' + s.key || code === s.key);
}

// ---- the periodic report ----

function report() {
    if (!state.dotnet) {
        return;
    }
    const memory = performance.memory;
    const navigation = performance.getEntriesByType ? performance.getEntriesByType('navigation')[0] : null;
    const reconnect = document.getElementById('components-reconnect-modal');
    let reconnectState = null;
    if (reconnect) {
        const shown = [...reconnect.classList].find(c => c.startsWith('components-reconnect-') && c !== 'components-reconnect-hide');
        reconnectState = shown ? shown.substring('components-reconnect-'.length) : 'hide';
        if (reconnectState === 'show' && state.lastReconnect !== 'show') {
            state.reconnectCount++;
        }
        state.lastReconnect = reconnectState;
    }
    const now = performance.now();
    const sockets = state.options.sockets === false ? null : [...state.sockets.values()].map(s => s.stats);
    // A closed socket is reported and then let go, but for the last few.
    [...state.sockets].filter(([, s]) => s.stats.closedAt).slice(0, -3).forEach(([socket]) => state.sockets.delete(socket));
    const report = {
        snapshot: {
            online: navigator.onLine,
            visibility: document.visibilityState,
            userAgent: navigator.userAgent,
            jsHeapUsedMb: memory ? memory.usedJSHeapSize / 1048576 : null,
            jsHeapLimitMb: memory ? memory.jsHeapSizeLimit / 1048576 : null,
            navigationLoadMs: navigation && navigation.loadEventEnd > 0 ? navigation.loadEventEnd : null,
            domContentLoadedMs: navigation && navigation.domContentLoadedEventEnd > 0 ? navigation.domContentLoadedEventEnd : null,
            resourceCount: performance.getEntriesByType ? performance.getEntriesByType('resource').length : null,
            targetId: state.targetId,
            responsiveness: state.support,
        },
        reconnectState,
        reconnectCount: state.reconnectCount,
        jsErrorCount: state.jsErrorCount,
        jsErrors: [],
        jsToDotNetCalls: state.dotNetCallCount,
        jsToDotNetUnlisted: state.dotNetUnlisted,
        jsToDotNet: [],
        enhancedNavigations: state.enhancedNavigations,
        resourceLoadErrors: state.resourceLoadErrors,
        cspViolations: state.cspViolations,
        sockets,
    };
    // One report stays within the 32 KB a message the app's hub takes: the errors and calls that do not fit wait for the next.
    const room = { left: 30 * 1024 - sizeOf(JSON.stringify(report)) };
    state.jsErrors.splice(20);
    report.jsErrors = fit(state.jsErrors, room);
    state.dotNetCalls.forEach(c => c.ageMs = now - c.end);
    report.jsToDotNet = fit(state.dotNetCalls, room);
    invoke('ReportBrowser', report);
    if (state.frames.length || state.interactions.length) {
        const frames = state.frames.splice(0).map(f => ({ ...f, ageMs: now - f.start }));
        const interactions = state.interactions.splice(0).map(i => ({ ...i, ageMs: now - i.start, processingStartAgeMs: now - i.processingStart, processingEndAgeMs: now - i.processingEnd }));
        invoke('ReportResponsiveness', frames, interactions, state.support);
    }
}

/** Takes from the front of list the items that fit in room.left bytes, leaving the rest in it. */
function fit(list, room) {
    let n = 0;
    while (n < list.length && (room.left -= sizeOf(JSON.stringify(list[n])) + 1) >= 0) n++;
    return list.splice(0, n);
}

/** Cuts a text to the panel's MaxStringLength, as its other texts are. */
function cut(text) {
    const max = state.options.maxStringLength || 2000;
    return text.length > max ? text.slice(0, max) + '…' : text;
}

// ---- WebSockets: a socket is seen from its first send after the bridge started ----

let socketsPatched = false;

function watchSockets() {
    if (socketsPatched || !window.WebSocket) {
        return;
    }
    socketsPatched = true;
    const send = WebSocket.prototype.send;
    WebSocket.prototype.send = function (data) {
        try { count(track(this), 'sent', data); } catch { }
        return send.call(this, data);
    };
}

function track(socket) {
    let entry = state.sockets.get(socket);
    if (entry) {
        return entry;
    }
    const url = String(socket.url || '');
    entry = {
        stats: {
            id: state.nextSocketId++,
            url: url.replace(/([?&](access_token|token|id)=)[^&]*/gi, '$1***'),
            protocol: socket.protocol || null,
            kind: url.includes('/_blazor') ? 'blazor-circuit' : 'websocket',
            observedFrom: Date.now(),
            openedAt: null,
            closedAt: null,
            closeCode: null,
            closeReason: null,
            sent: { count: 0, bytes: 0, maxBytes: 0 },
            received: { count: 0, bytes: 0, maxBytes: 0 },
            own: { count: 0, bytes: 0, maxBytes: 0 },
            messages: {},
            renderBatches: { count: 0, bytes: 0, maxBytes: 0, applyMs: 0, maxApplyMs: 0, pending: 0, bevTools: 0 },
            largest: [],
        },
    };
    state.sockets.set(socket, entry);
    socket.addEventListener('message', e => { try { count(entry, 'received', e.data); } catch { } });
    socket.addEventListener('close', e => {
        entry.stats.closedAt = Date.now();
        entry.stats.closeCode = e.code;
        entry.stats.closeReason = e.reason || null;
    });
    return entry;
}

function sizeOf(data) {
    if (typeof data === 'string') {
        return new Blob([data]).size;
    }
    return data && (data.byteLength ?? data.size) || 0;
}

function count(entry, direction, data) {
    const stats = entry.stats;
    const bytes = sizeOf(data);
    add(stats[direction], bytes);
    let kind = typeof data === 'string' ? 'text' : 'binary';
    if (typeof data === 'string' && data.endsWith('\u001e')) {
        // SignalR's JSON protocol: the hub method names the message.
        if (stats.kind === 'websocket') {
            stats.kind = 'signalr';
        }
        const target = /"target"\s*:\s*"([^"]+)"/.exec(data);
        kind = target ? target[1] : 'signalr';
    }
    const key = (direction === 'sent' ? '→ ' : '← ') + kind;
    add(stats.messages[key] || (stats.messages[key] = { count: 0, bytes: 0, maxBytes: 0 }), bytes);
    if (bytes >= 64 * 1024) {
        stats.largest.push({ at: Date.now(), direction, kind, bytes });
        stats.largest.sort((a, b) => b.bytes - a.bytes);
        stats.largest.length = Math.min(stats.largest.length, 10);
    }
}

function add(stat, bytes) {
    stat.count++;
    stat.bytes += bytes;
    stat.maxBytes = Math.max(stat.maxBytes, bytes);
}

// ---- calls from JS into .NET: through DotNet and the DotNetObjectReferences scripts hold (not the bridge's own) ----

let dotNetPatched = false;

function watchDotNetCalls() {
    const dotNet = window.DotNet;
    if (dotNetPatched || !dotNet || !dotNet.DotNetObject) {
        return;
    }
    dotNetPatched = true;
    const wrap = (target, name, isStatic) => {
        const inner = target[name];
        target[name] = function (...args) {
            if (this === state.dotnet) {
                return inner.apply(this, args);
            }
            const start = performance.now();
            const done = error => {
                state.dotNetCallCount++;
                if (state.dotNetCalls.length >= 200) {
                    state.dotNetUnlisted++;
                    return;
                }
                const end = performance.now();
                state.dotNetCalls.push({ method: String(isStatic ? args[0] + '.' + args[1] : args[0]), args: Math.max(0, args.length - (isStatic ? 2 : 1)), durationMs: end - start, success: error === undefined, error: error && cut(error), end });
            };
            try {
                const result = inner.apply(this, args);
                if (result && typeof result.then === 'function') {
                    result.then(() => done(), e => done(String(e && e.message || e)));
                } else {
                    done();
                }
                return result;
            } catch (e) {
                done(String(e && e.message || e));
                throw e;
            }
        };
    };
    for (const name of ['invokeMethod', 'invokeMethodAsync']) {
        wrap(dotNet.DotNetObject.prototype, name, false);
        wrap(dotNet, name, true);
    }
}

// ---- responsiveness: long frames and slow interactions ----

function watchResponsiveness() {
    const supported = (PerformanceObserver && PerformanceObserver.supportedEntryTypes) || [];
    state.support = {
        longAnimationFrame: supported.includes('long-animation-frame'),
        longTask: supported.includes('longtask'),
        eventTiming: supported.includes('event'),
    };
    observe(state.support.longAnimationFrame ? 'long-animation-frame' : state.support.longTask ? 'longtask' : null, entry => {
        state.frames.push({
            start: entry.startTime,
            durationMs: entry.duration,
            blockingMs: entry.blockingDuration ?? Math.max(0, entry.duration - 50),
            scripts: (entry.scripts || []).slice(0, 10).map(s => ({
                invoker: s.invoker || null,
                type: s.invokerType || null,
                source: s.sourceURL || null,
                fn: s.sourceFunctionName || null,
                durationMs: s.duration,
            })),
        });
    });
    observe(state.support.eventTiming ? 'event' : null, entry => {
        if (!entry.interactionId) {
            return;
        }
        const target = entry.target;
        state.interactions.push({
            start: entry.startTime,
            name: entry.name,
            durationMs: entry.duration,
            inputDelayMs: entry.processingStart - entry.startTime,
            processingMs: entry.processingEnd - entry.processingStart,
            presentationMs: entry.startTime + entry.duration - entry.processingEnd,
            processingStart: entry.processingStart,
            processingEnd: entry.processingEnd,
            target: target && target.tagName ? target.tagName.toLowerCase() + (target.id ? '#' + target.id : '') : null,
            interactionId: entry.interactionId,
        });
    }, { durationThreshold: 40 });
}

function observe(type, handle, extra) {
    if (!type) {
        return;
    }
    try {
        const observer = new PerformanceObserver(list => {
            for (const entry of list.getEntries()) {
                // The panel's own work is not the app's jank.
                if (entry.target && entry.target.closest && entry.target.closest('[data-bevtools]')) {
                    continue;
                }
                handle(entry);
            }
            if (state.frames.length > 200) state.frames.splice(0, state.frames.length - 200);
            if (state.interactions.length > 200) state.interactions.splice(0, state.interactions.length - 200);
        });
        observer.observe({ type, buffered: false, ...(extra || {}) });
        state.observers.push(observer);
    } catch { }
}

// ---- requests from the panel ----

export function focus(selector, preferOpener) {
    const element = document.querySelector(`[data-bevtools] ${selector}`) || (preferOpener ? document.querySelector('[data-bevtools] [data-bev-palette-opener]') : null);
    if (element && element.focus) {
        element.focus();
    }
}

export async function copy(text) {
    try {
        await navigator.clipboard.writeText(text);
        return true;
    } catch {
        const area = document.createElement('textarea');
        area.value = text;
        area.style.position = 'fixed';
        area.style.opacity = '0';
        document.body.appendChild(area);
        area.select();
        let ok = false;
        try { ok = document.execCommand('copy'); } catch { }
        area.remove();
        return ok;
    }
}

export function download(fileName, content, contentType) {
    try {
        const url = URL.createObjectURL(new Blob([content], { type: contentType || 'text/plain' }));
        const link = document.createElement('a');
        link.href = url;
        link.download = fileName;
        document.body.appendChild(link);
        link.click();
        link.remove();
        setTimeout(() => URL.revokeObjectURL(url), 1000);
        return true;
    } catch {
        return false;
    }
}

/** Outlines the element a component renders first; the hint comes from its render tree. */
export function highlight(hint, name, scroll) {
    removeHighlight();
    const element = findElement(hint);
    if (!element) {
        return false;
    }
    outline(element, name);
    if (scroll) {
        element.scrollIntoView({ block: 'center', behavior: 'smooth' });
    }
    return true;
}

function findElement(hint) {
    if (!hint || !hint.tag) {
        return null;
    }
    if (hint.id) {
        const byId = document.getElementById(hint.id);
        if (byId) {
            return byId;
        }
    }
    let selector = hint.tag.replace(/[^a-z0-9-]/gi, '');
    for (const cls of (hint.classes || []).slice(0, 3)) {
        selector += '.' + CSS.escape(cls);
    }
    const path = (hint.path || []).map(t => t.replace(/[^a-z0-9-]/gi, '')).filter(t => t);
    const candidates = [...document.querySelectorAll((path.length ? path.join(' ') + ' ' : '') + selector)]
        .concat([...document.querySelectorAll(selector)])
        .filter(e => !e.closest('[data-bevtools]'));
    const ordinal = Math.max(0, hint.ordinal || 0);
    return candidates[Math.min(ordinal, candidates.length - 1)] || null;
}

function outline(element, name) {
    const rect = element.getBoundingClientRect();
    const box = document.createElement('div');
    box.className = 'bev-highlight';
    box.style.left = rect.left + 'px';
    box.style.top = rect.top + 'px';
    box.style.width = rect.width + 'px';
    box.style.height = rect.height + 'px';
    const label = document.createElement('span');
    label.textContent = name || '';
    box.appendChild(label);
    document.body.appendChild(box);
    state.highlight = box;
    setTimeout(() => { if (state.highlight === box) removeHighlight(); }, 2500);
}

function removeHighlight() {
    if (state.highlight) {
        state.highlight.remove();
        state.highlight = null;
    }
}

export function highlightFinding(index, rule) {
    removeHighlight();
    const found = state.findings[index];
    if (!found || found.rule !== rule || !found.element.isConnected) {
        return false;
    }
    found.element.scrollIntoView({ block: 'center' });
    outline(found.element, rule);
    return true;
}

/** A few WCAG checks over the page (BevTools' own markup left out). */
export function checkAccessibility() {
    const findings = [];
    const add = (rule, wcag, message, element) => findings.push({ rule, wcag, message, element });
    const app = e => !e.closest('[data-bevtools]');
    const nameOf = e => (e.getAttribute('aria-label') || e.getAttribute('title') || e.textContent || '').trim()
        || (e.getAttribute('aria-labelledby') && document.getElementById(e.getAttribute('aria-labelledby'))?.textContent.trim());

    if (!document.documentElement.getAttribute('lang')) {
        add('html-lang', '3.1.1', 'The page does not declare its language.', document.documentElement);
    }
    for (const img of document.querySelectorAll('img:not([alt])')) {
        if (app(img)) add('image-alt', '1.1.1', 'Image without alt text.', img);
    }
    for (const button of document.querySelectorAll('button, [role=button]')) {
        if (app(button) && !nameOf(button) && !button.querySelector('img[alt]:not([alt=""])')) add('button-name', '4.1.2', 'Button without an accessible name.', button);
    }
    for (const link of document.querySelectorAll('a[href]')) {
        if (app(link) && !nameOf(link) && !link.querySelector('img[alt]:not([alt=""])')) add('link-name', '2.4.4', 'Link without text.', link);
    }
    for (const input of document.querySelectorAll('input:not([type=hidden]):not([type=button]):not([type=submit]), select, textarea')) {
        if (!app(input)) continue;
        const labelled = input.getAttribute('aria-label') || input.getAttribute('aria-labelledby') || input.getAttribute('title')
            || (input.id && document.querySelector(`label[for="${CSS.escape(input.id)}"]`)) || input.closest('label');
        if (!labelled) add('label', '1.3.1', 'Form field without a label.', input);
    }
    const ids = new Map();
    for (const element of document.querySelectorAll('[id]')) {
        if (!app(element)) continue;
        ids.set(element.id, (ids.get(element.id) || 0) + 1);
        if (ids.get(element.id) === 2) add('duplicate-id', '4.1.1', `The id "${element.id}" is used more than once.`, element);
    }
    let previous = 0;
    for (const heading of document.querySelectorAll('h1, h2, h3, h4, h5, h6')) {
        if (!app(heading)) continue;
        const level = Number(heading.tagName[1]);
        if (previous && level > previous + 1) add('heading-order', '1.3.1', `Heading level ${level} follows level ${previous}.`, heading);
        previous = level;
    }

    state.findings = findings.slice(0, 200);
    return state.findings.map(f => ({
        rule: f.rule,
        wcag: f.wcag,
        message: f.message,
        element: describe(f.element),
    }));
}

function describe(element) {
    let text = '<' + element.tagName.toLowerCase();
    if (element.id) text += ' id="' + element.id + '"';
    if (element.classList.length) text += ' class="' + [...element.classList].slice(0, 3).join(' ') + '"';
    return text + '>';
}

/** Local and session storage (values cut short), and what else the origin stores. */
export async function readStorage() {
    const read = store => {
        const items = [];
        try {
            for (let i = 0; i < store.length && i < 500; i++) {
                const key = store.key(i);
                const value = store.getItem(key) || '';
                items.push({ key, preview: value.length > 200 ? value.substring(0, 200) + '…' : value, size: key.length + value.length });
            }
        } catch { }
        return items;
    };
    const app = { indexedDb: null, caches: [], serviceWorkers: null, controller: null, usageBytes: null, quotaBytes: null, usageDetails: null, persisted: null, cookies: [], errors: [] };
    try {
        app.cookies = document.cookie ? document.cookie.split(';').map(c => c.trim()).filter(c => c).map(c => ({ name: c.split('=')[0], size: c.length })) : [];
    } catch (e) { app.errors.push('cookies: ' + e.message); }
    try {
        if (navigator.storage && navigator.storage.estimate) {
            const estimate = await navigator.storage.estimate();
            app.usageBytes = estimate.usage ?? null;
            app.quotaBytes = estimate.quota ?? null;
            app.usageDetails = estimate.usageDetails || null;
        }
        if (navigator.storage && navigator.storage.persisted) {
            app.persisted = await navigator.storage.persisted();
        }
    } catch (e) { app.errors.push('storage estimate: ' + e.message); }
    try {
        if (indexedDB.databases) {
            app.indexedDb = (await indexedDB.databases()).map(d => ({ name: d.name || '', version: d.version || 0 }));
        }
    } catch (e) { app.errors.push('IndexedDB: ' + e.message); }
    try {
        if (window.caches) {
            for (const name of await caches.keys()) {
                const cache = await caches.open(name);
                app.caches.push({ name, entries: (await cache.keys()).length });
            }
        }
    } catch (e) { app.errors.push('Cache storage: ' + e.message); }
    try {
        if (navigator.serviceWorker) {
            app.controller = navigator.serviceWorker.controller ? navigator.serviceWorker.controller.scriptURL : null;
            app.serviceWorkers = (await navigator.serviceWorker.getRegistrations()).map(r => ({
                scope: r.scope,
                active: r.active ? r.active.scriptURL : null,
                activeState: r.active ? r.active.state : null,
                waiting: r.waiting ? r.waiting.scriptURL : null,
                installing: r.installing ? r.installing.scriptURL : null,
            }));
        }
    } catch (e) { app.errors.push('Service workers: ' + e.message); }
    return { local: read(localStorage), session: read(sessionStorage), app };
}
