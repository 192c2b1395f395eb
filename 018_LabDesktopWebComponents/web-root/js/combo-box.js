// fentatiaComboBox: the closed field's keys go to the server (bind), the list is placed under its
// field (open) and the highlighted option kept in view (scrollActive).
(function () {
    'use strict';
    var navigation = ['ArrowDown', 'ArrowUp', 'Enter', ' ', 'Spacebar', 'Escape', 'Home', 'End', 'PageUp', 'PageDown'];
    window.fentatiaComboBox = {
        bind: function (trigger, ref) {
            if (!trigger || trigger.__fentatiaCombo) return;
            var onKey = function (e) {
                var printable = e.key.length === 1 && !e.ctrlKey && !e.metaKey && !e.altKey;
                if (navigation.indexOf(e.key) < 0 && !printable) return;
                e.preventDefault();
                ref.invokeMethodAsync('OnKey', e.key, e.altKey, e.ctrlKey, e.metaKey, e.shiftKey);
            };
            trigger.addEventListener('keydown', onKey);
            trigger.__fentatiaCombo = onKey;
        },
        open: function (listId, trigger) {
            var list = document.getElementById(listId);
            if (!list || !trigger) return;
            var a = trigger.getBoundingClientRect();
            list.style.position = 'fixed';
            list.style.minWidth = a.width + 'px';
            list.style.left = a.left + 'px';
            list.style.top = a.bottom + 2 + 'px';
            var r = list.getBoundingClientRect();
            if (r.bottom > window.innerHeight - 4 && a.top > window.innerHeight - a.bottom) {
                list.style.top = Math.max(4, a.top - r.height - 2) + 'px';
            }
            if (r.right > window.innerWidth - 4) list.style.left = Math.max(4, window.innerWidth - 4 - r.width) + 'px';
            // The list is rendered hidden until it stands under its field.
            list.style.visibility = 'visible';
            window.fentatiaComboBox.scrollActive(listId);
        },
        scrollActive: function (listId) {
            var list = document.getElementById(listId);
            if (!list) return;
            var active = list.querySelector('[data-active="true"]') || list.querySelector('[aria-selected="true"]');
            if (active) active.scrollIntoView({ block: 'nearest' });
        }
    };
})();
