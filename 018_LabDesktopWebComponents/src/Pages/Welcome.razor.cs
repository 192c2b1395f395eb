using System.Globalization;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Welcome;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.RemoteAccess;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Components.WelcomeScenes;
using Lab.Desktop.Web.Help;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Net;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components.Tour;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

// The first page a person sees. A trail of steps walks through what the app does -
// building, the AI helper, watching and the station itself - each step with a few
// points, a way to open its page and a picture of it. The trail plays by itself;
// a step is held while the pointer rests on the stage and resumes with whatever
// time it had left. A check marks a step that is done, and the optional step says
// so without holding the tour back.
[Authorize(Policy = "Welcome")]
[Route("/welcome")]
[Layout(typeof(AppShell))]
public class Welcome : ObservingComponent
{
   // The addresses of the pages the steps open.
   internal const string ConnectorRoute = "/connector";
   internal const string LogicRoute = "/logic";
   internal const string ProcessRoute = "/process";
   internal const string ViewRoute = "/view";
   internal const string AgentRoute = "/agent";
   internal const string UsersRoute = "/users";
   internal const string ValidationRoute = "/validation";
   internal const string EventsRoute = "/events";
   internal const string RemoteAccessRoute = "/remote-access";
   internal const string SettingsRoute = "/settings";
   internal const string AccountRoute = "/account";

   // The local-address line of the Remote Access step, worded by host: the station's
   // own window, another device, or the visitors' showcase.
   internal const string LocalAddressLineKey = "RemoteAccess_P1Line";
   internal const string LocalAddressLineElsewhereKey = "RemoteAccess_P1LineElsewhere";
   internal const string LocalAddressLineDemoKey = "RemoteAccess_P1LineDemo";

   // Which wording the local-address line takes, and whether the address opens from it.
   internal static (string Key, bool Local) LocalLineFor(bool visitorShowcase, bool stationWindow) => visitorShowcase
      ? (LocalAddressLineDemoKey, false)
      : stationWindow
         ? (LocalAddressLineKey, true)
         : (LocalAddressLineElsewhereKey, false);

   /// <summary>
   /// Read per render, so the wording follows the current host and gate.
   /// </summary>
   private (string Key, bool Local) LocalLine => LocalLineFor(HostOptions.IsVisitorShowcase, Gate.IsLocal);

   // Opening the local address pauses the trail, the way opening "Getting started" does.
   private void OnLocalAddressOpened()
   {
      // Opening the address pauses the trail. On return the step has not moved and does not
      // advance by itself.
      _trail.Pause();
      StopClock();
   }

   // The trail the page walks, and the clock for how long a step stands. A step
   // is held while the pointer is over the stage; what was left of its time is
   // carried on when the pointer leaves.
   private readonly WelcomeTrail _trail = new();
   private CancellationTokenSource? _clock;
   private DateTimeOffset _dwellStarted;
   /// <summary>
   /// Holds a full read time until the first wait starts.
   /// </summary>
   private TimeSpan _dwellLeft = WelcomeTrail.Dwell;
   private bool _held;

   // The trail's step buttons, so keyboard focus can follow the step it moves to.
   private readonly Dictionary<WelcomeStop, ElementReference> _stopButtons = new();

   // The station's web address, built only once a step asks for it.
   private StationWebAddress? _reach;

   [Inject] private IStringLocalizer<WelcomeStrings> L { get; set; } = default!;

   // The navigation rail's own words, so a step names its page the way the rail does.
   [Inject] private IStringLocalizer<ShellStrings> RailText { get; set; } = default!;

