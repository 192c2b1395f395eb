namespace Lab.Desktop.Web.Components.Shared.DataDisplay;

using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>"SemanticTone" as ink — one home for the mapping every badge would otherwise restate.</summary>
/// <remarks>
/// "ColorVar" is the theme-swapped CSS variable; "Hex" gives the same mapping as literal colours for a render that cannot use a
/// CSS variable, one per light and dark mode.
/// </remarks>
public static class SemanticToneInk {
    /// <summary>An inline colour style for the tone, or null where the tone has no colour of its own.</summary>
    public static string? Style(SemanticTone tone) => ColorVar(tone) is { } v ? $"color: {v}" : null;

    /// <summary>The tone's CSS variable; normal is no color of its own.</summary>
    public static string? ColorVar(SemanticTone tone) => tone switch {
        SemanticTone.Information  => "var(--color-accent-text)",
        SemanticTone.Success => "var(--color-success)",
        SemanticTone.Caution => "var(--color-caution)",
        SemanticTone.Critical  => "var(--color-critical)",
        _                    => null
    };

    /// <summary>The tone's literal hex colour for the dark or light mode, for a render that cannot consume a CSS variable.</summary>
    public static string? Hex(SemanticTone tone, bool dark) => tone switch {
        SemanticTone.Information
        => dark ? "#38BDF8" : "#0369A1",
        SemanticTone.Success
        => dark ? "#3FB950" : "#2DA44E",
        SemanticTone.Caution
        => dark ? "#D6A531" : "#C89B14",
        SemanticTone.Critical
        => dark ? "#F85149" : "#D13438",
        _ => null
    };
}
