/*
 * Tests the shell's status helpers, the user pages' role choices and the `Tabs` component, each
 * checked against literal English texts. `Text<T>` resolves each string through a localizer built
 * the way the host registers localization, so the expected texts are whatever the resources give
 * under the test's culture. The tab test and its hosted `TabsHost` share one callback: the
 * component hands it out when it is initialized, and the test calls it later to remove the first
 * tab.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Features.Licensing.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lab.Tests.Web;

/// <summary>The shell's status bar and the user pages, read through the web UI's own strings as the host registers them.</summary>
public class ShellStatusTests
{
    /// <summary>
    /// Each call builds a fresh provider with only logging and localization, so no test shares
    /// localizer state with another; the type argument picks the resource set.
    /// </summary>
    private static IStringLocalizer<T> Text<T>()
        => new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider()
            .GetRequiredService<IStringLocalizer<T>>();

    /// <summary>
    /// The name and file are fixed, so the sessions built here differ only in their state.
    /// </summary>
    private static DaqSession Session(DaqSessionState state)
        => new() { Name = "run", DatabaseFileName = "run.db", State = state };

    [Fact]
    public void Run_indicator_counts_recording_and_held_sessions_and_turns_caution_while_any_is_held()
    {
        // Two running, one held and one completed session are expected to give counts of (2, 1),
        // so the completed session is not counted.
        var state = RunIndicatorState.From(
            [Session(DaqSessionState.Running), Session(DaqSessionState.Running), Session(DaqSessionState.Held), Session(DaqSessionState.Completed)]);

        Assert.Equal((2, 1), (state.RecordingCount, state.HeldCount));
        Assert.True(state.IsVisible);
        Assert.Equal("var(--color-caution)", state.Color);
        // A list holding only an aborted session leaves the indicator hidden.
        Assert.False(RunIndicatorState.From([Session(DaqSessionState.Aborted)]).IsVisible);
    }

    [Theory]
    [InlineData(false, ConnectionHealth.Online, "Connector stopped")]
    [InlineData(true, ConnectionHealth.Offline, "Press 4 is silent")]
    [InlineData(true, ConnectionHealth.Partial, "Press 4 is unstable")]
    public void Health_line_names_a_stopped_connector_or_its_worst_device(bool running, ConnectionHealth health, string expected)
    {
        // The Oven device stays online, so the worse health of Press 4 decides the line; in the
        // first case both devices are online yet a stopped connector is still named.
        var summary = ConnectorHealthSummary.Of([new DeviceHealth(Guid.NewGuid(), "Oven", ConnectionHealth.Online), new DeviceHealth(Guid.NewGuid(), "Press 4", health)], running);

        Assert.Equal(expected, ConnectorHealthLine.Text(summary, Text<ShellStrings>()));
    }

    [Theory]
    [InlineData(LicenseState.Anonymous, "Sign in to start it again.", "/account")]
    [InlineData(LicenseState.SignedInUnlicensed, "Add a license to start it again.", "/account")]
    [InlineData(LicenseState.Licensed, "Restart it to go on.", null)]
    public void A_stopped_station_asks_for_what_is_missing_before_a_restart(LicenseState license, string status, string? route)
    {
        // Only the license varies here, and a licensed station expects no route at all (null).
        var stopped = new RuntimeStoppedState(IsStopped: true, IsHostShell: true, License: license);

        Assert.Equal(status, stopped.StatusText(Text<ShellStrings>()));
        Assert.Equal(route, stopped.StatusRoute);
    }

    [Fact]
    public void The_anonymous_role_is_never_offered_and_Operator_is_the_default_choice()
    {
        // The helper reuses the name as the description, since these assertions read only ids and
        // kinds.
        LocalRole Role(Guid id, LocalRoleKind kind, string name) => new() { Id = id, Kind = kind, Name = name, Description = name };
        IReadOnlyList<LocalRole> roles =
        [
            Role(FactoryRoles.AnonymousRoleId, LocalRoleKind.Anonymous, FactoryRoles.AnonymousKey),
            Role(FactoryRoles.AdminRoleId, LocalRoleKind.Admin, FactoryRoles.AdminKey),
            Role(FactoryRoles.OperatorRoleId, LocalRoleKind.Custom, FactoryRoles.OperatorKey),
        ];

        var rows = AssignableRoles.Of(roles, Text<UsersStrings>());

        Assert.DoesNotContain(rows, row => row.Id == FactoryRoles.AnonymousRoleId);
        // The roles are listed anonymous, admin, operator, so after the anonymous role is dropped
        // the admin row comes first.
        Assert.Equal(FactoryRoles.AdminRoleId, rows[0].Id);
        // The default is Operator even though Admin is the first row offered.
        Assert.Equal(FactoryRoles.OperatorRoleId, AssignableRoles.DefaultFor(roles));
    }

    [Fact]
    public async Task A_tab_taken_out_leaves_the_strip_and_the_tab_left_shows_its_content()
    {
        await using var renderer = new HtmlRenderer(new ServiceCollection().BuildServiceProvider(), NullLoggerFactory.Instance);
        // `hide` stays null until the component's `OnInitialized` hands its callback through
        // `Captured`, so it is only called after the first render.
        Action hide = null!;
        var page = await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<TabsHost>(ParameterView.FromDictionary(
            new Dictionary<string, object?> { ["Captured"] = (Action<Action>)(captured => hide = captured) })));

        // The callback runs on the renderer's dispatcher, where `StateHasChanged` re-renders the
        // host before its HTML is read.
        var html = await renderer.Dispatcher.InvokeAsync(() => { hide(); return page.ToHtmlString(); });

        Assert.DoesNotContain("Shown first", html);
        Assert.Contains("Second content", html);
    }

    /// <summary>A page whose first tab is shown until it is hidden.</summary>
    private sealed class TabsHost : ComponentBase
    {
        [Parameter] public Action<Action> Captured { get; set; } = null!;
        private bool _first = true;

        protected override void OnInitialized() => Captured(() => { _first = false; StateHasChanged(); });

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The sequence numbers are fixed literals, and the conditional first tab keeps its own
            // numbers, so the second tab's numbers stay the same whether or not the first is
            // rendered.
            builder.OpenComponent<Tabs>(0);
            builder.AddComponentParameter(1, nameof(Tabs.ChildContent), (RenderFragment)(tabs =>
            {
                if (_first)
                {
                    tabs.OpenComponent<Tab>(2);
                    tabs.AddComponentParameter(3, nameof(Tab.Header), "Shown first");
                    tabs.CloseComponent();
                }
                tabs.OpenComponent<Tab>(4);
                tabs.AddComponentParameter(5, nameof(Tab.Header), "Second");
                tabs.AddComponentParameter(6, nameof(Tab.ChildContent), (RenderFragment)(content => content.AddContent(7, "Second content")));
                tabs.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
