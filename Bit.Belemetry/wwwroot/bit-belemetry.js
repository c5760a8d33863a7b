// Browser side of Bit.Belemetry: keeps the page's consent, session and user ids, records the
// page's errors and page views for the diagnostics timeline, relays logs to .NET through the
// attached DotNetObjectReference, sends stored requests, and saves support bundles.
// One instance per page: repeated imports share the state below.

const ERRORS = 1, PAGE_VIEWS = 2, USER_TRACKING = 64, LOGS = 128;
const CONSENT_KEY = 'bit-belemetry:consent';
const SESSION_KEY = 'bit-belemetry:session';

const state = {
    started: false,
    config: null,
    consent: 0,
    decided: false,
    sessionId: null,
    pseudoId: null,
    userId: null,
    attachments: new Map(),
    nextAttachment: 1,
    events: [],
    seq: 0,
    dropped: {},
    logs: [],
    timer: 0,
};

export function isStarted() {
    return state.started;
}

export function start(config) {
    state.config = config || {};
    if (state.started) return;
    state.started = true;
    const consent = state.config.consent || {};
    const stored = consent.persist ? readJson(localStorage, CONSENT_KEY) : null;
    if (stored && stored.v === 1) {
        state.consent = stored.features | 0;
        state.decided = true;
    } else {
        // Global Privacy Control counts as a refusal until the user decides otherwise.
        const gpc = consent.honorGlobalPrivacyControl && navigator.globalPrivacyControl === true;
        state.consent = gpc ? 0 : (consent.default | 0);
    }
    state.sessionId = sessionStorage.getItem(SESSION_KEY) || newId(16);
    sessionStorage.setItem(SESSION_KEY, state.sessionId);
    if (granted(USER_TRACKING)) state.pseudoId = localStorage.getItem('bit-belemetry:pseudo') || newId(16);

    addEventListener('error', e => onError(e.error, e.message));
    addEventListener('unhandledrejection', e => onError(e.reason, String(e.reason)));
    addEventListener('popstate', pageView);
    addEventListener('pagehide', drainForUnload);
    pageView();
    const interval = (state.config.batch && state.config.batch.flushIntervalMs) || 5000;
    state.timer = setInterval(flush, interval);
}

export function attachDotNet(ref, capabilities) {
    const id = state.nextAttachment++;
    state.attachments.set(id, { ref, caps: capabilities || {} });
    return id;
}

export function detachDotNet(id) {
    state.attachments.delete(id);
}

export function getContext() {
    return { consent: state.consent, decided: state.decided, sessionId: state.sessionId, pseudoId: state.pseudoId, userId: state.userId };
}

export function setConsent(features) {
    state.consent = features | 0;
    state.decided = true;
    if (state.config && state.config.consent && state.config.consent.persist) {
        localStorage.setItem(CONSENT_KEY, JSON.stringify({ v: 1, features: state.consent, time: Date.now() }));
    }
    if (!granted(USER_TRACKING)) {
        state.pseudoId = null;
        state.userId = null;
        localStorage.removeItem('bit-belemetry:pseudo');
    } else if (!state.pseudoId) {
        state.pseudoId = newId(16);
        localStorage.setItem('bit-belemetry:pseudo', state.pseudoId);
    }
    // What is no longer granted leaves the page's timeline and queue at once.
    state.events = state.events.filter(e => granted(e.feature));
    state.logs = state.logs.filter(l => granted(l.feature));
    notify();
}

export function setUser(userId) {
    state.userId = granted(USER_TRACKING) ? (userId || null) : null;
    notify();
}

export async function sendRequests(requests) {
    for (const request of requests || []) {
        const headers = Object.assign({ 'Content-Type': request.contentType }, request.headers || {});
        if (request.contentEncoding) headers['Content-Encoding'] = request.contentEncoding;
        try {
            await fetch(request.url, { method: 'POST', headers, body: fromBase64(request.body), keepalive: true });
        } catch {
            count('send_failed');
        }
    }
}

export function getDiagnostics() {
    const brands = navigator.userAgentData ? navigator.userAgentData.brands.map(b => `${b.brand} ${b.version}`) : [];
    return {
        events: state.events.filter(e => granted(e.feature)),
        dropped: state.dropped,
        resource: {
            'browser.brands': brands,
            'browser.platform': navigator.userAgentData ? navigator.userAgentData.platform : navigator.platform,
            'browser.mobile': navigator.userAgentData ? navigator.userAgentData.mobile : false,
            'browser.language': navigator.language,
        },
    };
}

export function getDiagnosticsStream() {
    return new TextEncoder().encode(JSON.stringify(getDiagnostics()));
}

