// fentatiaChart: mounts the ECharts options the chart option builders write (RawJs functions
// arrive as {"__fn": "..."}; keys starting with "__" are layout hints for this script, not options).
// fentatiaChartFit: resizes every mounted chart to its box.
(function () {
    'use strict';
    var charts = [];

    function revive(value) {
        if (Array.isArray(value)) return value.map(revive);
        if (value && typeof value === 'object') {
            if (typeof value.__fn === 'string' && Object.keys(value).length === 1) {
                // eslint-disable-next-line no-new-func
                return new Function('return (' + value.__fn + ');')();
            }
            var out = {};
            Object.keys(value).forEach(function (k) { out[k] = revive(value[k]); });
            return out;
        }
        return value;
    }

    function coarse() {
        return !!(window.matchMedia && window.matchMedia('(pointer: coarse)').matches);
    }

    // Splits the parsed option into what ECharts takes and the hints this script reads.
    function split(json) {
        var raw = typeof json === 'string' ? JSON.parse(json) : json;
        if (raw && raw.__touch && coarse()) raw = raw.__touch;
        var option = {}, hints = {};
        Object.keys(raw || {}).forEach(function (k) {
            if (k.indexOf('__') === 0) hints[k] = raw[k]; else option[k] = revive(raw[k]);
        });
        return { option: option, hints: hints };
    }

    function stateOf(el) { return el && el.__fentatiaChart; }

    // Stacked plots: grid tops and heights from the shares the builder sent.
    function stackGrids(state) {
        var stack = state.stack, chart = state.chart;
        if (!stack || !stack.shares || !stack.shares.length) return null;
        var height = chart.getHeight();
        var n = stack.shares.length;
        var total = stack.shares.reduce(function (a, b) { return a + (+b || 0); }, 0) || n;
        var room = Math.max(0, height - stack.top - stack.bottom - stack.gap * (n - 1));
        var grids = [], top = stack.top;
        for (var i = 0; i < n; i++) {
            var h = Math.max(stack.min || 0, room * (+stack.shares[i] || 0) / total);
            grids.push({ top: top, height: h });
            top += h + stack.gap;
        }
        return grids;
    }

    // The navigator strip: lines as shares (0..1) of a band at the chart's foot.
    function applyNavigator(state, nav) {
        if (!nav) return true;
        if (nav.base !== undefined) {
            if (state.navKey !== nav.base) return false;
            var across = nav.across;
            (nav.lines || []).forEach(function (patch) {
                var held = state.navLines[patch.id];
                if (!held) return;
                var kept = held.points.slice(0, patch.keep).map(function (p) {
                    var x = p[0], y = p[1];
                    if (across && x !== null) x = x * across[0] + across[1];
                    if (patch.up && y !== null) y = y * patch.up[0] + patch.up[1];
                    return [x, y];
                });
                held.points = kept.concat(patch.points || []);
            });
        } else {
            state.navLines = {};
            state.navStrip = { bottom: nav.bottom, height: nav.height, ink: nav.ink };
            (nav.lines || []).forEach(function (line) {
                state.navLines[line.id] = { color: line.color, points: line.points || [] };
            });
        }
        state.navKey = nav.key;
        return true;
    }

    function navigatorGraphic(state) {
        var strip = state.navStrip;
        if (!strip) return [];
        var chart = state.chart, width = chart.getWidth(), height = chart.getHeight();
        // The strip runs under the plot: the first grid's side insets, where they are in pixels.
        var grid = (chart.getOption().grid || [])[0] || {};
        var left = typeof grid.left === 'number' ? grid.left : 40, right = typeof grid.right === 'number' ? grid.right : 40;
        var w = Math.max(1, width - left - right);
        var top = height - strip.bottom - strip.height;
        var children = [];
        Object.keys(state.navLines).forEach(function (id) {
            var line = state.navLines[id], run = [];
            var flush = function () {
                if (run.length > 1) children.push({ type: 'polyline', silent: true, shape: { points: run },
                    style: { stroke: line.color || strip.ink, fill: null, lineWidth: 1 } });
                run = [];
            };
            line.points.forEach(function (p) {
                if (p[0] === null || p[1] === null) { flush(); return; }
                run.push([left + p[0] * w, top + (1 - p[1]) * strip.height]);
            });
            flush();
        });
        return [{ id: '__navigator', type: 'group', silent: true, children: children, $action: 'replace' }];
    }

    // Marker labels that would overlap share the strip above the plot in rows (at most hint.rows),
    // each pushed up by the rows below it.
    function placeMarkers(state) {
        var hint = state.markers, chart = state.chart;
        if (!hint || !hint.edges || !hint.edges.length) return;
        var host = (chart.getOption().series || []).filter(function (s) { return s.id === hint.series; })[0];
        var data = host && host.markLine && host.markLine.data;
        if (!data) return;
        var ends = [], changed = false;
        var placed = data.map(function (item, i) {
            if (i >= hint.edges.length || item.xAxis === undefined) return item;
            var label = item.label || {};
            var px = chart.convertToPixel({ xAxisIndex: 0 }, item.xAxis);
            var text = String(label.formatter || '');
            var width = Math.min(hint.width, text.length * 6.6);
            var edge = hint.edges[i];
            var from = edge === 'left' ? px : edge === 'right' ? px - width : px - width / 2;
            var row = 0;
            while (row < hint.rows - 1 && ends[row] !== undefined && ends[row] + hint.gap > from) row++;
            ends[row] = from + width;
            var distance = hint.pad + row * hint.row;
            if (label.distance === distance) return item;
            changed = true;
            var copy = {}; Object.keys(item).forEach(function (k) { copy[k] = item[k]; });
            copy.label = {}; Object.keys(label).forEach(function (k) { copy.label[k] = label[k]; });
            copy.label.distance = distance;
            return copy;
        });
        if (changed) chart.setOption({ series: [{ id: hint.series, markLine: { data: placed } }] });
    }

    function layout(state) {
        var patch = {}, any = false;
        var grids = stackGrids(state);
        if (grids) { patch.grid = grids; any = true; }
        if (state.navStrip) { patch.graphic = navigatorGraphic(state); any = true; }
        if (any) state.chart.setOption(patch, { lazyUpdate: false });
        placeMarkers(state);
    }

    // A whole option (one that carries its grid) says whether the plots are stacked; a series-only
    // patch leaves the layout as it was.
    function take(state, hints, option) {
        if (option.grid !== undefined) {
            state.stack = hints.__stack || null;
            state.markers = hints.__markers || null;
        }
    }

    window.fentatiaChart = {
        init: function (el, json) {
            if (!el || !window.echarts) throw new Error('The chart engine is not loaded.');
            var old = stateOf(el);
            if (old) window.fentatiaChart.dispose(el);
            var parts = split(json);
            var chart = window.echarts.init(el, null, { renderer: 'canvas' });
            var state = { chart: chart, el: el, stack: null, navKey: null, navLines: {}, navStrip: null };
            el.__fentatiaChart = state;
            take(state, parts.hints, parts.option);
            applyNavigator(state, parts.hints.__navigator);
            chart.setOption(parts.option, { notMerge: true });
            layout(state);
            chart.on('datazoom', function () { placeMarkers(state); });
            if (window.ResizeObserver) {
                state.observer = new ResizeObserver(function () { chart.resize(); layout(state); });
                state.observer.observe(el);
            }
            charts.push(state);
        },
        // Returns false when the push could not be taken (no chart, or a navigator patch against
        // another strip); the caller then sends the whole option again.
        update: function (el, json, rebuild) {
            var state = stateOf(el);
            if (!state) return false;
            var parts = split(json);
            take(state, parts.hints, parts.option);
            if (!applyNavigator(state, parts.hints.__navigator)) {
                state.chart.setOption(parts.option, { notMerge: !!rebuild });
                return false;
            }
            state.chart.setOption(parts.option, { notMerge: !!rebuild });
            layout(state);
            return true;
        },
        dispose: function (el) {
            var state = stateOf(el);
            if (!state) return;
            if (state.observer) state.observer.disconnect();
            state.chart.dispose();
            charts = charts.filter(function (s) { return s !== state; });
            delete el.__fentatiaChart;
        },
        // For the other chart scripts: the instance mounted on an element.
        instanceOf: function (el) { var s = stateOf(el); return s ? s.chart : null; },
        all: function () { return charts.map(function (s) { return s.chart; }); }
    };

    window.fentatiaChartFit = {
        fit: function () {
            charts = charts.filter(function (s) { return s.el.isConnected; });
            charts.forEach(function (s) { s.chart.resize(); layout(s); });
        }
    };
    window.addEventListener('resize', function () { window.fentatiaChartFit.fit(); });
})();
