/*
 * Checks that the resource entries the code relies on exist. First, each marker class resolves
 * through the localizer registered as the program registers it. Second, the source tree is scanned
 * for IStringLocalizer members, and every key they index must exist. Third, dashboard Say and Text
 * calls are scanned for their keys. Fourth, every enum value that builds a key must have an entry.
 * The scans find the solution root by walking up from the test output to Lab.sln. Lookups use
 * ResourceManager with the invariant culture, so only the neutral entries count.
 */
using System.Resources;
using System.Text.RegularExpressions;
using Lab.Desktop.Application.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using ShellStrings = Lab.Desktop.Launcher.Resources.ShellStrings;

namespace Lab.Tests.Resources;

/// <summary>The English texts of the application core's and the launcher's marker classes.</summary>
public sealed class ApplicationStringsTests
{
    /// <summary>
    /// ShellStrings is the launcher's class, brought in by the alias above.
    /// </summary>
    private static readonly Type[] Markers =
    [
        typeof(AccountStrings), typeof(ConnectorStrings), typeof(DashboardStrings), typeof(LogicStrings),
        typeof(ModbusServerStrings), typeof(OpcUaServerStrings), typeof(ProcessStrings), typeof(RemoteAccessStrings),
        typeof(ServedSourceStrings), typeof(SettingsStrings), typeof(SharedStrings), typeof(StationBrokerStrings),
        typeof(ValidationStrings), typeof(ShellStrings),
    ];

    [Fact]
    public void Every_marker_resolves_its_keys_through_the_registered_localizer()
    {
        // Registered as the program does: AddLocalization without a resources path.
        using var services = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        foreach (var marker in Markers)
        {
            // The marker is only known as a Type at run time, so the closed localizer type is
            // built with MakeGenericType.
            var text = (IStringLocalizer)services.GetRequiredService(typeof(IStringLocalizer<>).MakeGenericType(marker));
            var all = text.GetAllStrings(includeParentCultures: true).ToList();
            Assert.NotEmpty(all);
            // The first key the localizer lists must resolve; a missing key would return its own
            // name as the value, which the next check rules out.
            var first = text[all[0].Name];
            Assert.False(first.ResourceNotFound, marker.Name);
            Assert.NotEqual(first.Name, first.Value);
        }

        var settings = services.GetRequiredService<IStringLocalizer<SettingsStrings>>();
        // The format argument is substituted into the text.
        Assert.Contains("red.png", settings["AssetRefusal_FileMissing", "red.png"].Value);
        // An unknown key comes back flagged as not found rather than throwing.
        Assert.True(services.GetRequiredService<IStringLocalizer<SharedStrings>>()["NoSuchKey_Anywhere"].ResourceNotFound);
    }

