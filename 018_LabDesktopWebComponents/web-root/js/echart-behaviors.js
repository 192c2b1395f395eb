// Behaviours on top of mounted charts (fentatia-echarts.js):
// fentatiaChartRange (visible X range reported back), fentatiaChartTools (the chart toolbar),
// fentatiaChartLink (zoom kept in step between windows showing the same chart).
(function () {
    'use strict';
    function chartOf(el) { return window.fentatiaChart ? window.fentatiaChart.instanceOf(el) : null; }

    // The toolbar sits in the chart's wrap, beside the element the chart is mounted on.
    function chartNear(root) {
        var node = root;
        while (node && node !== document.body) {
            var host = node.querySelector ? node.querySelector('.echart') : null;
            if (host && chartOf(host)) return chartOf(host);
            node = node.parentElement;
        }
        return null;
    }

    function xExtent(chart) {
        try {
            var axis = chart.getModel().getComponent('xAxis', 0).axis;
            var ext = axis.scale.getExtent();
            return [ext[0], ext[1]];
        } catch (e) { return null; }
    }
    function yExtent(chart) {
        try {
            var ext = chart.getModel().getComponent('yAxis', 0).axis.scale.getExtent();
            return [ext[0], ext[1]];
        } catch (e) { return null; }
    }

    window.fentatiaChartRange = {
        watch: function (el, ref, method, settleMs) {
            var chart = chartOf(el);
            if (!chart) return;
            var timer = null;
            var handler = function () {
                clearTimeout(timer);
                timer = setTimeout(function () {
                    var ext = xExtent(chart);
                    if (ext && isFinite(ext[0]) && isFinite(ext[1])) ref.invokeMethodAsync(method, ext[0], ext[1]);
                }, settleMs || 0);
            };
            chart.on('datazoom', handler);
            el.__fentatiaRange = { chart: chart, handler: handler, stop: function () { clearTimeout(timer); } };
        },
        unwatch: function (el) {
            var w = el && el.__fentatiaRange;
            if (!w) return;
            w.stop();
            if (!w.chart.isDisposed()) w.chart.off('datazoom', w.handler);
            delete el.__fentatiaRange;
        }
    };

    function pngUrl(chart) {
        var bg = getComputedStyle(document.body).backgroundColor || '#fff';
        return chart.getDataURL({ type: 'png', pixelRatio: 2, backgroundColor: bg });
    }

    window.fentatiaChartTools = {
        resetZoom: function (root) {
            var chart = chartNear(root);
            if (chart) chart.dispatchAction({ type: 'dataZoom', start: 0, end: 100 });
        },
        savePng: function (root, title) {
            var chart = chartNear(root);
            if (!chart) return;
            var a = document.createElement('a');
            a.href = pngUrl(chart);
            a.download = ((title || 'chart').replace(/[\\/:*?"<>|]+/g, '_')) + '.png';
            document.body.appendChild(a);
            a.click();
            a.remove();
        },
        // "copied", "unsupported" (no image clipboard here) or "refused".
        copyPng: async function (root) {
            var chart = chartNear(root);
            if (!chart) return 'refused';
            if (!navigator.clipboard || !window.ClipboardItem) return 'unsupported';
            try {
                var blob = await (await fetch(pngUrl(chart))).blob();
                await navigator.clipboard.write([new ClipboardItem({ 'image/png': blob })]);
                return 'copied';
            } catch (e) { return 'refused'; }
        },
        fullscreen: function (root) {
            var wrap = root.closest('.chart-wrap') || root.parentElement;
            if (document.fullscreenElement) document.exitFullscreen();
            else if (wrap && wrap.requestFullscreen) wrap.requestFullscreen();
        },
        areaZoom: function (root, active) {
            var chart = chartNear(root);
            if (chart) chart.dispatchAction({ type: 'takeGlobalCursor', key: 'dataZoomSelect', dataZoomSelectActive: !!active });
        },
        toggleTooltip: function (root, on) {
            var chart = chartNear(root);
            if (!chart) return;
            chart.setOption({ tooltip: { show: !!on } });
            if (!on) chart.dispatchAction({ type: 'hideTip' });
        },
        frame: function (root) {
            var chart = chartNear(root);
            if (!chart) return null;
            var x = xExtent(chart), y = yExtent(chart);
            return { xMin: x ? x[0] : null, xMax: x ? x[1] : null, yMin: y ? y[0] : null, yMax: y ? y[1] : null };
        },
        series: function (root) {
            var chart = chartNear(root);
            if (!chart) return [];
            var option = chart.getOption();
            var selected = (option.legend && option.legend[0] && option.legend[0].selected) || {};
            return (option.series || []).filter(function (s) { return s.name && s.id !== '__marks'; })
                .map(function (s) { return { name: s.name, visible: selected[s.name] !== false }; });
        },
        toggleSeries: function (root, name) {
            var chart = chartNear(root);
            if (chart) chart.dispatchAction({ type: 'legendToggleSelect', name: name });
        }
    };

    // One BroadcastChannel per link name; a zoom in any window is replayed in the others.
    var links = {};
    window.fentatiaChartLink = {
        connect: function (name) {
            if (links[name] || !window.BroadcastChannel) return;
            var channel = new BroadcastChannel('fentatia-chart:' + name);
            var replaying = false;
            var onZoom = function (e) {
                if (replaying) return;
                var z = (e && e.batch && e.batch[0]) || e || {};
                channel.postMessage({ start: z.start, end: z.end, startValue: z.startValue, endValue: z.endValue });
            };
            var bound = [];
            var bind = function () {
                window.fentatiaChart.all().forEach(function (c) {
                    if (bound.indexOf(c) < 0) { c.on('datazoom', onZoom); bound.push(c); }
                });
            };
            channel.onmessage = function (msg) {
                bind();
                replaying = true;
                try {
                    window.fentatiaChart.all().forEach(function (c) {
                        var action = { type: 'dataZoom' };
                        ['start', 'end', 'startValue', 'endValue'].forEach(function (k) {
                            if (msg.data[k] !== undefined && msg.data[k] !== null) action[k] = msg.data[k];
                        });
                        c.dispatchAction(action);
                    });
                } finally { replaying = false; }
            };
            bind();
            links[name] = { channel: channel, bound: bound, onZoom: onZoom, timer: setInterval(bind, 1000) };
        },
        disconnect: function (name) {
            var link = links[name];
            if (!link) return;
            clearInterval(link.timer);
            link.bound.forEach(function (c) { if (!c.isDisposed()) c.off('datazoom', link.onZoom); });
            link.channel.close();
            delete links[name];
        }
    };
})();
