// fentatiaContextMenu: places menus in the window and gives them the keyboard.
(function () {
    'use strict';
    var margin = 4;
    var focusBack = {};
    var keyWatch = {};

    function clamp(menu) {
        if (!menu) return;
        var r = menu.getBoundingClientRect();
        var left = r.left, top = r.top;
        if (r.right > window.innerWidth - margin) left = Math.max(margin, window.innerWidth - margin - r.width);
        if (r.bottom > window.innerHeight - margin) top = Math.max(margin, window.innerHeight - margin - r.height);
        if (left < margin) left = margin;
        if (top < margin) top = margin;
        menu.style.left = left + 'px';
        menu.style.top = top + 'px';
    }

    function items(menu) {
        return Array.prototype.filter.call(menu.querySelectorAll('[role="menuitem"], [role="menuitemcheckbox"], [role="menuitemradio"]'),
            function (el) {
                // Only the items of this level, not those of an open submenu below it.
                var owner = el.parentElement && el.parentElement.closest('[role="menu"]');
                return owner === menu && !el.disabled && el.getAttribute('aria-disabled') !== 'true';
            });
    }

    function step(menu, by) {
        var list = items(menu);
        if (!list.length) return;
        var at = list.indexOf(document.activeElement);
        var next = at < 0 ? (by > 0 ? 0 : list.length - 1) : (at + by + list.length) % list.length;
        list[next].focus();
    }

    window.fentatiaContextMenu = {
        openAtAnchor: function (menu, anchor) {
            if (!menu || !anchor) return;
            var a = anchor.getBoundingClientRect();
            menu.style.position = 'fixed';
            menu.style.left = a.left + 'px';
            menu.style.top = a.bottom + 2 + 'px';
            var r = menu.getBoundingClientRect();
            // No room below: open above the anchor.
            if (r.bottom > window.innerHeight - margin && a.top - r.height - 2 > margin) menu.style.top = (a.top - r.height - 2) + 'px';
            clamp(menu);
            menu.style.visibility = 'visible';
        },
        clampToViewport: function (menu) { clamp(menu); },
        // The menu closes when what it was opened over scrolls away; the watcher is the popup
        // watcher under the same token, so fentatiaPopupDismiss.close(token) removes it.
        watchFromPoint: function (token, menu, x, y, ref) {
            // What lies under the menu and its scrim at the point it was opened.
            var under = document.elementsFromPoint(x, y).filter(function (el) {
                return !(menu && menu.contains(el)) && !el.classList.contains('ui-ctx-scrim');
            })[0] || null;
            var start = under ? under.getBoundingClientRect() : null;
            var onScroll = function (e) {
                if (menu && e.target instanceof Node && menu.contains(e.target)) return;
                var moved = !under || !under.isConnected;
                if (!moved && start) {
                    var now = under.getBoundingClientRect();
                    moved = Math.abs(now.top - start.top) > 1 || Math.abs(now.left - start.left) > 1;
                }
                if (moved) { window.fentatiaPopupDismiss.close(token); ref.invokeMethodAsync('OnDismiss'); }
            };
            window.fentatiaPopupDismiss.register(token, [[window, 'scroll', onScroll, true]]);
        },
        // Takes the keyboard: arrows move, Enter/Space choose, Escape closes. True when focus moved in.
        keyboard: function (token, menu, ref) {
            if (!menu) return false;
            focusBack[token] = document.activeElement;
            var onKey = function (e) {
                if (!menu.isConnected) return;
                var level = document.activeElement && document.activeElement.closest ? document.activeElement.closest('[role="menu"]') : null;
                var target = level && menu.contains(level) ? level : menu;
                switch (e.key) {
                    case 'ArrowDown': e.preventDefault(); step(target, 1); break;
                    case 'ArrowUp': e.preventDefault(); step(target, -1); break;
                    case 'Home': e.preventDefault(); items(target)[0] && items(target)[0].focus(); break;
                    case 'End': e.preventDefault(); var l = items(target); l.length && l[l.length - 1].focus(); break;
                    case 'ArrowRight':
                        if (document.activeElement && document.activeElement.getAttribute('aria-haspopup')) { e.preventDefault(); document.activeElement.click(); }
                        break;
                    case 'Enter': case ' ':
                        if (document.activeElement && menu.contains(document.activeElement)) { e.preventDefault(); document.activeElement.click(); }
                        break;
                    case 'Escape':
                        if (target === menu) { e.preventDefault(); e.stopPropagation(); ref.invokeMethodAsync('OnDismiss'); }
                        break;
                }
            };
            document.addEventListener('keydown', onKey, true);
            keyWatch[token] = onKey;
            var first = items(menu)[0];
            (first || menu).focus({ preventScroll: true });
            var taken = menu.contains(document.activeElement);
            // Not taken: restoreFocus will not come, so nothing is left listening.
            if (!taken) { document.removeEventListener('keydown', onKey, true); delete keyWatch[token]; delete focusBack[token]; }
            return taken;
        },
        restoreFocus: function (token) {
            if (keyWatch[token]) document.removeEventListener('keydown', keyWatch[token], true);
            delete keyWatch[token];
            var back = focusBack[token];
            delete focusBack[token];
            if (back && back.isConnected && back.focus) back.focus({ preventScroll: true });
        },
        // A submenu opens beside its item, flipping to the other side when there is no room.
        openSubmenu: function (panel, ref) {
            if (!panel) return;
            var r = panel.getBoundingClientRect();
            if (r.right > window.innerWidth - margin) {
                panel.style.left = 'auto';
                panel.style.right = '100%';
            }
            r = panel.getBoundingClientRect();
            if (r.bottom > window.innerHeight - margin) panel.style.top = (parseFloat(getComputedStyle(panel).top) || 0) - (r.bottom - window.innerHeight + margin) + 'px';
            var left = function () {
                panel.removeEventListener('pointerleave', onLeave);
                panel.removeEventListener('keydown', onKey);
                ref.invokeMethodAsync('OnSubmenuLeft');
            };
            var onLeave = function (e) {
                var to = e.relatedTarget;
                var item = panel.parentElement;
                if (to instanceof Node && item && item.contains(to)) return;
                left();
            };
            var onKey = function (e) {
                if (e.key === 'ArrowLeft' || e.key === 'Escape') {
                    e.preventDefault(); e.stopPropagation();
                    var owner = panel.parentElement && panel.parentElement.querySelector('[aria-haspopup]');
                    left();
                    if (owner) owner.focus();
                }
            };
            panel.addEventListener('pointerleave', onLeave);
            panel.addEventListener('keydown', onKey);
            var first = items(panel)[0];
            if (first && panel.parentElement && panel.parentElement.contains(document.activeElement)) first.focus();
        }
    };
})();
