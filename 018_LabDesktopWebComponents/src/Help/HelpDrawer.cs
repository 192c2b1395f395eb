using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Tour;
using Lab.Desktop.Web.Help;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Help;

/// <summary>
/// The help the workbench carries with it — the articles an admin can edit, read from this computer.
/// Slides in over an application window, opens to the article about the window's own part, and reaches
/// the full manual one button away.
/// </summary>
/// <remarks>
/// What the shell handed it is only where to start. Once the article is open the reader follows it
/// wherever it goes — a link to another part changes the document behind this page, not the page, so a
/// reader who stopped there would come back with content that no longer matches where it was built.
/// </remarks>
public class HelpDrawer : ComponentBase, IAsyncDisposable
{
    /// <summary>What the runtime asks the shell for when it opens the panel.</summary>
    public const string PanelId = "help-drawer";

    /// <summary>
    /// One guard for all interop calls of this panel, each named with what the reader loses if it
    /// fails.
    /// </summary>
    private readonly InteropGuard _interop = new(LogSource.Web, "Help panel");
    private ElementReference _frame;
    private ElementReference _closeButton;
    private DotNetObjectReference<HelpDrawer>? _selfRef;
    /// <summary>
    /// The last address sent to the frame; comparing against it keeps a re-render from resending
    /// the same article.
    /// </summary>
    private string _shownUrl = string.Empty;

    // What the shell asked for, once it has one — the reader changes it afterwards.
    private string _openSlug = string.Empty;
    /// <summary>
    /// Empty until the frame reports a page, which is what lets the online link fall back to the
    /// requested topic.
    /// </summary>
    private string _openAnchor = string.Empty;
    private string _openTitle = string.Empty;

    /// <summary>Whether the running build is a development one, judged by its version.</summary>
    private static bool IsDevelopmentBuild => IsDevelopmentVersion(Application.Diagnostics.AppInfo.Version);

    /// <summary>
    /// Whether a product version comes from a development build — anything but three numeric parts
    /// before the build metadata after the plus sign.
    /// </summary>
    public static bool IsDevelopmentVersion(string productVersion)
    {
        // A null version counts as development: an empty string splits into one part, not three.
        var version = productVersion ?? string.Empty;
        var plus = version.IndexOf('+');
        if (plus >= 0)
        {
            // Build metadata is dropped first, so "1.2.3+abc" still reads as a release.
            version = version[..plus];
        }

        var parts = version.Split('.');
        return parts.Length != 3 || !parts.All(part => part.Length > 0 && part.All(char.IsAsciiDigit));
    }

    /// <summary>The article a screen wants shown — an empty reference opens this manual's start page.</summary>
    [Parameter]
    public HelpTopic? Topic { get; set; }

    /// <summary>Fires when the reader closes the panel — by its close button, or Escape.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Whether a tour shares the panel with the help — the panel lists it, and hands the rest over.
    /// </summary>
    [Parameter]
    public bool OffersTour { get; set; }

    /// <summary>Fires when the reader starts that tour — the shell opens it, and closes the panel first.</summary>
    [Parameter]
    public EventCallback OnStartTour { get; set; }

    /// <summary>
    /// Until the frame names its article, the panel's own label stands in as the title.
    /// </summary>
    private string Title => _openTitle.Length > 0 ? _openTitle : L["Help_PanelLabel"];

    // No `page` id resolves, so the start page is what an undesignated screen meets.
    private HelpTopic Requested => Topic ?? HelpTopics.Home;

    // What the shell designated — a screen names the topic and nothing else, so the address back to
    // that topic stays one declaration even while the reader is somewhere the shell never saw.
    private HelpTopic Online => _openSlug.Length == 0 ? Requested : new HelpTopic(_openSlug, _openAnchor);

    [Inject]
    private IStringLocalizer<ShellStrings> L { get; set; } = null!;

    [Inject]
    private IStringLocalizer<TourStrings> TourText { get; set; } = null!;

