// fentatiaPopupDismiss: closes popups the server keeps open.
//  watch(token, anchor, ref)        - when the page scrolls or resizes the anchor away;
//  watchOutside(token, root, ref)   - on a press outside the popup's root (or Escape);
//  close(token)                     - removes the watcher.
// ref.OnDismiss() is called once per watcher.
(function () {
    'use strict';
    var watchers = {};

    function add(token, parts) {
        window.fentatiaPopupDismiss.close(token);
        parts.forEach(function (p) { p[0].addEventListener(p[1], p[2], p[3]); });
        watchers[token] = parts;
    }

    function once(token, ref) {
        return function () {
            if (!watchers[token]) return;
            window.fentatiaPopupDismiss.close(token);
            ref.invokeMethodAsync('OnDismiss');
        };
    }

    window.fentatiaPopupDismiss = {
        watch: function (token, anchor, ref) {
            var popup = typeof token === 'string' ? document.getElementById(token) : null;
            var dismiss = once(token, ref);
            var start = anchor && anchor.getBoundingClientRect ? anchor.getBoundingClientRect() : null;
            var onScroll = function (e) {
                // Scrolling inside the popup itself (a long list) keeps it open.
                if (popup && e.target instanceof Node && popup.contains(e.target)) return;
                if (!start || !anchor.isConnected) { dismiss(); return; }
                var now = anchor.getBoundingClientRect();
                if (Math.abs(now.top - start.top) > 1 || Math.abs(now.left - start.left) > 1) dismiss();
            };
            add(token, [[window, 'scroll', onScroll, true], [window, 'resize', dismiss, false]]);
        },
        watchOutside: function (token, root, ref) {
            var dismiss = once(token, ref);
            var onDown = function (e) {
                if (root && root.isConnected && e.target instanceof Node && root.contains(e.target)) return;
                dismiss();
            };
            var onKey = function (e) { if (e.key === 'Escape') dismiss(); };
            add(token, [[document, 'pointerdown', onDown, true], [document, 'keydown', onKey, false]]);
        },
        // For the other popup scripts: listeners [target, event, handler, capture] that close(token) removes.
        register: function (token, parts) { add(token, parts); },
        close: function (token) {
            var parts = watchers[token];
            if (!parts) return;
            parts.forEach(function (p) { p[0].removeEventListener(p[1], p[2], p[3]); });
            delete watchers[token];
        }
    };
})();
