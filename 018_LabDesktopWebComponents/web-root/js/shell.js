// The page shell's scripts:
// fentatiaTheme  - applies the station/browser theme and reports the rendered appearance;
// fentatiaZoom   - the desktop window's zoom level, pushed by the host shell (set) and reset through it;
// fentatiaDashboardShell - F11/Escape on the dashboard pages and the browser's own full screen.
(function () {
    'use strict';
    var root = document.documentElement;
    var storageKey = 'fentatia-visitor-theme';

    function host() { return window.fentatiaHostActions || null; }
    function postHost(type, payload) {
        var h = host();
        if (!h) return false;
        var post = h.postHost || h.PostHost;
        if (typeof post !== 'function') return false;
        post.call(h, type, payload == null ? '' : String(payload));
        return true;
    }
    window.fentatiaPostHost = postHost;

    function prefersDark() {
        return !!(window.matchMedia && window.matchMedia('(prefers-color-scheme: dark)').matches);
    }

    // Writes the choice and the appearance it resolves to ('system' follows the OS the shell
    // reported, else this browser's scheme).
    function resolve(choice) {
        root.setAttribute('data-theme-choice', choice);
        var shown = choice;
        if (choice !== 'light' && choice !== 'dark') {
            var os = window.fentatiaTheme.osResolved || root.getAttribute('data-os-theme');
            shown = (os === 'light' || os === 'dark') ? os : (prefersDark() ? 'dark' : 'light');
        }
        root.setAttribute('data-theme', shown);
    }

    var observer = null, mediaHandler = null;

    window.fentatiaTheme = {
        osResolved: null,
        // token: light|dark|system; keep: the choice is kept in this browser's storage.
        apply: function (token, keep) {
            if (keep) {
                try { window.localStorage.setItem(storageKey, token); } catch (e) { /* storage refused */ }
            }
            resolve(token || 'system');
        },
        storedChoice: function () {
            try {
                var v = window.localStorage.getItem(storageKey);
                return (v === 'light' || v === 'dark' || v === 'system') ? v : null;
            } catch (e) { return null; }
        },
        // Reports every change of the rendered appearance; answers the current one.
        observe: function (ref) {
            window.fentatiaTheme.unobserve();
            var last = root.getAttribute('data-theme');
            observer = new MutationObserver(function () {
                var now = root.getAttribute('data-theme');
                if (now === last) return;
                last = now;
                ref.invokeMethodAsync('OnRenderedThemeChanged', now === 'dark');
            });
            observer.observe(root, { attributes: true, attributeFilter: ['data-theme'] });
            if (window.matchMedia) {
                mediaHandler = function () {
                    if (root.getAttribute('data-theme-choice') === 'system') resolve('system');
                };
                window.matchMedia('(prefers-color-scheme: dark)').addEventListener('change', mediaHandler);
            }
            return last === 'dark' ? 'dark' : 'light';
        },
        unobserve: function () {
            if (observer) { observer.disconnect(); observer = null; }
            if (mediaHandler && window.matchMedia) {
                window.matchMedia('(prefers-color-scheme: dark)').removeEventListener('change', mediaHandler);
                mediaHandler = null;
            }
        }
    };

    var zoomRef = null, zoomPercent = 100;
    window.fentatiaZoom = {
        // Called by the host shell with the window's zoom in percent.
        set: function (percent) {
            zoomPercent = percent;
            if (zoomRef) zoomRef.invokeMethodAsync('OnDesktopZoomChanged', percent);
        },
        watch: function (ref) {
            zoomRef = ref;
            // Asks the shell for its current level; it answers through set().
            postHost('zoom-sync', '');
        },
        unwatch: function () { zoomRef = null; },
        reset: function () {
            if (!postHost('zoom-reset', '')) throw new Error('Only the station window has a zoom to reset.');
        },
        current: function () { return zoomPercent; }
    };

    var keysRef = null, keyHandler = null, fullscreenHandler = null;
    window.fentatiaDashboardShell = {
        attachKeys: function (ref) {
            window.fentatiaDashboardShell.detachKeys();
            keysRef = ref;
            keyHandler = function (e) {
                if (e.key === 'F11') {
                    e.preventDefault();
                    ref.invokeMethodAsync('OnFullscreenKey');
                } else if (e.key === 'Escape' && !e.defaultPrevented) {
                    var inDialog = e.target && e.target.closest && e.target.closest('[role="dialog"], [role="menu"], [role="listbox"], [data-own-escape]');
                    if (!inDialog) ref.invokeMethodAsync('OnEscapeKey');
                }
            };
            fullscreenHandler = function () {
                if (!document.fullscreenElement && keysRef) keysRef.invokeMethodAsync('OnBrowserFullscreenExited');
            };
            document.addEventListener('keydown', keyHandler);
            document.addEventListener('fullscreenchange', fullscreenHandler);
        },
        detachKeys: function () {
            if (keyHandler) document.removeEventListener('keydown', keyHandler);
            if (fullscreenHandler) document.removeEventListener('fullscreenchange', fullscreenHandler);
            keyHandler = fullscreenHandler = keysRef = null;
        },
        enterFullscreen: function () {
            if (!document.fullscreenElement && root.requestFullscreen) return root.requestFullscreen().catch(function () { });
        },
        exitFullscreen: function () {
            if (document.fullscreenElement && document.exitFullscreen) return document.exitFullscreen().catch(function () { });
        }
    };

    // Inside the station window the page tells the host where it is (surface-route), that it is
    // alive (surface-heartbeat every 30 s, with the gap it measured itself) and its pixel ratio.
    function route() {
        var params = new URLSearchParams(location.search);
        ['fentatiaHost', 'fentatiaOsTheme', 'fentatiaHostKey'].forEach(function (k) { params.delete(k); });
        var query = params.toString();
        return location.pathname.replace(/^\/+/, '') + (query ? '?' + query : '');
    }
    var reported = null;
    function reportRoute() {
        var now = route();
        if (now !== reported && postHost('surface-route', now)) reported = now;
    }
    ['pushState', 'replaceState'].forEach(function (name) {
        var original = history[name];
        history[name] = function () {
            var result = original.apply(this, arguments);
            setTimeout(reportRoute, 0);
            return result;
        };
    });
    window.addEventListener('popstate', reportRoute);
    var lastBeat = Date.now();
    setInterval(function () {
        var now = Date.now();
        postHost('surface-heartbeat', String(now - lastBeat));
        lastBeat = now;
    }, 30000);
    function reportRatio() {
        postHost('zoom-dpr', String(window.devicePixelRatio || 1));
        if (window.matchMedia) {
            window.matchMedia('(resolution: ' + (window.devicePixelRatio || 1) + 'dppx)')
                .addEventListener('change', reportRatio, { once: true });
        }
    }
    window.addEventListener('load', function () {
        if (!host()) return;
        reportRoute();
        postHost('surface-heartbeat', '0');
        reportRatio();
    });

    // An enhanced page load merges the served document, data-theme included: resolve it again.
    document.addEventListener('DOMContentLoaded', function () {
        if (window.Blazor && window.Blazor.addEventListener) {
            window.Blazor.addEventListener('enhancedload', function () {
                if (window.fentatiaSeedTheme) window.fentatiaSeedTheme(window.fentatiaTheme.osResolved);
            });
        }
    });
})();
