using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Components.Users;
namespace Lab.Desktop.Web.Components.Tour;

/// <summary>Assembles the onboarding tour's stop list from live inputs--the host's visitor
/// verdict, the welcome-page preference, and the gate's effective permissions--and hands
/// them to <see cref="ProgramTour"/>.</summary>
internal static class TourEntry
{
    /// <summary>
    /// Glyph for the tour's entry point, built from a private-use code point of the icon font.
    /// </summary>
    public static readonly string Glyph = char.ConvertFromUtf32(0xEBEC);

    /// <summary>The tour's stops for the given host, startup settings and gate; a missing
    /// settings service counts as the welcome page being off.</summary>
    public static IReadOnlyList<TourStop> StopsFor(
        WebHostOptions host, IStartupSettingsService? startup, WebCommandGate gate) =>
        ProgramTour.StopsFor(
            host.IsVisitorShowcase,
            startup?.Settings.ShowWelcomePage ?? false,
            gate.EffectivePermissions);
}
