/*
 * Holds the dashboard, process, logic and connector workspace states, which the constructor
 * receives and the properties hand out unchanged. LoadPageDataAsync fills all four in a fixed
 * order: dashboards, connectors, process, then logic.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Presentation.Process;

namespace Lab.Desktop.Application.Shell;

public sealed class ShellViewModel
{
    public ShellViewModel(
        DashboardCatalogState dashboards,
        ProcessWorkspaceState procedures,
        LogicWorkspaceState logic,
        ConnectorWorkspace connectors)
    {
        Dashboards = dashboards;
        Process = procedures;
        Logic = logic;
        Connectors = connectors;
    }

    public DashboardCatalogState Dashboards { get; }
    public ProcessWorkspaceState Process { get; }
    public LogicWorkspaceState Logic { get; }
    public ConnectorWorkspace Connectors { get; }

    public async Task LoadPageDataAsync()
    {
        // Each load is awaited before the next one starts, so a load that throws leaves the loads
        // after it unrun.
        await Dashboards.LoadAsync();
        await Connectors.LoadAsync();
        await Process.LoadAsync();
        await Logic.LoadAsync();
    }
}
