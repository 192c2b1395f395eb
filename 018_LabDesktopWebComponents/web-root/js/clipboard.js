// fentatiaClipboard.copy(text): true when the text reached the clipboard.
(function () {
    'use strict';
    function fallback(text) {
        var area = document.createElement('textarea');
        area.value = text;
        area.setAttribute('readonly', '');
        area.style.position = 'fixed';
        area.style.opacity = '0';
        document.body.appendChild(area);
        area.select();
        var ok = false;
        try { ok = document.execCommand('copy'); } catch (e) { ok = false; }
        area.remove();
        return ok;
    }
    window.fentatiaClipboard = {
        copy: async function (text) {
            text = text == null ? '' : String(text);
            if (navigator.clipboard && window.isSecureContext) {
                try { await navigator.clipboard.writeText(text); return true; } catch (e) { /* falls back */ }
            }
            return fallback(text);
        }
    };
})();
