// fentatiaEvents: the event console follows its tail until the operator scrolls away from it.
(function () {
    'use strict';
    function atBottom(el) { return el.scrollHeight - el.scrollTop - el.clientHeight < 8; }
    window.fentatiaEvents = {
        attach: function (list, ref) {
            if (!list) return;
            window.fentatiaEvents.detach(list);
            var last = atBottom(list);
            var onScroll = function () {
                var now = atBottom(list);
                if (now === last) return;
                last = now;
                ref.invokeMethodAsync('SetFollowTail', now);
            };
            list.addEventListener('scroll', onScroll, { passive: true });
            list.__fentatiaEvents = onScroll;
        },
        detach: function (list) {
            if (!list || !list.__fentatiaEvents) return;
            list.removeEventListener('scroll', list.__fentatiaEvents);
            delete list.__fentatiaEvents;
        },
        scrollToTail: function (list) {
            if (list) list.scrollTop = list.scrollHeight;
        },
        // The console in a window of its own; false when the browser blocked it.
        openWindow: function (url) {
            // In the station window the host opens its own Events window.
            if (window.fentatiaPostHost && window.fentatiaPostHost('open-events-window', url)) return true;
            var w = window.open(url, 'fentatia-events', 'popup,width=1100,height=720');
            return !!w;
        }
    };
})();
