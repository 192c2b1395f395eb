// fentatiaMasterDetail: the draggable dividers of the master-detail, collection and stacked
// layouts (widths kept in this browser where a key is given), the collapsible end pane, and
// bringing a tree's selected row into view.
(function () {
    'use strict';
    function clamp(v, lo, hi) { return Math.max(lo, Math.min(hi, v)); }
    function load(key) { try { var v = key && window.localStorage.getItem(key); return v ? parseFloat(v) : NaN; } catch (e) { return NaN; } }
    function save(key, v) { try { if (key) window.localStorage.setItem(key, String(Math.round(v))); } catch (e) { /* storage refused */ } }

    // axis 'x' or 'y'; sign +1 when dragging toward the end grows the pane, -1 when it shrinks it.
    function attach(splitter, pane, opts) {
        if (!splitter || !pane) return;
        window.fentatiaMasterDetail.detachSplitter(splitter);
        var prop = opts.axis === 'y' ? 'height' : 'width';
        var limits = function () {
            var parent = pane.parentElement;
            var room = parent ? (opts.axis === 'y' ? parent.clientHeight : parent.clientWidth) : Infinity;
            return [opts.min, Math.max(opts.min, Math.min(opts.max || Infinity, room - (opts.rest || 0)))];
        };
        var set = function (size, keep) {
            var l = limits();
            size = clamp(size, l[0], l[1]);
            pane.style[prop] = size + 'px';
            pane.style.flexBasis = size + 'px';
            if (keep) save(opts.key, size);
            if (window.fentatiaChartFit) window.fentatiaChartFit.fit();
        };
        var stored = load(opts.key);
        if (isFinite(stored)) set(stored, false);
        var startPos = 0, startSize = 0, dragging = false;
        var onMove = function (e) {
            if (!dragging) return;
            var pos = opts.axis === 'y' ? e.clientY : e.clientX;
            set(startSize + opts.sign * (pos - startPos), false);
        };
        var onUp = function (e) {
            if (!dragging) return;
            dragging = false;
            splitter.classList.remove('dragging');
            document.body.classList.remove('ui-resizing');
            try { splitter.releasePointerCapture(e.pointerId); } catch (x) { /* already released */ }
            save(opts.key, pane.getBoundingClientRect()[prop]);
        };
        var onDown = function (e) {
            if (e.button !== 0) return;
            e.preventDefault();
            dragging = true;
            startPos = opts.axis === 'y' ? e.clientY : e.clientX;
            startSize = pane.getBoundingClientRect()[prop];
            splitter.classList.add('dragging');
            document.body.classList.add('ui-resizing');
            splitter.setPointerCapture(e.pointerId);
        };
        var onKey = function (e) {
            var less = opts.axis === 'y' ? 'ArrowUp' : 'ArrowLeft', more = opts.axis === 'y' ? 'ArrowDown' : 'ArrowRight';
            if (e.key !== less && e.key !== more) return;
            e.preventDefault();
            var by = (e.key === more ? 1 : -1) * opts.sign * (e.shiftKey ? 64 : 16);
            set(pane.getBoundingClientRect()[prop] + by, true);
        };
        splitter.addEventListener('pointerdown', onDown);
        splitter.addEventListener('pointermove', onMove);
        splitter.addEventListener('pointerup', onUp);
        splitter.addEventListener('pointercancel', onUp);
        splitter.addEventListener('keydown', onKey);
        splitter.__fentatiaSplitter = function () {
            splitter.removeEventListener('pointerdown', onDown);
            splitter.removeEventListener('pointermove', onMove);
            splitter.removeEventListener('pointerup', onUp);
            splitter.removeEventListener('pointercancel', onUp);
            splitter.removeEventListener('keydown', onKey);
        };
    }

    window.fentatiaMasterDetail = {
        // The tree pane before the splitter.
        attachSplitter: function (splitter, pane, min, max) {
            attach(splitter, pane, { axis: 'x', sign: 1, min: min, max: max });
        },
        // A tools pane after the splitter, at the end of the row.
        attachEndSplitter: function (splitter, pane, min) {
            attach(splitter, pane, { axis: 'x', sign: -1, min: min, rest: 240 });
        },
        // An inspector after the splitter; its width is kept under key.
        attachCollectionSplitter: function (splitter, inspector, min, key) {
            attach(splitter, inspector, { axis: 'x', sign: -1, min: min, rest: 240, key: key });
        },
        // The upper area above a horizontal divider; the lower one keeps at least minBottom.
        attachStackSplitter: function (splitter, top, minTop, minBottom, key) {
            attach(splitter, top, { axis: 'y', sign: 1, min: minTop, rest: minBottom, key: key });
        },
        detachSplitter: function (splitter) {
            if (splitter && splitter.__fentatiaSplitter) { splitter.__fentatiaSplitter(); delete splitter.__fentatiaSplitter; }
        },
        // A collapsed pane gives up its dragged width and gets it back when it opens again.
        setEndPaneCollapsed: function (pane, collapsed) {
            if (!pane) return;
            if (collapsed) {
                if (pane.style.width) pane.setAttribute('data-open-width', parseFloat(pane.style.width));
                pane.style.width = '';
                pane.style.flexBasis = '';
            } else {
                var open = parseFloat(pane.getAttribute('data-open-width'));
                if (isFinite(open)) { pane.style.width = open + 'px'; pane.style.flexBasis = open + 'px'; }
            }
            if (window.fentatiaChartFit) window.fentatiaChartFit.fit();
        },
        // True when a selected tree row was found and brought into view.
        revealSelectedTreeRow: function () {
            var row = document.querySelector('.ui-tree-row.selected, .ui-tree-row[aria-selected="true"]');
            if (!row) return false;
            row.scrollIntoView({ block: 'nearest' });
            return true;
        }
    };
})();
