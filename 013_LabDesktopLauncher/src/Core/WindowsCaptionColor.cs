using System;
using System.Runtime.InteropServices;

using Avalonia.Controls;
using Avalonia.Themes.Fluent;

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Launcher.Themes;

namespace Lab.Desktop.Launcher.Core;

/// <summary>Keeps the platform title bar in the appearance the shell is actually using.</summary>
/// <remarks>On Windows 11 and later, DWMWA_CAPTION_COLOR and DWMWA_TEXT_COLOR are set to fixed light or
/// dark values matching the effective theme. They are applied again when the window opens and whenever
/// the application's theme variant changes, until the window closes.</remarks>
internal static class WindowsCaptionColor
{
    /// <summary>
    /// The caption and text colour attributes are only attempted from this build onwards. Earlier
    /// systems are left with their default title bar.
    /// </summary>
    private const int FirstSupportedBuild = 22000;
    private const int DwmwaCaptionColor = 35;
    private const int DwmwaTextColor = 36;

    private const uint LightCaption = 15263976;
    private const uint DarkCaption = 1710618;
    private const uint LightText = 1710618;
    private const uint DarkText = 15987699;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref uint value, int size);

    public static void Follow(Window window)
    {
        // Each call re-reads the effective theme instead of capturing it, so every reapply
        // reflects the current variant.
        EventHandler reapply = (_, _) => Apply(window, ThemeManager.IsEffectiveLight());
        window.Opened += reapply;
        // Before the window opens its handle may not exist yet. In that case Apply returns
        // quietly, and the Opened handler covers it.
        Apply(window, ThemeManager.IsEffectiveLight());

        Avalonia.Application? app = Avalonia.Application.Current;
        if (app is not null)
        {
            app.ActualThemeVariantChanged += reapply;
            // Unsubscribing at close stops the application-level event from holding the closed
            // window and repainting its dead handle.
            window.Closed += (_, _) => app.ActualThemeVariantChanged -= reapply;
        }
    }

    public static void Apply(Window window, bool light)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, FirstSupportedBuild))
            return;

        Avalonia.Platform.IPlatformHandle? handle = window.TryGetPlatformHandle();
        if (handle is null || handle.Handle == IntPtr.Zero)
            return;

        Set(handle.Handle, DwmwaCaptionColor, light ? LightCaption : DarkCaption);
        Set(handle.Handle, DwmwaTextColor, light ? LightText : DarkText);
    }

    private static void Set(nint window, int attribute, uint colour)
    {
        try
        {
            uint value = colour;
            // A nonzero HRESULT means the attribute was refused. It is logged at Debug level and
            // the title bar keeps its system colours.
            int result = DwmSetWindowAttribute(window, attribute, ref value, sizeof(uint));
            if (result != 0)
                AppLog.For(Domain.Components.Communication.Primitives.LogSource.App).Debug(
                    "Window caption attribute {Attribute} was refused (0x{Result:X8}).",
                    attribute, result);
        }
        catch (Exception exception)
        {
            AppLog.For(Domain.Components.Communication.Primitives.LogSource.App).Debug(exception,
                "Window caption attribute {Attribute} could not be set.", attribute);
        }
    }
}
