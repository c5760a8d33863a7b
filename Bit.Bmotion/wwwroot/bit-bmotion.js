// The browser side of Bmotion: CSS transitions, keyframes through the Web Animations API, and an
// IntersectionObserver for in-view animations.

function frame(target, i) {
    const at = key => {
        const v = target[key];
        return v === undefined ? undefined : v[Math.min(i, v.length - 1)];
    };
    const x = at('x'), y = at('y'), scale = at('scale'), rotate = at('rotate'), opacity = at('opacity');
    const style = {};
    if (x !== undefined || y !== undefined || scale !== undefined || rotate !== undefined) {
        style.transform = `translate(${x ?? 0}px,${y ?? 0}px) scale(${scale ?? 1}) rotate(${rotate ?? 0}deg)`;
    }
    if (opacity !== undefined) style.opacity = String(opacity);
    return style;
}

function reduces(options) {
    return options.reducedMotion ?? (window.matchMedia?.('(prefers-reduced-motion: reduce)').matches ?? false);
}

function run(el, target, transition, options, state) {
    if (!target) return;
    state.animation?.cancel();
    state.animation = null;
    const length = Math.max(1, ...Object.values(target).map(v => v.length));
    const last = frame(target, length - 1);
    if (reduces(options)) {
        el.style.transition = 'none';
        Object.assign(el.style, last);
        return;
    }
    const t = transition ?? {};
    const iterations = t.iterations < 0 ? Infinity : (t.iterations || 1);
    if (length > 1 || iterations !== 1) {
        const frames = [];
        for (let i = 0; i < length; i++) {
            const f = frame(target, i);
            if (t.times && t.times.length === length) f.offset = t.times[i];
            frames.push(f);
        }
        state.animation = el.animate(frames, {
            duration: (t.duration ?? 0.3) * 1000,
            delay: (t.delay ?? 0) * 1000,
            easing: t.easing ?? 'ease-out',
            iterations,
            fill: 'both',
        });
        return;
    }
    const props = Object.keys(last);
    el.style.transition = props.map(p => `${p} ${t.duration ?? 0.3}s ${t.easing ?? 'ease-out'} ${t.delay ?? 0}s`).join(', ');
    // Reading the layout commits the current look, so the change below is transitioned.
    void el.offsetWidth;
    Object.assign(el.style, last);
}

export function start(el, options) {
    const state = { animation: null, observer: null };
    if (options.animate) requestAnimationFrame(() => run(el, options.animate, options.transition, options, state));
    if (options.whileInView && 'IntersectionObserver' in window) {
        state.observer = new IntersectionObserver(entries => {
            for (const entry of entries) {
                if (entry.isIntersecting) {
                    run(el, options.whileInView, options.transition, options, state);
                    if (options.once) state.observer.disconnect();
                } else if (!options.once) {
                    run(el, options.animate ?? options.initial, options.transition, options, state);
                }
            }
        }, { threshold: 0.1 });
        state.observer.observe(el);
    } else if (options.whileInView) {
        run(el, options.whileInView, options.transition, options, state);
    }
    return {
        animate(target, transition) { run(el, target, transition, options, state); },
        dispose() {
            state.observer?.disconnect();
            state.animation?.cancel();
        }
    };
}
