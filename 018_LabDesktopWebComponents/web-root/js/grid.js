// fentatiaGrid.reveal(container, index): brings a data grid's row (by its index in the list, a
// virtualized body included) or, with -1, the item marked for attention into view.
(function () {
    'use strict';
    function marked(container) { return container.querySelector('[data-marked="true"], [data-grid-reveal="true"], .ui-marked'); }
    window.fentatiaGrid = {
        reveal: function (container, index) {
            if (!container) return;
            if (index < 0) {
                var mark = marked(container);
                if (mark) mark.scrollIntoView({ block: 'nearest' });
                return;
            }
            var body = container.querySelector('.ui-grid-body') || container;
            var rows = body.querySelectorAll('[role="row"]');
            var row = rows.length ? rows[0] : null;
            var height = row ? row.getBoundingClientRect().height || 32 : 32;
            // The virtualized body renders the row once it is scrolled near it.
            body.scrollTop = Math.max(0, index * height - body.clientHeight / 3);
            requestAnimationFrame(function () {
                var target = marked(container);
                if (target) target.scrollIntoView({ block: 'nearest' });
            });
        }
    };
})();
