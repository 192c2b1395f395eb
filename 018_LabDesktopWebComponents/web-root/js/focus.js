// fentatiaFocus: the focus helpers the dialog, menu, help and tour scripts share.
(function () {
    'use strict';
    var selector = 'a[href], button:not([disabled]), input:not([disabled]):not([type="hidden"]), select:not([disabled]), ' +
        'textarea:not([disabled]), iframe, [tabindex]:not([tabindex="-1"]), [contenteditable="true"]';
    function visible(el) { return !!(el.offsetWidth || el.offsetHeight || el.getClientRects().length); }
    window.fentatiaFocus = {
        focusables: function (root) {
            if (!root) return [];
            return Array.prototype.filter.call(root.querySelectorAll(selector), function (el) {
                return visible(el) && !el.closest('[inert]');
            });
        },
        focus: function (el) {
            if (!el || !el.focus) return false;
            el.focus({ preventScroll: true });
            return document.activeElement === el;
        }
    };
})();
