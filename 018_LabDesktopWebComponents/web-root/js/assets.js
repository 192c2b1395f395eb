// fentatiaAssets: the Logic page's asset library (cards, files, focus, the card column's place).
(function () {
    'use strict';
    function scroller(el) {
        while (el && el !== document.body) {
            var style = getComputedStyle(el);
            if (/(auto|scroll)/.test(style.overflowY) && el.scrollHeight > el.clientHeight) return el;
            el = el.parentElement;
        }
        return document.scrollingElement;
    }
    function column() {
        var el = document.querySelector('.ui-asset-results') || document.querySelector('.ui-collection-editor');
        return el ? scroller(el) : null;
    }
    var saved = 0;
    window.fentatiaAssets = {
        // A new page of cards opens at its first cards.
        gridTop: function (results) {
            if (!results) return;
            results.scrollTop = 0;
            var s = scroller(results);
            if (s && s.getBoundingClientRect().top > results.getBoundingClientRect().top) results.scrollIntoView({ block: 'start' });
            else if (s) s.scrollTop = Math.max(0, s.scrollTop + results.getBoundingClientRect().top - s.getBoundingClientRect().top);
        },
        // [width, height] of a shown picture, or null before it has loaded.
        dimensions: function (img) {
            if (!img) return null;
            if (img.complete && img.naturalWidth) return [img.naturalWidth, img.naturalHeight];
            return new Promise(function (resolve) {
                img.addEventListener('load', function () { resolve([img.naturalWidth, img.naturalHeight]); }, { once: true });
                img.addEventListener('error', function () { resolve(null); }, { once: true });
            });
        },
        focusById: function (id, fallbackId, reveal) {
            var el = (id && document.getElementById(id)) || (fallbackId && document.getElementById(fallbackId));
            if (!el) return;
            el.focus({ preventScroll: !reveal });
            if (reveal) el.scrollIntoView({ block: 'nearest' });
        },
        // "enter": an editor opens over the library - its place is kept; "leave": back to that
        // place; "reset": back to the top.
        catalogScroll: function (action) {
            var s = column();
            if (action === 'enter') { saved = s ? s.scrollTop : 0; if (s) s.scrollTop = 0; }
            else if (action === 'leave') { if (s) s.scrollTop = saved; }
            else { saved = 0; if (s) s.scrollTop = 0; }
        },
        pickFile: function (inputId) {
            var input = document.getElementById(inputId);
            if (input) { input.value = ''; input.click(); }
        }
    };
})();
