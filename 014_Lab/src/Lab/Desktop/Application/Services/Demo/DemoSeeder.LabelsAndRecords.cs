using System.Text.Json;
using System.Xml.Serialization;
using System.Xml.XPath;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Dashboard;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.DependencyInjection;
using Reporting;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>
/// Seeds the demo site.
/// </summary>
public sealed partial class DemoSeeder
{
    /// <summary>
    /// Declares the named demo folder and records the name the folder store handed back.
    /// </summary>
    private async Task SeedLabelsAsync(string folderName, ISet<string> declaredNames, CancellationToken cancellationToken)
    {
        // The folder is always declared in the dashboards area, whatever the name, with null
        // passed as the parent argument.
        var declared = await declaredFolderService.DeclareAsync(DeclaredFolderArea.Dashboards, null, folderName, cancellationToken);
        // The name handed back by the folder store is recorded rather than the requested one,
        // because the two may differ. Since this is a set, declaring the same folder twice leaves
        // a single entry.
        declaredNames.Add(declared);
    }

    /// <summary>First fixed identity of the demo scenario.</summary>
    private static readonly Guid FirstFixedId = SimulatedTags.ScenarioGuid(261);

    /// <summary>Second fixed identity of the demo scenario.</summary>
    private static readonly Guid SecondFixedId = SimulatedTags.ScenarioGuid(262);

    /// <summary>
    /// The OPC UA demo's served source rows: Modbus registers, logic expressions and alarms,
    /// each keyed by its offset in the demo scenario.
    /// </summary>
    private static readonly (int offset, ServedSourceKind kind, string name, bool ok)[] ServedSourceRows =
    {
        (701, ServedSourceKind.Tag, "101", false),
        (702, ServedSourceKind.Tag, "105", false),
        (703, ServedSourceKind.Tag, "109", true),
        (704, ServedSourceKind.Tag, "110", false),
        (705, ServedSourceKind.Tag, "121", false),
        (706, ServedSourceKind.Tag, "125", false),
        // A served variable is read only: of the served kinds a tag and an alarm alone take writes.
        (711, ServedSourceKind.Variable, "Loop.Setpoint", false),
        (712, ServedSourceKind.Variable, "Loop.Deviation", false),
        (713, ServedSourceKind.Variable, "Line.ShiftCount", false),
        (721, ServedSourceKind.Alarm, "Air header pressure low", false),
        (722, ServedSourceKind.Alarm, "Filler CO2 pressure low", false),
    };

    /// <summary>
    /// The default waiting window is two minutes, which is 120 seconds. Changing it changes how
    /// long anything that relies on this default will wait.
    /// </summary>
    private static readonly TimeSpan DefaultWait = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The well-known ids a demo seed places: variables, models, screens and the report/label templates.
    /// </summary>
    private sealed record DemoSeedIds(
        IReadOnlyCollection<Guid> VariableIds,
        IReadOnlyCollection<Guid> ModelIds,
        IReadOnlyCollection<Guid> ScreenIds,
        IReadOnlyCollection<Guid> ReportTemplateIds,
        IReadOnlyCollection<Guid> LabelTemplateIds);

    /// <summary>The unit home filings and folder paths the demo places.</summary>
    private sealed record HomeCollectionResult(
        IReadOnlyCollection<Guid> FilingIds, IReadOnlyCollection<string> FolderPaths);

    /// <summary>A captured sample session together with the report layout it belongs to.</summary>
    private sealed record SampleRunReport(DaqSession Session, ReportTemplate Layout);
}
