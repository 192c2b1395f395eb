using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Tour;

/// <summary>
/// Guided walkthrough layer. While the walk is closed nothing is drawn; while it is
/// open the balloon for the current stop is drawn over whatever page is loaded.
///
/// A stop that is not shown in place owns a page, so <see cref="OpenStopPage"/>
/// navigates there when the walk lands on it, and the balloon's header names that
/// page. <see cref="OnLocationChanged"/> closes the walk when a page is drawn that the
/// walk neither asked for nor is staged on.
///
/// Nothing here retains the highlighted control: the script that positions the
/// balloon finds the control by the stop's anchor each time it is shown.
/// </summary>
public class TourLayer : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Drawn by the Icon component as a single glyph; the code point is passed as the Glyph
    /// parameter and not interpreted here.
    /// </summary>
    private static readonly string CloseGlyph = char.ConvertFromUtf32(0xE6CB);

    private readonly InteropGuard _interop = new(LogSource.Web, "Program tour");

    /// <summary>
    /// Pages this walk has asked for and that have not been drawn yet, oldest first.
    /// Arrival is matched against the whole list rather than the head alone, so a hop
    /// that finishes out of order is still recognised as one the walk asked for.
    /// </summary>
    private readonly List<string> _requested = [];

    /// <summary>The balloon element, handed to the script that positions it.</summary>
    private ElementReference _balloon;
    /// <summary>
    /// The stop the balloon was last shown for. It is compared by reference, so re-rendering the
    /// same stop does not re-run the positioning script.
    /// </summary>
    private TourStop? _pointedAt;

    /// <summary>
    /// The route the open walk is staged on. <c>null</c> while the walk is closed.
    /// Page changes that are neither navigations the walk asked for nor this route
    /// close the walk rather than leaving the balloon where the page is not.
    /// </summary>
    private string? _page;

    /// <summary>
    /// <c>true</c> when the walk has navigated to the page that owns the current stop;
    /// the script is told so when it shows the balloon.
    /// </summary>
    private bool _arriving;

    /// <summary>The open walk and its stops.</summary>
    [Inject] private TourWalk Walk { get; set; } = null!;

    /// <summary>Router navigation. A <see cref="TourStop.ShownInPlace"/> stop stays on the current page; any other stop navigates to its own page.</summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>Runs the script that positions the balloon and rings the explained control.</summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>Every word of the walk, keyed through <see cref="TourWords"/>, so a locale that translates a string translates the walk with it.</summary>
    [Inject] private IStringLocalizer<TourStrings> L { get; set; } = null!;

    /// <summary>The app's own labels. Reused for a stop's page name because that name is the rail label.</summary>
    [Inject] private IStringLocalizer<ShellStrings> RailText { get; set; } = null!;

    /// <summary>
    /// Both handlers are removed in DisposeAsync. A subscription left behind would keep this
    /// component reachable from the walk and the router.
    /// </summary>
    protected override void OnInitialized()
    {
        Walk.Changed += OnWalkChanged;
        // Arrival on the page a hop asked for is observable only here.
        Nav.LocationChanged += OnLocationChanged;
    }

    /// <summary>
    /// The walk changed, possibly with no render pending. Open the stop's page,
    /// re-render, then let <see cref="OnAfterRenderAsync"/> point at the new stop.
    /// </summary>
    private void OnWalkChanged() => InvokeAsync(() => { OpenStopPage(); StateHasChanged(); });

    /// <summary>
    /// Stages the walk on the page of its current stop. An in-place stop stays on the
    /// page the walk was opened from; any other stop asks for its owning page unless
    /// the user is already on it.
    /// </summary>
    private void OpenStopPage()
    {
        // Cleared first so that only a hop started by this call tells the script it is arriving.
        // An in-place stop or an already-open page reports false.
        _arriving = false;

        TourStop? stop = Walk.Current;

        if (stop is null)
        {
            // Null marks the walk as closed, and OnLocationChanged ignores page changes while it
            // is null.
            _page = null;
            // Closed: forget the hops so a reopened walk does not inherit the last one's.
            _requested.Clear();

            return;
        }

        if (stop.ShownInPlace)
        {
            // Only the first in-place stop fixes the page. Later in-place stops keep the page the
            // walk is already staged on, even if the URI has moved since.
            _page ??= PageOf(Nav.Uri);

            return;
        }

        // Set before the IsOn check, so being on the page already still stages the walk there and
        // a later page change is judged against it.
        _page = AppShell.OwningRoute(stop.Route);

        // Already on the owning page: there is nothing to navigate to.
        if (IsOn(stop.Route)) return;

        // The hop is recorded before NavigateTo. If the LocationChanged it raises were handled
        // straight away, the arrival would still find its entry.
        _arriving = true;
        // The owning route is stored, not stop.Route, because arrivals are reduced to owning
        // routes by PageOf before they are matched.
        _requested.Add(_page);
        Nav.NavigateTo(stop.Route);
    }

    /// <summary>
    /// Checks a drawn page against the open walk. An arrival that matches a page the
    /// walk asked for is accepted; any other page than the one the walk is staged on
    /// closes the walk.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs args) => InvokeAsync(() =>
    {
        // A page change arriving after the walk closed, or before it was staged, is ignored.
        if (!Walk.IsOpen || _page is null) return;

        string arrived = PageOf(args.Location);

        // Matched case-insensitively, as IsOn and the staged-page check are, so a route that
        // differs only in letter case still counts as the same page.
        int index = _requested.FindIndex(page => string.Equals(page, arrived, StringComparison.OrdinalIgnoreCase));

        if (index >= 0)
        {
            // A hop may finish out of order: the arrival pops every staged entry up to
            // and including it.
            _requested.RemoveRange(0, index + 1);

            return;
        }

        // Arriving on the staged page itself, for example by reloading it, keeps the walk open.
        if (!string.Equals(arrived, _page, StringComparison.OrdinalIgnoreCase))
        {
            // A page this walk did not ask for: close rather than leave the balloon
            // somewhere it does not belong.
            Walk.Close();
        }
    });

    /// <summary>The page a URI belongs to, reduced to the route that owns it.</summary>
    private string PageOf(string uri) => AppShell.OwningRoute(Normalized(uri));

    /// <summary>
    /// ToBaseRelativePath drops the leading slash, which is put back before normalising. For
    /// example, a base-relative "lab/runs" becomes "/lab/runs".
    /// </summary>
    private string Normalized(string uri) => AppShell.NormalizePath("/" + Nav.ToBaseRelativePath(uri));

    /// <summary>True when the current URI is the given route.</summary>
    private bool IsOn(string route) => string.Equals(Normalized(Nav.Uri), route, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Re-points the balloon when the walk has moved to a different stop. An in-place
    /// stop is shown without an anchor. When the walk has closed, the balloon and ring
    /// are hidden.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var current = Walk.Current;
        // Renders caused by anything other than a change of stop do not move the balloon or
        // restart the ring.
        if (ReferenceEquals(current, _pointedAt)) return;
        // Updated before the awaited script call, so a render that happens during the await does
        // not show the same stop twice.
        _pointedAt = current;

        if (current is null)
        {
            await HideAsync();
            return;
        }

        // A failed script call goes through the guard with the text of its visible effect, instead
        // of failing the render.
        await _interop.WiringAsync(
            "fentatiaTour.show",
            "the balloon stays where it was drawn instead of beside the control it explains",
            () => JS.InvokeVoidAsync(
                "fentatiaTour.show",
                _balloon,
                current.ShownInPlace ? null : current.Anchor,
                _arriving).AsTask());
    }

    private Task HideAsync() => _interop.WiringAsync(
        "fentatiaTour.hide",
        "the ring around the last control stays on the page until it is loaded again",
        () => JS.InvokeVoidAsync("fentatiaTour.hide").AsTask());

    /// <summary>
    /// Escape closes; the right arrow steps forward unless on the last stop, and the
    /// left arrow steps back. Key presses do not propagate past the balloon.
    /// </summary>
    private void OnKeyDown(KeyboardEventArgs args)
    {
        switch (args.Key)
        {
            case "Escape":
                Walk.Close();
                break;
            // On the last stop the right arrow does nothing. Finishing is left to the primary
            // button.
            case "ArrowRight" when !Walk.IsLast:
                Walk.Next();
                break;
            case "ArrowLeft":
                Walk.Back();
                break;
        }
    }

    /// <summary>
    /// The page a stop is explained on, under that page's own rail label, or an empty
    /// string when no rail item owns the stop's route.
    /// </summary>
    private string PageName(TourStop stop)
    {
        string owner = AppShell.OwningRoute(stop.Route);

        ShellRailItem? item = AppShell.TopItems.Concat(AppShell.FooterItems)
                                               .FirstOrDefault(i => string.Equals(i.Route, owner, StringComparison.OrdinalIgnoreCase));

        // An empty header is drawn when the route has no rail item.
        return item is null ? string.Empty : RailText[item.LabelKey];
    }

    /// <summary>
    /// The stop's clip as a servable URL, or <c>null</c> when it has none or the file does
    /// not exist.
    /// </summary>
    private static string? ClipUrl(TourStop stop) => stop.Clip is { } name && TourClips.Exists(name)
        ? TourClips.UrlOf(name)
        : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        TourStop? stop = Walk.Current;

        // Nothing is rendered while the walk is closed. OnAfterRenderAsync then finds the balloon
        // reference unused and hides through the script.
        if (stop is null) return;

        builder.OpenElement(0, "div");
        // When the stop is not a clip, null concatenates as empty, leaving a trailing space in the
        // class string.
        builder.AddAttribute(1, "class", "tour-balloon " + (stop.Kind == TourStopKind.Clip ? "with-clip" : null));
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "false");
        builder.AddAttribute(4, "aria-labelledby", "tour-title");
        builder.AddAttribute(5, "aria-describedby", "tour-body");
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // Keys handled by the balloon do not reach page-level handlers, so the arrow keys do not
        // also act on the page underneath.
        builder.AddEventStopPropagationAttribute(7, "onkeydown", true);
        builder.AddElementReferenceCapture(8, value => _balloon = value);
        builder.AddMarkupContent(9, "<span class=\"tour-arrow\" aria-hidden=\"true\"></span>");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "tour-card");

        builder.OpenElement(12, "header");
        builder.AddAttribute(13, "class", "tour-head");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "tour-eyebrow");
        builder.AddContent(16, PageName(stop));
        builder.CloseElement();

        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "tour-progress");
        // Position and Count fill the placeholders of the localized format. For example, stop 3 of
        // 8 yields that template with 3 and 8.
        builder.AddContent(19, L["Balloon_Progress", Walk.Position, Walk.Count].Value);
        builder.CloseElement();

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "ui-icon-btn tour-close");
        builder.AddAttribute(23, "title", L["Balloon_Close"].Value);
        builder.AddAttribute(24, "aria-label", L["Balloon_Close"].Value);
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Walk.Close));
        builder.OpenComponent<Icon>(26);
        builder.AddComponentParameter(27, "Glyph", CloseGlyph);
        builder.AddComponentParameter(28, "Size", 13);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        string? clip = ClipUrl(stop);

        if (clip is not null)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "tour-clip");
            // Keyed by URL, so moving to a stop with a different clip replaces the video element
            // and its playback starts again instead of reusing the old element.
            builder.SetKey(clip);
            builder.OpenElement(31, "video");
            builder.AddAttribute(32, "src", clip);
            builder.AddAttribute(33, "muted");
            builder.AddAttribute(34, "autoplay");
            builder.AddAttribute(35, "loop");
            builder.AddAttribute(36, "playsinline");
            builder.AddAttribute(37, "preload", "auto");
            builder.AddAttribute(38, "aria-hidden", "true");
            builder.AddAttribute(39, "tabindex", "-1");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(40, "h2");
        builder.AddAttribute(41, "class", "tour-title");
        builder.AddAttribute(42, "id", "tour-title");
        builder.AddContent(43, L[TourWords.TitleKey(stop)].Value);
        builder.CloseElement();

        if (stop.Conversation)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "tour-chat");
            builder.AddAttribute(46, "role", "group");
            builder.AddAttribute(47, "aria-label", L["Balloon_Conversation"].Value);

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "tour-chat-bar");
            builder.AddAttribute(50, "aria-hidden", "true");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "tour-chat-title");
            builder.AddContent(53, L["Balloon_AssistantTitle"].Value);
            builder.CloseElement();
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "tour-chat-names");
            builder.AddContent(56, L["Balloon_AssistantNames"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "tour-chat-thread");
            builder.OpenElement(59, "p");
            builder.AddAttribute(60, "class", "tour-bubble tour-bubble-ask");
            builder.AddContent(61, L[TourWords.AskKey(stop)].Value);
            builder.CloseElement();
            builder.OpenElement(62, "p");
            builder.AddAttribute(63, "class", "tour-bubble tour-bubble-answer");
            builder.AddContent(64, L[TourWords.AnswerKey(stop)].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(65, "p");
        builder.AddAttribute(66, "class", "tour-body");
        builder.AddAttribute(67, "id", "tour-body");
        builder.AddContent(68, L[TourWords.BodyKey(stop)].Value);
        builder.CloseElement();

        builder.OpenElement(69, "footer");
        builder.AddAttribute(70, "class", "tour-foot");

        if (!Walk.IsFirst)
        {
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "class", "ui-btn ui-btn-default");
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Walk.Back));
            builder.AddContent(75, L["Balloon_Back"].Value);
            builder.CloseElement();
        }

        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "type", "button");
        builder.AddAttribute(78, "class", "ui-btn ui-btn-accent");
        // A marker attribute without a value. The positioning script can find the primary button
        // through it.
        builder.AddAttribute(79, "data-tour-primary");
        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Walk.Next));
        builder.AddContent(81, Walk.IsLast ? L["Balloon_Finish"].Value : L["Balloon_Next"].Value);
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Unsubscribes from the walk and the router, and clears the ring when a stop was
    /// still pointed at.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Walk.Changed -= OnWalkChanged;
        Nav.LocationChanged -= OnLocationChanged;

        // The ring is cleared only when a stop was still shown. Setting _pointedAt to null first
        // stops a render during the await from skipping or repeating the hide.
        if (_pointedAt is not null)
        {
            _pointedAt = null;
            await HideAsync();
        }
    }
}

/// <summary>
/// One stop's localization keys, so the renderer and the tests that check
/// "every word has a value in every locale" ask the same question of the same
/// namespace. The keys are not spelled twice.
/// </summary>
internal static class TourWords
{
    /// <summary>
    /// For example, Id "runs" gives "Stop_runs_Title". Renaming a stop's Id changes every one of
    /// its resource keys.
    /// </summary>
    public static string TitleKey(TourStop stop) => "Stop_" + stop.Id + "_Title";

    public static string BodyKey(TourStop stop) => "Stop_" + stop.Id + "_Body";

    public static string AskKey(TourStop stop) => "Stop_" + stop.Id + "_Ask";

    public static string AnswerKey(TourStop stop) => "Stop_" + stop.Id + "_Answer";

    /// <summary>
    /// Every key a stop draws, title first; a conversation stop adds its question and answer.
    /// </summary>
    public static IReadOnlyList<string> KeysOf(TourStop stop) =>
        stop.Conversation
            ? [TitleKey(stop), BodyKey(stop), AskKey(stop), AnswerKey(stop)]
            : [TitleKey(stop), BodyKey(stop)];
}
