using Lab.Desktop.Domain.Features.Update;
using Lab.Desktop.Domain.Features.Update.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// The title bar's update indicator, decided from the update service's own
/// state.
///
/// Distinct from the run indicator: that one counts sessions,
/// while this one says what the update pipeline can do next.
/// </summary>
internal readonly record struct UpdateMarkState(
    bool IsVisible,
    bool IsImportant,
    bool IsDownloaded)
{
    /// <summary>
    /// The chip text: an important update or a merely available one.
    /// </summary>
    public string Text(IStringLocalizer text)
        => IsImportant ? text["Update_TextImportant"]!.Value : text["Update_TextAvailable"]!.Value;

    /// <summary>
    /// Joins the headline, an optional downloaded note and the settings hint with single spaces.
    /// </summary>
    public string Title(IStringLocalizer text)
    {
        var parts = new List<string>
        {
            IsImportant ? text["Update_TitleImportant"]!.Value : text["Update_TitleAvailable"]!.Value,
        };

        if (IsDownloaded)
        {
            parts.Add(text["Update_Downloaded"]!.Value);
        }

        parts.Add(text["Update_OpensSettings"]!.Value);
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Available uses the accent text colour, Important the caution colour
    /// already used for held sessions.
    /// </summary>
    public string Color => IsImportant ? "var(--color-caution)" : "var(--color-accent-text)";

    /// <summary>
    /// Null adds no extra class for an ordinary update.
    /// </summary>
    public string? ImportanceClass => IsImportant ? "shell-update-important" : null;

    /// <summary>The route the indicator links to: where the action is.</summary>
    internal const string TargetRoute = "/settings#sec-updates";

    /// <summary>
    /// Derives the mark from the update service state, the pipeline's
    /// actionable mapping, the stopped gate and the Viewer opt-out. Only
    /// a release the pipeline can act on and not yet set aside shows;
    /// everything else clears the mark, so the indicator never survives
    /// into a stopped station, behind an ignored release or onto an update
    /// that leaves a perpetual license.
    /// </summary>
    public static UpdateMarkState From(
        UpdateAvailability availability, string? version, bool isMandatory,
        bool viewerDecides, bool stationStopped, string? ignoredVersion,
        bool leavesPerpetualLicense = false)
    {
        // Only a release available or already downloaded can be acted on; every other availability
        // hides the mark.
        bool actionable = availability
            is UpdateAvailability.Available or UpdateAvailability.Downloaded;

        // Any one failed condition hides the mark; a blank version is tested before
        // IgnoredRelease.Covers is called.
        if (!viewerDecides || stationStopped || !actionable || string.IsNullOrWhiteSpace(version)
            || IgnoredRelease.Covers(ignoredVersion, version!) || leavesPerpetualLicense)
        {
            // The default has IsVisible false, so the chip does not render.
            return default;
        }

        return new UpdateMarkState(
            IsVisible: true,
            IsImportant: isMandatory,
            IsDownloaded: availability is UpdateAvailability.Downloaded);
    }
}
