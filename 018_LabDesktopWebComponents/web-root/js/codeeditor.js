// fentatiaCodeEditor: the script box. A plain text area owned by this script inside the host the
// server renders: edits go back with the version of the text they were made against, Tab indents,
// Ctrl+Space offers the words the server completes the text before the caret with.
(function () {
    'use strict';
    function stateOf(el) { return el && el.__fentatiaCode; }

    function report(state) {
        state.ref.invokeMethodAsync('OnTextChanged', state.area.value, state.version);
    }

    function insert(state, text, replaceBefore) {
        var area = state.area;
        var start = area.selectionStart - (replaceBefore || 0), end = area.selectionEnd;
        area.setRangeText(text, start, end, 'end');
        report(state);
    }

    function closeList(state) {
        if (state.list) { state.list.remove(); state.list = null; }
    }

    async function complete(state) {
        var area = state.area;
        var before = area.value.slice(0, area.selectionStart);
        var prefix = (/[A-Za-z0-9_.\[\]]*$/.exec(before) || [''])[0];
        var words = await state.ref.invokeMethodAsync('CompletionsFor', prefix) || [];
        closeList(state);
        if (!words.length) return;
        var list = document.createElement('ul');
        list.className = 'ui-codeeditor-completions';
        list.setAttribute('role', 'listbox');
        words.slice(0, 50).forEach(function (w, i) {
            var li = document.createElement('li');
            li.textContent = w;
            li.setAttribute('role', 'option');
            if (i === 0) li.className = 'active';
            li.addEventListener('mousedown', function (e) { e.preventDefault(); closeList(state); insert(state, w, prefix.length); area.focus(); });
            list.appendChild(li);
        });
        state.host.appendChild(list);
        state.list = list;
        state.listPrefix = prefix;
    }

    function onKey(state, e) {
        var list = state.list;
        if (list) {
            var items = Array.prototype.slice.call(list.children);
            var at = items.findIndex(function (li) { return li.classList.contains('active'); });
            if (e.key === 'ArrowDown' || e.key === 'ArrowUp') {
                e.preventDefault();
                if (at >= 0) items[at].classList.remove('active');
                at = (at + (e.key === 'ArrowDown' ? 1 : -1) + items.length) % items.length;
                items[at].classList.add('active');
                items[at].scrollIntoView({ block: 'nearest' });
                return;
            }
            if (e.key === 'Enter' || e.key === 'Tab') {
                e.preventDefault();
                var word = items[Math.max(0, at)].textContent;
                closeList(state);
                insert(state, word, state.listPrefix.length);
                return;
            }
            if (e.key === 'Escape') { e.preventDefault(); e.stopPropagation(); closeList(state); return; }
        }
        if (state.area.readOnly) return;
        if (e.key === ' ' && e.ctrlKey) { e.preventDefault(); complete(state); return; }
        if (e.key === 'Tab' && !e.shiftKey && !e.ctrlKey && !e.altKey) { e.preventDefault(); insert(state, '    '); }
    }

    window.fentatiaCodeEditor = {
        init: function (el, ref, text, minHeightPx, singleLine, version, readOnly, ariaLabel) {
            if (!el) return;
            window.fentatiaCodeEditor.dispose(el);
            var area = document.createElement('textarea');
            area.className = 'ui-codeeditor-area';
            area.spellcheck = false;
            area.setAttribute('autocomplete', 'off');
            area.setAttribute('aria-label', ariaLabel || '');
            area.style.minHeight = (minHeightPx || 56) + 'px';
            if (singleLine) area.rows = 1;
            area.value = text || '';
            area.readOnly = !!readOnly;
            var state = { host: el, area: area, ref: ref, version: version || 0, list: null };
            area.addEventListener('input', function () { report(state); });
            area.addEventListener('keydown', function (e) { onKey(state, e); });
            area.addEventListener('blur', function () { closeList(state); });
            el.appendChild(area);
            el.__fentatiaCode = state;
        },
        setText: function (el, text, version) {
            var state = stateOf(el);
            if (!state) return;
            state.version = version;
            if (state.area.value !== text) state.area.value = text || '';
        },
        setReadOnly: function (el, readOnly) {
            var state = stateOf(el);
            if (state) state.area.readOnly = !!readOnly;
        },
        insertAtCursor: function (el, token) {
            var state = stateOf(el);
            if (!state || state.area.readOnly) return;
            state.area.focus();
            insert(state, token || '');
        },
        // Colours come from the theme's CSS variables; a repaint only re-reads them.
        repaint: function (el) {
            var state = stateOf(el);
            if (state) state.area.style.colorScheme = document.documentElement.getAttribute('data-theme') === 'dark' ? 'dark' : 'light';
        },
        dispose: function (el) {
            var state = stateOf(el);
            if (!state) return;
            closeList(state);
            state.area.remove();
            delete el.__fentatiaCode;
        }
    };
})();
