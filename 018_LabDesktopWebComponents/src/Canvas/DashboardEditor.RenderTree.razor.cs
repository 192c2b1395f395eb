/*
 * Builds the whole dashboard editor view directly through a RenderTreeBuilder. It produces a grid
 * canvas where each placed component is drawn inside its chrome with a live view, a connection
 * layer, an optional selection overlay, a splitter, and a tools pane with four areas: add,
 * component list, properties and dashboard settings. Rendering only reads editor fields such as
 * _components, _selection, _activeArea, _toolsCollapsed and _toolsOverlayOpen. Every button and
 * input routes back into handler methods of the same partial class; those handlers change the
 * fields, and the receiver-bound callbacks make the editor render again. Element and component
 * references captured here are filled only after a render completes. Opens and closes must stay
 * balanced in each branch, because the builder tracks nesting only by call order.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Desktop.Web.Components.Dashboard;
using Lab.Desktop.Web.Components.Runtime;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class DashboardEditor : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Builds the editor as three siblings: the canvas stage section, the splitter, and the tools
    /// aside. The context menu and confirm dialog are added after them. Sequence numbers are fixed
    /// per source position. Code inside a loop reuses the same numbers on every pass, so list items
    /// rely on SetKey rather than sequence numbers to keep their identity.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The stage section is the first top-level sibling. Everything from here down to the
        // fourth close after the selection overlay is nested inside it, including the toolbar, the
        // canvas host, the edit host and the grid.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ui-md-detail dashboard-editor-stage");
        // Toolbar is placed as the section's first child, ahead of the canvas host. Its sequence
        // number stays fixed, so the diff treats it as the same slot on every render whatever
        // value Toolbar holds.
        builder.AddContent(2, Toolbar);
        // The whitespace markup frames between elements only reproduce text nodes in the DOM and
        // carry no behaviour. Each still has its own literal sequence number, so removing one does
        // not shift any other number.
        builder.AddMarkupContent(3, "\r\n    ");
        // The outer canvas host wraps the edit host, which in turn wraps the grid. Only this outer
        // div carries the region hook.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dnav-canvas-host");
        // The data-doc-region value is a plain string hook on the canvas host. Renaming it
        // silently breaks anything that looks the region up by that name.
        builder.AddAttribute(6, "data-doc-region", "dashboard.canvas");
        // The intermediate edit host has a class and nothing else, with no handlers or data
        // attributes. Its only job in this tree is to sit between the canvas host and the grid.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "edit-canvas-host");
        // The grid div is the parent of every component cell, of the connection layer's output and
        // of the selection overlay. All of them therefore take part in the same CSS grid that the
        // style attribute below defines.
        builder.OpenElement(9, "div");
        // The grid id is also passed to the connection layer as GridId, so both must use the same
        // _gridId value.
        builder.AddAttribute(10, "id", _gridId);
        builder.AddAttribute(11, "class", "dash-grid edit-grid");
        // The region role together with the aria-label that follows gives the canvas a named
        // landmark for assistive technology.
        builder.AddAttribute(12, "role", "region");
        // The explicit string cast turns the value looked up in L under Canvas_Label into plain
        // text for the attribute. The same cast pattern is used for every piece of text in this
        // tree.
        builder.AddAttribute(13, "aria-label", (string)L["Canvas_Label"]);
        // A tabindex of -1 lets script move focus to the grid while leaving it out of the keyboard
        // Tab order.
        builder.AddAttribute(14, "tabindex", "-1");
        // data-columns and data-rows repeat the grid size as attributes so non-C# code can read it
        // without parsing the style string.
        builder.AddAttribute(15, "data-columns", Dashboard.Columns);
        // Rows comes from the same Dashboard object as Columns and the style string below. All
        // three are read within one render, so they describe the same grid size.
        builder.AddAttribute(16, "data-rows", Dashboard.Rows);
        // OnCanvasContextMenu receives the MouseEventArgs of a right-click on the grid.
        // Right-clicks that start on a cell never reach it, because the cells stop propagation.
        builder.AddAttribute<MouseEventArgs>(17, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnCanvasContextMenu));
        // Without preventDefault the browser's own context menu would open on top of the editor
        // menu.
        builder.AddEventPreventDefaultAttribute(18, "oncontextmenu", true);
        // The grid uses equal fractional tracks, and each background tile is one cell in size, so
        // the drawn lines match the placement cells. For example, with 12 columns and 8 rows each
        // tile is 100%/12 wide and 100%/8 tall.
        builder.AddAttribute(19, "style",
            $"grid-template-columns:repeat({Dashboard.Columns},1fr);grid-template-rows:repeat({Dashboard.Rows},1fr);"
            + $"background-size:calc(100% / {Dashboard.Columns}) calc(100% / {Dashboard.Rows});");

        // Each placed component is rendered in _components order. Later items come later in the
        // DOM.
        foreach (var vm in _components)
        {
            // Each cell is a direct child of the grid and gets its inline style from CellStyle.
            // Its order among siblings follows _components, not grid coordinates.
            builder.OpenElement(20, "div");
            // When the component is not selected the null adds nothing, leaving only a trailing
            // space in the class list.
            builder.AddAttribute(21, "class", "dash-cell edit-cmp " + (vm.IsSelected ? "selected" : null));
            // data-id carries the same component id that is used as the cell's key below. Script
            // reading the DOM and the render diff therefore identify a cell by the same value.
            builder.AddAttribute(22, "data-id", vm.Component.Id);
            // The four position attributes come from the view model's Bounds record. If Bounds and
            // the stored component ever disagree, the selected cell and the overlay further down
            // will carry different numbers.
            builder.AddAttribute(23, "data-x", vm.Bounds.X);
            builder.AddAttribute(24, "data-y", vm.Bounds.Y);
            builder.AddAttribute(25, "data-w", vm.Bounds.W);
            builder.AddAttribute(26, "data-h", vm.Bounds.H);
            // The lambda captures this loop's vm, so each cell reports its own component.
            builder.AddAttribute<MouseEventArgs>(27, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnComponentContextMenu(vm, e)));
            // preventDefault on the cell suppresses the browser menu for right-clicks that land on
            // a component. The canvas-level setting alone would not cover this, because
            // propagation is stopped on the very next attribute.
            builder.AddEventPreventDefaultAttribute(28, "oncontextmenu", true);
            // Stopping propagation keeps the canvas-level context handler from also firing for a
            // right-click on a component.
            builder.AddEventStopPropagationAttribute(29, "oncontextmenu", true);
            // The style is added before SetKey. This ordering is fine, because SetKey attaches to
            // the element most recently opened as long as no child frame has been added yet.
            builder.AddAttribute(30, "style", CellStyle(vm));
            // The key is the component id, so the diff keeps each cell's subtree attached to its
            // component when the list is reordered or items are removed. Blazor rejects duplicate
            // keys among siblings, so component ids must be unique here.
            builder.SetKey(vm.Component.Id);
            // The chrome component is opened only after SetKey. If the key call moved below this
            // line, the key would attach to the component frame instead of the cell div.
            builder.OpenComponent<ComponentChrome>(31);
            // RuntimeHelpers.TypeCheck fixes the static type of the argument and returns the same
            // view model the cell was built from. The chrome therefore sees exactly the object
            // whose bounds and id are on the cell.
            builder.AddComponentParameter(32, "Vm", RuntimeHelpers.TypeCheck<ComponentViewModel>(vm));
            // Every chrome in the editor gets the same edit-pointerless class, whatever its
            // selection state or component kind.
            builder.AddComponentParameter(33, "Class", "edit-pointerless");
            // Only symbol view models are rendered non-inert. Every other component's live view is
            // inert inside the editor.
            builder.AddComponentParameter(34, "Inert", !(vm is SymbolComponentViewModel));
            // ChildContent is a RenderFragment. It runs when the chrome renders its own content,
            // not during this BuildRenderTree pass. It captures vm, so each chrome builds the view
            // for its own component.
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(childBuilder =>
            {
                // DynamicComponent lets the view type vary per item without a branch here. If the
                // registry returns a different type on a later render, the diff sees a different
                // component type in that slot and creates a new view instance.
                childBuilder.OpenComponent<DynamicComponent>(36);
                // The view type is resolved per view model from the registry, and DynamicComponent
                // instantiates whatever type comes back.
                childBuilder.AddComponentParameter(37, "Type", WebComponentRegistry.ViewType(vm));
                // ViewParameters builds the dictionary for this view model, and DynamicComponent
                // sets each entry as a named parameter on the view. The keys must therefore match
                // parameter names declared on the type the registry returned, or setting them
                // fails.
                childBuilder.AddComponentParameter(38, "Parameters", RuntimeHelpers.TypeCheck<IDictionary<string, object>>(ViewParameters(vm)));
                // This close belongs to the fragment's own builder. Opens and closes inside the
                // lambda must balance on their own, separately from the outer tree.
                childBuilder.CloseComponent();
            }));
            // These two closes end the chrome component and then the cell div. Both must run on
            // every pass, or the next cell would be nested inside this one.
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The connection layer comes after the component cells, so it sits later in the DOM than
        // every cell.
        builder.OpenComponent<DashboardConnectionLayer>(39);
        // The layer receives the same Dashboard instance that supplied the grid's columns and
        // rows, and GridId refers to the grid it is rendered inside.
        builder.AddComponentParameter(40, "Dashboard", Dashboard);
        builder.AddComponentParameter(41, "GridId", _gridId);
        // Components is the same _components list the cells were just built from, so the layer
        // sees the same order and the same view model objects.
        builder.AddComponentParameter(42, "Components", RuntimeHelpers.TypeCheck<IReadOnlyList<ComponentViewModel>>(_components));
        // Editable is fixed to true here. The gesture callbacks below are how edits made on the
        // layer come back into this editor.
        builder.AddComponentParameter(43, "Editable", true);
        // Only one of these is normally set at a time. The Properties pane shows the segment panel
        // first if both are set.
        builder.AddComponentParameter(44, "SelectedSegmentId", _selectedSegmentId);
        // The layer only receives the selected ids. New choices made on the layer come back as
        // Guid values through SegmentSelected and NodeSelected further down.
        builder.AddComponentParameter(45, "SelectedNodeId", _selectedConnectionNodeId);
        // Each Committed parameter carries one gesture record type to its matching Commit method.
        // Because this editor is the callback receiver, it renders again after each handler, and
        // for async handlers again once the returned task completes.
        builder.AddComponentParameter(46, "TerminalConnectionCommitted", EventCallback.Factory.Create<DashboardTerminalConnectionGesture>(this, CommitTerminalConnectionAsync));
        builder.AddComponentParameter(47, "SegmentBranchCommitted", EventCallback.Factory.Create<DashboardSegmentBranchGesture>(this, CommitSegmentBranchAsync));
        builder.AddComponentParameter(48, "ManualRouteCommitted", EventCallback.Factory.Create<DashboardManualRouteGesture>(this, CommitManualRouteAsync));
        builder.AddComponentParameter(49, "NodeMoveCommitted", EventCallback.Factory.Create<DashboardNodeMoveGesture>(this, CommitNodeMoveAsync));
        builder.AddComponentParameter(50, "NodeReconnectCommitted", EventCallback.Factory.Create<DashboardNodeReconnectGesture>(this, CommitNodeReconnectAsync));
        // Both selection callbacks deliver only a Guid, so SelectConnectionSegment and
        // SelectConnectionNode are given the id and not the segment or node object.
        builder.AddComponentParameter(51, "SegmentSelected", EventCallback.Factory.Create<Guid>(this, SelectConnectionSegment));
        builder.AddComponentParameter(52, "NodeSelected", EventCallback.Factory.Create<Guid>(this, SelectConnectionNode));
        // A failed gesture is reported as text and is not thrown.
        builder.AddComponentParameter(53, "GestureFailed", EventCallback.Factory.Create<string>(this, OnConnectionGestureFailed));
        // The layer is closed before the optional overlay, so the overlay, when present, follows
        // the layer's output inside the grid.
        builder.CloseComponent();

        // The overlay and its resize grip appear only when zero or one component is selected. A
        // multi-selection never shows a grip.
        if (_selection.Count <= 1)
        {
            // SelectedComponentItem is read once so the id, position and style below all come from
            // the same item.
            var selectedItem = SelectedComponentItem;
            // A null item skips the whole overlay, grip included, so with zero selected components
            // nothing extra is drawn on the grid.
            if (selectedItem is not null)
            {
                // The overlay is a separate grid child. It has the same base classes as a cell
                // plus editor-selection-overlay, and it appears after every cell and the
                // connection layer.
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "dash-cell edit-cmp editor-selection-overlay");
                // Its data-id equals the selected cell's data-id, so two elements in the grid
                // carry the same component id while the overlay is shown.
                builder.AddAttribute(56, "data-id", selectedItem.Component.Id);
                // The overlay takes its position from the stored component, whereas the cells
                // above use the view model's values.
                builder.AddAttribute(57, "data-x", selectedItem.Component.X);
                builder.AddAttribute(58, "data-y", selectedItem.Component.Y);
                builder.AddAttribute(59, "data-w", selectedItem.Component.W);
                builder.AddAttribute(60, "data-h", selectedItem.Component.H);
                // SelectionStyle is computed from the same selected item as the data attributes,
                // so the style and the numbers come from one read of SelectedComponentItem.
                builder.AddAttribute(61, "style", SelectionStyle(selectedItem));
                // The presentation role marks the overlay as decoration. The cell underneath still
                // carries the component's content and its context-menu handling.
                builder.AddAttribute(62, "role", "presentation");
                // The grip is shown only when a view model exists. A component with no renderer
                // can be selected but not resized from here.
                if (selectedItem.ViewModel is not null)
                {
                    // The grip is the overlay's only child and has no event handler in this tree.
                    // Its only hooks are the resize-grip class and its accessible name.
                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "resize-grip");
                    // The img role with an aria-label gives the otherwise empty grip an accessible
                    // name taken from Canvas_ResizeGrip.
                    builder.AddAttribute(65, "role", "img");
                    builder.AddAttribute(66, "aria-label", (string)L["Canvas_ResizeGrip"]);
                    builder.CloseElement();
                }
                // The overlay is closed whether or not the grip was written, so the conditional
                // grip never affects the balance of the enclosing closes.
                builder.CloseElement();
            }
        }

        // These four closes end, in order, the grid, the edit host, the canvas host and the stage
        // section. Their count and order must match the opens above.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\r\n\r\n");

        // The splitter sits between the stage and the tools aside and has no event handlers here.
        // Its hooks are the class, the title and the captured _toolsSplitter reference.
        builder.OpenElement(68, "div");
        // The splitter gets the collapsed class together with the pane so its styling can follow
        // the pane state.
        builder.AddAttribute(69, "class", "ui-md-splitter dashboard-tools-splitter " + (_toolsCollapsed ? "collapsed" : null));
        builder.AddAttribute(70, "title", (string)L["Tools_ResizeTitle"]);
        // The captured reference is filled only after render, so it is empty during the first
        // BuildRenderTree.
        builder.AddElementReferenceCapture(71, value => _toolsSplitter = value);
        // The line span is static markup and never changes between renders, so the diff leaves it
        // alone.
        builder.AddMarkupContent(72, "<span class=\"ui-md-splitter-line\"></span>");
        // This close ends the splitter, so the aside that follows is a sibling of the splitter and
        // the stage, not their child.
        builder.CloseElement();
        builder.AddMarkupContent(73, "\r\n\r\n");

        // The aside is rendered on every pass, even while collapsed. Only its children change with
        // _toolsCollapsed, _toolsOverlayOpen and ToolsBodyVisible.
        builder.OpenElement(74, "aside");
        // Collapsed and overlay are independent flags. Both classes can be present at once when
        // the collapsed pane is opened as an overlay.
        builder.AddAttribute(75, "class", "dashboard-tools " + (_toolsCollapsed ? "collapsed" : null) + " " + (_toolsOverlayOpen ? "overlay" : null));
        // The open width is handed to non-C# code as a string attribute and is not applied by this
        // component.
        builder.AddAttribute(76, "data-open-width", "380");
        builder.AddAttribute(77, "aria-label", (string)L["Tools_PaneLabel"]);
        // The aside itself is never removed, so the element _toolsPane refers to stays the same
        // live element across renders.
        builder.AddElementReferenceCapture(78, value => _toolsPane = value);

        // The icon rail shows only while the pane is collapsed and no overlay is open. Opening the
        // overlay hides the rail and shows the full body instead.
        if (_toolsCollapsed && !_toolsOverlayOpen)
        {
            // The rail is a nav that stands in for the full header and tab strip while the pane is
            // collapsed and no overlay is open.
            builder.OpenElement(79, "nav");
            builder.AddAttribute(80, "class", "dashboard-tools-tabs collapsed");
            builder.AddAttribute(81, "aria-label", (string)L["Tools_AreasLabel"]);
            // A tabindex of -1 makes the rail focusable from script without adding a Tab stop.
            builder.AddAttribute(82, "tabindex", "-1");
            // _toolsRail is refreshed only while the rail is rendered. After the pane expands or
            // the overlay opens, the stored reference still exists but no longer points at an
            // element in the page.
            builder.AddElementReferenceCapture(83, value => _toolsRail = value);
            // The rail has no visible text, so each button carries the area name in both title and
            // aria-label.
            foreach (var area in EditorAreas)
            {
                // The rail has one button per entry in EditorAreas, in list order. The full tab
                // strip walks the same list, so both show the areas in the same order.
                builder.OpenElement(84, "button");
                builder.AddAttribute(85, "type", "button");
                // The active class goes to every button whose Area equals _activeArea. With each
                // area listed once in EditorAreas, that is exactly one button.
                builder.AddAttribute(86, "class", "dashboard-tools-tab " + (_activeArea == area.Area ? "active" : null));
                builder.AddAttribute(87, "title", (string)L[area.NameKey]);
                builder.AddAttribute(88, "aria-label", (string)L[area.NameKey]);
                // aria-pressed is always written as the string true or false, following the same
                // comparison as the active class.
                builder.AddAttribute(89, "aria-pressed", _activeArea == area.Area ? "true" : "false");
                // The lambda captures this iteration's area, so each button opens its own area.
                builder.AddAttribute<MouseEventArgs>(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArea(area.Area)));
                // Icon sizes are fixed literals: 17 on the rail, 15 in the header and 18 for
                // palette, list and identity icons.
                builder.OpenComponent<Icon>(91);
                builder.AddComponentParameter(92, "Glyph", area.Glyph);
                builder.AddComponentParameter(93, "Size", 17);
                builder.CloseComponent();
                // This close ends one rail button. It must run on every loop pass, just as the
                // cell close does on the canvas.
                builder.CloseElement();
            }
            // This close ends the rail nav only when it was opened, which keeps the conditional
            // block balanced by itself.
            builder.CloseElement();
        }

        // The header, tabs and content exist only when the body is visible. Element references
        // inside them go stale while the pane is collapsed.
        if (ToolsBodyVisible)
        {
            builder.OpenElement(94, "header");
            builder.AddAttribute(95, "class", "dashboard-tools-header");
            // The overlay header offers pin and close. The docked header offers only collapse.
            if (_toolsOverlayOpen)
            {
                // The pin button calls PinToolsAsync. Because the callback is bound to this
                // editor, the final re-render waits until that task completes.
                builder.OpenElement(96, "button");
                builder.AddAttribute(97, "type", "button");
                builder.AddAttribute(98, "class", "ui-icon-btn dashboard-tools-pin");
                builder.AddAttribute(99, "title", (string)L["Tools_Pin"]);
                builder.AddAttribute(100, "aria-label", (string)L["Tools_Pin"]);
                builder.AddAttribute<MouseEventArgs>(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PinToolsAsync));
                builder.OpenComponent<Icon>(102);
                // The glyph comes from PinToolsGlyph, while the title and aria-label share the
                // Tools_Pin text.
                builder.AddComponentParameter(103, "Glyph", PinToolsGlyph);
                builder.AddComponentParameter(104, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(105, "\r\n                ");
                // The close button calls CloseToolsOverlay through a method-group callback. The
                // factory picks the overload that matches that method's signature.
                builder.OpenElement(106, "button");
                builder.AddAttribute(107, "type", "button");
                builder.AddAttribute(108, "class", "ui-icon-btn dashboard-tools-close");
                builder.AddAttribute(109, "title", (string)L["Tools_Close"]);
                builder.AddAttribute(110, "aria-label", (string)L["Tools_Close"]);
                builder.AddAttribute<MouseEventArgs>(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseToolsOverlay));
                builder.OpenComponent<Icon>(112);
                builder.AddComponentParameter(113, "Glyph", CloseToolsGlyph);
                builder.AddComponentParameter(114, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                // The collapse button is the only header action rendered while docked. It calls
                // CollapseToolsAsync.
                builder.OpenElement(115, "button");
                builder.AddAttribute(116, "type", "button");
                builder.AddAttribute(117, "class", "ui-icon-btn dashboard-tools-collapse");
                builder.AddAttribute(118, "title", (string)L["Tools_Collapse"]);
                builder.AddAttribute(119, "aria-label", (string)L["Tools_Collapse"]);
                builder.AddAttribute<MouseEventArgs>(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollapseToolsAsync));
                builder.OpenComponent<Icon>(121);
                builder.AddComponentParameter(122, "Glyph", CollapseToolsGlyph);
                builder.AddComponentParameter(123, "Size", 15);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The full tab strip shows each area by visible text, unlike the rail, which relies on
            // icons and titles. Both call OpenArea with the same area values.
            builder.OpenElement(124, "nav");
            builder.AddAttribute(125, "class", "dashboard-tools-tabs");
            builder.AddAttribute(126, "aria-label", (string)L["Tools_AreasLabel"]);
            foreach (var area in EditorAreas)
            {
                builder.OpenElement(127, "button");
                builder.AddAttribute(128, "type", "button");
                builder.AddAttribute(129, "class", "dashboard-tools-tab " + (_activeArea == area.Area ? "active" : null));
                // The strip repeats the rail's aria-pressed rule, so the active state is exposed
                // the same way in both views.
                builder.AddAttribute(130, "aria-pressed", _activeArea == area.Area ? "true" : "false");
                // The click is wired the same way whether or not the tab is already active.
                // OpenArea receives the area value either way.
                builder.AddAttribute<MouseEventArgs>(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArea(area.Area)));
                // The visible text in the span serves as the button's accessible name, so no title
                // or aria-label is added here.
                builder.OpenElement(132, "span");
                builder.AddContent(133, (string)L[area.NameKey]);
                builder.CloseElement();
                builder.CloseElement();
            }
            // These two closes end the tab strip and then the header. The strip was opened inside
            // the header, so it renders as the header's last child.
            builder.CloseElement();
            builder.CloseElement();

            // This container holds the one area section chosen by the switch. Because dragstart
            // bubbles, a drag from a palette button or a gallery card runs the item's own drag
            // script and also reaches the container's OnToolsContentDragStart.
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "dashboard-tools-content");
            // Drag starts are handled once on the content container instead of on each item.
            builder.AddAttribute<DragEventArgs>(136, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, OnToolsContentDragStart));
            // Only one case renders per pass. Each case captures its h2 into _activeAreaHeading,
            // so that reference always points at the heading of the area currently shown.
            switch (_activeArea)
            {
                // The Add area shows either the symbol gallery or the filtered palette, chosen by
                // _addSymbolPicker.
                case DashboardEditorArea.Add:
                {
                    // Each area's section names its own h2 through aria-labelledby. The four ids
                    // used across the cases must stay distinct and must match their headings.
                    builder.OpenElement(137, "section");
                    builder.AddAttribute(138, "class", "dashboard-task-panel");
                    builder.AddAttribute(139, "aria-labelledby", "dashboard-add-title");
                    builder.OpenElement(140, "div");
                    builder.AddAttribute(141, "class", "dashboard-task-heading");
                    builder.OpenElement(142, "div");
                    builder.OpenElement(143, "h2");
                    // This id is the target of the Add section's aria-labelledby. Renaming one
                    // without the other breaks the label link.
                    builder.AddAttribute(144, "id", "dashboard-add-title");
                    // A tabindex of -1 lets the captured heading receive focus from script without
                    // becoming a Tab stop.
                    builder.AddAttribute(145, "tabindex", "-1");
                    builder.AddElementReferenceCapture(146, value => _activeAreaHeading = value);
                    builder.AddContent(147, (string)L["Area_Add"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(148, "\r\n                                ");
                    builder.OpenElement(149, "p");
                    // The lead text follows the symbol picker state, so the same heading serves
                    // both views of the Add area.
                    builder.AddContent(150, (string)(_addSymbolPicker ? L["Add_SymbolLead"] : L["Add_Lead"]));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    // While the symbol picker is open it replaces the search, category filter and
                    // palette list entirely.
                    if (_addSymbolPicker)
                    {
                        // The back button calls CloseSymbolLibrary and is shown only while the
                        // gallery is open.
                        builder.OpenElement(151, "button");
                        builder.AddAttribute(152, "type", "button");
                        builder.AddAttribute(153, "class", "ui-btn ui-btn-default dashboard-add-symbol-back");
                        builder.AddAttribute<MouseEventArgs>(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSymbolLibrary));
                        builder.AddContent(155, (string)L["Add_BackToAll"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(156, "\r\n                            ");
                        // The gallery's Items and UserLibraryUnavailable both come from
                        // _symbolLibrary, so the list and the availability flag come from the same
                        // source.
                        builder.OpenComponent<SymbolGallery>(157);
                        builder.AddComponentParameter(158, "Items", RuntimeHelpers.TypeCheck<IReadOnlyList<SymbolCatalogItem>>(_symbolLibrary.Items));
                        // Compact is always true in this editor.
                        builder.AddComponentParameter(159, "Compact", true);
                        builder.AddComponentParameter(160, "UserLibraryUnavailable", _symbolLibrary.UserLibraryUnavailable);
                        // The last added symbol is passed in as the selected reference. Picking a
                        // card goes through AddSymbolAsync.
                        builder.AddComponentParameter(161, "SelectedReference", _lastAddedSymbolReference);
                        builder.AddComponentParameter(162, "SelectedReferenceChanged", EventCallback.Factory.Create<string>(this, AddSymbolAsync));
                        // Each card's drag-start script is built by SymbolDragScript for that
                        // catalog item.
                        builder.AddComponentParameter(163, "CardDragStartScript", (Func<SymbolCatalogItem, string>)SymbolDragScript);
                        builder.CloseComponent();
                    }
                    else
                    {
                        // The filter block holds a search field and a category combo box, each
                        // with its own change handler.
                        builder.OpenElement(164, "div");
                        builder.AddAttribute(165, "class", "dashboard-task-filters");
                        builder.OpenElement(166, "label");
                        builder.AddAttribute(167, "class", "edit-field");
                        builder.AddContent(168, (string)L["Add_Search"]);
                        builder.AddMarkupContent(169, "\r\n                                    ");
                        builder.OpenComponent<TextField>(170);
                        // Value and ValueChanged form a manual two-way binding. The field shows
                        // _addSearch, and OnAddSearch receives each new text.
                        builder.AddComponentParameter(171, "Value", _addSearch);
                        builder.AddComponentParameter(172, "ValueChanged", EventCallback.Factory.Create<string>(this, OnAddSearch));
                        builder.AddComponentParameter(173, "Placeholder", (string)L["Add_SearchPlaceholder"]);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(174, "\r\n                                ");
                        builder.OpenElement(175, "label");
                        builder.AddAttribute(176, "class", "edit-field");
                        builder.AddContent(177, (string)L["Add_Category"]);
                        builder.AddMarkupContent(178, "\r\n                                    ");
                        // The combo box uses strings both as items and as values. The identity
                        // ValueSelector makes the selected category string itself the value.
                        builder.OpenComponent<ComboBox<string, string>>(179);
                        builder.AddComponentParameter(180, "Items", RuntimeHelpers.TypeCheck<IReadOnlyList<string>>(AddCategoryOptions));
                        // AddCategoryOptionLabel produces the display text for each option, so an
                        // option can show a label that differs from its raw value.
                        builder.AddComponentParameter(181, "DisplaySelector", new Func<string, string>(AddCategoryOptionLabel));
                        builder.AddComponentParameter(182, "ValueSelector", new Func<string, string>(category => category));
                        // _addCategory is the current category filter, and OnAddCategory receives
                        // each new choice.
                        builder.AddComponentParameter(183, "Value", _addCategory);
                        builder.AddComponentParameter(184, "ValueChanged", EventCallback.Factory.Create<string>(this, OnAddCategory));
                        builder.AddComponentParameter(185, "AriaLabel", (string)L["Add_Category"]);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(186, "\r\n                            ");
                        builder.OpenElement(187, "div");
                        builder.AddAttribute(188, "class", "dashboard-palette-list");
                        // The connection point filter is evaluated once, before the loop, and
                        // reused for every category.
                        var showConnectionPoint = MatchesConnectionPointFilter();
                        // Categories are processed in Catalog.Categories order, which fixes the
                        // on-screen order of the palette groups.
                        foreach (var category in Catalog.Categories)
                        {
                            // Items are filtered per category, so a category appears only if it
                            // has a match or owns the connection point entry.
                            var items = category.Components.Where(MatchesAddFilter).ToList();
                            // Both conditions must hold for the connection point to appear here:
                            // the global filter must let it through and this category must own it.
                            // A category that owns it while the filter excludes it gets false.
                            var categoryHasConnectionPoint = showConnectionPoint && OwnsConnectionPoint(category);
                            // A category with no matching items and no connection point is
                            // skipped, along with its heading.
                            if (items.Count == 0 && !categoryHasConnectionPoint)
                            {
                                continue;
                            }

                            // The category heading is a div rather than a heading element. Its
                            // text comes from Catalog.CategoryNameOf for the category's name.
                            builder.OpenElement(189, "div");
                            builder.AddAttribute(190, "class", "palette-category");
                            builder.AddContent(191, Catalog.CategoryNameOf(category.Name));
                            builder.CloseElement();
                            // Items keep the order in which category.Components lists them,
                            // because Where and ToList preserve order.
                            foreach (var descriptor in items)
                            {
                                // Symbol-kind entries open the symbol library instead of adding
                                // directly. They are not draggable.
                                if (IsSymbolKind(descriptor))
                                {
                                    builder.OpenElement(192, "button");
                                    builder.AddAttribute(193, "type", "button");
                                    // aria-expanded is the fixed string false. This button is
                                    // rendered only while the picker is closed, so false is the
                                    // only state it can report.
                                    builder.AddAttribute(194, "class", "palette-item dashboard-add-symbol");
                                    builder.AddAttribute(195, "aria-expanded", "false");
                                    // Clicking calls OpenSymbolLibraryAsync instead of adding a
                                    // component.
                                    builder.AddAttribute<MouseEventArgs>(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSymbolLibraryAsync));
                                    // The tooltip and the visible description both use
                                    // Catalog.DetailOf, so the title repeats the description text.
                                    builder.AddAttribute(197, "title", Catalog.DetailOf(descriptor));
                                    builder.OpenComponent<Icon>(198);
                                    builder.AddComponentParameter(199, "Glyph", descriptor.IconGlyph);
                                    builder.AddComponentParameter(200, "Size", 18);
                                    builder.AddComponentParameter(201, "Class", "pal-icon");
                                    builder.CloseComponent();
                                    builder.AddMarkupContent(202, "\r\n                                                    ");
                                    builder.OpenElement(203, "span");
                                    builder.AddAttribute(204, "class", "pal-text");
                                    builder.OpenElement(205, "span");
                                    builder.AddAttribute(206, "class", "pal-name");
                                    // Name and description come from Catalog.NameOf and
                                    // Catalog.DetailOf for the same descriptor, in the same layout
                                    // as regular entries.
                                    builder.AddContent(207, Catalog.NameOf(descriptor));
                                    builder.CloseElement();
                                    builder.AddMarkupContent(208, "\r\n                                                        ");
                                    builder.OpenElement(209, "span");
                                    builder.AddAttribute(210, "class", "pal-desc");
                                    builder.AddContent(211, Catalog.DetailOf(descriptor));
                                    builder.CloseElement();
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }
                                else
                                {
                                    // Regular entries can be added in two ways: by dragging,
                                    // through the inline script, or by clicking, through ClickAdd.
                                    builder.OpenElement(212, "button");
                                    builder.AddAttribute(213, "type", "button");
                                    builder.AddAttribute(214, "class", "palette-item");
                                    // draggable is the string true, which the HTML attribute needs
                                    // to enable native dragging of the button.
                                    builder.AddAttribute(215, "draggable", "true");
                                    // The drag script is a string handler that passes the
                                    // descriptor kind to the page's drag helper. Clicking the same
                                    // button adds through ClickAdd instead.
                                    builder.AddAttribute(216, "ondragstart", $"fentatiaEditor.startPaletteDrag(event, '{descriptor.Kind}')");
                                    // The lambda captures this descriptor's kind.
                                    builder.AddAttribute<MouseEventArgs>(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClickAdd(descriptor.Kind)));
                                    // The tooltip repeats the description, as it does for symbol
                                    // entries.
                                    builder.AddAttribute(218, "title", Catalog.DetailOf(descriptor));
                                    builder.OpenComponent<Icon>(219);
                                    builder.AddComponentParameter(220, "Glyph", descriptor.IconGlyph);
                                    builder.AddComponentParameter(221, "Size", 18);
                                    builder.AddComponentParameter(222, "Class", "pal-icon");
                                    builder.CloseComponent();
                                    builder.AddMarkupContent(223, "\r\n                                                    ");
                                    builder.OpenElement(224, "span");
                                    builder.AddAttribute(225, "class", "pal-text");
                                    builder.OpenElement(226, "span");
                                    builder.AddAttribute(227, "class", "pal-name");
                                    builder.AddContent(228, Catalog.NameOf(descriptor));
                                    builder.CloseElement();
                                    builder.AddMarkupContent(229, "\r\n                                                        ");
                                    builder.OpenElement(230, "span");
                                    builder.AddAttribute(231, "class", "pal-desc");
                                    builder.AddContent(232, Catalog.DetailOf(descriptor));
                                    builder.CloseElement();
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }
                            }

                            // The connection point entry is appended after the category's regular
                            // items, inside the owning category only.
                            if (categoryHasConnectionPoint)
                            {
                                // The connection point entry has no drag script and no draggable
                                // attribute. It can only be added by clicking, through
                                // AddConnectionPointAsync.
                                builder.OpenElement(233, "button");
                                builder.AddAttribute(234, "type", "button");
                                builder.AddAttribute(235, "class", "palette-item dashboard-add-connection-point");
                                // ConnectionPointDescription serves as both the title and the
                                // visible description, mirroring how catalog entries reuse
                                // DetailOf.
                                builder.AddAttribute(236, "title", ConnectionPointDescription);
                                builder.AddAttribute<MouseEventArgs>(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddConnectionPointAsync));
                                builder.OpenComponent<Icon>(238);
                                builder.AddComponentParameter(239, "Glyph", ConnectionPointGlyph);
                                builder.AddComponentParameter(240, "Size", 18);
                                builder.AddComponentParameter(241, "Class", "pal-icon");
                                builder.CloseComponent();
                                builder.AddMarkupContent(242, "\r\n                                                ");
                                builder.OpenElement(243, "span");
                                builder.AddAttribute(244, "class", "pal-text");
                                builder.OpenElement(245, "span");
                                builder.AddAttribute(246, "class", "pal-name");
                                // ConnectionPointName and ConnectionPointGlyph take the place of
                                // the catalog lookups used for descriptors.
                                builder.AddContent(247, ConnectionPointName);
                                builder.CloseElement();
                                builder.AddMarkupContent(248, "\r\n                                                    ");
                                builder.OpenElement(249, "span");
                                builder.AddAttribute(250, "class", "pal-desc");
                                builder.AddContent(251, ConnectionPointDescription);
                                builder.CloseElement();
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                        }

                        // The empty message checks all catalog components against the filter, not
                        // the per-category lists above. If nothing matches and the connection
                        // point is filtered out, this message is the only content in the list.
                        if (!showConnectionPoint && !Catalog.Components.Any(MatchesAddFilter))
                        {
                            builder.OpenElement(252, "div");
                            builder.AddAttribute(253, "class", "dashboard-task-empty");
                            builder.AddContent(254, (string)L["Add_NoMatches"]);
                            builder.CloseElement();
                        }
                        // This closes the palette list. When the empty note is present, it is the
                        // list's last child.
                        builder.CloseElement();
                    }
                    // This closes the Add section for both the picker branch and the palette
                    // branch.
                    builder.CloseElement();
                    break;
                }

                // The Components area lists the dashboard's placed components with a search
                // filter.
                case DashboardEditorArea.Components:
                {
                    builder.OpenElement(255, "section");
                    builder.AddAttribute(256, "class", "dashboard-task-panel");
                    builder.AddAttribute(257, "aria-labelledby", "dashboard-components-title");
                    builder.OpenElement(258, "div");
                    builder.AddAttribute(259, "class", "dashboard-task-heading");
                    builder.OpenElement(260, "div");
                    builder.OpenElement(261, "h2");
                    builder.AddAttribute(262, "id", "dashboard-components-title");
                    builder.AddAttribute(263, "tabindex", "-1");
                    builder.AddElementReferenceCapture(264, value => _activeAreaHeading = value);
                    builder.AddContent(265, (string)L["Area_Components"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(266, "\r\n                                ");
                    builder.OpenElement(267, "p");
                    builder.AddContent(268, (string)L["Components_Lead"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(269, "\r\n                            ");
                    // The count span sits in the heading row beside the title block.
                    builder.OpenElement(270, "span");
                    builder.AddAttribute(271, "class", "dashboard-task-count");
                    // The count is the dashboard's total, not the number of rows left after
                    // filtering.
                    builder.AddContent(272, Dashboard.Components.Count);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(273, "\r\n                        ");
                    builder.OpenElement(274, "label");
                    builder.AddAttribute(275, "class", "edit-field dashboard-component-search");
                    builder.AddContent(276, (string)L["Components_Search"]);
                    builder.AddMarkupContent(277, "\r\n                            ");
                    builder.OpenComponent<TextField>(278);
                    // _componentsSearch holds the filter text. OnComponentsSearch receives each
                    // change, and FilteredComponentList is read again on the next render.
                    builder.AddComponentParameter(279, "Value", _componentsSearch);
                    builder.AddComponentParameter(280, "ValueChanged", EventCallback.Factory.Create<string>(this, OnComponentsSearch));
                    builder.AddComponentParameter(281, "Placeholder", (string)L["Components_SearchPlaceholder"]);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(282, "\r\n                        ");
                    builder.OpenElement(283, "div");
                    builder.AddAttribute(284, "class", "dashboard-component-list");
                    // Rows get no key, so the diff matches them by position. When the filter
                    // changes, a row's button can be reused for a different component, with its
                    // class, handler and text replaced.
                    foreach (var item in FilteredComponentList)
                    {
                        builder.OpenElement(285, "button");
                        builder.AddAttribute(286, "type", "button");
                        // Row highlighting compares against _selectedComponentId only, so a
                        // multi-selection highlights at most that one row.
                        builder.AddAttribute(287, "class", "dashboard-component-row " + (_selectedComponentId == item.Component.Id ? "selected" : null));
                        // The lambda captures this row's item.
                        builder.AddAttribute<MouseEventArgs>(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectFromListAsync(item)));
                        // Rows for components without a view model, or with an empty glyph, are
                        // rendered without an icon.
                        var rowGlyph = item.ViewModel?.IconGlyph;
                        if (!string.IsNullOrEmpty(rowGlyph))
                        {
                            builder.OpenComponent<Icon>(289);
                            builder.AddComponentParameter(290, "Glyph", rowGlyph);
                            builder.AddComponentParameter(291, "Size", 18);
                            builder.AddComponentParameter(292, "Class", "pal-icon");
                            builder.CloseComponent();
                        }
                        builder.OpenElement(293, "span");
                        builder.AddAttribute(294, "class", "dashboard-component-row-main");
                        builder.OpenElement(295, "strong");
                        // Each row shows the identification in bold first, then the type name,
                        // then the location line.
                        builder.AddContent(296, item.Identification);
                        builder.CloseElement();
                        builder.AddMarkupContent(297, "\r\n                                        ");
                        builder.OpenElement(298, "span");
                        builder.AddContent(299, item.TypeName);
                        builder.CloseElement();
                        builder.AddMarkupContent(300, "\r\n                                        ");
                        builder.OpenElement(301, "span");
                        builder.AddAttribute(302, "class", "dashboard-component-location");
                        // The localized location text receives X, Y, W, H and Z in that order. The
                        // format placeholders must follow that order.
                        builder.AddContent(303, (string)L["Components_Location",
                            item.Component.X,
                            item.Component.Y,
                            item.Component.W,
                            item.Component.H,
                            item.Component.Z]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    // The pattern match renders the message only when a non-null text is returned.
                    // A null means the list needs no empty note.
                    if (ComponentListEmptyText is string emptyText)
                    {
                        // The note goes after the rows inside the same list container, so it shows
                        // below any rows that are rendered.
                        builder.OpenElement(304, "div");
                        builder.AddAttribute(305, "class", "dashboard-task-empty");
                        builder.AddContent(306, emptyText);
                        builder.CloseElement();
                    }
                    // These two closes end the component list and then the Components section.
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
                }

                // The Properties area chooses one panel from the current connection and component
                // selection.
                case DashboardEditorArea.Properties:
                {
                    builder.OpenElement(307, "section");
                    builder.AddAttribute(308, "class", "dashboard-task-panel");
                    builder.AddAttribute(309, "aria-labelledby", "dashboard-properties-title");
                    // This local is separate from the overlay's local of the same name. Each is
                    // read in its own scope, so SelectedComponentItem is evaluated twice in one
                    // render when the overlay is drawn.
                    var selectedItem = SelectedComponentItem;
                    // Identity is derived from the same selected item, so the header and the body
                    // below describe the same component.
                    var propertiesIdentity = PropertiesIdentity(selectedItem);
                    builder.OpenElement(310, "div");
                    builder.AddAttribute(311, "class", "dashboard-task-heading");
                    builder.OpenElement(312, "div");
                    builder.OpenElement(313, "h2");
                    builder.AddAttribute(314, "id", "dashboard-properties-title");
                    builder.AddAttribute(315, "tabindex", "-1");
                    builder.AddElementReferenceCapture(316, value => _activeAreaHeading = value);
                    builder.AddContent(317, (string)L["Area_Properties"]);
                    builder.CloseElement();
                    // Either the context label or the identity block is shown, never both.
                    if (propertiesIdentity is null)
                    {
                        // PropertiesContextLabel supplies the lead text whenever no identity is
                        // available.
                        builder.OpenElement(318, "p");
                        builder.AddContent(319, PropertiesContextLabel());
                        builder.CloseElement();
                    }
                    // This closes the title block. The identity block, when present, follows it
                    // inside the heading row.
                    builder.CloseElement();
                    if (propertiesIdentity is not null)
                    {
                        // titleItem is simply a second name for the non-null identity, used by the
                        // identity markup below.
                        var titleItem = propertiesIdentity;
                        builder.OpenElement(320, "div");
                        builder.AddAttribute(321, "class", "dashboard-properties-identity");
                        // A missing view model or an empty glyph leaves the identity without an
                        // icon, which is the same rule the component rows use.
                        var titleGlyph = titleItem.ViewModel?.IconGlyph;
                        if (!string.IsNullOrEmpty(titleGlyph))
                        {
                            builder.OpenComponent<Icon>(322);
                            builder.AddComponentParameter(323, "Glyph", titleGlyph);
                            builder.AddComponentParameter(324, "Size", 18);
                            builder.AddComponentParameter(325, "Class", "dashboard-properties-identity-icon");
                            builder.CloseComponent();
                        }
                        builder.OpenElement(326, "span");
                        builder.AddAttribute(327, "class", "dashboard-properties-identity-text");
                        builder.OpenElement(328, "span");
                        builder.AddAttribute(329, "class", "dashboard-properties-identity-type");
                        // The identity text shows the type name first and the identification
                        // second.
                        builder.AddContent(330, titleItem.TypeName);
                        builder.CloseElement();
                        builder.AddMarkupContent(331, "\r\n                                        ");
                        builder.OpenElement(332, "span");
                        builder.AddAttribute(333, "class", "dashboard-properties-identity-name");
                        builder.AddContent(334, titleItem.Identification);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    // This closes the heading row for both the identity case and the context-label
                    // case.
                    builder.CloseElement();

                    // A connection error is shown above whichever panel follows, so it remains
                    // visible when the selection kind changes.
                    if (!string.IsNullOrEmpty(_connectionError))
                    {
                        // role alert marks the error for assistive technology. It appears above
                        // every panel branch in this area, including the nothing-selected note.
                        builder.OpenElement(335, "div");
                        builder.AddAttribute(336, "class", "ui-note-caution");
                        builder.AddAttribute(337, "role", "alert");
                        builder.AddContent(338, _connectionError);
                        builder.CloseElement();
                    }

                    // Panel precedence runs as follows: a selected segment, then a selected node,
                    // then a multi-selection, then nothing selected, then a component with no
                    // renderer, then the normal property panel. Reordering these branches changes
                    // which one wins when several states hold.
                    if (SelectedConnectionSegment is { } selectedSegment
                        && SelectedConnectionNetwork is { } segmentNetwork)
                    {
                        // A missing appearance for the network's type key is treated as an issue.
                        // The section is flagged and a conflict note is shown.
                        var typeAppearance = ConnectionAppearances.Find(segmentNetwork.ConnectionTypeKey);
                        // The connection section lives in its own stack, in the same structure as
                        // the component property panels.
                        builder.OpenElement(339, "div");
                        builder.AddAttribute(340, "class", "dashboard-properties-stack");
                        builder.OpenElement(341, "details");
                        builder.AddAttribute(342, "class", "editor-property-section " + (typeAppearance is null ? "has-issue" : null));
                        // The open attribute is set without a value, so the details element starts
                        // expanded. Its value never changes between renders, so the diff does not
                        // reapply it, and a section the user collapses stays collapsed until the
                        // element is recreated.
                        builder.AddAttribute(343, "open");
                        builder.OpenElement(344, "summary");
                        builder.OpenElement(345, "span");
                        builder.AddContent(346, (string)L["Conn_Section"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(347, "\r\n                                        ");
                        builder.OpenElement(348, "span");
                        builder.AddAttribute(349, "class", "editor-section-status");
                        // When no type name resolves, the localized undefined label is shown
                        // instead.
                        builder.AddContent(350, ConnectionTypeNames.NameOf(typeAppearance?.TypeKey, L)
                            ?? L["Conn_Undefined"].Value);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(351, "\r\n                                    ");
                        builder.OpenElement(352, "div");
                        builder.AddAttribute(353, "class", "editor-property-section-body");
                        // The conflict note sits at the top of the section body, before the
                        // adjustment note and the endpoint list.
                        if (typeAppearance is null)
                        {
                            builder.OpenElement(354, "div");
                            builder.AddAttribute(355, "class", "ui-note-caution");
                            builder.AddAttribute(356, "role", "status");
                            builder.AddContent(357, (string)L["Conn_TypesConflict"]);
                            builder.CloseElement();
                        }
                        // The adjustment note is independent of the type issue, so both notes can
                        // show together.
                        if (selectedSegment.NeedsAdjustment)
                        {
                            builder.OpenElement(358, "div");
                            builder.AddAttribute(359, "class", "ui-note-caution");
                            builder.AddAttribute(360, "role", "status");
                            builder.AddContent(361, (string)L["Conn_NeedsAdjustment"]);
                            builder.CloseElement();
                        }
                        // The summary is a description list with three pairs: route mode, start
                        // endpoint and end endpoint.
                        builder.OpenElement(362, "dl");
                        builder.AddAttribute(363, "class", "connection-endpoint-summary");
                        builder.OpenElement(364, "div");
                        builder.OpenElement(365, "dt");
                        builder.AddContent(366, (string)L["Conn_Route"]);
                        builder.CloseElement();
                        builder.OpenElement(367, "dd");
                        // RouteModeName turns the segment's RouteMode into display text.
                        builder.AddContent(368, RouteModeName(selectedSegment.RouteMode));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(369, "\r\n                                            ");
                        builder.OpenElement(370, "div");
                        builder.OpenElement(371, "dt");
                        builder.AddContent(372, (string)L["Conn_Start"]);
                        builder.CloseElement();
                        builder.OpenElement(373, "dd");
                        // EndpointLabel receives the whole network together with a node id, so
                        // each endpoint is described within that network. L is passed in as an
                        // argument.
                        builder.AddContent(374, EndpointLabel(segmentNetwork, selectedSegment.StartNodeId, L));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(375, "\r\n                                            ");
                        builder.OpenElement(376, "div");
                        builder.OpenElement(377, "dt");
                        builder.AddContent(378, (string)L["Conn_End"]);
                        builder.CloseElement();
                        builder.OpenElement(379, "dd");
                        builder.AddContent(380, EndpointLabel(segmentNetwork, selectedSegment.EndNodeId, L));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(381, "\r\n                                        ");
                        builder.OpenElement(382, "div");
                        builder.AddAttribute(383, "class", "edit-hint");
                        // The hint is always shown for a selected segment, whatever its route
                        // mode.
                        builder.AddContent(384, (string)L["Conn_SegmentHint"]);
                        builder.CloseElement();
                        // Rebuilding the route is offered only for manually routed segments.
                        if (selectedSegment.RouteMode == DashboardConnectionRouteMode.Manual)
                        {
                            builder.OpenElement(385, "button");
                            builder.AddAttribute(386, "type", "button");
                            // The connection action buttons are disabled while _connectionBusy is
                            // set, so a second command cannot start before the first finishes.
                            builder.AddAttribute(387, "disabled", _connectionBusy);
                            builder.AddAttribute<MouseEventArgs>(388, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetSelectedRouteAsync));
                            builder.AddContent(389, (string)L["Conn_RebuildRoute"]);
                            builder.CloseElement();
                        }
                        // Deleting is offered for every selected segment, unlike rebuilding, which
                        // depends on the route mode.
                        builder.OpenElement(390, "button");
                        builder.AddAttribute(391, "type", "button");
                        builder.AddAttribute(392, "class", "dash-btn-danger");
                        builder.AddAttribute(393, "disabled", _connectionBusy);
                        builder.AddAttribute<MouseEventArgs>(394, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSelectedSegmentAsync));
                        builder.AddContent(395, (string)L["Conn_DeleteSegment"]);
                        builder.CloseElement();
                        // These three closes end the section body, the details element and the
                        // stack, in that order.
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else if (SelectedConnectionNode is { } selectedNode && SelectedConnectionNetwork is not null)
                    {
                        // This branch needs both a selected node and a resolved network, but the
                        // body reads only the node. The network is only checked for null.
                        builder.OpenElement(396, "div");
                        builder.AddAttribute(397, "class", "dashboard-properties-stack");
                        builder.OpenElement(398, "details");
                        builder.AddAttribute(399, "class", "editor-property-section");
                        builder.AddAttribute(400, "open");
                        builder.OpenElement(401, "summary");
                        // The summary text depends on the node's kind, through NodeKindLabel.
                        builder.AddContent(402, NodeKindLabel(selectedNode, L));
                        builder.CloseElement();
                        builder.AddMarkupContent(403, "\r\n                                    ");
                        builder.OpenElement(404, "div");
                        builder.AddAttribute(405, "class", "editor-property-section-body");
                        // Name, type, role and direction are editable only on connection points.
                        // Junctions and other nodes get a hint only.
                        if (selectedNode.Kind == DashboardConnectionNodeKind.ConnectionPoint)
                        {
                            builder.OpenElement(406, "label");
                            builder.AddAttribute(407, "class", "edit-field");
                            builder.AddContent(408, (string)L["Conn_Name"]);
                            builder.AddMarkupContent(409, "\r\n                                                ");
                            // The name input sets its value on each render and commits through
                            // onchange. For a text input that fires when the field loses focus or
                            // Enter is pressed, not on each keystroke.
                            builder.OpenElement(410, "input");
                            builder.AddAttribute(411, "value", selectedNode.Name);
                            // maxlength limits typing in the browser only.
                            // UpdateSelectedPointNameAsync receives whatever text the change event
                            // carries.
                            builder.AddAttribute(412, "maxlength", "200");
                            builder.AddAttribute<ChangeEventArgs>(413, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, UpdateSelectedPointNameAsync));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(414, "\r\n                                            ");
                            builder.OpenElement(415, "label");
                            builder.AddAttribute(416, "class", "edit-field");
                            builder.AddContent(417, (string)L["Conn_Type"]);
                            builder.AddMarkupContent(418, "\r\n                                                ");
                            // The type combo box uses keys as both items and values.
                            // ConnectionTypeOptionLabel turns each key into display text.
                            builder.OpenComponent<ComboBox<string, string>>(419);
                            builder.AddComponentParameter(420, "Items", RuntimeHelpers.TypeCheck<IReadOnlyList<string>>(ConnectionTypeOptions));
                            builder.AddComponentParameter(421, "DisplaySelector", new Func<string, string>(ConnectionTypeOptionLabel));
                            builder.AddComponentParameter(422, "ValueSelector", new Func<string, string>(key => key));
                            // A missing type key is passed as an empty string, so the combo box
                            // always receives a non-null value.
                            builder.AddComponentParameter(423, "Value", selectedNode.ConnectionTypeKeySnapshot ?? string.Empty);
                            builder.AddComponentParameter(424, "ValueChanged", EventCallback.Factory.Create<string>(this, UpdateSelectedPointTypeAsync));
                            builder.AddComponentParameter(425, "AriaLabel", (string)L["Conn_Type"]);
                            builder.CloseComponent();
                            builder.CloseElement();
                            builder.AddMarkupContent(426, "\r\n                                            ");
                            builder.OpenElement(427, "label");
                            builder.AddAttribute(428, "class", "edit-field");
                            builder.AddContent(429, (string)L["Conn_Role"]);
                            builder.AddMarkupContent(430, "\r\n                                                ");
                            // The role and direction combo boxes use enum values directly as items
                            // and values. PointRoles and PointDirections decide which values are
                            // offered.
                            builder.OpenComponent<ComboBox<DashboardConnectionRole, DashboardConnectionRole>>(431);
                            builder.AddComponentParameter(432, "Items", RuntimeHelpers.TypeCheck<IReadOnlyList<DashboardConnectionRole>>(PointRoles));
                            builder.AddComponentParameter(433, "DisplaySelector", new Func<DashboardConnectionRole, string>(PointRoleName));
                            builder.AddComponentParameter(434, "ValueSelector", new Func<DashboardConnectionRole, DashboardConnectionRole>(role => role));
                            builder.AddComponentParameter(435, "Value", selectedNode.Role);
                            builder.AddComponentParameter(436, "ValueChanged", EventCallback.Factory.Create<DashboardConnectionRole>(this, UpdateSelectedPointRoleAsync));
                            builder.AddComponentParameter(437, "AriaLabel", (string)L["Conn_Role"]);
                            builder.CloseComponent();
                            builder.CloseElement();
                            builder.AddMarkupContent(438, "\r\n                                            ");
                            builder.OpenElement(439, "label");
                            builder.AddAttribute(440, "class", "edit-field");
                            builder.AddContent(441, (string)L["Conn_Direction"]);
                            builder.AddMarkupContent(442, "\r\n                                                ");
                            builder.OpenComponent<ComboBox<DashboardConnectionDirection, DashboardConnectionDirection>>(443);
                            builder.AddComponentParameter(444, "Items", RuntimeHelpers.TypeCheck<IReadOnlyList<DashboardConnectionDirection>>(PointDirections));
                            builder.AddComponentParameter(445, "DisplaySelector", new Func<DashboardConnectionDirection, string>(PointDirectionName));
                            builder.AddComponentParameter(446, "ValueSelector", new Func<DashboardConnectionDirection, DashboardConnectionDirection>(direction => direction));
                            builder.AddComponentParameter(447, "Value", selectedNode.Direction);
                            builder.AddComponentParameter(448, "ValueChanged", EventCallback.Factory.Create<DashboardConnectionDirection>(this, UpdateSelectedPointDirectionAsync));
                            builder.AddComponentParameter(449, "AriaLabel", (string)L["Conn_Direction"]);
                            builder.CloseComponent();
                            builder.CloseElement();
                            builder.AddMarkupContent(450, "\r\n                                            ");
                            builder.OpenElement(451, "div");
                            builder.AddAttribute(452, "class", "edit-hint");
                            builder.AddContent(453, (string)L["Conn_PointHint"]);
                            builder.CloseElement();
                            builder.AddMarkupContent(454, "\r\n                                            ");
                            // The remove button shares the _connectionBusy guard with the segment
                            // buttons.
                            builder.OpenElement(455, "button");
                            builder.AddAttribute(456, "type", "button");
                            builder.AddAttribute(457, "class", "dash-btn-danger");
                            builder.AddAttribute(458, "disabled", _connectionBusy);
                            builder.AddAttribute<MouseEventArgs>(459, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveSelectedConnectionPointAsync));
                            // The button label changes when the point still carries a segment,
                            // telling the user the segment end stays in place.
                            builder.AddContent(460, (string)(SelectedNodeCarriesSegment ? L["Conn_RemovePointKeepEnd"] : L["Conn_RemovePoint"]));
                            builder.CloseElement();
                        }
                        else if (selectedNode.Kind == DashboardConnectionNodeKind.Junction)
                        {
                            // A junction shows only a hint. It has no editable fields and no
                            // remove button in this panel.
                            builder.OpenElement(461, "div");
                            builder.AddAttribute(462, "class", "edit-hint");
                            builder.AddContent(463, (string)L["Conn_JunctionHint"]);
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(464, "div");
                            builder.AddAttribute(465, "class", "ui-note-caution");
                            builder.AddAttribute(466, "role", "status");
                            // Other node kinds are treated as open ends and show their coordinates
                            // in a caution note.
                            builder.AddContent(467, (string)L["Conn_OpenEndHint", CoordinateLabel(selectedNode.X, selectedNode.Y, L)]);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else if (Selection.IsMultiple)
                    {
                        // Selection is read once into a local variable, so the lead text, the
                        // panel and the counts all use the same selection.
                        var selection = Selection;
                        // A multi-selection replaces the single-component panels with batch
                        // appearance, layer and action sections.
                        builder.OpenElement(468, "div");
                        builder.AddAttribute(469, "class", "dashboard-properties-stack");
                        builder.OpenElement(470, "div");
                        builder.AddAttribute(471, "class", "dashboard-task-empty");
                        builder.AddAttribute(472, "role", "status");
                        // BatchSelectionLabel summarises the selection for the lead text, reading
                        // the same local as the counts below.
                        builder.AddContent(473, (string)L["Props_BatchLead", BatchSelectionLabel(selection, L)]);
                        builder.CloseElement();
                        builder.AddMarkupContent(474, "\r\n\r\n                                ");
                        // The appearance panel is given the whole selection object rather than one
                        // view model.
                        builder.OpenComponent<EditorAppearancePanel>(475);
                        builder.AddComponentParameter(476, "Selection", RuntimeHelpers.TypeCheck<ComponentSelection>(selection));
                        // Committed is created without a type argument, so PersistSelectionAsync
                        // runs with no event data.
                        builder.AddComponentParameter(477, "Committed", EventCallback.Factory.Create(this, PersistSelectionAsync));
                        // The separator comes from StationDecimal.Of for the current Localization.
                        // The single-component appearance panel uses the same call.
                        builder.AddComponentParameter(478, "Separator", StationDecimal.Of(Localization));
                        builder.CloseComponent();
                        builder.AddMarkupContent(479, "\r\n\r\n                                ");
                        builder.OpenElement(480, "details");
                        builder.AddAttribute(481, "class", "editor-property-section");
                        builder.AddAttribute(482, "open");
                        builder.OpenElement(483, "summary");
                        builder.AddContent(484, (string)L["Layout_Section"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(485, "\r\n                                    ");
                        builder.OpenElement(486, "div");
                        builder.AddAttribute(487, "class", "editor-property-section-body");
                        builder.OpenElement(488, "div");
                        builder.AddAttribute(489, "class", "edit-row editor-layer-actions");
                        builder.OpenElement(490, "button");
                        builder.AddAttribute(491, "type", "button");
                        // These layer buttons share the handlers used by the single-selection
                        // panel and act on the whole selection.
                        builder.AddAttribute<MouseEventArgs>(492, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BringToFront));
                        builder.AddContent(493, (string)L["Layout_BringToFront"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(494, "\r\n                                            ");
                        builder.OpenElement(495, "button");
                        builder.AddAttribute(496, "type", "button");
                        builder.AddAttribute<MouseEventArgs>(497, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendToBack));
                        builder.AddContent(498, (string)L["Layout_SendToBack"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(499, "\r\n                                        ");
                        builder.OpenElement(500, "div");
                        builder.AddAttribute(501, "class", "edit-hint");
                        // The batch hint closes the layout section. There are no coordinate inputs
                        // here, because a multi-selection has no single position to show.
                        builder.AddContent(502, (string)L["Layout_BatchHint"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(503, "\r\n\r\n                                ");
                        builder.OpenElement(504, "details");
                        builder.AddAttribute(505, "class", "editor-property-section editor-actions-section");
                        builder.AddAttribute(506, "open");
                        builder.OpenElement(507, "summary");
                        builder.AddContent(508, (string)L["Actions_Section"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(509, "\r\n                                    ");
                        builder.OpenElement(510, "div");
                        builder.AddAttribute(511, "class", "editor-property-section-body");
                        builder.OpenElement(512, "button");
                        builder.AddAttribute(513, "type", "button");
                        builder.AddAttribute<MouseEventArgs>(514, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Duplicate));
                        // The duplicate label includes selection.Count, taken from the same local
                        // as the lead text, so the number matches the status line.
                        builder.AddContent(515, (string)L["Actions_DuplicateBatch", selection.Count]);
                        builder.CloseElement();
                        builder.AddMarkupContent(516, "\r\n                                        ");
                        builder.OpenElement(517, "button");
                        builder.AddAttribute(518, "type", "button");
                        builder.AddAttribute(519, "class", "dash-btn-danger");
                        // The true argument is passed on to RemoveSelected. The single-component
                        // remove button passes it as well.
                        builder.AddAttribute<MouseEventArgs>(520, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSelected(true)));
                        builder.AddContent(521, (string)L["Actions_RemoveBatch", selection.Count]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else if (selectedItem is null)
                    {
                        // The prominent note is the whole panel when nothing is selected.
                        builder.OpenElement(522, "div");
                        builder.AddAttribute(523, "class", "dashboard-task-empty prominent");
                        builder.AddContent(524, (string)L["Props_NothingSelected"]);
                        builder.CloseElement();
                    }
                    else if (selectedItem.ViewModel is null)
                    {
                        // A component without a view model can still be identified and removed,
                        // but it gets no property fields.
                        builder.OpenElement(525, "div");
                        builder.AddAttribute(526, "class", "dashboard-task-empty prominent");
                        // The localized text is emitted as raw markup. The type name is escaped
                        // before it goes in, so any markup characters in the name appear as text.
                        builder.AddContent(527, (MarkupString)L["Props_NoRenderer", Escaped(selectedItem.TypeName)].Value);
                        builder.CloseElement();
                        builder.AddMarkupContent(528, "\r\n                            ");
                        // Only the actions section is offered here, with a single remove button.
                        builder.OpenElement(529, "details");
                        builder.AddAttribute(530, "class", "editor-property-section editor-actions-section");
                        builder.AddAttribute(531, "open");
                        builder.OpenElement(532, "summary");
                        builder.AddContent(533, (string)L["Actions_Section"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(534, "\r\n                                ");
                        builder.OpenElement(535, "div");
                        builder.AddAttribute(536, "class", "editor-property-section-body");
                        builder.OpenElement(537, "button");
                        builder.AddAttribute(538, "type", "button");
                        builder.AddAttribute(539, "class", "dash-btn-danger");
                        // The remove action passes the component id and type name directly,
                        // because there is no view model to act through.
                        builder.AddAttribute<MouseEventArgs>(540, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveComponentAsync(selectedItem.Component.Id, selectedItem.TypeName, true)));
                        builder.AddContent(541, (string)L["Actions_Remove"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        // propertyVm is non-null here, because the previous branch already handled
                        // a null view model.
                        var propertyVm = selectedItem.ViewModel;
                        builder.OpenElement(542, "div");
                        builder.AddAttribute(543, "class", "dashboard-properties-stack");
                        // The stack is keyed by component id. Selecting another component
                        // recreates the whole subtree, so inputs do not keep text typed for the
                        // previous one.
                        builder.SetKey(propertyVm.Component.Id);
                        // The identification section receives its fields as ChildContent, so they
                        // are built when that section renders.
                        builder.OpenComponent<EditorPropertySection>(544);
                        builder.AddComponentParameter(545, "Title", (string)L["Identification_Section"]);
                        builder.AddAttribute(546, "ChildContent", (RenderFragment)(childBuilder =>
                        {
                            childBuilder.OpenElement(547, "label");
                            childBuilder.AddAttribute(548, "class", "edit-field");
                            childBuilder.AddContent(549, (string)L["Identification_Name"]);
                            childBuilder.AddMarkupContent(550, "\r\n                                        ");
                            childBuilder.OpenElement(551, "input");
                            // The name commits on change and is written directly to the view
                            // model's Name.
                            childBuilder.AddAttribute(552, "value", propertyVm.Name);
                            childBuilder.AddAttribute(553, "maxlength", "200");
                            // The placeholder shows the derived identification, which is what the
                            // list displays when the name is empty.
                            childBuilder.AddAttribute(554, "placeholder", DashboardComponentListProjection.DerivedIdentification(selectedItem));
                            // A null change value is stored as an empty string, never as null.
                            childBuilder.AddAttribute<ChangeEventArgs>(555, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { propertyVm.Name = e.Value?.ToString() ?? string.Empty; }));
                            childBuilder.CloseElement();
                            childBuilder.CloseElement();
                            childBuilder.AddMarkupContent(556, "\r\n                                    ");
                            childBuilder.OpenElement(557, "div");
                            childBuilder.AddAttribute(558, "class", "edit-hint");
                            // The hint follows the name field inside the identification section.
                            childBuilder.AddContent(559, (string)L["Identification_Hint"]);
                            childBuilder.CloseElement();
                        }));
                        builder.CloseComponent();
                        builder.AddMarkupContent(560, "\r\n\r\n                                ");
                        // The cascading tick is named, so only descendants asking for
                        // "EditorLiveTick" receive it. Each new _liveRevision value pushes a
                        // rerender down to them.
                        builder.OpenComponent<CascadingValue<long>>(561);
                        builder.AddComponentParameter(562, "Name", "EditorLiveTick");
                        // _liveRevision is a long, a primitive, so the cascading value compares
                        // old and new values. An unchanged revision does not by itself re-render
                        // the subscribers.
                        builder.AddComponentParameter(563, "Value", _liveRevision);
                        builder.AddComponentParameter(564, "ChildContent", (RenderFragment)(childBuilder =>
                        {
                            // The property panel sits inside the cascading value, so it and its
                            // descendants can ask for EditorLiveTick.
                            childBuilder.OpenComponent<EditorPropertyPanel>(565);
                            childBuilder.AddComponentParameter(566, "Vm", RuntimeHelpers.TypeCheck<ComponentViewModel>(propertyVm));
                            // ScreenModel passes _screenModel through unchanged.
                            childBuilder.AddComponentParameter(567, "ScreenModel", _screenModel);
                            // Symbol replacement is requested by the property panel and performed
                            // here.
                            childBuilder.AddComponentParameter(568, "SymbolReplacementRequested", EventCallback.Factory.Create<SymbolCatalogItem>(this, ReplaceSelectedSymbolAsync));
                            childBuilder.CloseComponent();
                        }));
                        builder.CloseComponent();
                        builder.AddMarkupContent(569, "\r\n\r\n                                ");
                        // This appearance panel receives Selection directly rather than
                        // propertyVm, which is the same wiring as in the multi-selection branch.
                        builder.OpenComponent<EditorAppearancePanel>(570);
                        builder.AddComponentParameter(571, "Selection", RuntimeHelpers.TypeCheck<ComponentSelection>(Selection));
                        builder.AddComponentParameter(572, "Committed", EventCallback.Factory.Create(this, PersistSelectionAsync));
                        builder.AddComponentParameter(573, "Separator", StationDecimal.Of(Localization));
                        builder.CloseComponent();
                        builder.AddMarkupContent(574, "\r\n\r\n                                ");
                        builder.OpenElement(575, "details");
                        builder.AddAttribute(576, "class", "editor-property-section");
                        builder.AddAttribute(577, "open");
                        builder.OpenElement(578, "summary");
                        builder.AddContent(579, (string)L["Layout_Section"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(580, "\r\n                                    ");
                        builder.OpenElement(581, "div");
                        builder.AddAttribute(582, "class", "editor-property-section-body");
                        builder.OpenElement(583, "div");
                        builder.AddAttribute(584, "class", "edit-row");

                        builder.OpenElement(585, "label");
                        builder.AddAttribute(586, "class", "edit-field");
                        // Each coordinate label is keyed through BoundKey. When the key changes,
                        // the input is recreated and shows the model value instead of stale text.
                        builder.SetKey(BoundKey("x", propertyVm));
                        // The X and Y labels are fixed text, while width, height and layer come
                        // from L.
                        builder.AddContent(587, "X");
                        builder.OpenElement(588, "input");
                        builder.AddAttribute(589, "type", "number");
                        // BoundText turns the coordinate into text. FormatValue on a string with
                        // invariant culture returns that text unchanged for the value attribute.
                        builder.AddAttribute(590, "value", BindConverter.FormatValue(BoundText(propertyVm.Bounds.X), CultureInfo.InvariantCulture));
                        // The binder hands raw text to SetBound along with the current value,
                        // which it can fall back on when the text is not accepted. Invariant
                        // culture keeps the decimal form independent of the user's locale.
                        builder.AddAttribute<ChangeEventArgs>(591, "onchange", EventCallback.Factory.CreateBinder(this,
                            RuntimeHelpers.CreateInferredBindSetter<string>(text => SetBound(v => propertyVm.Bounds = propertyVm.Bounds with { X = v }, text, propertyVm.Bounds.X), BoundText(propertyVm.Bounds.X)),
                            BoundText(propertyVm.Bounds.X), CultureInfo.InvariantCulture));
                        // SetUpdatesAttributeName tells the renderer that the browser changes
                        // "value", so the diff keeps the DOM value in step with the model.
                        builder.SetUpdatesAttributeName("value");
                        // These two closes end the X input and then its keyed label.
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(592, "\r\n                                            ");

                        // Y, width and height follow the X pattern exactly. They differ only in
                        // the key prefix given to BoundKey and in which Bounds member the
                        // with-expression replaces.
                        builder.OpenElement(593, "label");
                        builder.AddAttribute(594, "class", "edit-field");
                        // The prefixes differ per field, so the four keyed labels never share a
                        // key. Blazor rejects duplicate keys among siblings.
                        builder.SetKey(BoundKey("y", propertyVm));
                        builder.AddContent(595, "Y");
                        builder.OpenElement(596, "input");
                        builder.AddAttribute(597, "type", "number");
                        builder.AddAttribute(598, "value", BindConverter.FormatValue(BoundText(propertyVm.Bounds.Y), CultureInfo.InvariantCulture));
                        builder.AddAttribute<ChangeEventArgs>(599, "onchange", EventCallback.Factory.CreateBinder(this,
                            RuntimeHelpers.CreateInferredBindSetter<string>(text => SetBound(v => propertyVm.Bounds = propertyVm.Bounds with { Y = v }, text, propertyVm.Bounds.Y), BoundText(propertyVm.Bounds.Y)),
                            BoundText(propertyVm.Bounds.Y), CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(600, "\r\n                                            ");

                        builder.OpenElement(601, "label");
                        builder.AddAttribute(602, "class", "edit-field");
                        builder.SetKey(BoundKey("w", propertyVm));
                        builder.AddContent(603, (string)L["Layout_Width"]);
                        builder.OpenElement(604, "input");
                        builder.AddAttribute(605, "type", "number");
                        builder.AddAttribute(606, "value", BindConverter.FormatValue(BoundText(propertyVm.Bounds.W), CultureInfo.InvariantCulture));
                        builder.AddAttribute<ChangeEventArgs>(607, "onchange", EventCallback.Factory.CreateBinder(this,
                            RuntimeHelpers.CreateInferredBindSetter<string>(text => SetBound(v => propertyVm.Bounds = propertyVm.Bounds with { W = v }, text, propertyVm.Bounds.W), BoundText(propertyVm.Bounds.W)),
                            BoundText(propertyVm.Bounds.W), CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(608, "\r\n                                            ");

                        builder.OpenElement(609, "label");
                        builder.AddAttribute(610, "class", "edit-field");
                        builder.SetKey(BoundKey("h", propertyVm));
                        builder.AddContent(611, (string)L["Layout_Height"]);
                        builder.OpenElement(612, "input");
                        builder.AddAttribute(613, "type", "number");
                        builder.AddAttribute(614, "value", BindConverter.FormatValue(BoundText(propertyVm.Bounds.H), CultureInfo.InvariantCulture));
                        builder.AddAttribute<ChangeEventArgs>(615, "onchange", EventCallback.Factory.CreateBinder(this,
                            RuntimeHelpers.CreateInferredBindSetter<string>(text => SetBound(v => propertyVm.Bounds = propertyVm.Bounds with { H = v }, text, propertyVm.Bounds.H), BoundText(propertyVm.Bounds.H)),
                            BoundText(propertyVm.Bounds.H), CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        // This close ends the row holding X, Y, width and height. The layer field
                        // follows outside that row.
                        builder.CloseElement();

                        builder.AddMarkupContent(616, "\r\n                                        ");
                        builder.OpenElement(617, "label");
                        builder.AddAttribute(618, "class", "edit-field");
                        builder.AddContent(619, (string)L["Layout_LayerZ"]);
                        // The layer input is not keyed, unlike the four bound fields, so it is not
                        // recreated when the component or its bounds change.
                        builder.OpenElement(620, "input");
                        builder.AddAttribute(621, "type", "number");
                        // Z uses a plain value and onchange pair instead of a binder, so parsing
                        // happens inside SetZ.
                        builder.AddAttribute(622, "value", propertyVm.Z);
                        // SetZ receives the raw change event. The layer buttons below are an
                        // alternative to typing a value.
                        builder.AddAttribute<ChangeEventArgs>(623, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetZ));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(624, "\r\n                                        ");
                        // These layer buttons call the same BringToFront and SendToBack handlers
                        // as the multi-selection panel.
                        builder.OpenElement(625, "div");
                        builder.AddAttribute(626, "class", "edit-row editor-layer-actions");
                        builder.OpenElement(627, "button");
                        builder.AddAttribute(628, "type", "button");
                        builder.AddAttribute<MouseEventArgs>(629, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BringToFront));
                        builder.AddContent(630, (string)L["Layout_BringToFront"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(631, "\r\n                                            ");
                        builder.OpenElement(632, "button");
                        builder.AddAttribute(633, "type", "button");
                        builder.AddAttribute<MouseEventArgs>(634, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendToBack));
                        builder.AddContent(635, (string)L["Layout_SendToBack"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(636, "\r\n\r\n                                ");
                        // The advanced panel receives the same propertyVm as the main property
                        // panel.
                        builder.OpenComponent<EditorAdvancedPropertyPanel>(637);
                        builder.AddComponentParameter(638, "Vm", RuntimeHelpers.TypeCheck<ComponentViewModel>(propertyVm));
                        builder.CloseComponent();
                        builder.AddMarkupContent(639, "\r\n\r\n                                ");
                        builder.OpenElement(640, "details");
                        builder.AddAttribute(641, "class", "editor-property-section editor-actions-section");
                        builder.AddAttribute(642, "open");
                        builder.OpenElement(643, "summary");
                        builder.AddContent(644, (string)L["Actions_Section"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(645, "\r\n                                    ");
                        builder.OpenElement(646, "div");
                        builder.AddAttribute(647, "class", "editor-property-section-body");
                        builder.OpenElement(648, "button");
                        builder.AddAttribute(649, "type", "button");
                        // Duplicate is the same handler the batch panel uses. Only the label
                        // differs, without a count here.
                        builder.AddAttribute<MouseEventArgs>(650, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Duplicate));
                        builder.AddContent(651, (string)L["Actions_Duplicate"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(652, "\r\n                                        ");
                        builder.OpenElement(653, "button");
                        builder.AddAttribute(654, "type", "button");
                        builder.AddAttribute(655, "class", "dash-btn-danger");
                        builder.AddAttribute<MouseEventArgs>(656, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSelected(true)));
                        builder.AddContent(657, (string)L["Actions_Remove"]);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    // This closes the Properties section for every branch above.
                    builder.CloseElement();
                    break;
                }

                // The Dashboard area edits the dashboard's own settings: name, description, icon,
                // grid size, startup, status bar, visibility and deletion.
                case DashboardEditorArea.Dashboard:
                {
                    builder.OpenElement(658, "section");
                    builder.AddAttribute(659, "class", "dashboard-task-panel");
                    builder.AddAttribute(660, "aria-labelledby", "dashboard-settings-title");
                    builder.OpenElement(661, "div");
                    builder.AddAttribute(662, "class", "dashboard-task-heading");
                    builder.OpenElement(663, "div");
                    builder.OpenElement(664, "h2");
                    builder.AddAttribute(665, "id", "dashboard-settings-title");
                    builder.AddAttribute(666, "tabindex", "-1");
                    builder.AddElementReferenceCapture(667, value => _activeAreaHeading = value);
                    builder.AddContent(668, (string)L["Area_Dashboard"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(669, "\r\n                                ");
                    builder.OpenElement(670, "p");
                    // Model screens get their own lead text. The startup and visibility settings
                    // below are also hidden for them.
                    builder.AddContent(671, (string)(Dashboard.IsModelScreen ? L["Screen_ModelLead"] : L["Screen_Lead"]));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(672, "\r\n                        ");
                    builder.OpenElement(673, "div");
                    builder.AddAttribute(674, "class", "dashboard-task-form");
                    builder.OpenElement(675, "label");
                    builder.AddAttribute(676, "class", "edit-field");
                    builder.AddContent(677, (string)L["Screen_Name"]);
                    // The name and description inputs show the current Dashboard values and commit
                    // through OnRename and OnDescription on change, not on each keystroke.
                    builder.OpenElement(678, "input");
                    builder.AddAttribute(679, "value", Dashboard.Name);
                    builder.AddAttribute<ChangeEventArgs>(680, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnRename));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(681, "\r\n                            ");
                    builder.OpenElement(682, "label");
                    builder.AddAttribute(683, "class", "edit-field");
                    builder.AddContent(684, (string)L["Screen_Description"]);
                    builder.OpenElement(685, "input");
                    builder.AddAttribute(686, "value", Dashboard.Description);
                    builder.AddAttribute<ChangeEventArgs>(687, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDescription));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(688, "\r\n                            ");
                    builder.OpenElement(689, "div");
                    builder.AddAttribute(690, "class", "edit-field");
                    // _dashboardIconPickerRoot wraps both the trigger and the open grid. It is
                    // captured on every render, whether or not the picker is open.
                    builder.AddElementReferenceCapture(691, value => _dashboardIconPickerRoot = value);
                    builder.AddContent(692, (string)L["Screen_Icon"]);
                    builder.AddMarkupContent(693, "\r\n                                ");
                    builder.OpenElement(694, "div");
                    builder.AddAttribute(695, "class", "edit-row");
                    builder.OpenElement(696, "button");
                    builder.AddAttribute(697, "type", "button");
                    builder.AddAttribute(698, "class", "icon-grid-trigger");
                    builder.AddAttribute(699, "aria-label", (string)L["Screen_IconLabel"]);
                    // aria-expanded follows _dashboardIconPickerOpen, and clicks on the trigger go
                    // to ToggleDashboardIconPicker.
                    builder.AddAttribute(700, "aria-expanded", _dashboardIconPickerOpen ? "true" : "false");
                    builder.AddAttribute(701, "title", DashboardIconTitle);
                    builder.AddAttribute<MouseEventArgs>(702, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDashboardIconPicker));
                    // An empty glyph falls back to the text label, so the trigger is never blank.
                    if (DashboardIconGlyph.Length > 0)
                    {
                        builder.OpenElement(703, "span");
                        builder.AddAttribute(704, "class", "ui-glyph");
                        builder.AddAttribute(705, "aria-hidden", "true");
                        builder.AddContent(706, DashboardIconGlyph);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(707, "span");
                        builder.AddContent(708, DashboardIconLabel);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    if (_dashboardIconPickerOpen)
                    {
                        builder.OpenElement(709, "label");
                        builder.AddAttribute(710, "class", "edit-field");
                        builder.AddContent(711, (string)L["Screen_IconSearch"]);
                        builder.AddMarkupContent(712, "\r\n                                    ");
                        builder.OpenComponent<TextField>(713);
                        // _dashboardIconSearch feeds the field, and SearchDashboardIcons receives
                        // each new text.
                        builder.AddComponentParameter(714, "Value", _dashboardIconSearch);
                        builder.AddComponentParameter(715, "ValueChanged", EventCallback.Factory.Create<string>(this, SearchDashboardIcons));
                        builder.AddComponentParameter(716, "Placeholder", (string)L["Screen_IconSearchPlaceholder"]);
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(717, "\r\n                                ");
                        builder.OpenElement(718, "div");
                        builder.AddAttribute(719, "class", "icon-grid");
                        builder.OpenElement(720, "button");
                        builder.AddAttribute(721, "type", "button");
                        // The first cell stands for no icon. It is marked as selected when the
                        // dashboard icon is null or empty and clears the icon when chosen.
                        builder.AddAttribute(722, "class", "icon-cell " + (string.IsNullOrEmpty(Dashboard.Icon) ? "sel" : null));
                        builder.AddAttribute(723, "title", (string)L["Screen_NoIcon"]);
                        builder.AddAttribute<MouseEventArgs>(724, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseDashboardIcon(null)));
                        // The no-icon cell shows a dash as its only content and passes null to
                        // ChooseDashboardIcon.
                        builder.AddContent(725, "—");
                        builder.CloseElement();
                        // The icon cells get no key, so when the search changes
                        // DashboardIconChoices the diff matches cells by position.
                        foreach (var mark in DashboardIconChoices)
                        {
                            builder.OpenElement(726, "button");
                            builder.AddAttribute(727, "type", "button");
                            // NamesDashboardMark decides the selected cell, so more than one cell
                            // can be highlighted only if it matches more than one mark.
                            builder.AddAttribute(728, "class", "icon-cell " + (NamesDashboardMark(mark) ? "sel" : null));
                            builder.AddAttribute(729, "title", mark.Name);
                            // The lambda captures this iteration's mark.
                            builder.AddAttribute<MouseEventArgs>(730, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseDashboardIcon(mark)));
                            builder.OpenElement(731, "span");
                            builder.AddAttribute(732, "class", "glyph");
                            // Each cell shows the mark's glyph and uses the mark's name as its
                            // title.
                            builder.AddContent(733, mark.Glyph);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(734, "\r\n                            ");
                    // The columns and rows inputs share one row and both feed SetGridSize, which
                    // tells them apart by its boolean flag.
                    builder.OpenElement(735, "div");
                    builder.AddAttribute(736, "class", "edit-row");
                    builder.OpenElement(737, "label");
                    builder.AddAttribute(738, "class", "edit-field");
                    // The grid inputs are keyed by _gridRevision. Changing the revision recreates
                    // them and drops any rejected text the user typed.
                    builder.SetKey(("columns", _gridRevision));
                    builder.AddContent(739, (string)L["Screen_Columns"]);
                    builder.OpenElement(740, "input");
                    builder.AddAttribute(741, "type", "number");
                    // The min and max attributes only limit the browser's spinner. Typed text
                    // still reaches SetGridSize unchanged.
                    builder.AddAttribute(742, "min", "1");
                    builder.AddAttribute(743, "max", "96");
                    // BoundText of the current column count becomes the input value and also the
                    // binder's existing value.
                    builder.AddAttribute(744, "value", BindConverter.FormatValue(BoundText(Dashboard.Columns), CultureInfo.InvariantCulture));
                    builder.AddAttribute<ChangeEventArgs>(745, "onchange", EventCallback.Factory.CreateBinder(this,
                        RuntimeHelpers.CreateInferredBindSetter<string>(text => SetGridSize(text, true), BoundText(Dashboard.Columns)),
                        BoundText(Dashboard.Columns), CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(746, "\r\n                                ");
                    builder.OpenElement(747, "label");
                    builder.AddAttribute(748, "class", "edit-field");
                    // The tuple key pairs a field name with the revision, so the columns and rows
                    // labels never share a key.
                    builder.SetKey(("rows", _gridRevision));
                    builder.AddContent(749, (string)L["Screen_Rows"]);
                    builder.OpenElement(750, "input");
                    builder.AddAttribute(751, "type", "number");
                    builder.AddAttribute(752, "min", "1");
                    builder.AddAttribute(753, "max", "96");
                    builder.AddAttribute(754, "value", BindConverter.FormatValue(BoundText(Dashboard.Rows), CultureInfo.InvariantCulture));
                    builder.AddAttribute<ChangeEventArgs>(755, "onchange", EventCallback.Factory.CreateBinder(this,
                        RuntimeHelpers.CreateInferredBindSetter<string>(text => SetGridSize(text, false), BoundText(Dashboard.Rows)),
                        BoundText(Dashboard.Rows), CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    // This closes the row holding both grid inputs. The grid error, when present,
                    // follows below it.
                    builder.CloseElement();
                    // The grid error is shown only when it is non-empty.
                    if (!string.IsNullOrEmpty(_gridError))
                    {
                        builder.OpenElement(756, "div");
                        builder.AddAttribute(757, "class", "editor-field-error");
                        builder.AddAttribute(758, "role", "alert");
                        builder.AddContent(759, _gridError);
                        builder.CloseElement();
                    }
                    // The startup toggle appears only for dashboards that are not model screens.
                    if (!Dashboard.IsModelScreen)
                    {
                        builder.OpenElement(760, "label");
                        builder.AddAttribute(761, "class", "edit-field edit-toggle");
                        builder.OpenElement(762, "input");
                        builder.AddAttribute(763, "type", "checkbox");
                        // A null culture is used because booleans are formatted without culture
                        // rules.
                        builder.AddAttribute(764, "checked", BindConverter.FormatValue(StartupShown, (CultureInfo?)null));
                        // The binder converts the checkbox state to a bool before OnToggleStartup
                        // receives it, with StartupShown supplying the current value.
                        builder.AddAttribute<ChangeEventArgs>(765, "onchange", EventCallback.Factory.CreateBinder(this,
                            RuntimeHelpers.CreateInferredBindSetter<bool>(OnToggleStartup, StartupShown),
                            StartupShown, (CultureInfo?)null));
                        builder.SetUpdatesAttributeName("checked");
                        builder.CloseElement();
                        builder.AddMarkupContent(766, "\r\n                                    ");
                        builder.OpenElement(767, "span");
                        builder.AddContent(768, (string)L["Screen_ShowAtStartup"]);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    // The status bar toggle is offered for every dashboard, model screens
                    // included.
                    builder.OpenElement(769, "label");
                    builder.AddAttribute(770, "class", "edit-field edit-toggle");
                    builder.OpenElement(771, "input");
                    builder.AddAttribute(772, "type", "checkbox");
                    // This checkbox sets a plain checked value and handles the raw event in
                    // OnToggleStatusBarInFullScreen. No binder is used.
                    builder.AddAttribute(773, "checked", Dashboard.ShowStatusBarInFullScreen);
                    builder.AddAttribute<ChangeEventArgs>(774, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnToggleStatusBarInFullScreen));
                    builder.CloseElement();
                    builder.AddMarkupContent(775, "\r\n                                ");
                    builder.OpenElement(776, "span");
                    builder.AddContent(777, (string)L["Screen_ShowStatusBar"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    // When the status bar is off in full screen, a note warns that full screen
                    // hides it.
                    if (!Dashboard.ShowStatusBarInFullScreen)
                    {
                        // role note gives the warning lower urgency than the alert used for
                        // errors.
                        builder.OpenElement(778, "div");
                        builder.AddAttribute(779, "class", "ui-note-caution");
                        builder.AddAttribute(780, "role", "note");
                        builder.AddContent(781, (string)L["Screen_FullScreenHides"]);
                        builder.CloseElement();
                    }
                    if (!Dashboard.IsModelScreen)
                    {
                        builder.OpenElement(782, "div");
                        builder.AddAttribute(783, "class", "edit-section-title dashboard-visibility-title");
                        builder.AddContent(784, (string)L["Screen_VisibleTo"]);
                        builder.CloseElement();
                        // There is one checkbox per entry in VisibilityRoles, rendered without
                        // keys.
                        foreach (var role in VisibilityRoles)
                        {
                            builder.OpenElement(785, "label");
                            builder.AddAttribute(786, "class", "edit-field edit-toggle compact");
                            builder.OpenElement(787, "input");
                            builder.AddAttribute(788, "type", "checkbox");
                            // Each box is checked when the role id is in VisibleRoleIds. The
                            // handler receives the role id and the raw event.
                            builder.AddAttribute(789, "checked", Dashboard.VisibleRoleIds.Contains(role.Id));
                            // The lambda captures this iteration's role, so each checkbox toggles
                            // its own role id.
                            builder.AddAttribute<ChangeEventArgs>(790, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleRoleVisibility(role.Id, e)));
                            builder.CloseElement();
                            builder.AddMarkupContent(791, "\r\n                                        ");
                            builder.OpenElement(792, "span");
                            // FactoryRoleText.NameOf with RoleWords produces each role's label
                            // text.
                            builder.AddContent(793, FactoryRoleText.NameOf(role, RoleWords));
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        // The hint closes the visibility block and is shown only for dashboards
                        // that are not model screens.
                        builder.OpenElement(794, "div");
                        builder.AddAttribute(795, "class", "edit-hint");
                        builder.AddContent(796, (string)L["Screen_VisibilityHint"]);
                        builder.CloseElement();
                    }
                    // The danger zone is always the last block of the Dashboard area.
                    builder.OpenElement(797, "div");
                    builder.AddAttribute(798, "class", "dashboard-danger-zone");
                    builder.OpenElement(799, "div");
                    builder.OpenElement(800, "strong");
                    builder.AddContent(801, (string)L["Screen_DeleteTitle"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(802, "\r\n                                    ");
                    builder.OpenElement(803, "span");
                    builder.AddContent(804, (string)L["Screen_DeleteWhat"]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(805, "\r\n                                ");
                    builder.OpenElement(806, "button");
                    builder.AddAttribute(807, "type", "button");
                    builder.AddAttribute(808, "class", "dash-btn-danger");
                    // Deletion goes through DeleteDashboard. The _confirm dialog captured below is
                    // available for a confirmation step.
                    builder.AddAttribute<MouseEventArgs>(809, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteDashboard));
                    builder.AddContent(810, (string)L["Screen_Delete"]);
                    builder.CloseElement();
                    // These three closes end the danger zone, the settings form div and the
                    // Dashboard section.
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    break;
                }
            }
            // This close ends the tools content div, which is opened only when the body is
            // visible.
            builder.CloseElement();
        }
        // This close ends the tools aside, which is always rendered.
        builder.CloseElement();

        // The scrim exists only while the overlay is open. Clicking it closes the overlay like the
        // close button does.
        if (_toolsOverlayOpen)
        {
            // The scrim is a button, so it can be activated from the keyboard as well as by a
            // click. It shares the Tools_Close text as its accessible name.
            builder.OpenElement(811, "button");
            builder.AddAttribute(812, "type", "button");
            builder.AddAttribute(813, "class", "dashboard-tools-scrim");
            builder.AddAttribute(814, "aria-label", (string)L["Tools_Close"]);
            builder.AddAttribute<MouseEventArgs>(815, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseToolsOverlay));
            builder.CloseElement();
        }

        // The menu and dialog are rendered last and always present. Their references stay null
        // until after the first render.
        builder.OpenComponent<ContextMenu>(816);
        // The capture delivers the instance as an object. The cast matches the ContextMenu type
        // opened just above.
        builder.AddComponentReferenceCapture(817, value => _canvasMenu = (ContextMenu)value);
        builder.CloseComponent();
        builder.AddMarkupContent(818, "\r\n\r\n");
        // The dialog is always rendered, whatever area or selection is active, so _confirm stays
        // available once filled.
        builder.OpenComponent<ConfirmDialog>(819);
        // The cast to ConfirmDialog matches the component type opened on the line above.
        builder.AddComponentReferenceCapture(820, value => _confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }
}
