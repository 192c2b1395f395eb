using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using static Lab.Desktop.Domain.Features.LocalUsers.Primitives.LocalPermission;

namespace Lab.Desktop.Application.Shell;

/// The guided tour. <c>Stops</c> is every lesson in tour order; <c>StopsFor</c> is the part of it
/// that is offered for this visitor and this permission set, so the strip above the screen only
/// lists a lesson that will really open.
public static class ProgramTour
{
    /// The address a lesson's screen lives on.
    private const string ConnectorRoute = "/connector";
    /// <summary>
    /// Each route is shared by every stop of its area, so several consecutive stops land on the
    /// same page and differ only by the anchor they point at.
    /// </summary>
    private const string LogicRoute = "/logic";
    private const string ProcessRoute = "/process";
    private const string HistoriesRoute = "/histories";
    private const string EventsRoute = "/events";
    private const string UsersRoute = "/users";
    private const string ValidationRoute = "/validation";
    private const string AgentRoute = "/agent";
    private const string SettingsRoute = "/settings";
    private const string AccountRoute = "/account";

    /// <summary>The permissions the process lessons open with.</summary>
    public const LocalPermission ProcessModels = (LocalPermission)0x1400C0;

    /// <summary>The permission the recorded-runs lesson opens with.</summary>
    public const LocalPermission RecordsView = HistoriesView;

    /// <summary>The permission the agent lessons open with.</summary>
    public const LocalPermission AgentUse = AgentManage;

    /// <summary>The permission the settings lesson opens with.</summary>
    public const LocalPermission SettingsView = SettingsChange;

    /// <summary>Every area the tour opens with; holding any one of them offers the tour.</summary>
    public const LocalPermission Any = DashboardView | ConnectorView | LogicView | ProcessModels | RecordsView
        | EventsView | ValidationView | AgentUse | RemoteAccess | SettingsView;

    /// <summary>Whether the tour is offered at all: always for a visitor's showcase, otherwise
    /// when the effective permission holds one of the areas the tour opens with.</summary>
    public static bool IsOffered(bool visitorShowcase, LocalPermission effective) =>
        visitorShowcase || (effective & Any) != 0;

    /// <summary>The lessons offered, in tour order. A stop whose page does not open but which the
    /// visitor may watch in place is kept with <see cref="TourStop.ShownInPlace"/> set.</summary>
    public static IReadOnlyList<TourStop> StopsFor(
        bool visitorShowcase,
        bool stationShowsWelcome,
        LocalPermission effective)
    {
        // A tour that is not offered yields an empty list, so the strip shows no lessons at all.
        if (!IsOffered(visitorShowcase, effective))
            return [];
        // Order follows Stops exactly; filtering never reorders, so stop numbers stay ascending in
        // the result.
        var stops = new List<TourStop>();
        foreach (var stop in Stops)
        {
            // A stop that opens is kept as it is; only one that does not open may be added as a
            // copy with ShownInPlace set, never both.
            if (Opens(stop, visitorShowcase, stationShowsWelcome, effective))
                stops.Add(stop);
            else if (ShownInPlace(stop, visitorShowcase, stationShowsWelcome, effective))
                stops.Add(stop with { ShownInPlace = true });
        }
        // Can be empty even when the tour is offered, if no stop opens and none is shown in place.
        return stops;
    }

    /// <summary>A clip the visitor's showcase watches in place because its page does not open.</summary>
    public static bool ShownInPlace(
        TourStop stop,
        bool visitorShowcase,
        bool stationShowsWelcome,
        LocalPermission effective)
    {
        // Throws on a null stop before any rule is checked.
        ArgumentNullException.ThrowIfNull(stop);
        // Only clips qualify, and only for the showcase; a point stop that does not open is
        // dropped entirely.
        return visitorShowcase
            && stop.Kind == TourStopKind.Clip
            && Opens(stop, visitorShowcase, stationShowsWelcome, effective) is false;
    }

    /// <summary>Whether the tour actually goes to this stop's page: the showcase skips the stops
    /// hidden on the published demo, the welcome page follows its own rule, and every other page
    /// follows the permission it is opened with.</summary>
    public static bool Opens(
        TourStop stop,
        bool visitorShowcase,
        bool stationShowsWelcome,
        LocalPermission effective)
    {
        ArgumentNullException.ThrowIfNull(stop);
        // This check comes first, so a stop hidden on the published demo is never opened by the
        // showcase, whatever the permissions say.
        if (visitorShowcase && stop.HiddenOnPublishedDemo)
            return false;
        // Both the first and the last stop use this route, so both follow the welcome rule instead
        // of their Access value.
        if (string.Equals(stop.Route, "/welcome", StringComparison.OrdinalIgnoreCase))
            return WelcomeEntry.IsShown(visitorShowcase, stationShowsWelcome, effective);
        // A null Access means the page has no permission gate and always opens; otherwise any one
        // shared flag is enough, not all of them.
        return stop.Access is not { } required || (effective & required) != 0;
    }

