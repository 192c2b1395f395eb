// fentatiaTour: places the tour balloon beside the control a stop explains (the element carrying
// data-tour="<anchor>") and rings that control; with no anchor the balloon stands in the middle.
(function () {
    'use strict';
    var ringed = null, seek = null;
    var gap = 12, margin = 8;

    function unring() {
        if (ringed) ringed.classList.remove('tour-target');
        ringed = null;
    }

    function place(balloon, target) {
        balloon.style.position = 'fixed';
        balloon.style.visibility = 'visible';
        var b = balloon.getBoundingClientRect();
        var left, top;
        if (!target) {
            left = (window.innerWidth - b.width) / 2;
            top = (window.innerHeight - b.height) / 2;
        } else {
            var t = target.getBoundingClientRect();
            // Below the control, else above it, else beside it.
            if (t.bottom + gap + b.height <= window.innerHeight - margin) { top = t.bottom + gap; left = t.left; }
            else if (t.top - gap - b.height >= margin) { top = t.top - gap - b.height; left = t.left; }
            else { top = t.top; left = t.right + gap + b.width <= window.innerWidth - margin ? t.right + gap : t.left - gap - b.width; }
        }
        left = Math.max(margin, Math.min(left, window.innerWidth - margin - b.width));
        top = Math.max(margin, Math.min(top, window.innerHeight - margin - b.height));
        balloon.style.left = left + 'px';
        balloon.style.top = top + 'px';
    }

    window.fentatiaTour = {
        show: function (balloon, anchor, arriving) {
            clearInterval(seek);
            unring();
            if (!balloon) return;
            if (!anchor) { place(balloon, null); return; }
            var tries = arriving ? 40 : 1;
            var find = function () {
                var target = document.querySelector('[data-tour="' + anchor.replace(/"/g, '\\"') + '"]');
                if (!target && --tries > 0) return false;
                clearInterval(seek);
                if (target) {
                    target.scrollIntoView({ block: 'nearest' });
                    target.classList.add('tour-target');
                    ringed = target;
                }
                place(balloon, target);
                return true;
            };
            // A stop on another page waits for that page to draw its control.
            if (!find()) seek = setInterval(find, 100);
        },
        hide: function () {
            clearInterval(seek);
            unring();
        }
    };
})();