   [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = default!;

   [Inject] private IStringLocalizer<TourStrings> TourText { get; set; } = default!;
   [Inject] private TourWalk Tour { get; set; } = default!;
   [Inject] private NavigationManager Nav { get; set; } = default!;

   // Decides what this person may open and what this host offers at all.
   [Inject] private WebCommandGate Gate { get; set; } = default!;
   [Inject] private WebHostOptions HostOptions { get; set; } = default!;

   // Opens "Getting started" from the footer.
   [Inject] private HelpContextState Help { get; set; } = default!;

   [Inject] private IActionFeed Feed { get; set; } = default!;

   // The services whose contents tell which steps are done.
   [Inject] private ILogicRuntime Logic { get; set; } = default!;
   [Inject] private ILocalUserService Users { get; set; } = default!;

   // Optional, like the other services the progress reads.
   [Inject] private IConnectionHealthService? Health { get; set; }

   // The procedures saved on disk.
   [Inject] private IProcessService? Procedures { get; set; } = default!;

   [Inject] private DashboardCatalogState? Catalog { get; set; }
   [Inject] private IMcpSettingsService? Agent { get; set; }
   [Inject] private IStartupSettingsService? Startup { get; set; }

   /// <summary>
   /// Read anew on every render. A missing optional service counts as zero, or as off for the
   /// agent.
   /// </summary>
   private WelcomeProgress Progress => WelcomeProgress.Read(
      Health?.Devices.Count ?? 0,
      Logic.Variables.Count, Logic.Alarms.Count, Logic.Actions.Count,
      Procedures?.GetCachedModels().Count ?? 0,
      Catalog?.Dashboards.Count ?? 0,
      Users.Users.Count,
      // Whether the agent's own surface is on.
      Agent?.Settings.Enabled ?? false);

   // Whether a step reads as finished; absent when the step has nothing to watch.
   private static bool? DoneAt(WelcomeStop stop, WelcomeProgress progress) => stop switch
   {
      WelcomeStop.Connector => progress.HasDevice,
      WelcomeStop.Logic => progress.HasLogic,
      WelcomeStop.Process => progress.HasModel,
      WelcomeStop.View => progress.HasScreen,
      WelcomeStop.Agent => progress.AgentAccessOn,
      WelcomeStop.Users => progress.HasLocalUser,
      _ => null
   };

   /// <summary>
   /// The optional step is never held against the trail; it is only labelled as optional.
   /// </summary>
   private static bool IsOptional(WelcomeStop stop) => stop == WelcomeStop.Process;

   // Whether this operator may change the agent's settings, so the agent step's
   // button is greyed out for a role that cannot.
   private bool CanManageAgent => Agent is not null && Gate.Can(LocalPermission.AgentManage);

   // Taking the page off the rail is only offered where a startup settings writer is
   // present, the host offers it, and this operator may change the startup settings.
   private bool CanDismiss => Startup is not null
      && WelcomeEntry.OffersDismiss(HostOptions.IsVisitorShowcase)
      && Gate.Can(LocalPermission.SettingsChange);

   // Whether the heading carries the visitors' language notice.
   private bool CarriesLanguageNotice => WelcomeEntry.CarriesLanguageNotice(HostOptions.IsVisitorShowcase);

   // The guided tour's stops for this host and this operator.
   private IReadOnlyList<TourStop> TourStops =>
      TourEntry.StopsFor(HostOptions, Startup, Gate);

   /// <summary>
   /// The tour's entry is only offered when this host and operator have at least one stop.
   /// </summary>
   private bool TourOffered => TourStops.Count > 0;

   // The station's web address, built once from the host options.
   private StationWebAddress Reach => _reach ??= StationWebAddress.Of(HostOptions);

   // A trail dot or eyebrow carries the page's own mark: the brand mark or its glyph.
   private static RenderFragment RailMark(RailPlace place, int size) => builder =>
   {
      // The brand mark is drawn inline; every other page uses its rail glyph.
      if (place.Brand)
      {
         // These sequence numbers are fixed per code location and kept apart from the page's own,
         // as the render tree diffing expects.
         builder.OpenElement(243, "svg");
         builder.AddAttribute(244, "class", "wel-brand-mark");
         builder.AddAttribute(245, "style", "width:" + size + "px;height:" + size + "px");
         builder.AddAttribute(246, "viewBox", "0 0 100 100");
         builder.AddAttribute(247, "aria-hidden", "true");
         builder.AddMarkupContent(248, "<path d=\"M69.3,27 A30,30 0 1 0 80,50 L56,50\"></path>");
         builder.CloseElement();
         return;
      }

      builder.OpenComponent<Icon>(249);
      builder.AddComponentParameter(250, "Glyph", place.Glyph);
      builder.AddComponentParameter(251, "Size", size);
      builder.CloseComponent();
   };

   protected override void OnInitialized()
   {
      // Optional services are only observed when they are present.
      if (Health is not null)
         Observe(h => Health.Changed += h, h => Health.Changed -= h);
      Observe(h => Logic.Changed += h, h => Logic.Changed -= h);
      Observe(h => Users.Changed += h, h => Users.Changed -= h);
      if (Agent is not null)
         Observe(h => Agent.Changed += h, h => Agent.Changed -= h);

      // The dashboards known to the catalog.
      if (Catalog is not null)
         Observe(Catalog);

      // A procedure saved elsewhere updates the progress as well.
      if (Procedures is not null)
         Procedures.ModelsChanged += OnModelsChanged;
   }

   protected override void OnAfterRender(bool firstRender)
   {
      // The first wait starts once per page instance, after the first render. StateHasChanged
      // follows because during that render _clock was still null, so the trail fill was not drawn.
      if (!firstRender) return;

      // Like a resume by hand, the first step gets the full read time.
      StartDwell(WelcomeTrail.Dwell);
      StateHasChanged();
   }

   // The glyph for one codepoint.
   private static string Glyph(int codePoint) => char.ConvertFromUtf32(codePoint);

   // The rail entry for a page: its glyph, whether it is the brand, its name, and
   // whether it can be opened.
   private RailPlace PlaceFor(string route)
   {
      // Single throws unless the route appears exactly once across the rail's top and footer
      // items. Every step route must stay on the rail.
      var item = AppShell.TopItems.Concat(AppShell.FooterItems).Single(item => item.Route == route);
      return new RailPlace(item.Glyph, item.Brand, RailText[item.LabelKey], Opens(item));
   }

   // Whether a page can be opened: offered by this host, and either free or held
   // through one of its permissions - the same two things the rail decides it by.
   private bool Opens(ShellRailItem entry) =>
      AppShell.OfferedByHost(entry, HostOptions.IsVisitorShowcase)
      && (entry.Permission is not { } grant || AppShell.Alternatives(grant).Any(Gate.Can));

   // Any step can be come to directly.
   private void Select(WelcomeStop stop)
   {
      // Choosing a step by hand stops the clock, so the trail waits until Play is pressed.
      _trail.Select(stop);
      StopClock();
   }

   // One step either way, from the buttons.
   private void Next()
   {
      _trail.Next();
      StopClock();
   }

   private void Previous()
   {
      _trail.Previous();
      StopClock();
   }

   // Play/Pause by hand; resuming gives the step a full read time.
   private void TogglePlay()
   {
      if (_trail.Playing)
      {
         _trail.Pause();
         StopClock();
      }
      else
      {
         _trail.Play();
         // A fresh play clears any leftover hold, so the mouse-leave guard in Release cannot
         // restart a second wait.
         _held = false;
         StartDwell(WelcomeTrail.Dwell);
      }
   }

   // The keys a row of tabs answers to: right and left step along the trail, Home
   // and End go to either end.
   private async Task OnTrailKeyDown(KeyboardEventArgs e)
   {
      // IndexOf gives -1 if the current step is not on the trail. The right arrow then goes to the
      // first step.
      int here = WelcomeTrail.Stops.ToList().IndexOf(_trail.Current);
      int next = e.Key switch
      {
         "ArrowRight" => (here + 1) % WelcomeTrail.Count,
         "ArrowLeft" => (here - 1 + WelcomeTrail.Count) % WelcomeTrail.Count,
         "Home" => 0,
         "End" => WelcomeTrail.Count - 1,
         _ => -1
      };
      // Other keys, Tab among them, are left to the browser.
      if (next < 0) return;

      var stop = WelcomeTrail.Stops[next];
      Select(stop);
      // Renders first, so the chosen tab already carries tabindex 0 when focus moves to it.
      StateHasChanged();

      // Focus follows the step that is now selected.
      if (_stopButtons.TryGetValue(stop, out var button))
         await button.FocusAsync();
   }

   // The step is held while the pointer is over the stage; what is left of its
   // time is saved and carried on when it is released.
   private void Hold()
   {
      // Holding only means something while the trail plays, and only the first enter may save the
      // time left. A second enter without a leave would subtract the elapsed time twice.
      if (!_trail.Playing || _held) return;

      _held = true;
      // Takes off the time already spent on the step. For example, a step that had 8 s left and
      // was entered 3 s ago keeps 5 s for when the pointer leaves.
      _dwellLeft -= DateTimeOffset.UtcNow - _dwellStarted;
      // A hold that comes after the wait has already run out would leave a negative span, which
      // Task.Delay rejects. Clamping to zero makes the step advance at once on release.
      if (_dwellLeft < TimeSpan.Zero) _dwellLeft = TimeSpan.Zero;
      CancelClock();
   }

   private void Release()
   {
      if (!_held) return;
      _held = false;
      // If the trail was paused during the hold, release only clears the flag and no clock starts.
      if (_trail.Playing) StartDwell(_dwellLeft);
   }

   private void StartDwell(TimeSpan length)
   {
      // Any earlier wait is cancelled before the Playing check. A paused trail is therefore left
      // with no clock at all.
      CancelClock();
      if (!_trail.Playing) return;

      // The saved time left is reset to this wait's full length, so a later hold measures from
      // here.
      _dwellLeft = length;
      _dwellStarted = DateTimeOffset.UtcNow;

      var source = new CancellationTokenSource();
      _clock = source;
      // The wait runs unobserved. Its own catch blocks handle cancellation and disposal, and its
      // token ties it to this clock only.
      _ = RunDwellAsync(length, source.Token);
   }

   private async Task RunDwellAsync(TimeSpan length, CancellationToken token)
   {
      try { await Task.Delay(length, token); }
      catch (OperationCanceledException) { return; }

      // Only if this is still the wait that was running: Play/Pause, a chosen step
      // or anything else that changed the state cancels it first.
      try
      {
         // Advancing and starting the next wait go through the renderer's context, because the
         // delay resumes on a pool thread.
         await InvokeAsync(() =>
         {
            // The delay can finish just as a Pause, a chosen step or a hold cancels it. This check
            // runs on the renderer's context, so a stale wait never advances the step.
            if (token.IsCancellationRequested || !_trail.Playing || _held) return;

            _trail.Advance();
            StartDwell(WelcomeTrail.Dwell);
            StateHasChanged();
         });
      }
      catch (ObjectDisposedException) { } // left the page while the step's wait was still being finished
   }

   // Stops the step's clock and clears any hold.
   private void StopClock()
   {
      _held = false;
      CancelClock();
   }

   private void CancelClock()
   {
      // Cancel before Dispose, so the pending delay sees the cancellation. Setting the field to
      // null makes a second call harmless and tells the trail fill that no clock runs.
      _clock?.Cancel();
      _clock?.Dispose();
      _clock = null;
   }

   // Opens one of the pages the steps are about.
   private void Open(string route)
   {
      StopClock();
      Nav.NavigateTo(route);
   }

   // Goes straight to the AI helper's connect section.
   private void OpenAgentConnect()
   {
      StopClock();
      Nav.NavigateTo(AgentRoute + "#sec-connect");
   }

   // Opens the main help from the footer.
   private void OpenGettingStarted()
   {
      // Pausing first, so the trail does not move on behind the help.
      _trail.Pause();
      StopClock();
      Help.RequestTopic(HelpTopics.Home);
   }

   private void StartTour()
   {
      // The trail stops before the tour starts, so the two do not move the page at the same time.
      _trail.Pause();
      StopClock();
      Tour.Start(TourStops);
   }

   // Switches the page off at startup and goes to the view page. A refusal (this
   // device may not change it, or the station is read-only) goes to the activity feed.
   private async Task DismissAsync()
   {
      // Checked again here as well as at render time, because the permissions or the host can
      // change between render and click.
      if (Startup is null || !CanDismiss) return;

      // A device refusal is reported without trying the write.
      if (Gate.DeviceRefusal is { } gated)
      {
         Feed.Report(gated, isError: true);
         return;
      }

      try
      {
         // Only a read-only station is turned into a feed message. Any other failure propagates.
         await Startup.UpdateAsync(showWelcomePage: false);
      }
      catch (StationReadOnlyException readOnly)
      {
         Feed.Report(StationLockRefusalText.StationReadOnly(readOnly, Vocabulary), isError: true);
         return;
      }

      AppLog.For(LogSource.Web).Information("Welcome page taken off the rail");
      // The clock stops before leaving, so no wait tries to advance a page on its way out.
      StopClock();
      Nav.NavigateTo(ViewRoute);
   }

   // A changed procedure can change the progress shown.
   private void OnModelsChanged(object? sender, ProcessModel _) => InvokeAsync(StateHasChanged);

   public override void Dispose()
   {
      // Cancelling makes any pending wait return at once rather than finish after disposal.
      CancelClock();
      // This event was hooked by hand, not through Observe, so it is unhooked here.
      if (Procedures is not null)
         Procedures.ModelsChanged -= OnModelsChanged;
      base.Dispose();
   }

   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      var progress = Progress;
      var current = _trail.Current;
      var words = Words[current];
      var place = PlaceFor(words.Route);
      var done = DoneAt(current, progress);

      builder.OpenElement(0, "div");
      builder.AddAttribute(1, "class", "wel-page");
      builder.OpenElement(2, "div");
      builder.AddAttribute(3, "class", "wel-inner");

      // The heading, with the guided tour's entry beside it.
      builder.OpenElement(4, "header");
      builder.AddAttribute(5, "class", "wel-head");
      builder.OpenElement(6, "div");
      builder.AddAttribute(7, "class", "wel-head-text");
      builder.OpenElement(8, "h1");
      builder.AddAttribute(9, "class", "wel-title");
      builder.AddContent(10, L["Page_Title"].Value);
      builder.CloseElement();
      builder.AddMarkupContent(11, "\n");
      builder.OpenElement(12, "p");
      builder.AddAttribute(13, "class", "wel-lead");
      builder.AddContent(14, L["Page_Lead"].Value);
      builder.CloseElement();
      if (CarriesLanguageNotice)
      {
         builder.OpenElement(15, "p");
         builder.AddAttribute(16, "class", "wel-visitor-note");
         builder.AddContent(17, L["Visitor_LanguageNotice"].Value);
         builder.CloseElement();
      }
      builder.CloseElement();
      if (TourOffered)
      {
         builder.OpenElement(18, "div");
         builder.AddAttribute(19, "class", "wel-tour");
         builder.OpenComponent<Button>(20);
         builder.AddComponentParameter(21, "Accent", true);
         builder.AddComponentParameter(22, "Class", "wel-btn");
         builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create(this, StartTour));
         builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(content =>
         {
            content.OpenComponent<Icon>(25);
            content.AddComponentParameter(26, "Glyph", TourEntry.Glyph);
            content.AddComponentParameter(27, "Size", 18);
            content.CloseComponent();
            content.AddMarkupContent(28, "\n");
            content.OpenElement(29, "span");
            content.AddContent(30, TourText["Entry_Start"].Value);
            content.CloseElement();
         }));
         builder.CloseComponent();
         builder.CloseElement();
      }
      builder.CloseElement();
      builder.AddMarkupContent(31, "\n");

      // The trail: the chapters above, the steps below.
      builder.OpenElement(32, "nav");
      builder.AddAttribute(33, "class", "wel-trail");
      builder.AddAttribute(34, "aria-label", L["Trail_Label"].Value);
      builder.AddAttribute(35, "data-tour", "welcome-map");
      builder.OpenElement(36, "div");
      builder.AddAttribute(37, "class", "wel-trail-chapters");
      builder.AddAttribute(38, "aria-hidden", "true");
      foreach (var chapter in Enum.GetValues<WelcomeChapter>())
      {
         // A chapter's caption spans its steps as grid columns. This assumes each chapter's steps
         // sit together on the trail and that there is at least one.
         int stopsInChapter = WelcomeTrail.Stops.Count(stop => WelcomeTrail.ChapterOf(stop) == chapter);
         int firstStop = WelcomeTrail.Stops.ToList().FindIndex(stop => WelcomeTrail.ChapterOf(stop) == chapter);
         builder.OpenElement(39, "span");
         builder.AddAttribute(40, "class", "wel-chapter " + (WelcomeTrail.ChapterOf(current) == chapter ? "current" : null));
         // Grid columns are 1-based. A chapter whose first step has index 2 and which holds 3
         // steps gives "3 / span 3".
         builder.AddAttribute(41, "style", "grid-column: " + (firstStop + 1) + " / span " + stopsInChapter);
         builder.AddContent(42, L[ChapterKeys[chapter]].Value);
         builder.CloseElement();
      }
      builder.CloseElement();
      builder.AddMarkupContent(43, "\n");
      builder.OpenElement(44, "div");
      builder.AddAttribute(45, "class", "wel-trail-stops");
      builder.AddAttribute(46, "role", "tablist");
      builder.AddAttribute(47, "aria-label", L["Trail_Label"].Value);
      builder.AddAttribute(48, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnTrailKeyDown));
      for (int index = 0; index < WelcomeTrail.Count; index++)
      {
         var stop = WelcomeTrail.Stops[index];
         var stopPlace = PlaceFor(Words[stop].Route);
         bool isCurrent = stop == current;
         // Position is 1-based, so the steps before the current one count as passed. With Position
         // 3, indices 0 and 1 are passed.
         bool passed = index < _trail.Position - 1;
         bool stopDone = DoneAt(stop, progress) ?? false;
         bool last = index == WelcomeTrail.Count - 1;
         // The line after the last step of a chapter gets its own class, so the gap between
         // chapters shows.
         bool chapterEnds = !last && WelcomeTrail.ChapterOf(WelcomeTrail.Stops[index + 1]) != WelcomeTrail.ChapterOf(stop);

         builder.OpenElement(49, "div");
         builder.AddAttribute(50, "class", "wel-trail-cell " + (passed ? "passed" : null) + " " + (isCurrent ? "current" : null));
         builder.OpenElement(51, "button");
         builder.AddAttribute(52, "type", "button");
         builder.AddAttribute(53, "role", "tab");
         builder.AddAttribute(54, "id", "wel-tab-" + stop);
         builder.AddAttribute(55, "class", "wel-stop " + (isCurrent ? "current" : null) + " " + (passed ? "passed" : null) + " " + (IsOptional(stop) ? "optional" : null));
         builder.AddAttribute(56, "aria-label", stopPlace.Name);
         // Points only at the hidden "Done" text, which is rendered just when the step is done.
         builder.AddAttribute(57, "aria-describedby", stopDone ? $"wel-done-{stop}" : null);
         builder.AddAttribute(58, "aria-selected", isCurrent ? "true" : "false");
         builder.AddAttribute(59, "aria-controls", "wel-stage");
         // Roving tabindex: only the current tab is in the Tab order, and the arrow keys move
         // between the rest.
         builder.AddAttribute(60, "tabindex", isCurrent ? 0 : -1);
         builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(stop)));
         // The references are refreshed on every render, so the map always holds the live buttons.
         builder.AddElementReferenceCapture(62, reference => _stopButtons[stop] = reference);
         builder.OpenElement(63, "span");
         builder.AddAttribute(64, "class", "wel-stop-dot");
         builder.AddContent(65, RailMark(stopPlace, 20));
         if (stopDone)
         {
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "wel-check");
            builder.AddMarkupContent(68, "<svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><circle cx=\"8\" cy=\"8\" r=\"8\"></circle><path d=\"M4.6 8.3 L7 10.6 L11.4 5.8\"></path></svg>\n");
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "sr-only");
            builder.AddAttribute(71, "id", "wel-done-" + stop);
            builder.AddContent(72, L["Done"].Value);
            builder.CloseElement();
            builder.CloseElement();
         }
         builder.CloseElement();
         builder.AddMarkupContent(73, "\n");
         builder.OpenElement(74, "span");
         builder.AddAttribute(75, "class", "wel-stop-name");
         builder.AddAttribute(76, "aria-hidden", "true");
         builder.AddContent(77, stopPlace.Name);
         builder.CloseElement();
         builder.CloseElement();
         if (!last)
         {
            builder.OpenElement(78, "span");
            builder.AddAttribute(79, "class", "wel-trail-line " + (chapterEnds ? "chapter-end" : null));
            builder.AddAttribute(80, "aria-hidden", "true");
            // The fill only runs under the current step while the trail plays and a wait is
            // running or held.
            if (isCurrent && _trail.Playing && (_clock is not null || _held))
            {
               builder.OpenElement(81, "span");
               // The held class lets the stylesheet freeze the fill while the pointer rests on the
               // stage.
               builder.AddAttribute(82, "class", "wel-trail-fill " + (_held ? "held" : null));
               // Invariant culture keeps the decimal point in CSS, whatever the page's language.
               builder.AddAttribute(83, "style", "animation-duration: " + WelcomeTrail.Dwell.TotalSeconds.ToString(CultureInfo.InvariantCulture) + "s");
               // Keying on the lap makes a new element for each lap, so the CSS animation starts
               // again from empty.
               builder.SetKey(_trail.Lap);
               builder.CloseElement();
            }
            builder.CloseElement();
         }
         builder.CloseElement();
      }
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(84, "\n");

      // The stage: the step's words on one side, its picture on the other.
      builder.OpenElement(85, "section");
      builder.AddAttribute(86, "class", "wel-stage");
      builder.AddAttribute(87, "id", "wel-stage");
      builder.AddAttribute(88, "role", "tabpanel");
      builder.AddAttribute(89, "aria-labelledby", "wel-tab-" + current);
      builder.AddAttribute(90, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, Hold));
      builder.AddAttribute(91, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, Release));
      builder.OpenElement(92, "div");
      builder.AddAttribute(93, "class", "wel-copy");
      builder.OpenElement(94, "div");
      builder.AddAttribute(95, "class", "wel-stage-head");
      builder.OpenElement(96, "span");
      builder.AddAttribute(97, "class", "wel-eyebrow");
      builder.AddContent(98, RailMark(place, 18));
      builder.AddMarkupContent(99, "\n");
      builder.OpenElement(100, "span");
      builder.AddContent(101, place.Name);
      builder.CloseElement();
      builder.AddMarkupContent(102, "\n");
      builder.OpenElement(103, "span");
      builder.AddAttribute(104, "class", "wel-eyebrow-count");
      // Position is already 1-based, so it is shown as it stands, for example "3 of 11".
      builder.AddContent(105, L["Step_Position", _trail.Position, WelcomeTrail.Count].Value);
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(106, "\n");
      builder.OpenElement(107, "div");
      builder.AddAttribute(108, "class", "wel-controls");
      builder.OpenElement(109, "button");
      builder.AddAttribute(110, "type", "button");
      builder.AddAttribute(111, "class", "wel-control");
      builder.AddAttribute(112, "title", L["Control_Previous"].Value);
      builder.AddAttribute(113, "aria-label", L["Control_Previous"].Value);
      builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Previous));
      builder.OpenComponent<Icon>(115);
      builder.AddComponentParameter(116, "Glyph", ChevronLeft);
      builder.AddComponentParameter(117, "Size", 18);
      builder.CloseComponent();
      builder.CloseElement();
      builder.AddMarkupContent(118, "\n");
      var playLabel = _trail.Playing ? L["Control_Pause"].Value : L["Control_Play"].Value;
      builder.OpenElement(119, "button");
      builder.AddAttribute(120, "type", "button");
      builder.AddAttribute(121, "class", "wel-control wel-control-play");
      builder.AddAttribute(122, "title", playLabel);
      builder.AddAttribute(123, "aria-label", playLabel);
      builder.AddAttribute(124, "aria-pressed", _trail.Playing ? "false" : "true");
      builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlay));
      builder.OpenComponent<Icon>(126);
      builder.AddComponentParameter(127, "Glyph", _trail.Playing ? PauseGlyph : PlayGlyph);
      builder.AddComponentParameter(128, "Size", 18);
      builder.CloseComponent();
      builder.CloseElement();
      builder.AddMarkupContent(129, "\n");
      builder.OpenElement(130, "button");
      builder.AddAttribute(131, "type", "button");
      builder.AddAttribute(132, "class", "wel-control");
      builder.AddAttribute(133, "title", L["Control_Next"].Value);
      builder.AddAttribute(134, "aria-label", L["Control_Next"].Value);
      builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
      builder.OpenComponent<Icon>(136);
      builder.AddComponentParameter(137, "Glyph", ChevronRight);
      builder.AddComponentParameter(138, "Size", 18);
      builder.CloseComponent();
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(139, "\n");

      builder.OpenElement(140, "div");
      builder.AddAttribute(141, "class", "wel-copy-body");
      // While the trail plays by itself, the changing words are not announced. Once it is paused,
      // a step chosen by hand is read out politely.
      builder.AddAttribute(142, "aria-live", _trail.Playing ? "off" : "polite");
      // Keying on the step swaps the body outright on each change rather than patching it, so
      // entry effects run anew.
      builder.SetKey(current);
      builder.OpenElement(143, "h2");
      builder.AddAttribute(144, "class", "wel-step-title");
      builder.AddContent(145, L[words.Title].Value);
      builder.CloseElement();
      builder.AddMarkupContent(146, "\n");
      builder.OpenElement(147, "p");
      builder.AddAttribute(148, "class", "wel-step-lead");
      builder.AddContent(149, L[words.Lead].Value);
      builder.CloseElement();
      builder.AddMarkupContent(150, "\n");
      builder.OpenElement(151, "ul");
      builder.AddAttribute(152, "class", "wel-points");
      foreach (var point in words.Points)
      {
         builder.OpenElement(153, "li");
         builder.AddAttribute(154, "class", "wel-point");
         builder.OpenElement(155, "span");
         builder.AddAttribute(156, "class", "wel-point-mark");
         builder.OpenComponent<Icon>(157);
         builder.AddComponentParameter(158, "Glyph", point.Glyph);
         builder.AddComponentParameter(159, "Size", 18);
         builder.CloseComponent();
         builder.CloseElement();
         builder.AddMarkupContent(160, "\n");
         builder.OpenElement(161, "span");
         builder.AddAttribute(162, "class", "wel-point-text");
         builder.OpenElement(163, "strong");
         builder.AddAttribute(164, "class", "wel-point-name");
         builder.AddContent(165, L[point.Name].Value);
         builder.CloseElement();
         // The Remote Access local-address point is drawn by its own component. Its wording and
         // whether the address opens depend on the host.
         if (point.Line == LocalAddressLineKey)
         {
            var (lineKey, opens) = LocalLine;
            builder.OpenComponent<LocalAddressLine>(166);
            builder.AddComponentParameter(167, "Class", "wel-point-line");
            builder.AddComponentParameter(168, "Sentence", L[lineKey].Value);
            builder.AddComponentParameter(169, "Url", Reach.LocalUrl);
            builder.AddComponentParameter(170, "Opens", opens);
            builder.AddComponentParameter(171, "OnOpened", EventCallback.Factory.Create(this, OnLocalAddressOpened));
            builder.CloseComponent();
         }
         else
         {
            builder.OpenElement(172, "span");
            builder.AddAttribute(173, "class", "wel-point-line");
            builder.AddContent(174, L[point.Line].Value);
            builder.CloseElement();
         }
         builder.CloseElement();
         builder.CloseElement();
      }
      builder.CloseElement();
      builder.AddMarkupContent(175, "\n");

      builder.OpenElement(176, "div");
      builder.AddAttribute(177, "class", "wel-step-foot");
      // The AI step always shows its connect button, whatever the rail says. "Permitted" greys it
      // out for a role that may not change the agent's settings.
      if (current == WelcomeStop.Agent)
      {
         builder.OpenComponent<Button>(178);
         builder.AddComponentParameter(179, "Class", "wel-btn");
         builder.AddComponentParameter(180, "Permitted", CanManageAgent);
         builder.AddComponentParameter(181, "OnClick", EventCallback.Factory.Create(this, OpenAgentConnect));
         builder.AddComponentParameter(182, "ChildContent", (RenderFragment)(content =>
            content.AddContent(183, L["WithAi_Connect"].Value)));
         builder.CloseComponent();
      }
      else if (place.Opens)
      {
         builder.OpenComponent<Button>(184);
         builder.AddComponentParameter(185, "Class", "wel-btn");
         builder.AddComponentParameter(186, "OnClick", EventCallback.Factory.Create(this, () => Open(words.Route)));
         builder.AddComponentParameter(187, "ChildContent", (RenderFragment)(content =>
         {
            content.OpenElement(188, "span");
            content.AddContent(189, L["Open_Page", place.Name].Value);
            content.CloseElement();
            content.AddMarkupContent(190, "\n");
            content.OpenComponent<Icon>(191);
            content.AddComponentParameter(192, "Glyph", ArrowRight);
            content.AddComponentParameter(193, "Size", 16);
            content.CloseComponent();
         }));
         builder.CloseComponent();
      }
      // A done step shows the check. Only a step that is not done yet is marked optional.
      if (done ?? false)
      {
         builder.OpenElement(194, "span");
         builder.AddAttribute(195, "class", "wel-state");
         builder.AddContent(196, CheckMark);
         builder.OpenElement(197, "span");
         builder.AddContent(198, L["Done"].Value);
         builder.CloseElement();
         builder.CloseElement();
      }
      else if (IsOptional(current))
      {
         builder.OpenElement(199, "span");
         builder.AddAttribute(200, "class", "wel-state wel-state-optional");
         builder.AddContent(201, L["Optional"].Value);
         builder.CloseElement();
      }
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(202, "\n");

      // The step's picture.
      builder.OpenElement(203, "div");
      builder.AddAttribute(204, "class", "wel-scene");
      builder.AddAttribute(205, "aria-hidden", "true");
      builder.OpenElement(206, "div");
      builder.AddAttribute(207, "class", "wel-canvas");
      // Same for the picture, so each scene component starts fresh for its step.
      builder.SetKey(current);
      switch (current)
      {
         case WelcomeStop.Connector:
            builder.OpenComponent<ConnectorScene>(208);
            builder.CloseComponent();
            break;
         case WelcomeStop.Logic:
            builder.OpenComponent<LogicScene>(209);
            builder.CloseComponent();
            break;
         case WelcomeStop.Process:
            builder.OpenComponent<ProcessScene>(210);
            builder.CloseComponent();
            break;
         case WelcomeStop.View:
            builder.OpenComponent<ViewScene>(211);
            builder.CloseComponent();
            break;
         case WelcomeStop.Agent:
            builder.OpenComponent<AgentScene>(212);
            builder.CloseComponent();
            break;
         case WelcomeStop.Events:
            builder.OpenComponent<EventsScene>(213);
            builder.CloseComponent();
            break;
         case WelcomeStop.Validation:
            builder.OpenComponent<ValidationScene>(214);
            builder.CloseComponent();
            break;
         case WelcomeStop.Users:
            builder.OpenComponent<UsersScene>(215);
            builder.CloseComponent();
            break;
         case WelcomeStop.RemoteAccess:
            builder.OpenComponent<RemoteAccessScene>(216);
            builder.AddComponentParameter(217, "Reach", Reach);
            builder.CloseComponent();
            break;
         case WelcomeStop.Settings:
            builder.OpenComponent<SettingsScene>(218);
            builder.CloseComponent();
            break;
         case WelcomeStop.Account:
            builder.OpenComponent<AccountScene>(219);
            builder.CloseComponent();
            break;
      }
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(220, "\n");

      // The footer: the help line and, where offered, taking the page off the rail.
      builder.OpenElement(221, "footer");
      builder.AddAttribute(222, "class", "wel-foot");
      builder.OpenElement(223, "div");
      builder.AddAttribute(224, "class", "wel-help");
      builder.AddAttribute(225, "data-tour", "welcome-help");
      builder.AddMarkupContent(226, "<svg class=\"wel-keycap\" viewBox=\"0 0 48 48\" aria-hidden=\"true\"><rect x=\"6\" y=\"6\" width=\"36\" height=\"34\" rx=\"7\"></rect>"
         + "<path d=\"M10 40 L10 42 Q10 43 11 43 L37 43 Q38 43 38 42 L38 40\"></path>"
         + "<path d=\"M19.5 17.5 Q19.5 12.5 24 12.5 Q28.5 12.5 28.5 17 Q28.5 20 25.5 21.5 Q24 22.3 24 24.5 L24 26\"></path>"
         + "<circle class=\"wel-keycap-dot\" cx=\"24\" cy=\"31.5\" r=\"1.6\"></circle></svg>\n");
      builder.OpenElement(227, "span");
      builder.AddAttribute(228, "class", "wel-help-line");
      builder.AddContent(229, HelpLine);
      builder.CloseElement();
      builder.AddMarkupContent(230, "\n");
      builder.OpenElement(231, "button");
      builder.AddAttribute(232, "type", "button");
      builder.AddAttribute(233, "class", "ui-link wel-help-open");
      builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenGettingStarted));
      builder.AddContent(235, L["Help_Open"].Value);
      builder.CloseElement();
      builder.CloseElement();
      if (CanDismiss)
      {
         builder.OpenElement(236, "button");
         builder.AddAttribute(237, "type", "button");
         builder.AddAttribute(238, "class", "ui-link wel-dismiss");
         // When this device is refused, the refusal replaces the tooltip and the button is
         // disabled.
         builder.AddAttribute(239, "title", Gate.DeviceRefusal ?? L["Dismiss_Tooltip"].Value);
         builder.AddAttribute(240, "disabled", Gate.DeviceRefusal is not null);
         builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
         builder.AddContent(242, L["Dismiss"].Value);
         builder.CloseElement();
      }
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
   }

   // The help sentence with the titlebar's help glyph standing in for its "{0}".
   private RenderFragment HelpLine => builder =>
   {
      // Splits at the first "{0}" only. With no placeholder there is a single part, the glyph ends
      // the sentence, and no tail follows.
      var parts = L["Help_Line"].Value.Split("{0}", 2, StringSplitOptions.None);
      builder.AddContent(252, parts[0]);
      builder.OpenElement(253, "span");
      builder.AddAttribute(254, "class", "wel-help-key");
      builder.OpenComponent<Icon>(255);
      builder.AddComponentParameter(256, "Glyph", AppShell.HelpGlyph);
      builder.AddComponentParameter(257, "Size", 16);
      builder.CloseComponent();
      builder.OpenElement(258, "span");
      builder.AddAttribute(259, "class", "sr-only");
      builder.AddContent(260, RailText["Titlebar_Help"].Value);
      builder.CloseElement();
      builder.CloseElement();
      builder.AddContent(261, parts.Length > 1 ? parts[1] : null);
      builder.AddMarkupContent(262, "\n");
   };

   // The check shown beside a step that is done.
   private static RenderFragment CheckMark => builder =>
      builder.AddMarkupContent(263, "<span class=\"wel-check\"><svg viewBox=\"0 0 16 16\" aria-hidden=\"true\"><circle cx=\"8\" cy=\"8\" r=\"8\"></circle><path d=\"M4.6 8.3 L7 10.6 L11.4 5.8\"></path></svg></span>");

   /// <summary>
   /// Title, Lead and the point names and lines are resource keys, looked up at render time.
   /// </summary>
   internal sealed record StopWords(string Route, string Title, string Lead, IReadOnlyList<StopPoint> Points);

   // The wording of each step and the page it opens.
   internal static readonly IReadOnlyDictionary<WelcomeStop, StopWords> Words =
      new Dictionary<WelcomeStop, StopWords>
      {
         [WelcomeStop.Connector] = new(
            ConnectorRoute,
            "Connector_Title",
            "Connector_Lead",
            [
               new(NodeGlyphs.Driver, "Connector_P1", "Connector_P1Line"),
               new(NodeGlyphs.UntypedValue, "Connector_P2", "Connector_P2Line"),
               new(NodeGlyphs.OpcUaServer, "Connector_P3", "Connector_P3Line")
            ]),

         [WelcomeStop.Logic] = new(
            LogicRoute,
            "Logic_Title",
            "Logic_Lead",
            [
               new(NodeGlyphs.ExpressionVariable, "Logic_P1", "Logic_P1Line"),
               new(NodeGlyphs.Alarm, "Logic_P2", "Logic_P2Line"),
               new(NodeGlyphs.Action, "Logic_P3", "Logic_P3Line")
            ]),

         [WelcomeStop.Process] = new(
            ProcessRoute,
            "Process_Title",
            "Process_Lead",
            [
               new(NodeGlyphs.Model, "Process_P1", "Process_P1Line"),
               new(NodeGlyphs.Evaluation, "Process_P2", "Process_P2Line"),
               new(NodeGlyphs.Report, "Process_P3", "Process_P3Line")
            ]),

         [WelcomeStop.View] = new(
            ViewRoute,
            "View_Title",
            "View_Lead",
            [
               new(Glyph(59731), "View_P1", "View_P1Line"),
               new(Glyph(60252), "View_P2", "View_P2Line"),
               new(Glyph(59713), "View_P3", "View_P3Line")
            ]),

         [WelcomeStop.Agent] = new(
            AgentRoute,
            "Agent_Title",
            "Agent_Lead",
            [
               new(Glyph(61631), "Agent_P1", "Agent_P1Line"),
               // The help glyph, so the point reads as help.
               new(AppShell.HelpGlyph, "Agent_P2", "Agent_P2Line"),
               new(Glyph(60300), "Agent_P3", "Agent_P3Line")
            ]),

         [WelcomeStop.Users] = new(
            UsersRoute,
            "Users_Title",
            "Users_Lead",
            [
               new(Glyph(61443), "Users_P1", "Users_P1Line"),
               new(Glyph(59067), "Users_P2", "Users_P2Line"),
               new(Glyph(60805), "Users_P3", "Users_P3Line")
            ]),

         [WelcomeStop.Validation] = new(
            ValidationRoute,
            "Validation_Title",
            "Validation_Lead",
            [
               new(Glyph(60228), "Validation_P1", "Validation_P1Line"),
               new(Glyph(60616), "Validation_P2", "Validation_P2Line"),
               new(Glyph(57711), "Validation_P3", "Validation_P3Line")
            ]),

         [WelcomeStop.Events] = new(
            EventsRoute,
            "Events_Title",
            "Events_Lead",
            [
               // The alarm node's own mark.
               new(NodeGlyphs.Alarm, "Events_P1", "Events_P1Line"),
               new(Glyph(61347), "Events_P2", "Events_P2Line"),
               new(Glyph(62859), "Events_P3", "Events_P3Line")
            ]),

         [WelcomeStop.RemoteAccess] = new(
            RemoteAccessRoute,
            "RemoteAccess_Title",
            "RemoteAccess_Lead",
            [
               new(NodeGlyphs.Screen, "RemoteAccess_P1", "RemoteAccess_P1Line"),
               new(Glyph(61141), "RemoteAccess_P2", "RemoteAccess_P2Line"),
               new(Glyph(62013), "RemoteAccess_P3", "RemoteAccess_P3Line")
            ]),

         [WelcomeStop.Settings] = new(
            SettingsRoute,
            "Settings_Title",
            "Settings_Lead",
            [
               new(Glyph(62547), "Settings_P1", "Settings_P1Line"),
               new(Glyph(60646), "Settings_P2", "Settings_P2Line"),
               new(Glyph(59914), "Settings_P3", "Settings_P3Line")
            ]),

         [WelcomeStop.Account] = new(
            AccountRoute,
            "Account_Title",
            "Account_Lead",
            [
               new(Glyph(58688), "Account_P1", "Account_P1Line"),
               new(NodeGlyphs.Trigger, "Account_P2", "Account_P2Line"),
               new(Glyph(60851), "Account_P3", "Account_P3Line")
            ])
      };

   // The four chapters the steps fall into, each with its caption's resource key.
   internal static readonly IReadOnlyDictionary<WelcomeChapter, string> ChapterKeys =
      new Dictionary<WelcomeChapter, string>
      {
         [WelcomeChapter.Build] = "Chapter_Build",
         [WelcomeChapter.WithAi] = "WithAi_Title",
         [WelcomeChapter.Watch] = "Chapter_Watch",
         [WelcomeChapter.Station] = "Chapter_Station"
      };

   // One point of a step: its glyph and the resource keys of its name and line.
   internal sealed record StopPoint(string Glyph, string Name, string Line);

   // A page's mark and name on a trail dot or eyebrow, and whether it can be opened.
   private sealed record RailPlace(string Glyph, bool Brand, string Name, bool Opens);

   // The glyphs of the stage's controls.
   private static readonly string ChevronLeft = char.ConvertFromUtf32(58504);
   private static readonly string ChevronRight = char.ConvertFromUtf32(58506);
   private static readonly string PlayGlyph = char.ConvertFromUtf32(61023);
   private static readonly string PauseGlyph = char.ConvertFromUtf32(60719);
   private static readonly string ArrowRight = char.ConvertFromUtf32(57663);
}
