// Symbol artwork behaviour: a text element carrying data-fentatia-fit-width shrinks its font
// (not below data-fentatia-fit-min-font-size) until it fits that width in the symbol's own units,
// and shows data-fentatia-fit-fallback when even the smallest size does not fit.
(function () {
    'use strict';
    function fit(text) {
        var width = parseFloat(text.getAttribute('data-fentatia-fit-width'));
        if (!(width > 0) || !text.getComputedTextLength) return;
        if (text.__fentatiaOriginal === undefined) {
            text.__fentatiaOriginal = text.textContent;
            text.__fentatiaSize = parseFloat(text.getAttribute('font-size')) || parseFloat(getComputedStyle(text).fontSize) || 12;
        }
        var min = parseFloat(text.getAttribute('data-fentatia-fit-min-font-size')) || 6;
        var original = text.__fentatiaOriginal;
        if (text.textContent !== original && text.textContent !== text.getAttribute('data-fentatia-fit-fallback')) {
            // The server wrote a new value: measure from the full size again.
            text.__fentatiaOriginal = original = text.textContent;
        }
        if (text.textContent !== original) text.textContent = original;
        var size = text.__fentatiaSize;
        text.setAttribute('font-size', size);
        var length;
        try { length = text.getComputedTextLength(); } catch (e) { return; }
        if (length > width) {
            size = Math.max(min, size * width / length);
            text.setAttribute('font-size', size.toFixed(2));
            var fallback = text.getAttribute('data-fentatia-fit-fallback');
            if (text.getComputedTextLength() > width + 0.5 && fallback) text.textContent = fallback;
        }
    }
    var pending = false;
    function run() {
        pending = false;
        document.querySelectorAll('svg text[data-fentatia-fit-width]').forEach(fit);
    }
    function schedule() { if (!pending) { pending = true; requestAnimationFrame(run); } }
    document.addEventListener('DOMContentLoaded', function () {
        new MutationObserver(schedule).observe(document.body, { childList: true, subtree: true, characterData: true });
        schedule();
    });
})();
