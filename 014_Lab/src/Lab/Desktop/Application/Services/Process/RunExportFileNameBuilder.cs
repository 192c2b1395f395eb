/*
 * Builds Windows-safe base file names for exported runs. Build joins the run's local start time
 * with its model, unit and procedure names; AppendDocumentName adds a document name;
 * BuildNameWithGuidSuffix adds part of a record id. Each text piece goes through
 * TruncateReplacingInvalidRunes, which turns forbidden characters into '-', collapses whitespace
 * and caps the length in UTF-16 units without splitting surrogate pairs. GetFullName finishes both
 * public builders with the 180-unit cap, a "run" fallback and a '_' prefix for reserved device
 * names.
 */
using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Settings.Primitives;

namespace Lab.Desktop.Application.Services.Process;

public static class RunExportFileNameBuilder
{
    /// <summary>
    /// The cap counts UTF-16 code units, not characters, so a surrogate pair uses two.
    /// </summary>
    public const int MaxBaseNameLength = 180;

    private const int DocumentNameMaxLength = 48;

    private static readonly char[] TrimCharacters = [' ', '.'];

    public static string Build(
        DaqHistory history,
        DateFormat dateFormat,
        TimeFormat timeFormat,
        TimeZoneInfo? localTimeZone = null)
    {
        ArgumentNullException.ThrowIfNull(history);

        // A null zone uses the machine's local zone; passing one pins the result to that zone.
        var localStartTime = TimeZoneInfo.ConvertTime(
            history.StartedAt,
            localTimeZone ?? TimeZoneInfo.Local);
        var datePattern = dateFormat switch
        {
            DateFormat.MonthDayYear => "MM-dd-yyyy",
            DateFormat.YearMonthDay => "yyyy-MM-dd",
            _ => "dd-MM-yyyy"
        };
        // Hyphens replace colons because ':' is invalid in Windows file names; with the invariant
        // culture, "tt" gives AM or PM.
        var timePattern = timeFormat == TimeFormat.TwelveHour ? "hh-mm-ss tt" : "HH-mm-ss";

        var segments = new List<string>(4)
        {
            localStartTime.ToString($"{datePattern} {timePattern}", CultureInfo.InvariantCulture)
        };
        // Missing, blank or fully stripped names add no segment, so no empty " -  - " pieces
        // appear.
        AppendSegment(segments, history.ModelName);
        AppendSegment(segments, history.UnitName);
        AppendSegment(segments, history.ProcedureName);

        // The time segment is not sanitized on its own; GetFullName re-sanitizes and caps the
        // joined string.
        return GetFullName(string.Join(" - ", segments), "run");
    }

    public static string AppendDocumentName(string baseName, string documentName)
    {
        var sanitizedDocumentName = SanitizeDocumentName(documentName);
        if (sanitizedDocumentName.Length == 0)
        {
            return baseName;
        }

        var suffix = $" - {sanitizedDocumentName}";
        // A 48-unit document name makes a 51-unit suffix, which leaves 129 units for the base
        // name.
        var prefixLimit = MaxBaseNameLength - suffix.Length;
        // Trimming trailing dots and spaces keeps the join point from ending in a form Windows
        // strips from names.
        var candidate = TruncateToLength(baseName, prefixLimit).TrimEnd(TrimCharacters);
        if (string.IsNullOrWhiteSpace(candidate))
        {
            candidate = "run";
        }

        return GetFullName(candidate + suffix, "run");
    }

    public static string SanitizeDocumentName(string? value)
    {
        return TruncateReplacingInvalidRunes(value, DocumentNameMaxLength);
    }

