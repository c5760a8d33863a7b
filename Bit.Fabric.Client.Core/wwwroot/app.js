// The app's own browser functions (window.App), loaded by the host page before Blazor starts.
window.App = {
    // Hands the page's messages to .NET: ?diagnostic opens the diagnostics, Ctrl+Shift+X too,
    // and "storage" events of another tab become LOCAL_STORAGE_CHANGED.
    registerJsBridge(dotnetObj, isWebOtpSupported) {
        App.jsBridge = dotnetObj;
        App.isWebOtpSupported = isWebOtpSupported;

        window.addEventListener('keydown', e => {
            if (e.ctrlKey && e.shiftKey && e.code === 'KeyX') {
                dotnetObj.invokeMethodAsync('ShowDiagnostic');
            }
        });
        window.addEventListener('storage', e => {
            dotnetObj.invokeMethodAsync('PublishMessage', 'LOCAL_STORAGE_CHANGED', e.key ?? '');
        });
    },

    prefersDark() {
        return window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches;
    },

    setTheme(name) {
        document.documentElement.setAttribute('bit-theme', name);
        document.documentElement.style.colorScheme = name;
    },

    setCookie(name, value, maxAgeSeconds) {
        document.cookie = `${name}=${encodeURIComponent(value)}; max-age=${maxAgeSeconds}; path=/; samesite=lax`;
    },

    getTimeZone() {
        return Intl.DateTimeFormat().resolvedOptions().timeZone;
    },

    saveFile(fileName, contentType, base64) {
        const bytes = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
        const url = URL.createObjectURL(new Blob([bytes], { type: contentType }));
        const a = document.createElement('a');
        a.href = url;
        a.download = fileName;
        document.body.appendChild(a);
        a.click();
        a.remove();
        setTimeout(() => URL.revokeObjectURL(url), 1000);
    },

    // Web push needs a service worker registered by the page; without one it is unavailable.
    async isPushAvailable() {
        if (!('serviceWorker' in navigator) || !('PushManager' in window) || !('Notification' in window)) return false;
        const registration = await navigator.serviceWorker.getRegistration();
        return !!registration && Notification.permission !== 'denied';
    },

    async requestNotificationPermission() {
        return 'Notification' in window ? await Notification.requestPermission() : 'denied';
    },

    async getPushSubscription() {
        const registration = await navigator.serviceWorker?.getRegistration();
        const subscription = await registration?.pushManager.getSubscription();
        if (!subscription) return null;
        const json = subscription.toJSON();
        return { deviceId: json.endpoint, platform: 'browser', endpoint: json.endpoint, p256dh: json.keys?.p256dh, auth: json.keys?.auth };
    },

    async subscribePush() {
        const registration = await navigator.serviceWorker?.getRegistration();
        if (!registration) return;
        await registration.pushManager.subscribe({ userVisibleOnly: true });
    },

    async unsubscribePush() {
        const registration = await navigator.serviceWorker?.getRegistration();
        const subscription = await registration?.pushManager.getSubscription();
        await subscription?.unsubscribe();
    }
};
