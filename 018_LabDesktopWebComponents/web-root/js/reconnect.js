// The reconnect card (#components-reconnect-modal in App): Blazor marks the card with its
// components-reconnect-* state classes (styled in base.css) and raises
// components-reconnect-state-changed; this script wires the card's buttons and its countdown.
(function () {
    'use strict';
    function modal() { return document.getElementById('components-reconnect-modal'); }

    async function retry() {
        if (!window.Blazor) { location.reload(); return; }
        try {
            var ok = await window.Blazor.reconnect();
            if (ok) return;
            var resumed = window.Blazor.resumeCircuit ? await window.Blazor.resumeCircuit() : false;
            if (!resumed) location.reload();
        } catch (e) { location.reload(); }
    }

    async function resume() {
        var card = modal();
        try {
            var resumed = window.Blazor && window.Blazor.resumeCircuit ? await window.Blazor.resumeCircuit() : false;
            if (!resumed && card) card.classList.add('components-reconnect-resume-failed');
        } catch (e) { if (card) card.classList.add('components-reconnect-resume-failed'); }
    }

    function countdown(card) {
        var seconds = document.getElementById('components-seconds-to-next-attempt');
        var line = card.querySelector('.reconnect-countdown');
        if (!seconds || !line) return;
        var sync = function () {
            var n = parseInt(seconds.textContent, 10);
            line.hidden = !(n > 0) || !card.classList.contains('components-reconnect-retrying');
        };
        new MutationObserver(sync).observe(seconds, { childList: true, characterData: true, subtree: true });
        new MutationObserver(sync).observe(card, { attributes: true, attributeFilter: ['class'] });
    }

    function wire() {
        var card = modal();
        if (!card || card.__fentatiaReconnect) return;
        card.__fentatiaReconnect = true;
        card.addEventListener('click', function (e) {
            var button = e.target.closest('[data-reconnect-action]');
            if (!button) return;
            var action = button.getAttribute('data-reconnect-action');
            if (action === 'retry') retry();
            else if (action === 'resume') resume();
            else if (action === 'reload') location.reload();
        });
        var retryWhenVisible = function () {
            if (document.visibilityState === 'visible') { document.removeEventListener('visibilitychange', retryWhenVisible); retry(); }
        };
        card.addEventListener('components-reconnect-state-changed', function (e) {
            var state = e.detail && e.detail.state;
            if (state === 'failed') document.addEventListener('visibilitychange', retryWhenVisible);
            else if (state === 'rejected' && document.documentElement.classList.contains('fentatia-restart-wait')) { /* the restart cover takes over */ }
        });
        countdown(card);
    }

    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', wire);
    else wire();
})();
