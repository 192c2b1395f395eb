// fentatiaTextBox.setText(el, text): puts a value set elsewhere into a box the server does not
// re-render while it is being typed in.
(function () {
    'use strict';
    window.fentatiaTextBox = {
        setText: function (el, text) {
            if (!el) return;
            text = text == null ? '' : String(text);
            if (el.value === text) return;
            var focused = document.activeElement === el;
            el.value = text;
            if (focused && el.setSelectionRange) {
                try { el.setSelectionRange(text.length, text.length); } catch (e) { /* not a text input */ }
            }
        }
    };
})();
