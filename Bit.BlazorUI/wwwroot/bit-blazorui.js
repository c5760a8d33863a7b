// The browser side of Bit.BlazorUI's components (window.BitBlazorUI); other libraries add their own members.
(function () {
    const BitBlazorUI = window.BitBlazorUI = window.BitBlazorUI || {};

    // BitMediaQuery: reports each change of a media query's match to the component.
    const queries = {};
    BitBlazorUI.MediaQuery = {
        setup(id, query, dotnetObj) {
            BitBlazorUI.MediaQuery.dispose(id);
            const mql = window.matchMedia(query);
            const listener = e => dotnetObj.invokeMethodAsync('OnMatchChange', e.matches);
            mql.addEventListener('change', listener);
            queries[id] = () => mql.removeEventListener('change', listener);
            dotnetObj.invokeMethodAsync('OnMatchChange', mql.matches);
        },
        dispose(id) {
            queries[id]?.();
            delete queries[id];
        }
    };

    // BitEscapeClaimWatch: tells the component whether an Escape inside its element was taken by an inner
    // element marked data-bit-esc="claim". Listens on window in the capture phase, so the verdict is sent
    // before the component's own keydown handler runs.
    const watches = {};
    BitBlazorUI.EscapeClaim = {
        watch(id, element, dotnetObj) {
            BitBlazorUI.EscapeClaim.unwatch(id);
            const listener = e => {
                if (e.key !== 'Escape' || !element.contains(e.target)) return;
                const claimant = e.target.closest('[data-bit-esc="claim"]');
                dotnetObj.invokeMethodAsync('OnEscapeVerdict', !!claimant && claimant !== element && element.contains(claimant));
            };
            window.addEventListener('keydown', listener, true);
            watches[id] = () => window.removeEventListener('keydown', listener, true);
        },
        unwatch(id) {
            watches[id]?.();
            delete watches[id];
        }
    };
})();