export async function downloadFile(name, data) {
    // A server circuit streams the bytes (DotNetStreamReference); elsewhere they come as an array.
    const bytes = data instanceof Uint8Array ? data : new Uint8Array(await data.arrayBuffer());
    const url = URL.createObjectURL(new Blob([bytes], { type: 'application/zip' }));
    const link = document.createElement('a');
    link.href = url;
    link.download = name;
    document.body.appendChild(link);
    link.click();
    link.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
}

function granted(feature) {
    return feature !== 0 && (state.consent & feature) === feature;
}

function onError(error, fallback) {
    const type = (error && error.name) || 'Error';
    const message = (error && error.message) || fallback || '';
    const stack = error && error.stack ? String(error.stack) : null;
    const ignored = (state.config.errors && state.config.errors.ignoreMessages) || [];
    if (ignored.some(text => message.includes(text))) return;
    record({ cat: 'exception', name: type, sev: 17, outcome: 'failure', feature: ERRORS, exc: { type, message, stack } });
    if (granted(ERRORS)) {
        queueLog({
            time: Date.now(), severityNumber: 17, severityText: 'ERROR', body: message, eventName: 'exception',
            scope: 'Bit.Belemetry.Browser', feature: ERRORS,
            attributes: { 'exception.type': type, 'exception.message': message, 'exception.stacktrace': stack, 'url.path': location.pathname },
        });
    }
    const diagnostics = state.config.diagnostics;
    if (diagnostics && diagnostics.triggerBrowserErrors) {
        for (const { ref } of state.attachments.values()) ref.invokeMethodAsync('Belemetry.DiagnosticTrigger', { type, message }).catch(() => { });
    }
}

function pageView() {
    record({ cat: 'browser', name: 'page.view', sev: 9, outcome: 'success', feature: PAGE_VIEWS });
}

function record(event) {
    if (!state.config.diagnostics || !granted(event.feature)) return;
    const max = Math.max(1, state.config.diagnostics.maxEvents || 300);
    state.events.push(Object.assign({ seq: ++state.seq, time: Date.now(), route: location.pathname }, event));
    if (state.events.length > max) {
        state.events.splice(0, state.events.length - max);
        count('capacity');
    }
}

function queueLog(log) {
    const max = (state.config.batch && state.config.batch.maxQueueSize) || 500;
    if (state.logs.length >= max) { count('queue_full'); return; }
    state.logs.push(log);
}

function relays() {
    return [...state.attachments.values()].filter(a => a.caps.relay);
}

async function flush() {
    const targets = relays();
    if (targets.length === 0 || state.logs.length === 0) return;
    const logs = state.logs.filter(l => granted(l.feature) || (l.feature === ERRORS && granted(LOGS)));
    state.logs = [];
    // Relayed in pieces of at most batch.maxBatchSize logs and the bridge's maxRelayBytes; a log
    // over that cap alone is dropped and counted.
    const resource = { 'session.id': state.sessionId };
    const maxLogs = Math.max(1, (state.config.batch && state.config.batch.maxBatchSize) || 100);
    const maxBytes = targets[0].caps.maxRelayBytes || Infinity;
    const size = value => new TextEncoder().encode(JSON.stringify(value)).length + 1;
    const base = size({ logs: [], resource });
    const send = piece => targets[0].ref.invokeMethodAsync('Belemetry.Relay', { logs: piece, resource }).catch(() => count('relay_failed'));
    let piece = [], bytes = base;
    for (const log of logs) {
        const logBytes = size(log);
        if (base + logBytes > maxBytes) { count('relay_too_large'); continue; }
        if (piece.length === maxLogs || bytes + logBytes > maxBytes) { send(piece); piece = []; bytes = base; }
        piece.push(log);
        bytes += logBytes;
    }
    if (piece.length) send(piece);
}

function drainForUnload() {
    flush();
    for (const { ref, caps } of state.attachments.values()) {
        if (!caps.unloadDrain) continue;
        ref.invokeMethodAsync('Belemetry.DrainForUnload').then(sendRequests).catch(() => { });
    }
}

function notify() {
    const context = getContext();
    for (const { ref } of state.attachments.values()) ref.invokeMethodAsync('Belemetry.ContextChanged', context).catch(() => { });
}

function count(reason) {
    state.dropped[reason] = (state.dropped[reason] || 0) + 1;
}

function readJson(storage, key) {
    try { return JSON.parse(storage.getItem(key)); } catch { return null; }
}

function newId(bytes) {
    return [...crypto.getRandomValues(new Uint8Array(bytes))].map(b => b.toString(16).padStart(2, '0')).join('');
}

function fromBase64(text) {
    const binary = atob(text || '');
    const bytes = new Uint8Array(binary.length);
    for (let i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
    return bytes;
}
