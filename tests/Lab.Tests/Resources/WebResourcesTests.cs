/*
 * Checks the web UI's localization end to end. Each marker class in the web resources namespace
 * resolves through a default-registered localizer and returns real English text, and a format key
 * fills in its arguments. A scan of the web components' sources finds every literal key read
 * through a web marker and confirms that key has an entry. The scan walks up to the solution
 * folder and strips comments from each source. It maps each localizer variable to its marker with
 * WebMarker, and then looks each key up with a ResourceManager at the invariant culture.
 */
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Lab.Tests.Resources;

public class WebResourcesTests
{
    /// <summary>
    /// The namespace every marker class must live in; the marker dictionary and WebMarker both
    /// compare against it.
    /// </summary>
    private const string WebNamespace = "Lab.Desktop.Web.Resources";

    /// <summary>The web host registers AddLocalization with no resources path; each marker class finds its own .resx.</summary>
    [Theory]
    [InlineData(typeof(AccountStrings)), InlineData(typeof(AgentStrings)), InlineData(typeof(ConnectorStrings))]
    [InlineData(typeof(DashboardStrings)), InlineData(typeof(EventsStrings)), InlineData(typeof(HomeStrings))]
    [InlineData(typeof(LogicStrings)), InlineData(typeof(ModbusServerStrings)), InlineData(typeof(MqttPublishStrings))]
    [InlineData(typeof(OpcUaStrings)), InlineData(typeof(ProcessStrings)), InlineData(typeof(RemoteAccessStrings))]
    [InlineData(typeof(SettingsStrings)), InlineData(typeof(SharedStrings)), InlineData(typeof(ShellStrings))]
    [InlineData(typeof(StationBrokerStrings)), InlineData(typeof(TourStrings)), InlineData(typeof(UsersStrings))]
    [InlineData(typeof(ValidationStrings)), InlineData(typeof(WelcomeStrings))]
    public void Every_marker_class_reads_its_English_texts_through_the_registered_localizer(Type marker)
    {
        // AddLogging is needed alongside AddLocalization because the resource-based localizer
        // factory takes a logger factory.
        using var services = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        // The marker arrives as a runtime Type, so the closed IStringLocalizer<marker> is built by
        // reflection and used through its non-generic interface.
        var localizer = (IStringLocalizer)services.GetRequiredService(typeof(IStringLocalizer<>).MakeGenericType(marker));

        // Taking the first entry gives a key that surely exists without naming one; a marker with
        // no resources makes First throw, which fails the test.
        var first = localizer.GetAllStrings(includeParentCultures: true).First();
        var read = localizer[first.Name];

        Assert.False(read.ResourceNotFound);
        // A missing key comes back with its own name as the value, so this catches lookups that
        // fall through silently.
        Assert.NotEqual(first.Name, read.Value);
        Assert.False(string.IsNullOrWhiteSpace(read.Value));
    }

    [Fact]
    public void A_format_key_fills_in_the_arguments_its_caller_passes()
    {
        using var services = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        var text = services.GetRequiredService<IStringLocalizer<ConnectorStrings>>();

        // The indexer with arguments formats the found text with them, so the count 3 must replace
        // the text's {0} placeholder.
        var read = text["Rename_TagDoneMany", 3];

        Assert.False(read.ResourceNotFound);
        Assert.Contains("3", read.Value);
        Assert.DoesNotContain("{0}", read.Value);
    }

