using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lab.Desktop.Application.Services.Settings;

/// <summary>
///     The interface's language catalogue and language resolution rules.
///     <para />
///     The interface-language setting is one short code (for example <c>fr</c> or
///     <c>pt-BR</c>). <c>en</c> is always a supported code and the fallback for any value that
///     cannot be resolved. <see cref="Pseudo" /> is accepted from
///     <see cref="OverrideVariableName" /> but is not a member of <see cref="Supported" />.
/// </summary>
public static class InterfaceLanguages
{
    /// <summary>
    ///     The environment variable that forces one language for a launch, irrespective of the
    ///     chosen language. Remove the variable to return to the chosen language.
    /// </summary>
    public const string OverrideVariableName = "GANTERLAB_UI_CULTURE";

    /// <summary>The source language and permanent fallback of every catalogue.</summary>
    public const string Canonical = "en";

    /// <summary>
    ///     The pseudo-localization culture. It is never a member of <see cref="Supported" />;
    ///     <see cref="Override" /> admits it on purpose so an environment override naming it is
    ///     not dropped as unsupported.
    /// </summary>
    public const string Pseudo = "qps-ploc";

    /// <summary>
    ///     The supported interface languages, in a deliberately stable order.
    /// </summary>
    public static readonly IReadOnlyList<string> Supported =
    [
        Canonical, "pt-BR", "de-DE", "fr", "fr-CA", "it-IT", "es", "es-MX", "zh-CN", "ja-JP", "ko-KR"
    ];

    /// <summary>Whether <paramref name="code" /> is one of the supported selector values.</summary>
    public static bool IsSupported(string code)
    {
        // The comparison ignores case, so "PT-br" counts as supported, yet the caller's own casing
        // is what gets passed on.
        return !string.IsNullOrWhiteSpace(code)
               && Supported.Any(supported => string.Equals(supported, code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    ///     The launch-override value, or <c>null</c> when none is present. A supported
    ///     language code or the <see cref="Pseudo" /> pseudo-culture are accepted. Any other value —
    ///     empty, whitespace, a culture name that matches no catalogue — resolves to absent.
    /// </summary>
    public static string Override
    {
        get
        {
            // This is read on every access, so a change to the variable made while running shows
            // up on the next read.
            var value = Environment.GetEnvironmentVariable(OverrideVariableName);
            if (string.IsNullOrWhiteSpace(value))
                return null;
            value = value.Trim();
            // The pseudo-culture is let through here on its own because IsSupported rejects it.
            return IsSupported(value) || string.Equals(value, Pseudo, StringComparison.OrdinalIgnoreCase)
                ? value
                : null;
        }
    }

    /// <summary>
    ///     Resolves the language precedence for a session: a non-empty
    ///     <paramref name="launchOverride" />, else <paramref name="stationLanguage" /> when it is
    ///     supported, else <see cref="Canonical" />.
    /// </summary>
    public static string Effective(string stationLanguage, string launchOverride)
    {
        // A launch override is not checked again here and wins as given; only the station language
        // has to pass IsSupported.
        return !string.IsNullOrEmpty(launchOverride)
            ? launchOverride
            : IsSupported(stationLanguage) ? stationLanguage : Canonical;
    }

    /// <summary>
    ///     The supported language matching the operating system's UI culture, or
    ///     <see cref="Canonical" /> when there is no usable match.
    /// </summary>
    public static string ForSystem()
    {
        return Match(CultureInfo.CurrentUICulture.Name);
    }

    /// <summary>
    ///     The supported selector value matching a culture name (case-
    ///     insensitively), else its language subtag, else <see cref="Canonical" />.
    /// </summary>
    public static string Match(string systemCulture)
    {
        if (string.IsNullOrWhiteSpace(systemCulture))
            return Canonical;
        // An exact name such as "fr-CA" is tried before the language-only match, so it does not
        // collapse to "fr".
        var exact = Supported.FirstOrDefault(supported =>
            string.Equals(supported, systemCulture, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;
        // For example "de-AT" has no exact entry, so its subtag "de" gives "de-DE", the first
        // entry with that subtag in list order; "es-AR" gives "es" in the same way.
        var language = systemCulture.Split('-')[0];
        return Supported.FirstOrDefault(supported =>
                   string.Equals(supported.Split('-')[0], language, StringComparison.OrdinalIgnoreCase))
               ?? Canonical;
    }

    /// <summary>
    ///     Applies a language as the current thread's and the default UI culture.
    /// </summary>
    public static void Apply(string code)
    {
        var culture = CultureFor(code);
        // The default is set as well as the current thread's value, so threads started later also
        // use this culture.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>
    ///     The language's own name with its first letter capitalized; an unknown code yields the
    ///     English name, and an empty name yields the code passed in.
    /// </summary>
    public static string NativeName(string code)
    {
        var name = CultureFor(code).NativeName;
        // Capitalizing with the invariant culture keeps the result the same whatever the current
        // culture is.
        return name.Length > 0 ? char.ToUpper(name[0], CultureInfo.InvariantCulture) + name[1..] : code;
    }

    private static CultureInfo CultureFor(string code)
    {
        try
        {
            // An unknown code throws CultureNotFoundException, and falls back to English, so Apply
            // and NativeName never fail because of a bad code.
            return CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.GetCultureInfo(Canonical);
        }
    }
}
