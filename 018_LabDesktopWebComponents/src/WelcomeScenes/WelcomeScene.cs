using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.WelcomeScenes;

/// <summary>
/// The base of the welcome screen's animated scenes — the localised text, the session's number formats
/// and the placing rules they share.
/// </summary>
public abstract class WelcomeScene : ComponentBase
{
    [Inject]
    protected IStringLocalizer<WelcomeStrings> L { get; set; } = null!;

    [Inject]
    protected ILocalizationService Formats { get; set; } = null!;

    /// <summary>A rule that places a part of the machine, with an optional height and animation delay.</summary>
    protected static string At(double x, double y, double w, double? h = null, int delay = 0)
    {
        // Horizontal values are divided by 1.6 and vertical ones are not: x 80 gives left:50%,
        // while y 80 stays top:80%.
        var style = FormattableString.Invariant($"left:{x / 1.6:0.###}%;top:{y:0.###}%;width:{w / 1.6:0.###}%;");
        if (h.HasValue)
        {
            style += FormattableString.Invariant($"height:{h.Value:0.###}%;");
        }

        // A zero or negative delay writes nothing, leaving the stylesheet's own delay in force.
        if (delay > 0)
        {
            style += FormattableString.Invariant($"--wel-delay:{delay}ms;");
        }

        return style;
    }

    /// <summary>A bare delay, for a part that is positioned by a rule of its own.</summary>
    protected static string Delay(int delay) => FormattableString.Invariant($"--wel-delay:{delay}ms;");

    /// <summary>A number in the session's own industry notation.</summary>
    protected string Number(double value, int decimals) =>
        Formats?.FormatNumber(value, decimals) ?? value.ToString($"F{decimals}", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A number and its unit.</summary>
    protected string Reading(double value, int decimals, string unit) => Number(value, decimals) + " " + unit;

    /// <summary>A time of day today, in the session's own notation, for the machine that draws one.</summary>
    protected string TimeOfDay(int hour, int minute, int second)
    {
        // Only the date and offset come from now; a time that falls in a clock change may take an
        // offset it does not have.
        var now = DateTimeOffset.Now;
        return DateTimeReadout.Time(new DateTimeOffset(now.Year, now.Month, now.Day, hour, minute, second, now.Offset), Formats);
    }

    protected static string Glyph(int codePoint) => char.ConvertFromUtf32(codePoint);
}
