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
})();
