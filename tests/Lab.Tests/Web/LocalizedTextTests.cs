/*
 * Checks texts from the web layer against their resx resources, using the same
 * ResourceManagerStringLocalizerFactory that AddLocalization registers. One test scans the built
 * web sources for the keys each component passes to its IStringLocalizer<T> properties and lists
 * every key the matching resource lacks. The other formats every occurrence-episode state and
 * duration variant, and checks that no raw key name is shown. The source list and web project path
 * come from StylesheetTests.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Web.Components.Runtime;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Lab.Tests.Web;

/// <summary>The web components' texts against the resources their localizers read.</summary>
public class LocalizedTextTests
{
    /// <summary>
    /// Default options with no ResourcesPath and a null logger. A localizer from this factory
    /// reports ResourceNotFound when a key is absent.
    /// </summary>
    private static readonly ResourceManagerStringLocalizerFactory Factory = new(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance);

    /// <summary>Every key a built component names on one of its localizers is in the resource that localizer reads (AddLocalization's factory).</summary>
    [Fact]
    public void Every_text_a_component_asks_its_localizer_for_is_in_that_resource()
    {
        // Only files under the web project are kept, mapped from path to text, so each one is read
        // once.
        var sources = StylesheetTests.BuiltSources().Where(path => path.StartsWith(StylesheetTests.Web + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            .ToDictionary(path => path, File.ReadAllText);
        var missing = new List<string>();
        // Top-level types only; a nested type's name would not match a class declaration or a
        // .razor file name.
        foreach (var type in typeof(DisplaySurface).Assembly.GetTypes().Where(type => !type.IsNested))
        {
            // Strips the generic arity suffix, so a type shown as Grid`1 is matched as Grid.
            var name = type.Name.Split('`')[0];
            // A type's sources are files that declare "class Name" (code-behind) or are named
            // Name.razor, so both halves of a component are scanned.
            var files = sources.Where(source => Regex.IsMatch(source.Value, @"\bclass\s+" + name + @"\b") || source.Key.EndsWith(Path.DirectorySeparatorChar + name + ".razor", StringComparison.Ordinal)).ToList();
            // DeclaredOnly keeps an inherited localizer property from being checked again under
            // every derived type.
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(property => property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(IStringLocalizer<>)))
            {
                var localizer = Factory.Create(property.PropertyType.GetGenericArguments()[0]);
                // Matches Name["Key"] followed by a comma or a closing bracket, so L["Save"] and
                // L["Count", n] both give a key, while keys built at run time are not seen. Each
                // key is checked once per property, and misses are reported as Type.Property[Key].
                missing.AddRange(files.SelectMany(file => Regex.Matches(file.Value, @"\b" + property.Name + @"\[\s*""(\w+)""\s*[,\]]").Select(match => match.Groups[1].Value))
                    .Distinct().Where(key => localizer[key].ResourceNotFound).Select(key => $"{type.Name}.{property.Name}[{key}]"));
            }
        }

        // The failure message names every missing text at once, not only the first.
        Assert.True(missing.Count == 0, "Texts missing from their resource: " + string.Join(", ", missing));
    }

    /// <summary>An occurrence episode's state, active time and unavailable time, as the histories, the occurrence list and reports show them, read as words.</summary>
    [Fact]
    public void An_occurrence_episode_shows_its_state_and_times_in_words()
    {
        // Episode texts come from ProcessStrings in the application assembly, not from the web
        // resources.
        var text = Factory.Create(typeof(Lab.Desktop.Application.Resources.ProcessStrings));
        // Builds an episode with a fixed 5 s active time and both signal-loss flags set; status,
        // whether it is unavailable now and the lost duration vary per call.
        OccurrenceEpisode Episode(OccurrenceEpisodeStatus status, bool live = false, TimeSpan? lost = null) => new()
        {
            OccurrenceId = Guid.NewGuid(), ObservationId = Guid.NewGuid(), OccurrenceName = "Jam", Severity = default, Status = status,
            ActiveDuration = TimeSpan.FromSeconds(5), HadSignalLoss = true, HasIncompleteSignalCoverage = true, IsCurrentlyUnavailable = live, UnavailableDuration = lost,
        };
        // Every status text, plus the active-time and unavailable-time texts for each branch those
        // flags and durations can take.
        var shown = Enum.GetValues<OccurrenceEpisodeStatus>().Select(status => OccurrenceEpisodePresentation.StatusText(status, text)).Concat(
        [
            OccurrenceEpisodePresentation.ActiveDurationText(Episode(OccurrenceEpisodeStatus.Active), text),
            OccurrenceEpisodePresentation.ActiveDurationText(Episode(OccurrenceEpisodeStatus.ActiveAtRunEnd), text),
            OccurrenceEpisodePresentation.UnavailableDurationText(Episode(OccurrenceEpisodeStatus.Cleared) with { HadSignalLoss = false }, text),
            OccurrenceEpisodePresentation.UnavailableDurationText(Episode(OccurrenceEpisodeStatus.Active, live: true), text),
            OccurrenceEpisodePresentation.UnavailableDurationText(Episode(OccurrenceEpisodeStatus.Cleared), text),
            OccurrenceEpisodePresentation.UnavailableDurationText(Episode(OccurrenceEpisodeStatus.Cleared, lost: TimeSpan.FromSeconds(3)), text),
        ]).ToList();

        // A missing resource comes back as the key name itself, so any Episode_ text means a key
        // was not found.
        Assert.All(shown, words => Assert.DoesNotContain("Episode_", words));
    }
}
