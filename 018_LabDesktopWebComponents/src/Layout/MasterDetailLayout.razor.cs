/*
 * Renders a two-pane page: a page header and optional notice, then a body holding a collapsible
 * tree aside, a splitter, and either caller-supplied detail columns or a detail section with a
 * head, toolbar and read-only-aware body. Collapse and expand clicks flip private flags, the next
 * render swaps the aside's contents, and OnAfterRenderAsync then moves focus to whichever element
 * the flip asked for. After the first render the splitter and tree-pane references go to a browser
 * script that wires dragging, and DisposeAsync asks the same script to unwire it. The layout
 * cascades itself into the detail body, so descendants can reach DetailHeadSection.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// The master-detail pattern: a tree pane on the left and a detail area
/// on the right, joined by a draggable hairline.
///
/// The footer does not travel down to TreePane. MasterDetailLayout
/// reserves a TreeFooter area and renders TreePaneFooter inside it next
/// to TreePane. A component bool parameter remains the explicit visibility rule.
/// IStringLocalizer and IJSRuntime are injected instance members.
///
/// ToolbarLeft is the left-aligned action strip at the head of the detail area.
/// ToolbarRight is the optional right-aligned cluster sharing that same head.
/// </summary>
public class MasterDetailLayout : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Built once and shared by the rail button and the collapse button, which render it at sizes
    /// 17 and 14.
    /// </summary>
    private static readonly string ChevronGlyph = char.ConvertFromUtf32(0xE48A);

    /// <summary>
    /// Also the tree label whenever TreePaneTitle is null, empty or whitespace.
    /// </summary>
    [Parameter, EditorRequired] public string PageTitle { get; set; } = string.Empty;
    [Parameter] public string? PageDescription { get; set; }

    /// <summary>
    /// Rendered only while the tree is expanded; the collapsed aside holds just the rail button.
    /// </summary>
    [Parameter] public RenderFragment? TreePane { get; set; }

    /// <summary>
    /// The title over the tree pane. Left empty, it falls back to
    /// PageTitle.
    /// </summary>
    [Parameter] public string? TreePaneTitle { get; set; }

    /// <summary>
    /// Content rendered under the tree pane, inside the tree footer.
    /// </summary>
    [Parameter] public RenderFragment? TreePaneFooter { get; set; }

    /// <summary>
    /// Controls visibility of the tree-pane footer reservation. The fragment is content; this bool is reserved-space state.
    /// </summary>
    [Parameter] public bool TreePaneFooterVisible { get; set; } = true;

    /// <summary>
    /// The expansion state handed to the tree-pane footer.
    /// </summary>
    [Parameter] public ITreeExpansion? TreePaneExpansion { get; set; }

    /// <summary>
    /// Rendered between the page header and the body, so collapsing the tree never hides it.
    /// </summary>
    [Parameter] public RenderFragment? Notice { get; set; }
    [Parameter] public RenderFragment? ToolbarLeft { get; set; }
    [Parameter] public RenderFragment? ToolbarRight { get; set; }

    /// <summary>
    /// Controls visibility of the detail toolbar reservation.
    /// </summary>
    [Parameter] public bool ToolbarVisible { get; set; } = true;

    /// <summary>
    /// True turns the root class into "ui-md frameless"; false leaves plain "ui-md".
    /// </summary>
    [Parameter] public bool Frameless { get; set; }
    [Parameter] public RenderFragment? Detail { get; set; }
    /// <summary>
    /// Written as data-selection-key on the detail body, which is not rendered while DetailColumns
    /// take the detail's place.
    /// </summary>
    [Parameter] public string? SelectionKey { get; set; }
    [Parameter] public bool DetailLocked { get; set; }
    [Parameter] public bool DetailReadOnly { get; set; }
    [Parameter] public bool DetailReadOnlyHoldsControls { get; set; }
    [Parameter] public string? DetailReadOnlyReason { get; set; }
    [Parameter] public RenderFragment? DetailColumns { get; set; }

    /// <summary>
    /// When set and DetailColumns is given, DetailColumns takes the place
    /// of the detail section.
    /// </summary>
    [Parameter] public bool DetailColumnsVisible { get; set; } = true;

    /// <summary>
    /// Extra classes stacked onto <c>ui-md-body</c> — a page that needs an
    /// in-lane variant of the pattern names it here instead of writing a new
    /// modifier into shared CSS. The default is empty.
    /// </summary>
    [Parameter] public string? BodyClass { get; set; }

    /// <summary>
    /// The resting tree-pane width in pixels. It rides the body as a
    /// custom property.
    /// </summary>
    [Parameter] public int TreePaneWidth { get; set; } = 320;

    /// <summary>
    /// Column_Open and Column_Collapse take the tree label as a format argument; Splitter_Resize
    /// takes none.
    /// </summary>
    [Inject] private IStringLocalizer<ShellStrings> L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    // The section id of the detail head's outlet; one stable instance per layout.
    internal object DetailHeadSection { get; } = new();

    // Stays true once the splitter has been wired, so it is attached only once.
    private bool _wired;
    private ElementReference _root;
    /// <summary>
    /// Captured from the aside on every render; it is both the splitter script's second argument
    /// and the focus target after expanding.
    /// </summary>
    private ElementReference _treePane;
    /// <summary>
    /// Captured only while the rail button exists, which is only in the collapsed branch, so
    /// focusing it is attempted only after a collapsed render.
    /// </summary>
    private ElementReference _treeRail;

    /// <summary>
    /// For example, a TreePaneTitle of "  " yields PageTitle, while "Folders" yields "Folders".
    /// </summary>
    private string TreeLabel
        => string.IsNullOrWhiteSpace(TreePaneTitle) ? PageTitle : TreePaneTitle!;
    /// <summary>
    /// Drives both the "tree-collapsed" body class and which branch the aside renders.
    /// </summary>
    private bool _treeCollapsed;
    private bool _focusTreeRail;
    private bool _focusTreePane;

    /// <summary>
    /// The click callback targets this component, so a re-render follows; that render puts the rail
    /// button in place and OnAfterRenderAsync focuses it, so focus lands on the control that undoes
    /// the action. ExpandTree mirrors this with the tree pane.
    /// </summary>
    private void CollapseTree() { _treeCollapsed = true; _focusTreeRail = true; }
    private void ExpandTree() { _treeCollapsed = false; _focusTreePane = true; }

    private ElementReference _splitter;

    /// <summary>
    /// Wires the splitter once, then performs at most one pending focus move per render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_wired)
        {
            _wired = true;

            // No handler sits upstream of this call, so it is the last
            // chance to land it somewhere visible.
            try
            {
                // Both elements are rendered unconditionally, so their references are already
                // captured when the first render completes and this call runs.
                await JS.InvokeVoidAsync(
                    "fentatiaMasterDetail.attachSplitter",
                    _splitter, _treePane, 260, 600);
            }
            catch (JSException failure)
            {
                // A JSException means the browser answered with an error; it is logged with the
                // consequence instead of failing the render.
                Journal(failure, "fentatiaMasterDetail.attachSplitter", "the hairline will not drag");
            }
            catch (Exception ex) when (IsSilentInteropFailure(ex))
            {
            }
        }

        // Each flag is cleared before its await, so a render that lands during the focus call does
        // not repeat the move; the else makes the rail win if both were ever set.
        if (_focusTreeRail)
        {
            _focusTreeRail = false;
            await ElementFocus.TryFocusAsync(_treeRail, true);
        }
        else if (_focusTreePane)
        {
            _focusTreePane = false;
            await ElementFocus.TryFocusAsync(_treePane, true);
        }
    }

    /// <summary>
    /// Splits failures the same way as the attach call: JSException is logged, the silent kinds are
    /// dropped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("fentatiaMasterDetail.detachSplitter", _splitter);
        }
        catch (JSException failure)
        {
            Journal(failure, "fentatiaMasterDetail.detachSplitter", "its drag listeners stay behind");
        }
        catch (Exception ex) when (IsSilentInteropFailure(ex))
        {
        }
    }

    /// <summary>
    /// These exception types are swallowed with no log entry; any other non-JS exception escapes
    /// the catch filters and propagates to the caller.
    /// </summary>
    private static bool IsSilentInteropFailure(Exception ex)
        => ex is JSDisconnectedException
            or InvalidOperationException
            or TaskCanceledException;

#pragma warning disable CA1416
    /// <summary>
    /// Writes one warning naming the script call and what stops working without it.
    /// </summary>
    private static void Journal(JSException failure, string call, string consequence)
        => AppLog.For(LogSource.Web, "Web layout").Warning(failure,
            "The browser did not answer '{Call}'; {Consequence}.", call, consequence);
#pragma warning restore CA1416

    /// <summary>
    /// Sequence numbers are fixed literals and the collapsed and expanded branches use disjoint
    /// ranges, so the diff can tell the two aside layouts apart when the flag flips.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", $"ui-md{(Frameless ? " frameless" : null)}");

        __builder.AddElementReferenceCapture(2, __value => _root = __value);
        __builder.OpenComponent<Lab.Desktop.Web.Components.Layout.PageHeader>(3);
        __builder.AddComponentParameter(4, "PageTitle", PageTitle);
        __builder.AddComponentParameter(5, "PageDescription", PageDescription);
        __builder.CloseComponent();
        __builder.AddMarkupContent(6, "\r\n    ");
        __builder.AddContent(7, Notice);
        __builder.AddMarkupContent(8, "\r\n\r\n    ");
        __builder.OpenElement(9, "div");
        // Null interpolates as empty: with no BodyClass and an expanded tree the class is
        // "ui-md-body  "; collapsed it is "ui-md-body  tree-collapsed".
        __builder.AddAttribute(10, "class", $"ui-md-body {BodyClass} {(_treeCollapsed ? "tree-collapsed" : null)}");

        // A TreePaneWidth of 320 yields "--tree-pane-width:320px".
        __builder.AddAttribute(11, "style", $"--tree-pane-width:{TreePaneWidth}px");
        __builder.OpenElement(12, "aside");
        __builder.AddAttribute(13, "class", $"ui-md-tree {(_treeCollapsed ? "collapsed" : null)}");

        __builder.AddAttribute(14, "aria-label", TreeLabel);
        // A tabindex of -1 lets ExpandTree's focus call land on the aside without adding it to the
        // tab order.
        __builder.AddAttribute(15, "tabindex", "-1");
        __builder.AddElementReferenceCapture(16, __value => _treePane = __value);
        if (_treeCollapsed)
        {
            __builder.OpenElement(17, "button");
            __builder.AddAttribute(18, "type", "button");
            __builder.AddAttribute(19, "class", "ui-md-tree-rail");
            __builder.AddAttribute(20, "title", TreeLabel);
            // The accessible name and the visible title differ: the title is the bare label, the
            // aria-label the localized open phrase.
            __builder.AddAttribute(21, "aria-label", (string)L["Column_Open", TreeLabel]);
            __builder.AddAttribute(22, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExpandTree));
            __builder.AddElementReferenceCapture(23, __value => _treeRail = __value);
            __builder.OpenComponent<Lab.Desktop.Web.Components.Shared.DataDisplay.Icon>(24);
            __builder.AddComponentParameter(25, "Glyph", ChevronGlyph);
            __builder.AddComponentParameter(26, "Size", 17);
            __builder.CloseComponent();
            __builder.AddMarkupContent(27, "\r\n                    ");
            __builder.OpenElement(28, "span");
            __builder.AddAttribute(29, "class", "ui-md-tree-rail-label");
            __builder.AddContent(30, TreeLabel);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "ui-md-tree-header");
            __builder.OpenElement(33, "span");
            __builder.AddAttribute(34, "class", "ui-md-tree-title");
            __builder.AddContent(35, TreeLabel);
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\r\n                    ");
            __builder.OpenElement(37, "button");
            __builder.AddAttribute(38, "type", "button");
            __builder.AddAttribute(39, "class", "ui-icon-btn ui-md-tree-collapse");
            __builder.AddAttribute(40, "title", (string)L["Column_Collapse", TreeLabel]);
            __builder.AddAttribute(41, "aria-label", (string)L["Column_Collapse", TreeLabel]);
            __builder.AddAttribute(42, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CollapseTree));
            __builder.OpenComponent<Lab.Desktop.Web.Components.Shared.DataDisplay.Icon>(43);
            __builder.AddComponentParameter(44, "Glyph", ChevronGlyph);
            __builder.AddComponentParameter(45, "Size", 14);
            __builder.CloseComponent();
            __builder.CloseElement();

            // Closes the header div; the tree content and optional footer follow as siblings
            // inside the aside.
            __builder.CloseElement();
            __builder.AddContent(46, TreePane);
            // Both conditions are needed: a footer fragment with TreePaneFooterVisible false
            // renders nothing, and no TreeFooter is built without a fragment.
            if (TreePaneFooter is not null && TreePaneFooterVisible)
            {
                __builder.OpenComponent<Lab.Desktop.Web.Components.Shared.Navigation.TreeFooter>(47);
                __builder.AddComponentParameter(48, "Expansion", TreePaneExpansion);
                __builder.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.AddContent(50, TreePaneFooter);
                }
                ));
                __builder.CloseComponent();
            }
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\r\n\r\n        ");
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "ui-md-splitter");
        __builder.AddAttribute(54, "title", (string)L["Splitter_Resize"]);
        __builder.AddAttribute(55, "role", "separator");
        __builder.AddAttribute(56, "aria-orientation", "vertical");
        // Tabindex 0 puts the separator in the keyboard tab order, unlike the aside.
        __builder.AddAttribute(57, "tabindex", "0");
        // This reference keys both the attach and detach script calls.
        __builder.AddElementReferenceCapture(58, __value => _splitter = __value);
        __builder.AddMarkupContent(59, "<span class=\"ui-md-splitter-line\"></span>");
        __builder.CloseElement();
        // When this branch is taken, the detail section, its head outlet, toolbar and the cascaded
        // layout value are all absent.
        if (DetailColumns is not null && DetailColumnsVisible)
        {
            __builder.OpenComponent<Lab.Desktop.Web.Components.Shared.Feedback.RegionBoundary>(60);
            // With a tree label "Folders" the region reads "Folders work area"; the detail branch
            // uses "Folders detail panel".
            __builder.AddComponentParameter(61, "Region", $"{TreeLabel} work area");
            __builder.AddAttribute(62, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(63, DetailColumns);
            }
            ));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenElement(64, "section");
            __builder.AddAttribute(65, "class", "ui-md-detail");
            // True when toolbars are allowed and either side has content; both side containers
            // then render, so a lone ToolbarLeft still gets an empty right container.
            bool hasToolbar = ToolbarVisible && (ToolbarLeft is not null || ToolbarRight is not null);
            __builder.OpenElement(66, "div");
            __builder.AddAttribute(67, "class", "ui-md-head");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Sections.SectionOutlet>(68);
            // SectionContent given this same object instance fills this outlet.
            __builder.AddComponentParameter(69, "SectionId", DetailHeadSection);
            __builder.CloseComponent();
            if (hasToolbar)
            {
                __builder.OpenElement(70, "div");
                __builder.AddAttribute(71, "class", "ui-md-toolbar");
                __builder.OpenElement(72, "div");
                __builder.AddAttribute(73, "class", "ui-md-toolbar-left");
                __builder.AddContent(74, ToolbarLeft);
                __builder.CloseElement();
                __builder.AddMarkupContent(75, "\r\n                            ");
                __builder.OpenElement(76, "div");
                __builder.AddAttribute(77, "class", "ui-md-toolbar-right");
                __builder.AddContent(78, ToolbarRight);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(79, "\r\n                ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.CascadingValue<MasterDetailLayout>>(80);
            __builder.AddComponentParameter(81, "Value", this);
            // Fixed cascading means descendants receive this instance once and are not notified
            // through the cascade on later renders.
            __builder.AddComponentParameter(82, "IsFixed", true);
            __builder.AddAttribute(83, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(84, "div");
                __builder2.AddAttribute(85, "class", "ui-md-detail-body");
                __builder2.AddAttribute(86, "data-selection-key", SelectionKey);
                __builder2.OpenComponent<Lab.Desktop.Web.Components.Shared.Surfaces.EngineeringReadOnlySurface>(87);
                // Locked is true when DetailLocked or DetailReadOnlyHoldsControls is set; Readable
                // drops only with DetailLocked, which also blanks the reason. For example, locked
                // false and holds-controls true gives Locked true, Readable true and the supplied
                // reason.
                __builder2.AddComponentParameter(88, "Locked", DetailLocked || DetailReadOnlyHoldsControls);
                __builder2.AddComponentParameter(89, "Readable", !DetailLocked);
                __builder2.AddComponentParameter(90, "Reason", DetailLocked ? null : DetailReadOnlyReason);
                __builder2.AddAttribute(91, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<Lab.Desktop.Web.Components.Shared.Feedback.RegionBoundary>(92);
                    __builder3.AddComponentParameter(93, "Region", $"{TreeLabel} detail panel");
                    __builder3.AddAttribute(94, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(95, Detail);
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
