namespace Lab.Desktop.Application.Shell;

/// <summary>
/// JavaScript the desktop shell injects into its own embedded browser to drive the UI on an agent's
/// behalf. An agent cannot reach a desktop app's controls otherwise — there is no
/// DOM and no stable automation tree in a bundled Blazor shell — so the shell exposes
/// high-level primitives over its own page: navigate the rail, click an element by its visible
/// text, set a field's text, read the surrounding label.
///
/// The script deliberately works from what is VISIBLE, never from static markup (a closed
/// overlay or an inactive tab is present in the DOM but not on screen), and it resolves targets
/// with a case-insensitive substring match on visible text — the same words the operator sees.
/// Each primitive returns a small JSON-friendly object the agent reads back; "not found" answers
/// list the visible candidates so the agent can retarget without a screenshot.
///
/// The script is one flat IIFE running in the page, assigned to <c>window.__fentatiaUi</c>.
/// </summary>
internal static class UiAutomationScript
{
    /// <summary>The page-side library, assigned once to <c>window.__fentatiaUi</c>.</summary>
    public const string Js = """
        (function () {
          // Strip Fluent icon glyphs (Unicode Private Use Area, U+E000–U+F8FF) so harvested labels
          // and candidate lists are the visible text only — and exact-match is not defeated by a glyph.
          function stripGlyphs(s) {
            let out = '';
            for (const ch of (s || '')) { const c = ch.codePointAt(0); if (c < 0xE000 || c > 0xF8FF) out += ch; }
            return out;
          }

          // A soft hyphen (U+00AD) only marks where a rail label may break on screen: the word it sits in
          // is matched as the word.
          function norm(s) { return stripGlyphs(s).replace(/\u00AD/g, '').replace(/\s+/g, ' ').trim(); }

          function visible(el) {
            if (!el) return false;
            const style = getComputedStyle(el);
            if (style.visibility === 'hidden' || style.display === 'none') return false;
            if (el.offsetParent === null && style.position !== 'fixed') return false;
            const r = el.getBoundingClientRect();
            return r.width > 0 && r.height > 0;
          }

          function textOf(el) {
            const parts = [];
            const aria = el.getAttribute && el.getAttribute('aria-label'); if (aria) parts.push(aria);
            const title = el.getAttribute && el.getAttribute('title'); if (title) parts.push(title);
            if (el.tagName === 'INPUT' && (el.type === 'button' || el.type === 'submit') && el.value) parts.push(el.value);
            const t = norm(el.textContent); if (t) parts.push(t);
            return norm(parts.join(' | '));
          }

          function matches(cand, q) { return cand.toLowerCase().includes(q.toLowerCase()); }

          function exactish(cand, q) {
            return cand.split('|').map(s => s.trim().toLowerCase()).indexOf(q.toLowerCase()) >= 0;
          }

          function dedupe(arr) { return Array.from(new Set(arr)); }

          // Resolves multi-match ambiguity: an explicit index wins, then a unique exact label
          // match; otherwise the candidate labels are returned for the agent to disambiguate.
          function choose(list, q, index) {
            if (typeof index === 'number') {
              if (index < 0 || index >= list.length) {
                return { ambiguity: { message: 'Index ' + index + ' is out of range — ' + list.length + ' match.', candidates: list.map(x => x.label) } };
              }
              return { item: list[index] };
            }
            if (list.length === 1) return { item: list[0] };
            const exact = list.filter(x => exactish(x.label, q));
            if (exact.length === 1) return { item: exact[0] };
            return { ambiguity: { message: list.length + " elements match '" + q + "' — pass index to disambiguate.", candidates: list.map(x => x.label) } };
          }

          function isToggle(el) { return el.tagName === 'INPUT' && (el.type === 'checkbox' || el.type === 'radio'); }

          function collectClickables() {
            // [role=option] carries the rows of a drop-down list. They live in a floating layer that is
            // display:none while the list is closed, so an option joins this set only while the list is
            // actually open — the same rows the selection gesture already reaches.
            const sel = 'button, a[href], [role="button"], [role="option"], input[type="checkbox"], input[type="radio"], summary';
            return Array.from(document.querySelectorAll(sel))
              // A toggle's input is CSS-hidden (0x0) behind its styled track — the wrapping
              // label is the visible thing, so it stands in for the visibility test.
              .filter(el => visible(isToggle(el) ? (el.closest('label') || el) : el))
              .map(el => {
                // A bare checkbox/radio has no text of its own — resolve its field label the
                // same way setText does (aria-label, label[for], wrapping label, sibling walk).
                let label = textOf(el);
                if (!label && isToggle(el)) { label = inputLabel(el); if (label === '(unlabeled)') label = ''; }
                return { el, label, disabled: el.disabled === true || el.getAttribute('aria-disabled') === 'true' };
              })
              .filter(x => x.label.length > 0);
          }

          // The rows an open drop-down list is showing, by their visible text (empty when none is open).
          function openListOptions() {
            return Array.from(document.querySelectorAll('[role="option"]')).filter(visible)
              .map(el => textOf(el)).filter(label => label.length > 0);
          }

          function click(text, index) {
            text = norm(text);
            if (!text) return { success: false, message: 'Text to click is required.' };
            const all = collectClickables();
            const m = all.filter(x => matches(x.label, text));
            if (m.length === 0) {
              // A miss while a list is open is rarely about the name: the page behind the list is what
              // the whole-page candidate list describes, and the list's own trigger reads back as the
              // option that was asked for. Name the open list and answer with the rows it is showing.
              const options = openListOptions();
              if (options.length > 0) {
                return {
                  success: false,
                  message: "No clickable element matching '" + text + "' on the current page. A drop-down "
                    + "list is open, and the candidates are its options: click one by its text, or pick "
                    + "it with ui_select.",
                  candidates: dedupe(options).slice(0, 40)
                };
              }
              return { success: false, message: "No clickable element matching '" + text + "' on the current page.", candidates: dedupe(all.map(x => x.label)).slice(0, 40) };
            }
            const c = choose(m, text, index);
            if (c.ambiguity) return { success: false, message: c.ambiguity.message, candidates: c.ambiguity.candidates };
            if (c.item.disabled) return { success: false, message: "'" + c.item.label + "' matched but is disabled in the current state." };
            c.item.el.click();
            // A toggle reports its landed state, so the caller knows the flip without a screenshot.
            if (isToggle(c.item.el)) {
              return { success: true, message: "Click dispatched to '" + c.item.label + "' — now " + (c.item.el.checked ? 'checked' : 'unchecked') + "." };
            }
            return { success: true, message: "Click dispatched to '" + c.item.label + "'. Verify with ui_screenshot." };
          }

          function inputLabel(el) {
            const aria = el.getAttribute('aria-label'); if (aria) return norm(aria);
            if (el.id) { const lab = document.querySelector('label[for="' + (window.CSS && CSS.escape ? CSS.escape(el.id) : el.id) + '"]'); if (lab) return norm(lab.textContent); }
            // A wrapping label only names the input when it carries text — a toggle's label
            // wraps just the styled track, and an empty hit must not eat the fallbacks below.
            const ancestorLabel = el.closest('label');
            if (ancestorLabel) { const alt = norm(ancestorLabel.textContent); if (alt) return alt; }
            // The placeholder is a primary label for search/filter inputs, so it wins over the
            // looser preceding-sibling walk below (which would otherwise grab a panel header).
            const ph = el.getAttribute('placeholder'); if (ph) return norm(ph);
            // Walk up a few levels; the first preceding sibling with text is the field label.
            let cur = el;
            for (let i = 0; i < 4; i++) {
              let sib = cur.previousElementSibling;
              while (sib) { const t = norm(sib.textContent); if (t) return t; sib = sib.previousElementSibling; }
              cur = cur.parentElement; if (!cur) break;
            }
            return '(unlabeled)';
          }

          // The text boxes of the page. A field commits through a round-trip and disables its box while
          // that write is in flight, so the read that answers FOR the write has to reach that same box:
          // settled=false keeps it in the list, while a write itself only ever aims at a box that would
          // take one right now.
          function textBoxes(settled) {
            return Array.from(document.querySelectorAll('input:not([type=checkbox]):not([type=radio]):not([type=hidden]):not([type=button]):not([type=submit]), textarea'))
              .filter(el => visible(el) && (!settled || (!el.disabled && !el.readOnly)))
              .map(el => ({ el, label: inputLabel(el) }));
          }

          // The one box a call names, or the answer saying why there is no single one.
          function findBox(label, index, settled) {
            label = norm(label);
            if (!label) return { error: { success: false, message: 'A label identifying the text box is required.' } };
            const boxes = textBoxes(settled);
            const m = boxes.filter(b => matches(b.label, label));
            if (m.length === 0) {
              return { error: { success: false, message: "No text box labeled '" + label + "' on the current page.", candidates: dedupe(boxes.map(b => b.label)).slice(0, 40) } };
            }
            const c = choose(m, label, index);
            if (c.ambiguity) return { error: { success: false, message: c.ambiguity.message, candidates: c.ambiguity.candidates } };
            return { item: c.item };
          }

          // Leaving the box, which is what a field confirming on the way out is waiting for: the real
          // gesture first, so a component asking whether the focus is still inside itself gets the true
          // answer. Whatever the engine did not say while the focus left is then said outright, once.
          // The engine is silent where the focus never landed, where it kept the focus, and wherever the
          // page does not hold the system's focus: a window behind another one moves its focus without a
          // word, and that is where the station's window usually is while an agent drives it. A silent
          // ending leaves the field holding a draft on screen with nothing written behind it.
          function leaveField(el) {
            const heard = {};
            const note = function (event) { heard[event.type] = true; };
            el.addEventListener('blur', note);
            el.addEventListener('focusout', note);
            try {
              if (el.blur) el.blur();
            } finally {
              el.removeEventListener('blur', note);
              el.removeEventListener('focusout', note);
            }
            if (!heard.blur) el.dispatchEvent(new Event('blur'));
            if (!heard.focusout) el.dispatchEvent(new Event('focusout', { bubbles: true }));
          }

          // Writing is the whole gesture, not just the value: a name, an address or a bound number
          // confirms when the focus leaves the box, and a value quietly assigned leaves the field
          // holding a draft with nothing written behind it. So the value goes in through the native
          // setter (Blazor's @bind sees it), the field hears input and change, and then the focus leaves
          // for real. Enter is the OTHER ending, asked for only by a caller that has already found the
          // leaving one insufficient: the key travels on to whatever surrounds the box, and a dialog
          // acts on it.
          function setText(label, text, index, withEnter) {
            const found = findBox(label, index, true);
            if (found.error) return found.error;
            const el = found.item.el;
            el.focus();
            // Set through the native value setter so Blazor's @bind sees the change.
            const proto = el.tagName === 'TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
            const setter = Object.getOwnPropertyDescriptor(proto, 'value').set;
            setter.call(el, text);
            el.dispatchEvent(new Event('input', { bubbles: true }));
            if (withEnter) {
              el.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', code: 'Enter', bubbles: true, cancelable: true }));
            }
            el.dispatchEvent(new Event('change', { bubbles: true }));
            leaveField(el);
            return { success: true, message: "Wrote \"" + text + "\" into '" + found.item.label + "' and left the field." };
          }

          // What a validating field is refusing right now, in the operator's own words: the note it
          // draws beside its own box (role="alert"). Only the box's own stack is read, so a notice
          // elsewhere on the page is never mistaken for this field's answer.
          function refusalNear(el) {
            let cur = el.parentElement;
            for (let level = 0; level < 2 && cur; level++) {
              const alerts = cur.querySelectorAll ? Array.from(cur.querySelectorAll('[role="alert"]')).filter(visible) : [];
              for (const alert of alerts) { const t = norm(alert.textContent); if (t) return t; }
              cur = cur.parentElement;
            }
            return '';
          }

          // Whether the field is still writing. A field whose commit is a round-trip says so on the
          // stack around its box (aria-busy), and a value read in that moment is not the landed one.
          // The nearest element that declares the state at all is the one that owns the answer.
          function busyAround(el) {
            for (let cur = el; cur; cur = cur.parentElement) {
              const flag = cur.getAttribute ? cur.getAttribute('aria-busy') : null;
              if (flag === 'true') return true;
              if (flag === 'false') return false;
            }
            return false;
          }

          // Whether the box shows a draft rather than the value in force. A field that commits on the
          // way out shows what was typed whether or not the commit happened, so the box alone cannot
          // tell a written name from one that was only typed: such a field marks a pending draft on its
          // stack (data-draft), read the way aria-busy is.
          function draftAround(el) {
            for (let cur = el; cur; cur = cur.parentElement) {
              const flag = cur.getAttribute ? cur.getAttribute('data-draft') : null;
              if (flag === 'true') return true;
              if (flag === 'false') return false;
            }
            return false;
          }

          // The read that answers for a write: the value in force in the box, what the field is refusing
          // if it is refusing anything, and whether it is still writing. 'writing' is not an answer — the
          // caller asks again — while 'refused' and 'changed' are the field turning the value down, said
          // with the field's own sentence where it has one. A box still holding the text as a draft is
          // 'writing' too, since the commit that writes it may be on its way; it never reads back as
          // 'written', and once the caller stops asking the answer says the name was not written.
          function confirmText(label, text, index) {
            const found = findBox(label, index, false);
            if (found.error) {
              return { success: true, state: 'unread', message: "Wrote \"" + text + "\", but the field could not be read back: " + found.error.message };
            }
            const el = found.item.el;
            const value = (el.value === undefined || el.value === null) ? '' : String(el.value);
            if (busyAround(el)) return { success: false, state: 'writing', message: "'" + found.item.label + "' is still writing." };
            const refusal = refusalNear(el);
            if (refusal) {
              return { success: false, state: 'refused', message: "'" + found.item.label + "' refused \"" + text + "\": " + refusal };
            }
            if (norm(value) !== norm(String(text))) {
              return { success: false, state: 'changed', message: "'" + found.item.label + "' did not keep \"" + text + "\"; it reads \"" + value + "\" now." };
            }
            if (draftAround(el)) {
              return { success: false, state: 'writing', message: "'" + found.item.label + "' holds \"" + text + "\" as a draft; nothing was written yet." };
            }
            return { success: true, state: 'written', message: "Set '" + found.item.label + "' to \"" + value + "\"." };
          }

          // The visible label of a rail entry: its title attribute is exactly the page label
          // (glyph-free); fall back to the label span (or the button text) when absent.
          function railLabel(el) {
            const title = el.getAttribute('title');
            if (title) return norm(title);
            const lab = el.querySelector('.shell-rail-label');
            return norm(lab ? lab.textContent : el.textContent);
          }

          // The page's stable English name, which an agent addresses it by whatever language the
          // station reads in (ADR 0019). The label stands in for a rail entry that carries none.
          function railPage(el) {
            return norm(el.getAttribute('data-page') || '') || railLabel(el);
          }

          // The rail snapshot for ui_state: the visible entries in rail order (top then footer), each
          // by the label a person reads and by the name a tool addresses it with, plus the active one
          // (the .active entry the web router sets from the URL) — so the reported active page is the
          // real route, and the page list is exactly what is navigable.
          function rail() {
            const items = Array.from(document.querySelectorAll('.shell-rail-item')).filter(visible)
              .map(el => ({ el, label: railLabel(el), name: railPage(el) }))
              .filter(x => x.label.length > 0);
            const active = items.find(x => x.el.classList.contains('active'));
            return {
              pages: items.map(x => x.label),
              names: items.map(x => x.name),
              current: active ? active.label : '',
              currentName: active ? active.name : '',
            };
          }

          function navigate(label) {
            label = norm(label);
            const items = Array.from(document.querySelectorAll('.shell-rail-item')).filter(visible)
              .map(el => ({ el, label: norm((el.getAttribute('data-page') || '') + ' | ' + textOf(el)) }));
            const m = items.filter(x => matches(x.label, label));
            if (m.length === 0) return { success: false, message: "No navigation entry '" + label + "'.", candidates: items.map(x => x.label) };
            const c = choose(m, label, undefined);
            if (c.ambiguity) return { success: false, message: c.ambiguity.message, candidates: c.ambiguity.candidates };
            c.item.el.click();
            return { success: true, message: "Navigated to '" + c.item.label + "'." };
          }

          // The visible tree rows under a root (the document, or one node's subtree). Two trees
          // are walked the same way. The shared TreeView (TreeNode.razor) labels a row by its
          // content text, nests children inside the row's .ui-tree-node wrapper and says open or
          // shut on the row itself. The View page's screen list (DashboardSubmenu.razor) draws a
          // folder as a head whose fold button says open or shut and whose name button opens it,
          // with the folder's rows nested in the same .dnav-folder, and a screen as a .dnav-item
          // row. A folder is labeled by its NAME only: the head also shows how many screens it
          // holds, and a path names the folder, not the count. Each row carries what the walk
          // needs: the element a selection clicks, the fold control and the state it reads, and
          // the wrapper its descendants live in.
          function treeRows(root) {
            const shared = Array.from(root.querySelectorAll('.ui-tree-row')).filter(visible)
              .map(row => ({
                row: row,
                label: norm((row.querySelector('.ui-tree-content') || row).textContent),
                select: row,
                toggle: row.querySelector('.ui-tree-toggle'),
                expanded: function () { return row.getAttribute('aria-expanded'); },
                node: row.closest('.ui-tree-node')
              }));
            const screens = Array.from(root.querySelectorAll('.dnav-folder-head, .dnav-item')).filter(visible)
              .map(row => {
                if (row.classList && row.classList.contains('dnav-item')) {
                  const name = row.querySelector('.dnav-item-name');
                  return { row: row, label: norm((name || row).textContent), select: row, toggle: null,
                           expanded: function () { return null; }, node: null };
                }
                const name = row.querySelector('.dnav-folder-name');
                const fold = row.querySelector('.dnav-folder-fold');
                return {
                  row: row,
                  label: name ? norm(name.textContent) : '',
                  select: row.querySelector('.dnav-folder-open') || fold || row,
                  toggle: fold,
                  expanded: function () { return fold ? fold.getAttribute('aria-expanded') : null; },
                  node: row.closest('.dnav-folder')
                };
              });
            return shared.concat(screens).filter(x => x.label.length > 0);
          }

          // A matched row's subtree: the rows of the wrapper the row heads, minus the row itself.
          function treeDescendants(item) {
            return item.node ? treeRows(item.node).filter(x => x.row !== item.row) : [];
          }

          function noTreeItem(segment, under) {
            return "No tree item matching '" + segment + "'" + (under ? " under '" + under + "'" : "") + ".";
          }

          // One step of a tree path. The walker is stateless across the caller's per-segment
          // round-trips, so each call re-resolves the already-matched prefix from the root, every
          // hop narrowing the scope to the matched node's descendants — this call's segment only
          // matches under the node the previous step expanded, and a same-named branch elsewhere
          // in the panel never collides. The matched row is then expanded (intermediate) or
          // selected (last); expansion is a Blazor round-trip, so the caller waits before the
          // next step.
          function treeStep(segment, isLast, index, prefix) {
            segment = norm(segment);
            let scope = treeRows(document);
            let under = null;
            for (const hop of (prefix || [])) {
              const q = norm(hop);
              const pm = scope.filter(x => matches(x.label, q));
              if (pm.length === 0) return { success: false, message: noTreeItem(q, under), candidates: dedupe(scope.map(x => x.label)).slice(0, 40) };
              const pc = choose(pm, q, undefined);
              if (pc.ambiguity) return { success: false, message: pc.ambiguity.message, candidates: pc.ambiguity.candidates };
              under = pc.item.label;
              scope = treeDescendants(pc.item);
            }
            const m = scope.filter(x => matches(x.label, segment));
            if (m.length === 0) return { success: false, message: noTreeItem(segment, under), candidates: dedupe(scope.map(x => x.label)).slice(0, 40) };
            const c = choose(m, segment, isLast ? index : undefined);
            if (c.ambiguity) return { success: false, message: c.ambiguity.message, candidates: c.ambiguity.candidates };
            if (isLast) {
              c.item.select.click();
              return { success: true, message: "Selected tree item '" + c.item.label + "'." };
            }
            // The row says whether it is shut: TreeNode.razor puts aria-expanded="false" on a
            // closed branch's treeitem and "true" on an open one, and the View's folder says it on
            // its fold button, while the toggle's word is in the screen's language. Only a shut row
            // gets the toggle's click (the same click the pointer makes), so a re-walk never
            // collapses an open node, a leaf is left alone, and a folder walked through is folded
            // open without being opened onto the stage.
            if (c.item.expanded() === 'false' && c.item.toggle) {
              c.item.toggle.click();
            }
            return { success: true, message: "Expanded '" + c.item.label + "'." };
          }

          // What an element READS on screen, as opposed to what its markup carries: a closed drop-down
          // keeps its whole option list in the DOM (display:none until it opens), so textContent would
          // hand back every option of every picker in a cell and let a row be matched by a word nobody
          // can see on it. innerText is the rendered text; textContent stands in only where the engine
          // has none to give.
          function renderedText(el) {
            const rendered = el.innerText;
            return norm(rendered === undefined || rendered === null ? el.textContent : rendered);
          }

          // The visible text of one shared-grid row: what its cells READ on screen. A cell holds a live
          // field as often as plain text, and an input's value is not in textContent — a channel's own
          // name lives in the box that renames it — so the value (or the placeholder standing in for an
          // empty one) is harvested beside the cell text. The cells stay separate parts, so the
          // exact-match rule can single out the row a query NAMES among the rows that merely contain it.
          function gridRowText(row) {
            const parts = [];
            for (const cell of Array.from(row.querySelectorAll('.ui-grid-cell'))) {
              const t = renderedText(cell); if (t) parts.push(t);
            }
            if (parts.length === 0) { const t = renderedText(row); if (t) parts.push(t); }
            for (const field of Array.from(row.querySelectorAll('input, textarea'))) {
              if (field.type === 'checkbox' || field.type === 'radio' || field.type === 'hidden') continue;
              const v = norm(field.value || '') || norm(field.getAttribute('placeholder') || '');
              if (v) parts.push(v);
            }
            return norm(dedupe(parts).join(' | '));
          }

          // The rows of the shared DataGrid. A page makes a grid selectable by handing over the mark and
          // the gesture together, and the grid then writes aria-selected on every row — so a row without
          // that attribute belongs to a grid that picks nothing, and pressing it would change exactly
          // nothing. Such a row is carried as inert and answered for instead of being clicked blindly.
          function gridRows() {
            return Array.from(document.querySelectorAll('.ui-grid-row')).filter(visible)
              .map(row => ({
                el: row,
                label: gridRowText(row),
                grid: true,
                inert: row.getAttribute('aria-selected') === null
              }))
              .filter(x => x.label.length > 0);
          }

          // Single-segment flat selection: a <select> option, a clickable tab / list / combo item, or a
          // row of the shared data grid — the one gesture the operator makes on it, the click that picks
          // it, so everything that selection triggers happens as it does by hand.
          function selectFlat(segment, index) {
            segment = norm(segment);
            // A <select>'s options are candidates like every other flat target, never an early
            // winner: an option that merely shares a word with a tab or a row answers as an
            // ambiguity with candidates, index picks among equals, and a disabled option refuses
            // instead of silently rewriting the control it belongs to.
            const optionItems = [];
            for (const sel of Array.from(document.querySelectorAll('select')).filter(visible)) {
              for (const opt of Array.from(sel.options)) {
                const label = norm(opt.textContent);
                if (label.length > 0) optionItems.push({ el: sel, label: label, select: sel, option: opt });
              }
            }
            const items = optionItems.concat(
              Array.from(document.querySelectorAll('[role="tab"], [role="option"], .ui-tab, .ui-tab-item, .dnav-item, .dnav-folder-open, .hist-run, li'))
                .filter(visible).map(el => ({ el, label: textOf(el) })).filter(x => x.label.length > 0)
                .concat(gridRows()));
            const m = items.filter(x => matches(x.label, segment));
            if (m.length === 0) {
              return {
                success: false,
                message: "No tree path or list item matching '" + segment + "' on the current page.",
                candidates: dedupe(items.map(x => x.label)).slice(0, 40)
              };
            }
            const c = choose(m, segment, index);
            if (c.ambiguity) return { success: false, message: c.ambiguity.message, candidates: c.ambiguity.candidates };
            if (c.item.inert) {
              return { success: false, message: "'" + c.item.label + "' matched a grid row, but that grid's rows do not select." };
            }
            if (c.item.option) {
              if (c.item.option.disabled) {
                return { success: false, message: "'" + c.item.label + "' matched a select option, but that option is disabled." };
              }
              c.item.select.value = c.item.option.value;
              c.item.select.dispatchEvent(new Event('change', { bubbles: true }));
              return { success: true, message: "Selected '" + c.item.label + "'." };
            }
            c.item.el.click();
            return { success: true, message: "Selected " + (c.item.grid ? "grid row " : "") + "'" + c.item.label + "'." };
          }

          // The page's main scroll region: the scrollable element with the largest overflow.
          function primaryScroll() {
            let best = null, bestScrollable = 0;
            const all = document.querySelectorAll('*');
            for (const el of all) {
              const style = getComputedStyle(el);
              if (!/(auto|scroll)/.test(style.overflowY)) continue;
              const scrollable = el.scrollHeight - el.clientHeight;
              if (scrollable > bestScrollable && el.clientHeight > 0) { best = el; bestScrollable = scrollable; }
            }
            return best;
          }

          function scroll(toOffset, byPages) {
            const c = primaryScroll();
            if (!c) return null;
            const vp = c.clientHeight;
            const target = (toOffset != null) ? toOffset : c.scrollTop + (byPages || 1) * vp;
            c.scrollTop = Math.max(0, Math.min(target, c.scrollHeight - vp));
            return { offset: c.scrollTop, viewport: vp, extent: c.scrollHeight };
          }

          // ---- Screenshot capture (MCP/docs/debug, ADR 0019) -----------------------------------------
          // A native grab of the CEF child window comes back black; html2canvas rasterizes the DOM in-page.
          function visibleDocRegions() {
            const names = [];
            for (const el of document.querySelectorAll('[data-doc-region]')) {
              const name = el.getAttribute('data-doc-region');
              if (name && docRegionVisible(el) && !names.includes(name)) names.push(name);
            }
            return names.sort();
          }

          function docRegionVisible(el) {
            if (!visible(el)) return false;
            const rect = el.getBoundingClientRect();
            const viewportWidth = document.documentElement.clientWidth || window.innerWidth;
            const viewportHeight = document.documentElement.clientHeight || window.innerHeight;
            let left = Math.max(0, rect.left);
            let top = Math.max(0, rect.top);
            let right = Math.min(viewportWidth, rect.right);
            let bottom = Math.min(viewportHeight, rect.bottom);
            if (right <= left || bottom <= top) return false;

            for (let current = el; current; current = current.parentElement) {
              const style = getComputedStyle(current);
              if (style.display === 'none' || style.visibility === 'hidden' ||
                  style.contentVisibility === 'hidden' || parseFloat(style.opacity) === 0) return false;

              if (current !== el && current.getBoundingClientRect) {
                const currentRect = current.getBoundingClientRect();
                if (/(hidden|clip|auto|scroll)/.test(style.overflowX || '')) {
                  left = Math.max(left, currentRect.left);
                  right = Math.min(right, currentRect.right);
                }
                if (/(hidden|clip|auto|scroll)/.test(style.overflowY || '')) {
                  top = Math.max(top, currentRect.top);
                  bottom = Math.min(bottom, currentRect.bottom);
                }
                if (right <= left || bottom <= top) return false;
              }
            }
            return true;
          }

          function captureTarget(region) {
            if (region === null || region === undefined) {
              return { element: document.documentElement, region: null, visibleRegions: visibleDocRegions() };
            }

            const matches = Array.from(document.querySelectorAll('[data-doc-region]'))
              .filter(function (el) { return el.getAttribute('data-doc-region') === region; });
            const available = visibleDocRegions();
            if (matches.length === 0) {
              return { error: "Documentation region '" + region + "' is not mounted on the current page.", visibleRegions: available };
            }
            if (matches.length > 1) {
              return { error: "Documentation region '" + region + "' is not unique (" + matches.length + " elements mounted).", visibleRegions: available };
            }
            if (!docRegionVisible(matches[0])) {
              return { error: "Documentation region '" + region + "' is mounted but hidden.", visibleRegions: available };
            }
            return { element: matches[0], region: region, visibleRegions: available };
          }

          // The faithful CDP path: resolve the same captureTarget to a device-pixel clip the native side
          // hands to Page.captureScreenshot. Full window (region null) → no clip (the whole compositor
          // surface). Errors mirror captureTarget so the native side can fall back to html2canvas below
          // with identical semantics. Clip is CSS px, page-relative (scroll-adjusted); dpr scales it.
          function resolveCaptureTarget(region) {
            const dpr = window.devicePixelRatio || 1;
            const target = captureTarget(region);
            if (target.error) return { error: target.error, visibleRegions: target.visibleRegions };
            if (target.region === null || target.region === undefined) {
              return { region: null, visibleRegions: target.visibleRegions, clip: null, dpr: dpr };
            }
            const r = target.element.getBoundingClientRect();
            const vw = document.documentElement.clientWidth || window.innerWidth;
            const vh = document.documentElement.clientHeight || window.innerHeight;
            const left = Math.max(0, r.left), top = Math.max(0, r.top);
            const right = Math.min(vw, r.right), bottom = Math.min(vh, r.bottom);
            return {
              region: target.region,
              visibleRegions: target.visibleRegions,
              clip: {
                x: left + (window.scrollX || 0), y: top + (window.scrollY || 0),
                width: Math.max(1, right - left), height: Math.max(1, bottom - top)
              },
              dpr: dpr
            };
          }

          // Async: beginCapture stashes the result on a global the native side polls (pollCapture).
          function beginCapture(region) {
            window.__fentatiaShot = undefined;     // undefined = still pending
            window.__fentatiaShotErr = undefined;
            const target = captureTarget(region);
            if (target.error) {
              window.__fentatiaShotErr = { error: target.error, visibleRegions: target.visibleRegions };
              return false;
            }
            function run() {
              try {
                // backgroundColor null keeps the body's themed background (the default would paint white).
                window.html2canvas(target.element, { backgroundColor: null, logging: false, useCORS: true })
                  .then(function (canvas) {
                    window.__fentatiaShot = {
                      data: canvas.toDataURL('image/png'),
                      width: canvas.width,
                      height: canvas.height,
                      region: target.region,
                      visibleRegions: target.visibleRegions
                    };
                  })
                  .catch(function (e) {
                    window.__fentatiaShotErr = { error: String((e && e.message) || e), visibleRegions: target.visibleRegions };
                  });
              } catch (e) {
                window.__fentatiaShotErr = { error: String((e && e.message) || e), visibleRegions: target.visibleRegions };
              }
            }
            if (window.html2canvas) { run(); return true; }
            const s = document.createElement('script');
            s.src = '/lib/html2canvas-pro.min.js';
            s.onload = run;
            s.onerror = function () {
              window.__fentatiaShotErr = { error: 'Failed to load html2canvas.', visibleRegions: target.visibleRegions };
            };
            document.head.appendChild(s);
            return true;
          }

          function pollCapture() {
            if (window.__fentatiaShotErr !== undefined) return window.__fentatiaShotErr;
            if (window.__fentatiaShot !== undefined) return window.__fentatiaShot;
            return { pending: true };
          }

          window.__fentatiaUi = { click: click, setText: setText, confirmText: confirmText, navigate: navigate, rail: rail, treeStep: treeStep, selectFlat: selectFlat, scroll: scroll, resolveCaptureTarget: resolveCaptureTarget, beginCapture: beginCapture, pollCapture: pollCapture };
        })();
        """;

    /// <summary>The statement that invokes <c>window.__fentatiaUi[call]</c>, or null if the library
    /// failed to load — kept in one place so the native side never spells it.</summary>
    internal static string Call(string call) =>
        "(window.__fentatiaUi ? window.__fentatiaUi." + call + " : null)";
}