    /// <summary>
    /// Appends the leading characters of a run's identity to the name, shortening the name so the
    /// result stays within <see cref="MaxBaseNameLength"/>.
    /// </summary>
    internal static string BuildNameWithGuidSuffix(
        string fullName,
        Guid recordId,
        int identityLength)
    {
        // The "N" form has exactly 32 hex digits, so clamping keeps the slice in range; for
        // example, 12 gives a 13-unit suffix and a 167-unit prefix limit.
        identityLength = Math.Clamp(identityLength, 8, 32);
        var suffix = "-" + recordId.ToString("N", CultureInfo.InvariantCulture)[..identityLength];
        var prefixLimit = MaxBaseNameLength - suffix.Length;
        var prefix = TruncateToLength(fullName, prefixLimit)
            .TrimEnd(TrimCharacters);
        if (string.IsNullOrWhiteSpace(prefix))
        {
            prefix = "run";
        }

        return prefix + suffix;
    }

    private static void AppendSegment(ICollection<string> segments, string? value)
    {
        var sanitized = SanitizeDocumentName(value);
        if (sanitized.Length > 0)
        {
            segments.Add(sanitized);
        }
    }

    private static string GetFullName(string? value, string fallback)
    {
        var sanitized = TruncateReplacingInvalidRunes(value, MaxBaseNameLength);
        // "." and ".." name the current and parent directories, so they cannot be used as file
        // names.
        if (sanitized.Length == 0 || sanitized == "." || sanitized == "..")
        {
            sanitized = fallback;
        }

        if (IsWindowsReservedName(sanitized))
        {
            sanitized = "_" + sanitized;
        }

        // Prepending "_" can push the name past the cap, so truncate and trim again.
        return TruncateToLength(sanitized, MaxBaseNameLength).TrimEnd(TrimCharacters);
    }

    // Control characters are below space, so this check also covers the C0 range.
    private static bool IsWindowsInvalidRune(Rune rune)
    {
        if (rune.Value < 32)
        {
            return true;
        }

        return rune.Value switch
        {
            '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|' => true,
            _ => false
        };
    }

    private static bool IsWindowsReservedName(string name)
    {
        // Only the part before the first dot is checked, with trailing dots and spaces removed, so
        // "con.txt" and "NUL " both count as reserved.
        var stem = name.Split('.', 2)[0].TrimEnd(TrimCharacters);
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only COM1–COM9 and LPT1–LPT9 match; "COM0" and "COM10" pass.
        if (stem.Length == 4)
        {
            if (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
            {
                var deviceNumber = stem[3];
                if (deviceNumber is >= '1' and <= '9')
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static string TruncateToLength(string value, int maxUtf16Length)
    {
        if (value.Length <= maxUtf16Length)
        {
            return value;
        }

        var builder = new StringBuilder(maxUtf16Length);
        // The loop stops at the first rune that would cross the limit, so a surrogate pair is
        // never split; the result can be one unit short.
        foreach (var rune in value.EnumerateRunes())
        {
            if (builder.Length + rune.Utf16SequenceLength > maxUtf16Length)
            {
                break;
            }

            builder.Append(rune);
        }

        return builder.ToString();
    }

    private static string TruncateReplacingInvalidRunes(string? value, int maxUtf16Length)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The loop goes rune by rune so that surrogate pairs count as whole units.
        var builder = new StringBuilder(Math.Min(value.Length, maxUtf16Length));
        foreach (var rune in value.EnumerateRunes())
        {
            if (IsWindowsInvalidRune(rune))
            {
                // For example, "a: b" becomes "a- b": ':' becomes '-', and the space is still
                // added because the previous character is '-', not ' '.
                AppendSpace(builder, '-', maxUtf16Length);
            }
            else if (Rune.IsWhiteSpace(rune))
            {
                AppendSpace(builder, ' ', maxUtf16Length);
            }
            else if (builder.Length + rune.Utf16SequenceLength <= maxUtf16Length)
            {
                builder.Append(rune);
            }

            if (builder.Length >= maxUtf16Length)
            {
                break;
            }
        }

        return builder.ToString().Trim().TrimEnd(TrimCharacters);
    }

    private static void AppendSpace(
        StringBuilder builder,
        char character,
        int maxUtf16Length)
    {
        // Separators are never leading, never past the cap, and never repeated back to back.
        if (builder.Length > 0 && builder.Length < maxUtf16Length && builder[^1] != character)
        {
            builder.Append(character);
        }
    }
}
