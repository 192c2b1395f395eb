using System.Reflection;
using System.Text.RegularExpressions;
using Lab.Desktop.Web.Components.Runtime;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Lab.Tests.Web;

/// <summary>The web components' texts against the resources their localizers read.</summary>
public class LocalizedTextTests
{
    /// <summary>Every key a built component names on one of its localizers is in the resource that localizer reads (AddLocalization's factory).</summary>
    [Fact]
    public void Every_text_a_component_asks_its_localizer_for_is_in_that_resource()
    {
        var web = Path.Combine(FindRoot(), "018_LabDesktopWebComponents", "src");
        var sources = Directory.EnumerateFiles(web, "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".cs", StringComparison.Ordinal) || path.EndsWith(".razor", StringComparison.Ordinal))
            .ToDictionary(path => path, File.ReadAllText);
        var factory = new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance);
        var missing = new List<string>();
        foreach (var type in typeof(DisplaySurface).Assembly.GetTypes().Where(type => !type.IsNested))
        {
            var name = type.Name.Split('`')[0];
            var files = sources.Where(source => Regex.IsMatch(source.Value, @"\bclass\s+" + name + @"\b") || source.Key.EndsWith(Path.DirectorySeparatorChar + name + ".razor", StringComparison.Ordinal)).ToList();
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(property => property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(IStringLocalizer<>)))
            {
                var localizer = factory.Create(property.PropertyType.GetGenericArguments()[0]);
                missing.AddRange(files.SelectMany(file => Regex.Matches(file.Value, @"\b" + property.Name + @"\[\s*""(\w+)""\s*[,\]]").Select(match => match.Groups[1].Value))
                    .Distinct().Where(key => localizer[key].ResourceNotFound).Select(key => $"{type.Name}.{property.Name}[{key}]"));
            }
        }

        Assert.True(missing.Count == 0, "Texts missing from their resource: " + string.Join(", ", missing));
    }

    private static string FindRoot()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "Lab.sln")))
            root = root.Parent;
        return root!.FullName;
    }
}