    [Fact]
    public void Every_key_the_code_reads_through_these_markers_has_an_entry()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lab.sln"))) root = Path.GetDirectoryName(root)!;
        // The web UI's markers too: every class of its Resources namespace.
        var web = typeof(Lab.Desktop.Web.Resources.SharedStrings).Assembly.GetTypes()
            .Where(t => t.Namespace == "Lab.Desktop.Web.Resources" && t.Name.EndsWith("Strings"));
        // Keyed by full name, the form the name resolution below produces.
        var known = Markers.Concat(web).ToDictionary(m => m.FullName!, m => new ResourceManager(m));
        // Groups files by directory and the name before the first dot, so "Panel.razor" and
        // "Panel.razor.cs" share their localizer declarations.
        var files = Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".razor")) && !Regex.IsMatch(f, @"[\\/](bin|obj|tests|stubs)[\\/]"))
            .GroupBy(f => Path.Combine(Path.GetDirectoryName(f)!, Path.GetFileName(f).Split('.')[0]));
        var missing = new List<string>();
        foreach (var group in files)
        {
            var texts = group.Select(File.ReadAllText).ToList();
            // Maps a localizer member name to its marker's full name, across all files of the
            // group.
            var names = new Dictionary<string, string>();
            foreach (var text in texts)
            {
                // Alias directives, such as the ShellStrings one in this file.
                var aliases = Regex.Matches(text, @"using\s+(\w+)\s*=\s*([\w\.]+)\s*;")
                    .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
                // Where a name is looked up as C# does: the enclosing namespaces, closest first, then
                // the imported ones (taken only when exactly one of them holds the name).
                var space = Regex.Match(text, @"(?m)^\s*@?namespace\s+([\w\.]+)").Groups[1].Value.Split('.', StringSplitOptions.RemoveEmptyEntries);
                // For namespace A.B this gives "A.B", "A" and then the empty root, closest first.
                var enclosing = Enumerable.Range(0, space.Length + 1).Reverse().Select(n => string.Join('.', space.Take(n))).ToList();
                // The optional semicolon lets Razor's @using lines match as well.
                var imported = Regex.Matches(text, @"(?m)^\s*@?using\s+([\w\.]+)\s*;?\s*$").Select(m => m.Groups[1].Value).ToList();
                // Each declaration of a localizer field, property or parameter: the marker type,
                // an optional nullable mark, then the member name.
                foreach (Match m in Regex.Matches(text, @"IStringLocalizer<([\w\.]+)>\??\s+(\w+)"))
                {
                    var type = m.Groups[1].Value;
                    var head = type.Split('.')[0];
                    // An alias at the head is swapped for its target; a trailing nested part is
                    // kept.
                    if (aliases.TryGetValue(head, out var full)) type = full + type[head.Length..];
                    // The empty root stands for the type already written in full.
                    var inScope = enclosing.Select(n => n.Length == 0 ? type : n + "." + type).FirstOrDefault(known.ContainsKey);
                    var byImport = imported.Select(n => n + "." + type).Where(known.ContainsKey).Distinct().ToList();
                    // A name that resolves nowhere, or to more than one import, is skipped.
                    if ((inScope ?? (byImport.Count == 1 ? byImport[0] : null)) is { } found) names[m.Groups[2].Value] = found;
                }
            }

            // Every member found is searched for in every file of the group.
            foreach (var (name, type) in names)
            foreach (var text in texts)
            foreach (Match m in Regex.Matches(text, (name.Length > 4 ? @"(?<!\w)" : @"(?<![\w\.])") + name + @"\s*(?:\[|\.GetString\()\s*(?:""(\w+)""|nameof\((?:[\w\.]+\.)?(\w+)\))\s*[\],)]"))
            {
                // nameof(Foo.Bar) yields "Bar", the name the key is read by.
                var key = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                // A null from the invariant culture means the neutral resources have no such
                // entry.
                if (known[type].GetString(key, System.Globalization.CultureInfo.InvariantCulture) is null)
                    missing.Add($"{type}: {key}");
            }
        }

        // The same key may be read many times; each missing one is listed once.
        Assert.Empty(missing.Distinct());
    }

    /// <summary>
    /// The dashboard components read their feedback and notices at run time through their own <c>Say</c>/<c>Text</c>
    /// helpers over the dashboard words: every key such a call names, directly or as one of its choices, has an entry.
    /// </summary>
    [Fact]
    public void Every_key_a_dashboard_component_says_at_run_time_has_an_entry()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Lab.sln"))) root = Path.GetDirectoryName(root)!;
        // Keys are checked against the dashboard resources only.
        var words = new ResourceManager(typeof(DashboardStrings));
        // Only source files whose path contains "Dashboard" are scanned.
        var calls = Directory.EnumerateFiles(Path.Combine(root, "014_Lab", "src"), "*.cs", SearchOption.AllDirectories)
            .Where(f => f.Contains("Dashboard", StringComparison.Ordinal))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"(?<![\w.])(?:Say|Text)\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\)"))
            .ToList();
        // Any literal shaped like a key (capital start, an underscore, word characters) counts, so
        // every choice in a conditional argument is checked too.
        var keys = calls.SelectMany(call => Regex.Matches(call.Value, @"""([A-Z]\w*_\w+)""").Select(m => m.Groups[1].Value)).Distinct().ToList();

        // This lower bound keeps a scan that silently finds nothing from passing.
        Assert.True(keys.Count > 150, $"only {keys.Count} keys found: the scan no longer finds the calls");
        Assert.Empty(keys.Where(key => words.GetString(key, System.Globalization.CultureInfo.InvariantCulture) is null));
    }

    [Theory]
    [InlineData(typeof(DashboardStrings), "Refusal_", typeof(Lab.Desktop.Application.Services.Dashboard.DashboardRefusalReason))]
    [InlineData(typeof(ProcessStrings), "Refusal_", typeof(Lab.Desktop.Domain.Features.Process.Primitives.ProcedureRefusalReason))]
    [InlineData(typeof(ProcessStrings), "RunFailureCause_", typeof(Lab.Desktop.Domain.Features.Process.Primitives.RunFailureCause))]
    [InlineData(typeof(StationBrokerStrings), "Refusal_", typeof(Lab.Desktop.Domain.Components.Communication.Primitives.StationBrokerRefusalReason))]
    [InlineData(typeof(ModbusServerStrings), "Refusal_", typeof(Lab.Desktop.Domain.Components.Communication.Primitives.ModbusServerRefusalReason))]
    [InlineData(typeof(ConnectorStrings), "DriverDescription_", typeof(Lab.Desktop.Domain.Components.Communication.Primitives.DriverKind))]
    [InlineData(typeof(ConnectorStrings), "DriverCategory_", typeof(Lab.Desktop.Domain.Components.Communication.Primitives.DriverCategory))]
    [InlineData(typeof(ConnectorStrings), "DaqmxTagFault_", typeof(Lab.Desktop.Domain.Components.Communication.Primitives.DaqmxTagFault))]
    public void Every_value_of_an_enum_that_builds_a_key_has_an_entry(Type marker, string prefix, Type values)
    {
        var resources = new ResourceManager(marker);
        // None builds no key. For example, ProcedureRefusalReason.PrinterQueueNotChosen needs
        // "Refusal_PrinterQueueNotChosen" in ProcessStrings.
        var missing = Enum.GetNames(values).Where(name => name != "None")
            .Where(name => resources.GetString(prefix + name, System.Globalization.CultureInfo.InvariantCulture) is null);
        Assert.Empty(missing);
    }
}
