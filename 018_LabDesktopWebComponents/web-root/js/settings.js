// fentatiaSettings: opening addresses and folders, messages to the host shell, and the cover
// shown while the station restarts its web host with changed remote-access settings.
(function () {
    'use strict';
    function postHost(type, payload) { return window.fentatiaPostHost ? window.fentatiaPostHost(type, payload) : false; }

    var wait = null;

    window.fentatiaSettings = {
        // In the station window the host opens the address in the system browser.
        openUrl: function (url) {
            if (!url) return;
            if (!postHost('open-url', url)) window.open(url, '_blank', 'noopener');
        },
        postHost: function (type, payload) {
            if (!postHost(type, payload)) throw new Error('This page is not inside the station window.');
        },
        // target: { port, tls, remote, isLocal }. Keeps the wait screen up through the restart and
        // goes to the new address once it answers.
        beginRestartWait: function (target) {
            window.fentatiaSettings.endRestartWait();
            if (!target || !target.port) return false;
            var source = document.querySelector('.cn-restart-wait');
            var cover = document.createElement('div');
            cover.className = 'fentatia-restart-cover';
            cover.setAttribute('role', 'status');
            if (source) cover.appendChild(source.cloneNode(true));
            document.body.appendChild(cover);
            document.documentElement.classList.add('fentatia-restart-wait');
            var scheme = target.isLocal ? 'http:' : (target.tls ? 'https:' : 'http:');
            var next = new URL(location.href);
            next.protocol = scheme;
            next.port = String(target.port);
            var probe = function () {
                fetch(next.origin + '/', { mode: 'no-cors', cache: 'no-store' })
                    .then(function () { location.href = next.href; })
                    .catch(function () { wait.timer = setTimeout(probe, 1500); });
            };
            wait = { cover: cover, timer: setTimeout(probe, 2500) };
            return true;
        },
        endRestartWait: function () {
            if (!wait) return;
            clearTimeout(wait.timer);
            wait.cover.remove();
            document.documentElement.classList.remove('fentatia-restart-wait');
            wait = null;
        }
    };
})();
