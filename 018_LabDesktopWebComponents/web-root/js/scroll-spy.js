// fentatiaScrollSpy: a long settings page's rail follows the section under the eye (attach), and
// jumps to a section (scrollTo); reveal brings one element into view.
(function () {
    'use strict';
    window.fentatiaScrollSpy = {
        attach: function (host, ids, ref) {
            if (!host) return;
            window.fentatiaScrollSpy.detach(host);
            var current = null, pending = false;
            var measure = function () {
                pending = false;
                var top = host.getBoundingClientRect().top + Math.min(120, host.clientHeight / 3);
                var active = ids && ids.length ? ids[0] : null;
                (ids || []).forEach(function (id) {
                    var el = document.getElementById(id);
                    if (el && el.getBoundingClientRect().top <= top) active = id;
                });
                // At the very end the last section counts, however short it is.
                if (ids && ids.length && host.scrollHeight - host.scrollTop - host.clientHeight < 2) active = ids[ids.length - 1];
                if (active && active !== current) { current = active; ref.invokeMethodAsync('SetActive', active); }
            };
            var onScroll = function () { if (!pending) { pending = true; requestAnimationFrame(measure); } };
            host.addEventListener('scroll', onScroll, { passive: true });
            host.__fentatiaSpy = onScroll;
            measure();
        },
        detach: function (host) {
            if (!host || !host.__fentatiaSpy) return;
            host.removeEventListener('scroll', host.__fentatiaSpy);
            delete host.__fentatiaSpy;
        },
        scrollTo: function (host, id) {
            var el = document.getElementById(id);
            if (!el) return;
            if (host && host.contains(el)) {
                host.scrollTo({ top: el.getBoundingClientRect().top - host.getBoundingClientRect().top + host.scrollTop, behavior: 'smooth' });
            } else {
                el.scrollIntoView({ block: 'start', behavior: 'smooth' });
            }
        },
        reveal: function (id) {
            var el = document.getElementById(id);
            if (el) el.scrollIntoView({ block: 'nearest', behavior: 'smooth' });
        }
    };
})();
