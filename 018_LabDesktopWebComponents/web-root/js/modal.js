// fentatiaModal: keeps Tab inside an open dialog (trap) until it closes (release).
(function () {
    'use strict';
    var traps = {};
    window.fentatiaModal = {
        trap: function (token, panel) {
            window.fentatiaModal.release(token);
            if (!panel) return;
            var onKey = function (e) {
                if (e.key !== 'Tab') return;
                var items = window.fentatiaFocus.focusables(panel);
                if (!items.length) { e.preventDefault(); panel.focus(); return; }
                var first = items[0], last = items[items.length - 1];
                var active = document.activeElement;
                if (e.shiftKey && (active === first || !panel.contains(active))) { e.preventDefault(); last.focus(); }
                else if (!e.shiftKey && (active === last || !panel.contains(active))) { e.preventDefault(); first.focus(); }
            };
            document.addEventListener('keydown', onKey, true);
            traps[token] = { onKey: onKey, back: document.activeElement };
        },
        release: function (token) {
            var t = traps[token];
            if (!t) return;
            document.removeEventListener('keydown', t.onKey, true);
            delete traps[token];
            if (t.back && t.back.isConnected && t.back.focus && document.activeElement === document.body) t.back.focus({ preventScroll: true });
        }
    };
})();
