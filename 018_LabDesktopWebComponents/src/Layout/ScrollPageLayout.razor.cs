using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Help;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// One scroll lane for a page that reads rather than manipulates: a header,
/// an optional notice slot, and a rail-over-scroll body under one scroll.
///
/// <see cref="DisposeAsync"/> unsubscribes before it awaits anything.
/// </summary>
public class ScrollPageLayout : ComponentBase, IAsyncDisposable
{
    [Parameter, EditorRequired] public string PageTitle { get; set; } = string.Empty;
    [Parameter] public string? PageDescription { get; set; }
    [Parameter] public bool WideContent { get; set; }
    [Parameter] public RenderFragment? Notice { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private IStringLocalizer<ShellStrings> L { get; set; } = default!;
    [Inject] private HelpContextState Help { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    // Filled by the sections through Register.
    private readonly List<ScrollSection> _sections = [];

    private readonly InteropGuard _interop = new(LogSource.Web, "Web layout");

    private ElementReference _scrollHost;
    private DotNetObjectReference<ScrollPageLayout>? _selfRef;
    private string? _activeId;
    private bool _railRendered;

    /// <summary>
    /// The fragment of the current location, claimed once the rail is
    /// rendered; null when there is none.
    /// </summary>
    private string? _pendingFragment;

    protected override void OnInitialized()
    {
        // A fragment in the URL the page opened with is kept so the page can jump there once the
        // rail exists.
        _pendingFragment = FragmentFromLocation(Nav.Uri);
        Nav.LocationChanged += OnLocationChanged;
    }

    /// <returns>True when the section is the first to claim its
    /// non-empty group name.</returns>
    public bool Register(ScrollSection section)
    {
        // Despite the name, this is true when the group is new to this page; a blank group never
        // counts, and a repeated group returns false.
        var collides = !string.IsNullOrWhiteSpace(section.Group)
            && _sections.All(s => s.Group != section.Group);
        _sections.Add(section);
        // Sections register during their own initialization, which is inside this layout's render,
        // so the re-render is queued rather than run directly.
        _ = InvokeAsync(StateHasChanged); // Parent re-render once initialization returns.
        return collides;
    }

    private async Task ScrollToAsync(string sectionId)
    {
        _activeId = sectionId;
        // Help follows the chosen section at once, before the scroll finishes and before the spy
        // reports it.
        Help.Publish(sectionId); // A jump counts as arriving there.
        await _interop.WiringAsync("fentatiaScrollSpy.scrollTo",
            "the rail marks the section but the page does not travel to it",
            () => JS.InvokeVoidAsync("fentatiaScrollSpy.scrollTo", _scrollHost, sectionId).AsTask());
    }

    // The fragment is taken here and claimed in OnAfterRenderAsync, so the
    // intent waits for the section it names to be rendered.
    private void OnLocationChanged(object? sender, LocationChangedEventArgs args)
    {
        _pendingFragment = FragmentFromLocation(args.Location);
        if (_pendingFragment is not null)
        {
            // A location without a fragment does not re-render; with one, the re-render gives
            // OnAfterRenderAsync a chance to claim it.
            _ = InvokeAsync(StateHasChanged);
        }
    }

    internal static string? FragmentFromLocation(string location)
    {
        // Throws for a relative location; NavigationManager gives absolute URIs. A bare "#" has
        // length 1 and counts as no fragment.
        var fragment = new Uri(location, UriKind.Absolute).Fragment;
        return fragment.Length > 1 ? Uri.UnescapeDataString(fragment[1..]) : null;
    }

    // Called from the browser's scroll spy when another section comes into view.
    [JSInvokable]
    public void SetActive(string sectionId)
    {
        // The spy may report the same section repeatedly while scrolling; repeats cost no publish
        // and no render.
        if (_activeId == sectionId)
        {
            return;
        }

        _activeId = sectionId;
        Help.Publish(sectionId);
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Gated on the rail rather than firstRender: the sections register
        // after the first render.
        if (!_railRendered && _sections.Count > 0)
        {
            _railRendered = true;
            // The same object reference is reused, and it is disposed only in DisposeAsync after
            // detach.
            _selfRef ??= DotNetObjectReference.Create(this);
            // Only the sections registered by now are passed to the spy; the attach runs once, so
            // sections registered later are not given to it.
            var ids = _sections.Select(s => s.SectionId).ToArray();
            await _interop.WiringAsync("fentatiaScrollSpy.attach",
                "the rail stops following the section under the eye",
                () => JS.InvokeVoidAsync("fentatiaScrollSpy.attach", _scrollHost, ids, _selfRef).AsTask());
        }

        // A pending fragment is claimed once the rail is in the DOM.
        if (_railRendered && _pendingFragment is { } fragment)
        {
            _pendingFragment = null;
            // Fragments match section ids exactly and case-sensitively, after URL unescaping.
            if (_sections.Any(section => section.SectionId == fragment))
            {
                await ScrollToAsync(fragment);

                // ScrollToAsync already set _activeId; the re-render is
                // what actually repaints the rail's active state.
                StateHasChanged();
            }

            // A fragment no section here owns is dropped.
        }
    }

    /// <summary>
    /// Unsubscribes before any await.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Unsubscribing before the await keeps a navigation during teardown from reaching a
        // component that is being disposed.
        Nav.LocationChanged -= OnLocationChanged;
        // Clearing help happens before the detach await, so a slow or failing browser call cannot
        // leave stale help published.
        Help.Publish(null); // Away takes the contextual help with it.
        await _interop.WiringAsync("fentatiaScrollSpy.detach",
            "the page's scroll listener stays behind in the browser",
            () => JS.InvokeVoidAsync("fentatiaScrollSpy.detach", _scrollHost).AsTask());
        _selfRef?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ui-page");
        __builder.OpenComponent<Lab.Desktop.Web.Components.Layout.PageHeader>(2);
        __builder.AddComponentParameter(3, "PageTitle", PageTitle);
        __builder.AddComponentParameter(4, "PageDescription", PageDescription);
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\r\n    ");
        __builder.AddContent(6, Notice);
        __builder.AddMarkupContent(7, "\r\n\r\n    ");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "ui-page-body");
        if (_sections.Count > 0)
        {
            __builder.OpenElement(10, "nav");
            __builder.AddAttribute(11, "class", "ui-page-rail");
            __builder.AddAttribute(12, "aria-label", (string)L["Rail_OnThisPage"]);
            string? lastGroup = null;
            foreach (var section in _sections)
            {
                // A group heading is written only when the group changes from the previous
                // section, so sections of one group must register next to each other; a later
                // return to the same group gets a second heading.
                if (section.Group != lastGroup && !string.IsNullOrWhiteSpace(section.Group))
                {
                    lastGroup = section.Group;
                    __builder.OpenElement(13, "div");
                    __builder.AddAttribute(14, "class", "eyebrow ui-rail-group");
                    __builder.AddContent(15, section.Group);
                    __builder.CloseElement();
                }
                __builder.OpenElement(16, "a");
                __builder.AddAttribute(17, "class", $"ui-rail-item {(section.SectionId == _activeId ? "active" : null)}");
                __builder.AddAttribute(18, "href", $"#{section.SectionId}");
                __builder.AddAttribute(19, "aria-current", section.SectionId == _activeId ? "true" : null);
                __builder.AddAttribute(20, "data-rail-for", section.SectionId);
                __builder.AddAttribute(21, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ScrollToAsync(section.SectionId)));
                // The default anchor jump is suppressed so scrolling goes through the scroll host
                // and the active state is set in one place.
                __builder.AddEventPreventDefaultAttribute(22, "onclick", true);
                __builder.AddContent(23, section.Name);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.OpenElement(24, "div");
        __builder.AddAttribute(25, "class", "ui-page-main");
        __builder.AddElementReferenceCapture(26, __value => _scrollHost = __value);
        __builder.OpenElement(27, "div");
        __builder.AddAttribute(28, "class", $"ui-page-content {(WideContent ? "wide" : null)}");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.CascadingValue<ScrollPageLayout>>(29);
        __builder.AddComponentParameter(30, "Value", this);
        __builder.AddComponentParameter(31, "IsFixed", true);
        __builder.AddAttribute(32, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(33, ChildContent);
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