    /// <summary>Scans the web UI's sources: every literal key read through a web marker class has an entry.</summary>
    [Fact]
    public void Every_key_the_web_sources_read_has_an_English_text()
    {
        // Climbs from the test output folder until a folder holding Lab.sln is found; root ends
        // null if none is, and the next assertion stops the test.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "Lab.sln")))
            root = root.Parent;
        Assert.NotNull(root);
        // Keyed by simple type name so a name matched in source can be looked up directly.
        var markers = typeof(ShellStrings).Assembly.GetTypes()
            .Where(type => type.Namespace == WebNamespace).ToDictionary(type => type.Name);
        // Ordinal sorted set: a key read in several places is reported once, and the failure list
        // is always in the same order.
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        // Counts every check, repeats included, so the final threshold measures how much source
        // the scan reached.
        var read = 0;

        // The parts of one component (Foo.razor, Foo.razor.cs, Foo.Menus.razor.cs) share its localizer properties.
        var files = Directory.EnumerateFiles(Path.Combine(root.FullName, "018_LabDesktopWebComponents", "src"), "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".cs", StringComparison.Ordinal) || path.EndsWith(".razor", StringComparison.Ordinal))
            .Select(path => (Part: Path.GetFileName(path).Split('.')[0], Source: Regex.Replace(File.ReadAllText(path), @"^\s*//.*$|@\*[\s\S]*?\*@", string.Empty, RegexOptions.Multiline)))
            .Select(file => (file.Part, file.Source, Declared: Regex.Matches(file.Source, @"IStringLocalizer<\s*([\w.:]+)\s*>\??\s+(\w+)\b")
                .Select(match => (match.Index, Name: match.Groups[2].Value, Marker: WebMarker(match.Groups[1].Value, file.Source, markers))).ToList()))
            .ToList();
        // Files holds each source with whole-line // comments and Razor @* *@ comments removed,
        // keyed by its part (the file name up to the first dot). It also holds the localizer
        // variables each file declares, with their position and web marker (null for any other
        // type). Shared maps (part, variable) to a marker only when every file of that part agrees
        // on a single marker. For example, IStringLocalizer<HomeStrings> T declared in
        // Foo.razor.cs lets T["Title"] in Foo.razor resolve to HomeStrings.
        var shared = files.SelectMany(file => file.Declared.Select(d => (file.Part, d.Name, d.Marker)))
            .GroupBy(d => (d.Part, d.Name)).Where(g => g.Select(d => d.Marker).Distinct().Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Marker);

        foreach (var (part, source, declared) in files)
        {
            // Matches reads like T["Key"] or T?["Key", arg]. The lookbehind rejects member access
            // such as x.T["Key"], and keys that hold quotes or backslashes are skipped.
            foreach (Match use in Regex.Matches(source, @"(?<![\w.])(\w+)\s*\??\[\s*""([^""\\]+)""\s*[,\]]"))
            {
                var name = use.Groups[1].Value;
                // The last declaration of that name before the use wins; with none, the default
                // tuple has a null Name.
                var nearest = declared.LastOrDefault(d => d.Name == name && d.Index < use.Index);
                // A name declared in this file only after the use gives null and is skipped. A
                // name not declared here at all falls back to the part's shared marker, or null
                // when the part has none.
                var marker = nearest.Name is not null ? nearest.Marker
                    : declared.All(d => d.Name != name) ? shared.GetValueOrDefault((part, name)) : null;
                if (marker is not null)
                    Check(marker, use.Groups[2].Value);
            }
            // Keys also appear as nameof(Marker.Key); the qualifier goes through the same marker
            // resolution.
            foreach (Match use in Regex.Matches(source, @"nameof\(\s*([\w.]+)\.(\w+)\s*\)"))
                if (WebMarker(use.Groups[1].Value, source, markers) is { } marker)
                    Check(marker, use.Groups[2].Value);
        }

        // Without this floor, a scan that found no sources would pass with nothing missing.
        Assert.True(read > 5000, $"only {read} reads found: the scan no longer finds the sources");
        Assert.True(missing.Count == 0, "Keys without an English text:\n" + string.Join("\n", missing));

        // Builds a ResourceManager from the marker's full type name and assembly. The invariant
        // culture reads the neutral (English) texts, and a null answer records the key as
        // Marker.Key.
        void Check(string marker, string key)
        {
            read++;
            var manager = new ResourceManager(markers[marker].FullName!, markers[marker].Assembly);
            if (manager.GetString(key, CultureInfo.InvariantCulture) is null)
                missing.Add(marker + "." + key);
        }
    }

    /// <summary>The web marker class a type name means in a file, from its aliases, usings and namespace; null for any other type.</summary>
    private static string? WebMarker(string name, string source, IReadOnlyDictionary<string, Type> markers)
    {
        // A global:: prefix is dropped so the name can be matched like any other qualified name.
        name = name.Replace("global::", string.Empty, StringComparison.Ordinal);
        var parts = name.Split('.');
        // Looks for a using alias (C# or Razor @using, semicolon optional) whose alias is the
        // name's first segment.
        var alias = Regex.Match(source, @"^\s*@?using\s+" + parts[0] + @"\s*=\s*([\w.]+)\s*;?\s*$", RegexOptions.Multiline);
        if (alias.Success)
            name = string.Join('.', [alias.Groups[1].Value, .. parts[1..]]);
        var last = name.Split('.')[^1];
        // Only names whose last segment is a known web marker can mean one.
        if (!markers.ContainsKey(last))
            return null;
        if (name.Contains('.'))
        {
            // A qualified name counts when its namespace is exactly the resources namespace. It
            // also counts when the file sits under Lab.Desktop.Web (or declares no namespace) and
            // the qualifier is a trailing part. For example, Resources.ShellStrings gives space
            // Resources, and the web namespace ends with .Resources.
            var space = name[..name.LastIndexOf('.')];
            var inWeb = Regex.IsMatch(source, @"^\s*@?namespace\s+Lab\.Desktop\.Web\b", RegexOptions.Multiline) || !Regex.IsMatch(source, @"^\s*@?namespace\s", RegexOptions.Multiline);
            return space == WebNamespace || (inWeb && WebNamespace.EndsWith("." + space, StringComparison.Ordinal)) ? last : null;
        }
        // An unqualified marker name counts only when the file has a using for the resources
        // namespace.
        return Regex.IsMatch(source, @"^\s*@?using\s+Lab\.Desktop\.Web\.Resources\s*;?\s*$", RegexOptions.Multiline) ? last : null;
    }
}
