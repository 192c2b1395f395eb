// The dashboard editor's canvas.
// fentatiaEditor: selecting, moving and resizing placed components on the cell grid, dropping new
// ones from the palette, and the canvas keys (Delete, Escape).
// fentatiaConnections: draws the connection layer from the data attributes the server renders
// (coordinates in grid cells), and in the designer turns presses and drags into the layer's gestures.
(function () {
    'use strict';
    var grids = {};
    var dragKind = 'application/x-fentatia-kind';
    var dragReference = 'application/x-fentatia-reference';

    function gridEl(id) { return document.getElementById(id); }
    function size(grid) {
        var cols = parseInt(grid.getAttribute('data-columns'), 10) || 1, rows = parseInt(grid.getAttribute('data-rows'), 10) || 1;
        var r = grid.getBoundingClientRect();
        return { rect: r, cols: cols, rows: rows, cw: r.width / cols, ch: r.height / rows };
    }
    function cellAt(grid, clientX, clientY) {
        var s = size(grid);
        return { x: Math.max(0, Math.min(s.cols - 1, Math.floor((clientX - s.rect.left) / s.cw))),
                 y: Math.max(0, Math.min(s.rows - 1, Math.floor((clientY - s.rect.top) / s.ch))) };
    }
    function num(el, name) { return parseInt(el.getAttribute(name), 10) || 0; }

    window.fentatiaEditor = {
        attach: function (gridId, ref, columns, rows) {
            var grid = gridEl(gridId);
            if (!grid) return;
            // Editors that left the page are forgotten.
            Object.keys(grids).forEach(function (id) { if (!grids[id].grid.isConnected) window.fentatiaEditor.detach(id); });
            window.fentatiaEditor.detach(gridId);
            var drag = null;
            var onDown = function (e) {
                if (e.button !== 0) return;
                var grip = e.target.closest('.resize-grip');
                var cell = e.target.closest('.edit-cmp[data-id]');
                if (e.target.closest('.dashboard-connection-layer.is-editable [data-segment-id], .dashboard-connection-layer.is-editable [data-connection-node-id], [data-fentatia-terminal-center]')) return;
                if (!cell) { ref.invokeMethodAsync('ClearSelection'); return; }
                var id = cell.getAttribute('data-id');
                if (!grip) ref.invokeMethodAsync('Select', id, e.shiftKey || e.ctrlKey || e.metaKey);
                drag = { id: id, cell: cell, grip: !!grip, x0: e.clientX, y0: e.clientY,
                         x: num(cell, 'data-x'), y: num(cell, 'data-y'), w: num(cell, 'data-w') || 1, h: num(cell, 'data-h') || 1, moved: false };
                e.preventDefault();
                grid.setPointerCapture(e.pointerId);
            };
            var onMove = function (e) {
                if (!drag) return;
                var dx = e.clientX - drag.x0, dy = e.clientY - drag.y0;
                if (!drag.moved && Math.abs(dx) + Math.abs(dy) < 4) return;
                drag.moved = true;
                if (drag.grip) {
                    drag.cell.style.outline = '2px dashed var(--accent, #2563eb)';
                } else {
                    drag.cell.style.transform = 'translate(' + dx + 'px,' + dy + 'px)';
                    drag.cell.style.opacity = '0.8';
                }
            };
            var onUp = function (e) {
                if (!drag) return;
                var d = drag;
                drag = null;
                try { grid.releasePointerCapture(e.pointerId); } catch (x) { /* released */ }
                d.cell.style.transform = '';
                d.cell.style.opacity = '';
                d.cell.style.outline = '';
                if (!d.moved || e.type === 'pointercancel') return;
                var s = size(grid);
                var cx = Math.round((e.clientX - d.x0) / s.cw), cy = Math.round((e.clientY - d.y0) / s.ch);
                if (d.grip) {
                    var w = Math.max(1, Math.min(s.cols - d.x, d.w + cx)), h = Math.max(1, Math.min(s.rows - d.y, d.h + cy));
                    if (w !== d.w || h !== d.h) ref.invokeMethodAsync('CommitResize', d.id, w, h);
                } else {
                    var x = Math.max(0, Math.min(s.cols - d.w, d.x + cx)), y = Math.max(0, Math.min(s.rows - d.h, d.y + cy));
                    if (x !== d.x || y !== d.y) ref.invokeMethodAsync('CommitMove', d.id, x, y);
                }
            };
            var onOver = function (e) {
                if (e.dataTransfer && Array.prototype.indexOf.call(e.dataTransfer.types, dragKind) >= 0) { e.preventDefault(); e.dataTransfer.dropEffect = 'copy'; }
            };
            var onDrop = function (e) {
                var kind = e.dataTransfer && e.dataTransfer.getData(dragKind);
                if (!kind) return;
                e.preventDefault();
                var at = cellAt(grid, e.clientX, e.clientY);
                ref.invokeMethodAsync('AddAt', kind, at.x, at.y, e.dataTransfer.getData(dragReference) || null);
            };
            var onKey = function (e) {
                if (e.target.closest('input, textarea, select, [contenteditable="true"]')) return;
                if (e.key === 'Delete' || e.key === 'Backspace') { e.preventDefault(); ref.invokeMethodAsync('DeleteSelection'); }
                else if (e.key === 'Escape') { ref.invokeMethodAsync('ClearSelection'); }
            };
            var parts = [['pointerdown', onDown], ['pointermove', onMove], ['pointerup', onUp], ['pointercancel', onUp],
                         ['dragover', onOver], ['drop', onDrop], ['keydown', onKey]];
            parts.forEach(function (p) { grid.addEventListener(p[0], p[1]); });
            grids[gridId] = { grid: grid, parts: parts, columns: columns, rows: rows };
        },
        detach: function (gridId) {
            var g = grids[gridId];
            if (!g) return;
            g.parts.forEach(function (p) { g.grid.removeEventListener(p[0], p[1]); });
            delete grids[gridId];
        },
        setGrid: function (gridId, columns, rows) {
            var grid = gridEl(gridId);
            if (grid) { grid.setAttribute('data-columns', columns); grid.setAttribute('data-rows', rows); }
            if (grids[gridId]) { grids[gridId].columns = columns; grids[gridId].rows = rows; }
            window.fentatiaConnections.redraw(gridId);
        },
        focusGrid: function (gridId) {
            var grid = gridEl(gridId);
            if (grid) grid.focus({ preventScroll: true });
        },
        revealComponent: function (gridId, id) {
            var grid = gridEl(gridId);
            var cell = grid && grid.querySelector('.edit-cmp[data-id="' + id + '"]');
            if (cell) cell.scrollIntoView({ block: 'nearest', inline: 'nearest' });
        },
        startPaletteDrag: function (e, kind) {
            if (!e.dataTransfer) return;
            e.dataTransfer.setData(dragKind, kind);
            e.dataTransfer.setData('text/plain', kind);
            e.dataTransfer.effectAllowed = 'copy';
        },
        startSymbolDrag: function (e, kind, reference) {
            window.fentatiaEditor.startPaletteDrag(e, kind);
            if (e.dataTransfer) e.dataTransfer.setData(dragReference, reference);
        }
    };

    // ---- connections ----
    var layers = {};

    function points(seg) {
        var list = [[+seg.getAttribute('data-start-x'), +seg.getAttribute('data-start-y')]];
        try {
            (JSON.parse(seg.getAttribute('data-waypoints') || '[]') || []).forEach(function (p) { list.push([+p.x, +p.y]); });
        } catch (e) { /* no waypoints */ }
        list.push([+seg.getAttribute('data-end-x'), +seg.getAttribute('data-end-y')]);
        return list;
    }
    function pathOf(list, s) {
        return list.map(function (p, i) { return (i ? 'L ' : 'M ') + (p[0] * s.cw).toFixed(1) + ' ' + (p[1] * s.ch).toFixed(1); }).join(' ');
    }
    function toGrid(s, clientX, clientY) {
        return { x: (clientX - s.rect.left) / s.cw, y: (clientY - s.rect.top) / s.ch };
    }
    // A terminal under the point, also where a connection's stroke lies over it.
    var terminalSelector = '[data-fentatia-terminal-center], [data-fentatia-anchor-id][data-fentatia-component-id]';
    function terminalElementAt(clientX, clientY) {
        var stack = document.elementsFromPoint(clientX, clientY);
        for (var i = 0; i < stack.length; i++) {
            var t = stack[i].closest && stack[i].closest(terminalSelector);
            if (t) return t;
        }
        return null;
    }
    function terminalAt(clientX, clientY) {
        var t = terminalElementAt(clientX, clientY);
        return t ? { component: t.getAttribute('data-fentatia-component-id'), anchor: t.getAttribute('data-fentatia-anchor-id') } : null;
    }

    // The route with one more waypoint where a selected segment was dragged: the point goes between
    // the two route points whose leg passes nearest to where the drag began.
    function rerouted(seg, from, to) {
        var list = points(seg), best = 0, bestDistance = Infinity;
        for (var i = 0; i + 1 < list.length; i++) {
            var a = list[i], b = list[i + 1], dx = b[0] - a[0], dy = b[1] - a[1];
            var t = dx || dy ? Math.max(0, Math.min(1, ((from.x - a[0]) * dx + (from.y - a[1]) * dy) / (dx * dx + dy * dy))) : 0;
            var ex = a[0] + t * dx - from.x, ey = a[1] + t * dy - from.y, distance = ex * ex + ey * ey;
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        var waypoints = list.slice(1, -1).map(function (p) { return { x: p[0], y: p[1] }; });
        waypoints.splice(best, 0, { x: to.x, y: to.y });
        return waypoints;
    }

    function draw(layer, grid) {
        var s = size(grid);
        layer.querySelectorAll('[data-segment-id]').forEach(function (seg) {
            if (!seg.hasAttribute('data-start-x')) return;
            var list = points(seg), d = pathOf(list, s);
            seg.querySelectorAll('[data-fentatia-connection-path]').forEach(function (p) { p.setAttribute('d', d); });
            var handle = seg.querySelector('[data-fentatia-branch-handle]');
            if (handle) {
                var a = list[Math.floor((list.length - 1) / 2)], b = list[Math.floor((list.length - 1) / 2) + 1] || a;
                handle.setAttribute('cx', ((a[0] + b[0]) / 2 * s.cw).toFixed(1));
                handle.setAttribute('cy', ((a[1] + b[1]) / 2 * s.ch).toFixed(1));
            }
        });
        // A terminal's path inside its symbol, given in the symbol's own units: carried through the
        // artwork's transform onto the grid.
        layer.querySelectorAll('[data-fentatia-internal-path]').forEach(function (path) {
            var id = path.getAttribute('data-component-id');
            var cell = grid.querySelector('[data-id="' + id + '"]');
            var art = cell && cell.querySelector('svg[viewBox]');
            var ctm = art && art.getScreenCTM();
            if (!ctm) { path.removeAttribute('d'); return; }
            var list = [];
            try { list = JSON.parse(path.getAttribute('data-internal-points') || '[]'); } catch (e) { list = []; }
            var pt = art.createSVGPoint();
            var d = list.map(function (p, i) {
                pt.x = +p.x; pt.y = +p.y;
                var at = pt.matrixTransform(ctm);
                return (i ? 'L ' : 'M ') + (at.x - s.rect.left).toFixed(1) + ' ' + (at.y - s.rect.top).toFixed(1);
            }).join(' ');
            if (d) path.setAttribute('d', d); else path.removeAttribute('d');
        });
        layer.querySelectorAll('[data-connection-node-id][data-node-x]').forEach(function (node) {
            node.setAttribute('transform', 'translate(' + (+node.getAttribute('data-node-x') * s.cw).toFixed(1) + ' ' +
                (+node.getAttribute('data-node-y') * s.ch).toFixed(1) + ')');
        });
    }

    function gestures(layer, grid, ref) {
        var drag = null;
        var preview = layer.querySelector('[data-fentatia-connection-preview]');
        var fail = function (method, err) { ref.invokeMethodAsync('ReportGestureFailure', method, String((err && err.message) || err)); };
        var call = function (method, arg) { ref.invokeMethodAsync(method, arg).catch(function (e) { fail(method, e); }); };
        var onDown = function (e) {
            if (e.button !== 0) return;
            var s = size(grid), at = toGrid(s, e.clientX, e.clientY);
            var handle = e.target.closest('[data-fentatia-branch-handle]');
            var terminal = e.target.closest(terminalSelector) || (handle ? null : terminalElementAt(e.clientX, e.clientY));
            var node = e.target.closest('[data-connection-node-id]');
            var seg = e.target.closest('[data-segment-id]');
            if (terminal) drag = { kind: 'terminal', component: terminal.getAttribute('data-fentatia-component-id'), anchor: terminal.getAttribute('data-fentatia-anchor-id'), from: at };
            else if (handle) drag = { kind: 'branch', segment: handle.getAttribute('data-segment-id'), from: { x: +handle.getAttribute('cx') / s.cw, y: +handle.getAttribute('cy') / s.ch } };
            else if (node) drag = { kind: 'node', node: node.getAttribute('data-connection-node-id'), el: node, from: at };
            else if (seg && seg.classList.contains('is-selected') && e.target.closest('.dashboard-connection-hit')) drag = { kind: 'route', seg: seg, from: at };
            else if (seg) { e.stopPropagation(); call('SelectSegment', seg.getAttribute('data-segment-id')); return; }
            else return;
            e.stopPropagation();
            e.preventDefault();
            drag.moved = false;
            grid.setPointerCapture(e.pointerId);
        };
        var onMove = function (e) {
            if (!drag) return;
            e.stopPropagation();
            var s = size(grid), at = toGrid(s, e.clientX, e.clientY);
            drag.moved = drag.moved || Math.abs(at.x - drag.from.x) * s.cw + Math.abs(at.y - drag.from.y) * s.ch > 4;
            if (!drag.moved) return;
            if (drag.kind === 'node') drag.el.setAttribute('transform', 'translate(' + (at.x * s.cw) + ' ' + (at.y * s.ch) + ')');
            else if (drag.kind === 'route' && preview) {
                var route = rerouted(drag.seg, drag.from, at).map(function (p) { return [p.x, p.y]; });
                var ends = points(drag.seg);
                preview.setAttribute('d', pathOf([ends[0]].concat(route, [ends[ends.length - 1]]), s));
            }
            else if (preview) preview.setAttribute('d', pathOf([[drag.from.x, drag.from.y], [at.x, at.y]], s));
        };
        var onUp = function (e) {
            if (!drag) return;
            e.stopPropagation();
            var d = drag;
            drag = null;
            try { grid.releasePointerCapture(e.pointerId); } catch (x) { /* released */ }
            if (preview) preview.removeAttribute('d');
            var s = size(grid), at = toGrid(s, e.clientX, e.clientY);
            if (!d.moved) {
                if (d.kind === 'node') call('SelectNode', d.node);
                return;
            }
            if (d.kind === 'route') {
                call('CommitManualRoute', { segmentId: d.seg.getAttribute('data-segment-id'), waypoints: rerouted(d.seg, d.from, at) });
                return;
            }
            var target = terminalAt(e.clientX, e.clientY);
            if (d.kind === 'node') {
                if (target) call('CommitNodeReconnect', { nodeId: d.node, targetComponentId: target.component, targetAnchorId: target.anchor, targetX: at.x, targetY: at.y });
                else call('CommitNodeMove', { nodeId: d.node, x: at.x, y: at.y });
            } else if (d.kind === 'terminal') {
                if (target && target.component === d.component && target.anchor === d.anchor) return;
                var hitSeg = !target && document.elementFromPoint(e.clientX, e.clientY);
                var seg = hitSeg && hitSeg.closest && hitSeg.closest('[data-segment-id]');
                call('CommitTerminalConnection', {
                    sourceComponentId: d.component, sourceAnchorId: d.anchor,
                    targetComponentId: target ? target.component : null, targetAnchorId: target ? target.anchor : null,
                    targetSegmentId: seg ? seg.getAttribute('data-segment-id') : null, targetNodeId: null,
                    sourceX: d.from.x, sourceY: d.from.y, targetX: at.x, targetY: at.y
                });
            } else if (d.kind === 'branch' && target) {
                call('CommitSegmentBranch', { sourceSegmentId: d.segment, targetComponentId: target.component, targetAnchorId: target.anchor,
                    junctionX: d.from.x, junctionY: d.from.y, targetX: at.x, targetY: at.y });
            }
        };
        var parts = [['pointerdown', onDown], ['pointermove', onMove], ['pointerup', onUp], ['pointercancel', onUp]];
        // Terminals sit in the components below the layer, so the gestures are taken on the grid,
        // ahead of the component moves (capture).
        parts.forEach(function (p) { grid.addEventListener(p[0], p[1], true); });
        return function () { parts.forEach(function (p) { grid.removeEventListener(p[0], p[1], true); }); };
    }

    window.fentatiaConnections = {
        attach: function (gridId, layerId, ref, editable) {
            var grid = gridEl(gridId), layer = document.getElementById(layerId);
            if (!grid || !layer) return;
            var held = layers[layerId];
            if (held && held.grid === grid) { draw(layer, grid); return; }
            window.fentatiaConnections.detach(layerId);
            var entry = { grid: grid, gridId: gridId, layer: layer };
            entry.observer = new ResizeObserver(function () { draw(layer, grid); });
            entry.observer.observe(grid);
            if (editable && ref) entry.release = gestures(layer, grid, ref);
            layers[layerId] = entry;
            draw(layer, grid);
        },
        detach: function (layerId) {
            var entry = layers[layerId];
            if (!entry) return;
            entry.observer.disconnect();
            if (entry.release) entry.release();
            delete layers[layerId];
        },
        redraw: function (gridId) {
            Object.keys(layers).forEach(function (id) {
                var e = layers[id];
                if (e.gridId === gridId) draw(e.layer, e.grid);
            });
        },
        // The terminal centres of one placed symbol, in grid cells.
        measureComponentTerminals: function (gridId, componentId) {
            var grid = gridEl(gridId);
            if (!grid) return [];
            var s = size(grid);
            return Array.prototype.map.call(
                grid.querySelectorAll('[data-fentatia-terminal-center][data-fentatia-component-id="' + componentId + '"]'),
                function (c) {
                    var r = c.getBoundingClientRect();
                    var at = toGrid(s, r.left + r.width / 2, r.top + r.height / 2);
                    return { anchorId: c.getAttribute('data-fentatia-anchor-id'), x: +at.x.toFixed(4), y: +at.y.toFixed(4) };
                });
        }
    };
})();
