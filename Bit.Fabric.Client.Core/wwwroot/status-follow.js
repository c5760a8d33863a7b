// The public status page's "Get notified" (StatusPublicPage.razor): follows the page by web push.
// Each page gets a service worker registration of its own (/status/{slug}/), whose push subscription
// the server at data-api keeps. The page is rendered (and this script run) again once its circuit
// starts, so the buttons are looked up on each use and clicks are heard on the document.
window.StatusFollow ??= {
    isIos: /iPad|iPhone|iPod/.test(navigator.userAgent) || (navigator.platform === 'MacIntel' && navigator.maxTouchPoints > 1),

    isHomeScreenApp: navigator.standalone === true || window.matchMedia('(display-mode: standalone)').matches,

    scopeOf(follow) {
        return `/status/${follow.dataset.slug}/`;
    },

    // Swaps the two buttons and shows a text in the note.
    show(follow, following, text) {
        follow.hidden = following;
        document.querySelector('[data-unfollow]').hidden = !following;
        if (text) {
            const note = document.querySelector('[data-follow-note]');
            note.textContent = text;
            note.hidden = false;
        }
    },

    // Posts the subscription to the server's Follow or Unfollow, with the page's slug and culture.
    async tell(follow, action, subscription) {
        const json = subscription.toJSON();
        const query = `slug=${encodeURIComponent(follow.dataset.slug)}&language=${encodeURIComponent(follow.dataset.culture)}`;
        const response = await fetch(`${follow.dataset.api}${action}?${query}`, {
            method: 'POST',
            headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify({ deviceId: json.endpoint, platform: 'browser', endpoint: json.endpoint, p256dh: json.keys?.p256dh, auth: json.keys?.auth })
        });
        if (!response.ok) throw new Error(`${action}: ${response.status}`);
    },

    async follow(follow) {
        if (StatusFollow.isIos && !StatusFollow.isHomeScreenApp) return StatusFollow.show(follow, false, follow.dataset.ios);
        try {
            if (await Notification.requestPermission() !== 'granted') throw new Error('Notifications are not allowed.');
            const registration = await navigator.serviceWorker.register('/status-follow-sw.js', { scope: StatusFollow.scopeOf(follow) });
            // The push manager subscribes through an active worker only.
            const worker = registration.installing ?? registration.waiting;
            if (!registration.active) await new Promise(resolve => worker.addEventListener('statechange', () => worker.state === 'activated' && resolve()));
            // The browser takes the server's key as bytes; the page gives it in URL-safe base64.
            const key = Uint8Array.from(atob(follow.dataset.key.replace(/-/g, '+').replace(/_/g, '/')), c => c.charCodeAt(0));
            // A push service that can't be reached leaves the subscription unanswered (Chromium keeps retrying).
            const subscription = await Promise.race([
                registration.pushManager.subscribe({ userVisibleOnly: true, applicationServerKey: key }),
                new Promise((_, reject) => setTimeout(() => reject(new Error('The push service did not answer.')), 30000))
            ]);
            await StatusFollow.tell(follow, 'Follow', subscription);
            StatusFollow.show(follow, true, follow.dataset.following);
        } catch (e) {
            console.warn(e);
            StatusFollow.show(follow, false, follow.dataset.failed);
        }
    },

    async unfollow(follow) {
        const registration = await navigator.serviceWorker.getRegistration(StatusFollow.scopeOf(follow));
        const subscription = await registration?.pushManager.getSubscription();
        if (subscription) {
            await subscription.unsubscribe();
            await StatusFollow.tell(follow, 'Unfollow', subscription);
        }
        StatusFollow.show(follow, false, follow.dataset.unfollowed);
    },

    // A returning follower (the page's registration still subscribed) sees "Stop following".
    async showFollowing() {
        const follow = document.querySelector('[data-follow]');
        if (!follow || !('serviceWorker' in navigator)) return;
        const registration = await navigator.serviceWorker.getRegistration(StatusFollow.scopeOf(follow));
        if (await registration?.pushManager.getSubscription()) StatusFollow.show(follow, true);
    },

    // The same listener each run, so the document adds it once.
    onClick(e) {
        const follow = document.querySelector('[data-follow]');
        if (e.target.closest('[data-follow]')) StatusFollow.follow(follow);
        else if (e.target.closest('[data-unfollow]')) StatusFollow.unfollow(follow);
    }
};

document.addEventListener('click', StatusFollow.onClick);
StatusFollow.showFollowing();