    /// <summary>Every lesson of the tour, in tour order.</summary>
    public static IReadOnlyList<TourStop> Stops { get; } =
    [
        new TourStop(1, "WelcomeWays", TourArea.Welcome, "/welcome", "welcome-map", TourStopKind.Point, Any, null, false, false),
        new TourStop(2, "ConnectorDrivers", TourArea.Connector, ConnectorRoute, "connector-drivers", TourStopKind.Point, ConnectorView, null, false, false),
        new TourStop(3, "ConnectorAddDevice", TourArea.Connector, ConnectorRoute, "connector-add", TourStopKind.Clip, ConnectorView, "tour-03-add-device", false, false),
        new TourStop(4, "ConnectorLiveTag", TourArea.Connector, ConnectorRoute, "connector-health", TourStopKind.Clip, ConnectorView, "tour-04-live-tag", false, false),
        new TourStop(5, "LogicAddresses", TourArea.Logic, LogicRoute, "logic-connector", TourStopKind.Point, LogicView, null, false, false),
        new TourStop(6, "LogicExpressions", TourArea.Logic, LogicRoute, "logic-variables", TourStopKind.Clip, LogicView, "tour-06-expressions", false, false),
        new TourStop(7, "LogicAlarms", TourArea.Logic, LogicRoute, "logic-alarms", TourStopKind.Clip, LogicView, "tour-07-alarm", false, false),
        new TourStop(8, "ProcessModel", TourArea.Process, ProcessRoute, "process-models", TourStopKind.Point, ProcessModels, null, false, false),
        new TourStop(9, "ProcessRun", TourArea.Process, ProcessRoute, "process-run", TourStopKind.Clip, ProcessModels, "tour-09-run", false, false),
        new TourStop(10, "ProcessOutputs", TourArea.Process, ProcessRoute, "process-outputs", TourStopKind.Clip, ProcessModels, "tour-10-report-export", false, false),
        new TourStop(11, "RecordedRuns", TourArea.Records, HistoriesRoute, "process-records", TourStopKind.Clip, RecordsView, "tour-11-records", false, false),
        new TourStop(12, "ViewScreens", TourArea.View, "/view", "view-screens", TourStopKind.Point, null, null, false, false),
        new TourStop(13, "ViewEditor", TourArea.View, "/view", "view-editor", TourStopKind.Clip, null, "tour-13-editor", false, false),
        new TourStop(14, "ViewFullScreen", TourArea.View, "/view", "view-fullscreen", TourStopKind.Clip, null, "tour-14-fullscreen-remote", false, false),
        new TourStop(15, "EventsTimeline", TourArea.Events, EventsRoute, "events-timeline", TourStopKind.Point, EventsView, null, false, false),
        new TourStop(16, "UsersRoles", TourArea.Users, UsersRoute, "users-roles", TourStopKind.Point, null, null, false, true),
        new TourStop(17, "ValidationIssues", TourArea.Validation, ValidationRoute, "validation-issues", TourStopKind.Point, ValidationView, null, false, false),
        new TourStop(18, "AgentConnect", TourArea.Agent, AgentRoute, "agent-connect", TourStopKind.Point, AgentUse, null, false, false),
        new TourStop(19, "AgentBuilds", TourArea.Agent, AgentRoute, "agent-builds", TourStopKind.Clip, AgentUse, "tour-19-agent-builds", true, false),
        new TourStop(20, "AgentExplains", TourArea.Agent, AgentRoute, "agent-explains", TourStopKind.Clip, AgentUse, "tour-20-agent-explains", true, false),
        new TourStop(21, "AgentOperates", TourArea.Agent, AgentRoute, "agent-operates", TourStopKind.Clip, AgentUse, "tour-21-agent-operates", true, false),
        new TourStop(22, "RemoteAccess", TourArea.RemoteAccess, RemoteAccessNavigation.Route, "remote-access-status", TourStopKind.Point, RemoteAccess, null, false, false),
        new TourStop(23, "SettingsAppearance", TourArea.Settings, SettingsRoute, "settings-language", TourStopKind.Point, SettingsView, null, false, false),
        new TourStop(24, "AccountLicense", TourArea.Account, AccountRoute, "account-license", TourStopKind.Point, null, null, false, true),
        new TourStop(25, "TourEnd", TourArea.End, "/welcome", "welcome-help", TourStopKind.Point, Any, null, false, false),
    ];
}
