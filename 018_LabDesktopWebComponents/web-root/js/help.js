// fentatiaHelp: the help panel's article frame - it follows the page's theme, reports which
// article and part is open, and Escape inside it closes the panel.
(function () {
    'use strict';
    var root = document.documentElement;

    function docOf(frame) { try { return frame.contentDocument; } catch (e) { return null; } }

    function paint(frame) {
        var doc = docOf(frame);
        if (doc && doc.documentElement) doc.documentElement.setAttribute('data-theme', root.getAttribute('data-theme') || 'light');
    }

    function report(frame, ref) {
        var doc = docOf(frame);
        if (!doc) return;
        var loc = doc.location;
        var file = (loc.pathname.split('/').pop() || '').replace(/\.html?$/i, '');
        var heading = doc.querySelector('h1');
        ref.invokeMethodAsync('ArticleOpened', doc.title || (heading ? heading.textContent.trim() : ''), file,
            (loc.hash || '').replace(/^#/, ''));
    }

    window.fentatiaHelp = {
        attach: function (frame, ref) {
            if (!frame) return;
            window.fentatiaHelp.detach(frame);
            var onKey = function (e) { if (e.key === 'Escape') { e.preventDefault(); ref.invokeMethodAsync('CloseRequested'); } };
            var onHash = function () { report(frame, ref); };
            var onLoad = function () {
                paint(frame);
                var doc = docOf(frame);
                if (doc) {
                    doc.addEventListener('keydown', onKey);
                    if (doc.defaultView) doc.defaultView.addEventListener('hashchange', onHash);
                }
                report(frame, ref);
            };
            var themes = new MutationObserver(function () { paint(frame); });
            themes.observe(root, { attributes: true, attributeFilter: ['data-theme'] });
            frame.addEventListener('load', onLoad);
            frame.__fentatiaHelp = function () { frame.removeEventListener('load', onLoad); themes.disconnect(); };
            if (docOf(frame) && docOf(frame).readyState === 'complete' && frame.getAttribute('src')) onLoad();
        },
        show: function (frame, url) {
            if (!frame || !url) return;
            var doc = docOf(frame);
            var target = new URL(url, location.href);
            // The same article with another part: only the part moves.
            if (doc && doc.location && doc.location.pathname === target.pathname && target.hash) {
                doc.location.hash = target.hash;
                return;
            }
            frame.setAttribute('src', target.pathname + target.search + target.hash);
        },
        focus: function (el) {
            if (el && el.focus) el.focus({ preventScroll: true });
        },
        detach: function (frame) {
            if (frame && frame.__fentatiaHelp) { frame.__fentatiaHelp(); delete frame.__fentatiaHelp; }
        }
    };
})();
