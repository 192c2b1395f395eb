/*
 * Reads markdown legal texts embedded as manifest resources under a "legal/" prefix and turns them
 * into plain text. LoadRaw tries the culture's language folder first and then falls back to
 * English. LoadPlainText strips the leading front matter and flattens simple markdown, or returns
 * a localized or fixed message when no resource exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Lab.Desktop.Application.Services.Settings;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Legal;

/// <summary>Loads embedded legal sources.</summary>
public static partial class DesktopLegalDocuments
{
    private static readonly Assembly ResourceAssembly = typeof(DesktopLegalDocuments).Assembly;
    /// <summary>
    /// Maps each resource name, with backslashes turned into slashes, to its real name, ignoring
    /// case; for example "legal\en\terms.md" becomes the key "legal/en/terms.md". Two names that
    /// normalize to the same key make ToDictionary throw during type initialization.
    /// </summary>
    private static readonly Dictionary<string, string> ResourceNames = ResourceAssembly.GetManifestResourceNames()
        .Where(name => name.Replace('\\', '/').StartsWith("legal/", StringComparison.Ordinal))
        .ToDictionary(name => name.Replace('\\', '/'), name => name, StringComparer.OrdinalIgnoreCase);
    private const string DefaultLanguage = "en";

    /// <summary>
    /// The first candidate path that exists wins; null means neither the language file nor the
    /// English fallback is embedded.
    /// </summary>
    public static string LoadRaw(string slug, string culture)
    {
        foreach (string text in DesktopLegalDocuments.CandidatePaths(slug, culture))
        {
            string resourceName;
            if (DesktopLegalDocuments.ResourceNames.TryGetValue(text, out resourceName))
            {
                using (Stream stream = DesktopLegalDocuments.ResourceAssembly.GetManifestResourceStream(resourceName))
                {
                    using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }
        return null;
    }

    public static string LoadPlainText(string slug, string culture, IStringLocalizer text = null)
    {
        string text2 = DesktopLegalDocuments.LoadRaw(slug, culture);
        string result;
        if (text2 == null)
        {
            // With no localizer, or a null localized value, the fixed English sentence below is
            // used.
            string? value = text != null ? text["Legal_CouldNotLoad"].Value : null;
            if (value == null)
            {
                return "The legal document could not be loaded. Exit and contact the software provider.";
            }
            result = value;
        }
        else
        {
            result = DesktopLegalDocuments.ToPlainText(DesktopLegalDocuments.StripFrontMatter(text2));
        }
        return result;
    }

    /// <summary>
    /// For example, if Match returns "de", the paths are legal/de/terms.md and then
    /// legal/en/terms.md; for "en", only one path is yielded.
    /// </summary>
    private static IEnumerable<string> CandidatePaths(string slug, string culture)
    {
        string language = InterfaceLanguages.Match(culture);
        yield return $"legal/{language}/{slug}.md";
        if (!string.Equals(language, DesktopLegalDocuments.DefaultLanguage, StringComparison.OrdinalIgnoreCase))
        {
            yield return $"legal/{DesktopLegalDocuments.DefaultLanguage}/{slug}.md";
        }
    }

    /// <summary>
    /// Front matter counts only when the text begins with "---"; for example "---\ntitle:
    /// x\n---\nBody" becomes "Body". Without a closing marker the text is returned unchanged.
    /// </summary>
    private static string StripFrontMatter(string c)
    {
        if (!c.StartsWith("---", StringComparison.Ordinal))
        {
            return c;
        }
        var f = c.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (f >= 0)
        {
            // Skips the four characters of "\n---" and then any line breaks that follow the
            // marker.
            return c.Substring(f + 4).TrimStart(new char[]
            {
                '\r',
                '\n'
            });
        }
        return c;
    }

    /// <summary>
    /// Steps run in order: heading markers are removed, links become "text (target)", quote markers
    /// are removed, then every "**" and every underscore are deleted, including underscores inside
    /// words and link targets.
    /// </summary>
    private static string ToPlainText(string c)
    {
        string text = DesktopLegalDocuments.HeadingRegex().Replace(c, string.Empty);
        text = DesktopLegalDocuments.LinkRegex().Replace(text, match => match.Groups[1].Value + " (" + DesktopLegalDocuments.ToAbsoluteUrl(match.Groups[2].Value) + ")");
        text = DesktopLegalDocuments.BlockquoteRegex().Replace(text, string.Empty);
        return text.Replace("**", string.Empty, StringComparison.Ordinal).Replace("_", string.Empty, StringComparison.Ordinal);
    }

    private static string ToAbsoluteUrl(string c)
    {
        // Only targets starting with "/" are prefixed with the site base; other targets are kept
        // as written.
        if (!c.StartsWith('/'))
        {
            return c;
        }
        return "https://www.quadatro.com" + c;
    }

    [GeneratedRegex("(?m)^#{1,6}\\s+")]
    private static partial Regex HeadingRegex();

    [GeneratedRegex("\\[([^\\]]+)\\]\\(([^)]+)\\)")]
    private static partial Regex LinkRegex();

    [GeneratedRegex("(?m)^>\\s?")]
    private static partial Regex BlockquoteRegex();
}
