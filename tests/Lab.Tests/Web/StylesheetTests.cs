/*
 * Cross-checks CSS custom properties between the web-root stylesheets and scripts and the
 * .cs/.razor files the two projects actually build. The repository root is found by walking up to
 * Lab.sln, and the static fields then read every stylesheet once. Two tests compare token names
 * found by regular expressions in both directions. The third renders a ValueView with HtmlRenderer
 * and checks its inline style against the display-fitted rule. BuiltSources is also used by
 * LocalizedTextTests.
 */
using System.Text.RegularExpressions;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Web.Components.Runtime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lab.Tests.Web;

/// <summary>The web root's stylesheets against what the built sources hand them.</summary>
public class StylesheetTests
{
    /// <summary>
    /// Static fields are initialized in order, and Web and Sheets both use Root, so Root has to
    /// stay first.
    /// </summary>
    private static readonly string Root = FindRoot();
    internal static readonly string Web = Path.Combine(Root, "018_LabDesktopWebComponents");
    private static readonly string Sheets = string.Concat(Directory.EnumerateFiles(Path.Combine(Web, "web-root", "css"), "*.css").Select(File.ReadAllText));

    /// <summary>Every token a built .cs/.razor file reads with no fallback (var(--name)) is defined by a stylesheet.</summary>
    [Fact]
    public void Every_token_the_built_sources_read_is_defined_by_a_stylesheet()
    {
        // A definition is "--name:" not preceded by a word character or a hyphen; in "color:
        // var(--a); --b: 1" only --b counts.
        var defined = Regex.Matches(Sheets, @"(?<![\w-])(--[\w-]+)\s*:").Select(match => match.Groups[1].Value).ToHashSet();
        // Only var() with no fallback counts: var(--x) is read, while var(--x, red) is not,
        // because the name has to be followed by ")".
        var read = BuiltSources().SelectMany(path => Regex.Matches(File.ReadAllText(path), @"var\(\s*(--[\w-]+)\s*\)").Select(match => match.Groups[1].Value))
            .ToHashSet();
        var missing = read.Where(token => !defined.Contains(token)).Order().ToList();

        // Confirms that the scan finds a token known to be used, so an empty result cannot pass.
        Assert.Contains("--color-success", read);
        Assert.True(missing.Count == 0, "Tokens read but defined nowhere: " + string.Join(", ", missing));
    }

    /// <summary>Every custom property a built .cs/.razor file writes on an element is read by a stylesheet or a script.</summary>
    [Fact]
    public void Every_property_the_built_sources_write_is_read_by_a_stylesheet_or_a_script()
    {
        // Here a read also counts with a fallback, because the pattern stops after the name.
        var scripts = string.Concat(Directory.EnumerateFiles(Path.Combine(Web, "web-root", "js"), "*.js").Select(File.ReadAllText));
        var read = Regex.Matches(Sheets + scripts, @"var\(\s*(--[\w-]+)").Select(match => match.Groups[1].Value).ToHashSet();
        // Written as a literal, or through a constant ("--{FillLight}:" with FillLight = "dash-fill-light").
        var written = BuiltSources().Select(File.ReadAllText).SelectMany(source => Regex.Matches(source, @"[""; {](--[a-z][\w-]*)\s*:").Select(match => match.Groups[1].Value)
                .Concat(Regex.Matches(source, @"const string (\w+) = ""([\w-]+)""").Where(match => source.Contains("--{" + match.Groups[1].Value + "}:"))
                    .Select(match => "--" + match.Groups[2].Value)))
            .ToHashSet();
        // A written property that no stylesheet or script reads would have no effect.
        var unread = written.Where(property => !read.Contains(property)).Order().ToList();

        Assert.Contains("--connection-color", written);
        Assert.True(unread.Count == 0, "Properties written but read nowhere: " + string.Join(", ", unread));
    }

    /// <summary>A fitted reading declares each property the sheets' display-fitted rule sizes it by.</summary>
    [Fact]
    public async Task A_fitted_reading_carries_what_the_fitted_rule_scales_it_by()
    {
        // The Value kind's resolved or placeholder view model is enough to make ValueView render
        // its fitted reading.
        var value = new ComponentCatalog().CreateResolvedOrPlaceholderViewModel(new DashboardComponent { Kind = ComponentCatalog.ValueKind });
        // The renderer gets an empty provider, and rendering has to run on its dispatcher.
        await using var renderer = new HtmlRenderer(new ServiceCollection().BuildServiceProvider(), NullLoggerFactory.Instance);
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<ValueView>(
            ParameterView.FromDictionary(new Dictionary<string, object?> { ["Vm"] = value }))).ToHtmlString());
        // Takes the style of the first element whose class contains display-fitted and whose style
        // attribute comes after the class; if there is none, the style is empty and the assert
        // below fails.
        var style = Regex.Match(html, @"class=""[^""]*display-fitted[^""]*""[^>]*style=""([^""]*)""").Groups[1].Value;

        // The body of the first .display-fitted rule that sets font-size; every var() in it is a
        // property the element has to declare.
        var rule = Regex.Match(Sheets, @"\.display-fitted\s*\{([^}]*font-size[^}]*)\}").Groups[1].Value;
        var scales = Regex.Matches(rule, @"var\((--[\w-]+)\)").Select(match => match.Groups[1].Value).ToList();
        Assert.NotEmpty(scales);
        // Each property must appear in the inline style with a number; a rule using var(--p) needs
        // a style such as "--p: 3.5", and "--p: auto" fails.
        Assert.All(scales, property => Assert.Matches(@"(^|;)\s*" + property + @"\s*:\s*[\d.]+", style));
    }

    /// <summary>
    /// Scans the src folders of the two projects; Single throws unless each project folder has
    /// exactly one .csproj.
    /// </summary>
    internal static IEnumerable<string> BuiltSources() => new[] { Web, Path.Combine(Root, "014_Lab") }.SelectMany(project =>
    {
        // A file the project file leaves out of the build (a repeat) reads and writes nothing.
        var left = Regex.Matches(File.ReadAllText(Directory.GetFiles(project, "*.csproj").Single()), @"(?:Compile|Content) Remove=""([^""*]+)""")
            .Select(match => Path.GetFullPath(Path.Combine(project, match.Groups[1].Value))).ToHashSet();
        // Files excluded by Compile or Content Remove (patterns without *) are resolved to full
        // paths and skipped. The comparison is exact, so a path differing only in case is still
        // scanned.
        return Directory.EnumerateFiles(Path.Combine(project, "src"), "*.*", SearchOption.AllDirectories)
            .Where(path => (path.EndsWith(".cs", StringComparison.Ordinal) || path.EndsWith(".razor", StringComparison.Ordinal)) && !left.Contains(path));
    });

    /// <summary>
    /// Walks up from the test output folder until a folder holds Lab.sln. If none is found, root
    /// ends null and the final line throws.
    /// </summary>
    private static string FindRoot()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "Lab.sln")))
            root = root.Parent;
        return root!.FullName;
    }
}