    [Inject]
    private HelpBundle Bundle { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Renders the <c>&lt;aside&gt;</c> panel chrome, the title in a <c>&lt;h2&gt;</c>, an "open online"
    /// button, an optional tour row, and either an <c>&lt;iframe&gt;</c> of the bundled article or a
    /// localised "manual not downloaded" empty-state — two disjoint branches selected by
    /// <see cref="HelpBundle.IsInstalled"/>.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "aside");
        __builder.AddAttribute(1, "class", PanelId);
        __builder.AddAttribute(2, "id", PanelId);
        __builder.AddAttribute(3, "aria-label", L["Help_PanelLabel"]);
        __builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        __builder.OpenElement(5, "header");
        __builder.AddAttribute(6, "class", "help-drawer-head");
        __builder.OpenElement(7, "h2");
        __builder.AddAttribute(8, "class", "help-drawer-title");
        __builder.AddContent(9, Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\r\n        ");
        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "help-drawer-tools");
        __builder.OpenElement(13, "button");
        __builder.AddAttribute(14, "type", "button");
        __builder.AddAttribute(15, "class", "shell-icon-btn");
        __builder.AddAttribute(16, "title", L["Help_OpenOnline"]);
        __builder.AddAttribute(17, "aria-label", L["Help_OpenOnline"]);
        __builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOnlineAsync));
        __builder.OpenComponent<Icon>(19);
        __builder.AddComponentParameter(20, nameof(Icon.Glyph), OpenGlyph);
        __builder.AddComponentParameter(21, nameof(Icon.Size), 14);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n            ");
        __builder.OpenElement(23, "button");
        __builder.AddAttribute(24, "type", "button");
        __builder.AddAttribute(25, "class", "shell-icon-btn");
        __builder.AddAttribute(26, "title", L["Help_Close"]);
        __builder.AddAttribute(27, "aria-label", L["Help_Close"]);
        __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestClose));
        __builder.AddElementReferenceCapture(29, (__value) => { _closeButton = __value; });
        __builder.OpenComponent<Icon>(30);
        __builder.AddComponentParameter(31, nameof(Icon.Glyph), CloseGlyph);
        __builder.AddComponentParameter(32, nameof(Icon.Size), 13);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        if (OffersTour)
        {
            var tourText = TourText;
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "help-drawer-tour");
            __builder.OpenElement(35, "button");
            __builder.AddAttribute(36, "type", "button");
            __builder.AddAttribute(37, "class", "ui-btn ui-btn-default help-drawer-tour-btn");
            __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartTourAsync));
            __builder.OpenComponent<Icon>(39);
            __builder.AddComponentParameter(40, nameof(Icon.Glyph), TourEntry.Glyph);
            __builder.AddComponentParameter(41, nameof(Icon.Size), 16);
            __builder.CloseComponent();
            __builder.AddMarkupContent(42, "\r\n                ");
            __builder.OpenElement(43, "span");
            __builder.AddContent(44, tourText["Entry_Start"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Either a frame or the empty state is drawn, never both, so the frame reference is only
        // set when installed.
        if (Bundle.IsInstalled)
        {
            __builder.OpenElement(45, "iframe");
            __builder.AddAttribute(46, "class", "help-drawer-frame");
            __builder.AddAttribute(47, "title", Title);
            __builder.AddElementReferenceCapture(48, (__value) => { _frame = __value; });
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(49, "div");
            __builder.AddAttribute(50, "class", "ui-empty-state help-drawer-missing");
            __builder.OpenComponent<Icon>(51);
            __builder.AddComponentParameter(52, nameof(Icon.Glyph), MissingGlyph);
            __builder.AddComponentParameter(53, nameof(Icon.Size), 34);
            __builder.CloseComponent();
            __builder.AddMarkupContent(54, "\r\n            ");
            __builder.OpenElement(55, "p");
            __builder.AddContent(56, Bundle.Diagnostic);
            __builder.CloseElement();
            __builder.AddMarkupContent(57, "\r\n            ");
            __builder.OpenElement(58, "p");
            // Development builds get a hint that the manual was never generated; releases point to
            // the website instead.
            __builder.AddContent(59, IsDevelopmentBuild ? L["Help_NotGenerated"] : L["Help_OnTheWebsite"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // With no bundle there is no frame, so no attach, no show and no self reference; disposal
        // then skips detach.
        if (!Bundle.IsInstalled)
        {
            // Nothing to wire until there is a frame; the close button is the only way out of an empty
            // drawer, so it is not left waiting for a reader who came in by the keyboard.
            if (firstRender)
            {
                await FocusCloseAsync();
            }

            return;
        }

        if (firstRender)
        {
            // The self reference is created once and handed to the browser, so the frame can call
            // back into this panel.
            _selfRef ??= DotNetObjectReference.Create(this);
            await _interop.WiringAsync(
                "fentatiaHelp.attach",
                "the article stops following the theme and Escape stops closing the panel from inside it",
                () => JS.InvokeVoidAsync("fentatiaHelp.attach", _frame, _selfRef).AsTask());
        }

        // A repaint is not a new topic — a page re-renders for every change it holds, and when the
        // reader has already moved on, writing the first one back would undo it.
        var url = Bundle.ArticleUrl(Requested);
        // Compared against the requested topic, not what the reader opened, so only a new topic
        // from the shell reloads the frame.
        if (url != _shownUrl)
        {
            _shownUrl = url;
            await _interop.WiringAsync(
                "fentatiaHelp.show",
                "the panel keeps the article it had instead of the one this screen is about",
                () => JS.InvokeVoidAsync("fentatiaHelp.show", _frame, url).AsTask());
        }

        // Focus comes after the article is sent, so loading the frame does not pull focus away
        // from the close button.
        if (firstRender)
        {
            await FocusCloseAsync();
        }
    }

    /// <summary>Called by the frame once a page inside it is up — what it is about, and which part is open.</summary>
    [JSInvokable]
    public void ArticleOpened(string title, string slug, string anchor)
    {
        // A null from the browser becomes empty, which keeps the fallbacks in Title and Online
        // working.
        _openTitle = title ?? string.Empty;
        _openSlug = slug ?? string.Empty;
        _openAnchor = anchor ?? string.Empty;
        // Called from the browser outside a render, so the panel must ask to repaint itself for
        // the new title.
        StateHasChanged();
    }

    /// <summary>Called by the frame when the reader asks to close the panel from inside the article.</summary>
    [JSInvokable]
    public Task CloseRequested() => InvokeAsync(RequestClose);

    private void OnKeyDown(KeyboardEventArgs args)
    {
        // Escape pressed inside the frame does not reach this handler; that case comes back
        // through CloseRequested.
        if (args.Key == "Escape")
        {
            RequestClose();
        }
    }

    private void RequestClose()
    {
        // Without a listener a close does nothing; the panel does not hide itself.
        if (OnClose.HasDelegate)
        {
            OnClose.InvokeAsync();
        }
    }

    /// <summary>
    /// The button is only drawn when a tour is offered; the check keeps a stale click from starting
    /// one after that changes.
    /// </summary>
    private Task StartTourAsync() => OffersTour ? OnStartTour.InvokeAsync() : Task.CompletedTask;

    private async Task OpenOnlineAsync()
    {
        // Opening the browser is optional: a failure here leaves the panel as it was.
        await InteropGuard.OptionalAsync(() => JS.InvokeVoidAsync("fentatiaSettings.openUrl", Bundle.OnlineUrl(Online)).AsTask());
    }

    /// <remarks>
    /// A reader arriving by the keyboard lands on the close button, not at the top of the article
    /// behind it. Done once — the reader leaving it where they tabbed to is not corrected later.
    /// </remarks>
    private async Task FocusCloseAsync()
    {
        if (_focused)
        {
            return;
        }

        _focused = true;
        await _interop.WiringAsync(
            "fentatiaHelp.focus",
            "the panel opens without the focus in it",
            () => JS.InvokeVoidAsync("fentatiaHelp.focus", _closeButton).AsTask());
    }

    private bool _focused;

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Detach only runs when attach was tried, which is only when a frame existed.
        if (_selfRef is not null)
        {
            await _interop.WiringAsync(
                "fentatiaHelp.detach",
                "the panel's theme watcher stays behind in the browser",
                () => JS.InvokeVoidAsync("fentatiaHelp.detach", _frame).AsTask());
        }

        _selfRef?.Dispose();
    }

    private static readonly string OpenGlyph = char.ConvertFromUtf32(0xECC8);
    private static readonly string CloseGlyph = char.ConvertFromUtf32(0xE6CB);
    private static readonly string MissingGlyph = char.ConvertFromUtf32(0xE785);
}
