// fentatiaDevice: tells a station device page when nobody has touched it for a while.
(function () {
    'use strict';
    var events = ['pointerdown', 'pointermove', 'keydown', 'wheel', 'touchstart'];
    var watch = null;
    window.fentatiaDevice = {
        watchIdle: function (ref, idleMs) {
            window.fentatiaDevice.stopIdle();
            var timer = null;
            var arm = function () {
                clearTimeout(timer);
                timer = setTimeout(function () { ref.invokeMethodAsync('OnDeviceIdle'); }, Math.max(1000, idleMs || 0));
            };
            events.forEach(function (e) { document.addEventListener(e, arm, { passive: true, capture: true }); });
            arm();
            watch = { arm: arm, stop: function () { clearTimeout(timer); } };
        },
        stopIdle: function () {
            if (!watch) return;
            watch.stop();
            events.forEach(function (e) { document.removeEventListener(e, watch.arm, { capture: true }); });
            watch = null;
        }
    };
})();
