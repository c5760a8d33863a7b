// The service worker of the public status page's "Get notified" (status-follow.js): shows what the
// server pushes ({ title, text }) as a notification.
self.addEventListener('push', e => {
    const { title, text } = e.data?.json() ?? {};
    e.waitUntil(self.registration.showNotification(title ?? '', { body: text }));
});
