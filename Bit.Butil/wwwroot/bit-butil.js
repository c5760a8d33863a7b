// The browser side of Bit.Butil: small wrappers of browser APIs, imported as an ES module from
// _content/Bit.Butil/bit-butil.js.

export function clipboardWriteText(text) {
    return navigator.clipboard.writeText(text);
}

export function historyReplaceState(state, url) {
    history.replaceState(state, '', url);
}

export function localStorageGetItem(key) {
    return localStorage.getItem(key);
}

export function userAgent() {
    return navigator.userAgent;
}

const observers = {};

export function observeIntersection(id, element, dotnetObj) {
    const observer = new IntersectionObserver(entries => {
        dotnetObj.invokeMethodAsync('OnIntersection', entries.map(e => ({
            isIntersecting: e.isIntersecting,
            intersectionRatio: e.intersectionRatio,
            time: e.time
        })));
    });
    observer.observe(element);
    observers[id] = observer;
}

export function unobserveIntersection(id) {
    observers[id]?.disconnect();
    delete observers[id];
}

export function scrollIntoView(element, options) {
    element?.scrollIntoView({
        behavior: options.behavior.toLowerCase(),
        block: options.block.toLowerCase(),
        inline: options.inline.toLowerCase()
    });
}
