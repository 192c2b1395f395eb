// Symbol artwork behaviour: a text element carrying data-fentatia-fit-width shrinks its font
// (not below data-fentatia-fit-min-font-size) until it fits that width in the symbol's own units,
// and shows data-fentatia-fit-fallback when even the smallest size does not fit.
(function () {
    'use strict';
    function fit(text) {
        var width = parseFloat(text.getAttribute('data-fentatia-fit-width'));
        if (!(width > 0) || !text.getComputedTextLength) return;
        // Already fitted, and nobody has written a new value since.
        if (text.__fentatiaShown !== undefined && text.textContent === text.__fentatiaShown) return;
        if (text.__fentatiaSize === undefined) {
            text.__fentatiaSize = parseFloat(text.getAttribute('font-size')) || parseFloat(getComputedStyle(text).fontSize) || 12;
        }
        var min = parseFloat(text.getAttribute('data-fentatia-fit-min-font-size')) || 6;
        var size = text.__fentatiaSize;
        text.setAttribute('font-size', size);
        try {
            var length = text.getComputedTextLength();
            if (length > width) {
                size = Math.max(min, size * width / length);
                text.setAttribute('font-size', size.toFixed(2));
                var fallback = text.getAttribute('data-fentatia-fit-fallback');
                if (fallback && text.getComputedTextLength() > width + 0.5) text.textContent = fallback;
            }
        } catch (e) { /* not rendered yet */ }
        text.__fentatiaShown = text.textContent;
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
