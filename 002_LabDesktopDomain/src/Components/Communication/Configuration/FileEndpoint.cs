using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// A file device location: a <c>file://</c> address
/// (see <c>Docs/REQUIREMENTS.md</c>, "Device Types").
/// </summary>
/// <remarks>
/// <para>
/// The address is always written in full, in a fixed token order. Reading is
/// <see cref="Parse"/> and writing is <see cref="ToString"/>, always over this
/// type.
/// </para>
/// <para>
/// The mode and the value tokens have no fallback: a token outside their known
/// sets makes the whole address fail to parse. Keys are matched ordinally, the
/// mode and the values case-insensitively. Every self-consistency rule below is
/// re-checked by <see cref="Check(Device)"/>.
/// </para>
/// <para>
/// <b>Writability is derived, not stored</b>: <see cref="For"/> allows writes
/// only for a <c>single</c> device whose writing flag is set, and
/// <see cref="Check(Device)"/> reports a writing <c>inbox</c> device as a fault.
/// </para>
/// </remarks>
/// <example>
/// What the tokens mean. Every expression below holds:
/// <code>
/// string removed = FileEndpoint.Typed(@"C:\exchange\outbox", "RemovedContract.csv",
///     FileDeviceMode.SingleFile, FileContentFormat.Delimited).ToString();
/// // file://single?folder=C%3A%5Cexchange%5Coutbox&amp;name=RemovedContract.csv&amp;format=delimited
/// 
/// string inward = FileEndpoint.Typed(
///     @"\\server\exchange\smarthouse\incoming", "{DateTime.Now:HH-mm-ss}.json",
///     FileDeviceMode.Inbox, FileContentFormat.Json)
///     .ToString();
/// // file://inbox?folder=%5C%5Cserver%5Cexchange%5Csmarthouse%5Cincoming&amp;name=%7BDateTime.Now%3AHH-mm-ss%7D.json&amp;format=json
/// // UNC has no drive colon; '{' '}' ':' and '\\' escaped, a device which
/// // never writes carries NO writes token (omitted, not writes=0)
/// </code>
/// </example>
public sealed class FileEndpoint
{
    /// <summary>
    /// URI scheme of the file device method
    /// (<c>Docs/REQUIREMENTS.md</c>, "Device Types").
    /// </summary>
    public const string Scheme = "file";

    /// <summary>
    /// Sub-folder name of a device's <c>Processed</c> archive. The fixed suffix of
    /// <see cref="ProcessedFolder"/>.
    /// </summary>
    public const string ProcessedFolderName = "Processed";

    /// <summary>
    /// The default line, counted from 1, a header sits on: <c>1</c> treats the
    /// first line as columns and <c>0</c> means there are none.
    /// </summary>
    public const int DefaultHeaderRow = 1;

    /// <summary>
    /// Largest <see cref="HeaderRow"/> <see cref="Check(Device)"/> accepts for
    /// delimited content.
    /// </summary>
    public const int MaximumHeaderRow = 1000;

    /// <summary>
    /// These tokens are both written by ToString and matched by Parse, so changing one breaks
    /// reading of previously stored addresses.
    /// </summary>
    private const string SingleToken = "single";
    private const string InboxToken = "inbox";

    /// <summary>
    /// The folder; <c>\\server\share\...</c> or <c>C:\...</c>, backslashes intact.
    /// </summary>
    /// <remarks>
    /// Characters the address cannot carry raw are escaped only where
    /// <see cref="ToString"/> writes it and unescaped where <see cref="Parse"/>
    /// reads it. <c>Folder</c>, <see cref="Name"/> and <see cref="HeaderText"/>
    /// may be empty — that is awaiting (<see cref="AwaitsFolder"/>,
    /// <see cref="AwaitsName"/>, <see cref="Awaits"/>).
    /// </remarks>
    public string Folder { get; private init; } = string.Empty;

    /// <summary>
    /// The name; plain, a <c>*</c>/<c>?</c> pattern, an extension token, or one
    /// carrying <c>{PathElement}</c> placeholders.
    /// </summary>
    public string Name { get; private init; } = string.Empty;

    /// <summary>
    /// Instances come only from For, Typed, WithHeaderRow and Parse, which all trim or decode the
    /// folder and name first.
    /// </summary>
    private FileEndpoint()
    {
    }

    /// <summary>The parsed form's <c>single</c>/<c>inbox</c> token.</summary>
    public FileDeviceMode Mode { get; private init; }

    /// <summary>Written or collected serialization.</summary>
    /// <remarks>Parsed; the form's <c>format</c>.</remarks>
    public FileContentFormat Format { get; private init; }

    /// <remarks>Parsed; the form's <c>encoding</c>.</remarks>
    public FileTextEncoding Encoding { get; private init; }

    /// <remarks>
    /// Parsed; <c>separator=</c>, written for delimited fields only.
    /// </remarks>
    public FileFieldSeparator Separator { get; private init; }

    /// <remarks>Parsed; <c>decimal=</c>, <see cref="Separator"/>'s counterpart.</remarks>
    public FileDecimalSeparator Decimal { get; private init; }

    /// <summary>Whether messages may be written.</summary>
    public bool AllowsWrites { get; private init; }

    /// <summary>The line, counted from 1, a column header sits on.</summary>
    /// <remarks>
    /// Parsed; <c>0</c> means none (<see cref="DefaultHeaderRow"/>). The form's
    /// <c>header</c> token.
    /// </remarks>
    public int HeaderRow { get; private init; } = DefaultHeaderRow;

    /// <summary>
    /// What a written file begins with; empty for no header or a device that
    /// does not write.
    /// </summary>
    public string HeaderText { get; private init; } = string.Empty;

    /// <summary>Ending of every written line; <see cref="FileLineEnd.Automatic"/>
    /// when the device never writes.</summary>
    public FileLineEnd LineEnd { get; private init; }

    /// <summary>The <c>Processed</c> archive below <see cref="Folder"/>.</summary>
    public string ProcessedFolder =>
        Path.Combine(this.Folder, ProcessedFolderName);

    /// <summary>
    /// The endpoint has no folder yet.
    /// </summary>
    public static bool AwaitsFolder(string folder) => string.IsNullOrWhiteSpace(folder);

    /// <summary>
    /// The endpoint can already be saved but cannot search for messages yet —
    /// <see cref="AwaitsFolder"/> or <see cref="AwaitsName"/>.
    /// </summary>
    public static bool Awaits(string folder, string name) =>
        AwaitsFolder(folder) || AwaitsName(name);

    /// <summary>
    /// The endpoint has no name yet.
    /// </summary>
    public static bool AwaitsName(string name) => string.IsNullOrWhiteSpace(name);

    /// <summary>
    /// Why <paramref name="device"/>'s file settings are inconsistent, or
    /// <see cref="FileDeviceFault.None"/>.
    /// </summary>
    public static FileDeviceFault Check(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // The columns are passed raw, so FileWrites is judged as stored and not as For would
        // derive it.
        return Check(
            device.FileFolder,
            device.FileName,
            device.FileDeviceMode,
            device.FileFormat,
            device.FileHeaderRow,
            device.FileWrites,
            device.FileHeaderText);
    }

    /// <summary>Why the given file settings are inconsistent, or
    /// <see cref="FileDeviceFault.None"/>.</summary>
    /// <remarks>
    /// Takes the raw values, never a <see cref="FileEndpoint"/>, so settings
    /// still being edited can be checked.
    /// </remarks>
    public static FileDeviceFault Check(
        string? folder,
        string? name,
        FileDeviceMode mode,
        FileContentFormat format,
        int headerRow,
        bool writes,
        string? headerText)
    {
        // Awaiting is not invalid: a blank folder or name is not judged yet.
        // The folder is judged first.
        if (!AwaitsFolder(folder))
        {
            // The non-null assertion holds because AwaitsFolder has just returned false, and it is
            // true for null.
            var folderFailure = CheckFolder(folder!);

            if (folderFailure != FileDeviceFault.None)
            {
                return folderFailure;
            }
        }

        if (!AwaitsName(name))
        {
            // The mode is passed along, so the same name can be judged differently for single and
            // inbox devices.
            var nameFailure = FileNamePattern.Check(name, mode);

            if (nameFailure != FileDeviceFault.None)
            {
                return nameFailure;
            }
        }

        // 0 means no header; the row is only judged for delimited content.
        var headerRowOutOfRange =
            format == FileContentFormat.Delimited
            && (headerRow < 0 || headerRow > MaximumHeaderRow);

        if (headerRowOutOfRange)
        {
            return FileDeviceFault.HeaderRowOutOfRange;
        }

        // Parse and For differ here: For drops writes for an inbox device, but the raw columns
        // checked here may still carry the flag.
        if (writes && mode == FileDeviceMode.Inbox)
        {
            return FileDeviceFault.WritesInInbox;
        }

        // A header is written as one line, so a line break in its text would
        // split it. Writing devices only.
        var headerTextMultiline =
            writes
            && headerText is not null
            && headerText.Length > 0
            && headerText.AsSpan().IndexOfAny('\r', '\n') >= 0;

        // The checks run in a fixed order and only the first fault is reported. A device with a
        // bad folder and a multiline header reports only the folder.
        return headerTextMultiline
            ? FileDeviceFault.HeaderTextHasLineBreak
            : FileDeviceFault.None;
    }

    /// <summary>
    /// Why <paramref name="folder"/> cannot be a device's folder, or
    /// <see cref="FileDeviceFault.None"/> — text only, no filesystem access.
    /// Empty and relative paths are not absolute; device-namespace prefixes,
    /// characters Windows refuses and UNC paths without a share are invalid.
    /// </summary>
    public static FileDeviceFault CheckFolder(string folder)
    {
        var trimmed = folder?.Trim() ?? string.Empty;

        // A null folder and a whitespace-only folder both land here after trimming.
        if (trimmed.Length == 0)
        {
            return FileDeviceFault.FolderNotAbsolute;
        }

        // Device-namespace paths (\\?\, \\.\) bypass path normalisation and can
        // name devices rather than folders.
        if (trimmed.StartsWith(@"\\?\", StringComparison.Ordinal)
            || trimmed.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            // These prefixes are checked before IsPathFullyQualified, because such paths count as
            // fully qualified and would otherwise pass.
            return FileDeviceFault.FolderInvalid;
        }

        // Text only; the file system is not consulted.
        if (!Path.IsPathFullyQualified(trimmed))
        {
            return FileDeviceFault.FolderNotAbsolute;
        }

        // Characters Windows refuses in a path.
        for (var i = 0; i < trimmed.Length; i++)
        {
            // The drive colon after the letter is the one legitimate colon.
            var character = trimmed[i];

            // Characters below space are control characters. A colon is allowed only at index 1:
            // "C:\data" passes, but "C:\data:x" and any UNC path containing a colon fail.
            if (character < ' '
                || character is '"' or '*' or '<' or '>' or '?' or '|'
                || (character == ':' && i != 1))
            {
                return FileDeviceFault.FolderInvalid;
            }
        }

        // A UNC path needs a host and a share (\\host\share).
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // Both separators count, and empty segments are dropped. "\\host" gives one segment
            // and fails, while "\\host\share" and "\\host/share" give two and pass.
            var segments = trimmed[2..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

            if (segments.Length < 2)
            {
                return FileDeviceFault.FolderInvalid;
            }
        }

        return FileDeviceFault.None;
    }

    /// <summary>The endpoint described by <paramref name="device"/>'s columns.</summary>
    /// <remarks>
    /// Writes are allowed only for a <c>single</c> device whose writing flag is
    /// set; otherwise the header text is empty and the line end automatic.
    /// </remarks>
    public static FileEndpoint For(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // AllowsWrites is derived here: an inbox device with FileWrites set still gets false, an
        // empty header text and an automatic line end.
        var writes = device.FileWrites && device.FileDeviceMode == FileDeviceMode.SingleFile;

        return new FileEndpoint
        {
            Mode = device.FileDeviceMode,
            Folder = device.FileFolder?.Trim() ?? string.Empty,
            Name = device.FileName?.Trim() ?? string.Empty,
            Format = device.FileFormat,
            Encoding = device.FileEncoding,
            Separator = device.FileSeparator,
            Decimal = device.FileDecimal,
            HeaderRow = device.FileHeaderRow,
            AllowsWrites = writes,
            HeaderText = writes ? device.FileHeaderText ?? string.Empty : string.Empty,
            LineEnd = writes ? device.FileLineEnd : FileLineEnd.Automatic,
        };
    }

    /// <summary>An endpoint built from typed values, every other setting at its
    /// default.</summary>
    public static FileEndpoint Typed(
        string folder,
        string name,
        FileDeviceMode mode,
        FileContentFormat format,
        int headerRow = DefaultHeaderRow)
    {
        // Encoding, separator, decimal and line end take their enum defaults. AllowsWrites stays
        // false and the header text stays empty, so a typed endpoint never writes.
        return new FileEndpoint
        {
            Mode = mode,
            Folder = folder?.Trim() ?? string.Empty,
            Name = name?.Trim() ?? string.Empty,
            Format = format,
            HeaderRow = headerRow,
        };
    }

    /// <summary>This endpoint with another <see cref="HeaderRow"/>.</summary>
    public FileEndpoint WithHeaderRow(int headerRow)
    {
        // Every setting is copied unchanged apart from HeaderRow; the row is not range-checked
        // here.
        return new FileEndpoint
        {
            Mode = this.Mode,
            Folder = this.Folder,
            Name = this.Name,
            Format = this.Format,
            Encoding = this.Encoding,
            Separator = this.Separator,
            Decimal = this.Decimal,
            HeaderRow = headerRow,
            AllowsWrites = this.AllowsWrites,
            HeaderText = this.HeaderText,
            LineEnd = this.LineEnd,
        };
    }

    /// <summary>Parses a <c>file://</c> address (<c>Docs/REQUIREMENTS.md</c>,
    /// "Device Types").</summary>
    /// <returns>The endpoint, or <see langword="null"/> when the address is
    /// not a file address, is ill-formed or carries an unknown token.</returns>
    /// <remarks>
    /// Values are percent-decoded, tokens are order-free, and absent tokens take
    /// their defaults. Header text and line end are read only when
    /// <c>writes=1</c>. <see cref="Check(Device)"/> is the complete
    /// self-consistency check.
    /// </remarks>
    public static FileEndpoint? Parse(string? address)
    {
        // Surrounding whitespace is ignored; the scheme and the mode are matched
        // case-insensitively.
        var value = address?.Trim() ?? string.Empty;
        const string scheme = Scheme + "://";

        if (!value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var body = value[scheme.Length..];

        // Mode is the first token: a missing or unknown one fails the parse.
        var queryIndex = body.IndexOf('?');
        var modeToken = queryIndex < 0 ? body : body[..queryIndex];
        FileDeviceMode mode;

        // Lower-casing before the switch makes "SINGLE" and "Inbox" match, while the tokens are
        // always written lower-case.
        switch (modeToken.ToLowerInvariant())
        {
            case SingleToken:
                mode = FileDeviceMode.SingleFile;
                break;
            case InboxToken:
                mode = FileDeviceMode.Inbox;
                break;
            default:
                return null;
        }

        // Query keys split on '&' and '=' exactly as composed here; every value
        // is percent-decoded while it is assigned.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        // With no query, every value keeps its default.
        if (queryIndex >= 0)
        {
            // RemoveEmptyEntries lets stray separators such as "&&" or a trailing '&' pass without
            // failing the parse.
            foreach (var pair in body[(queryIndex + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equalsIndex = pair.IndexOf('=');

                // '=' at position 0 or missing altogether — ill-formed (null).
                if (equalsIndex <= 0)
                {
                    // This rejects both "=x" (empty key) and a bare "folder" with no '='. Either
                    // makes the whole address null rather than skipping the pair.
                    return null;
                }

                // A repeated key overwrites the earlier one, so the last occurrence wins. Only the
                // value is percent-decoded; keys are compared exactly as written and
                // case-sensitively, so "Folder=" is not "folder=". An empty value such as "name="
                // is kept as an empty string.
                values[pair[..equalsIndex]] = Uri.UnescapeDataString(pair[(equalsIndex + 1)..]);
            }
        }

        // Each value token falls back to its default when absent and fails the
        // parse when unknown.
        if (!TryToken(values, "format", FormatTokens, FileContentFormat.Delimited, out var format)
            || !TryToken(values, "encoding", EncodingTokens, FileTextEncoding.Automatic, out var encoding)
            || !TryToken(values, "separator", SeparatorTokens, FileFieldSeparator.Automatic, out var separator)
            || !TryToken(values, "decimal", DecimalTokens, FileDecimalSeparator.Automatic, out var decimalMark)
            || !TryToken(values, "lineEnd", LineEndTokens, FileLineEnd.Automatic, out var lineEnd))
        {
            // One unknown value token fails the whole parse, even when every other token is valid.
            return null;
        }

        // header= is a non-negative number; anything else fails the parse.
        var headerRow = DefaultHeaderRow;

        // NumberStyles.None rejects a sign, whitespace and thousands separators, so "-1", " 2" and
        // "+3" fail, as does a number too large for int. An in-range but large value such as
        // "5000" still parses; only Check judges it against MaximumHeaderRow.
        if (values.TryGetValue("header", out var headerRowText)
            && !int.TryParse(
                headerRowText,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out headerRow))
        {
            return null;
        }

        // writes=1 turns writing on; any other value or none leaves it off.
        var writes = values.TryGetValue("writes", out var writesToken) && writesToken == "1";

        var result = new FileEndpoint
        {
            Mode = mode,
            Folder = values.GetValueOrDefault("folder") ?? string.Empty,
            Name = values.GetValueOrDefault("name") ?? string.Empty,
            Format = format,
            Encoding = encoding,
            Separator = separator,
            Decimal = decimalMark,
            HeaderRow = headerRow,
            AllowsWrites = writes,
            HeaderText = writes ? values.GetValueOrDefault("headerText") ?? string.Empty : string.Empty,
            LineEnd = writes ? lineEnd : FileLineEnd.Automatic,
        };

        return result;
    }

    /// <summary>Writes this endpoint's settings back onto
    /// <paramref name="device"/>; an empty folder, name or header text is
    /// stored as <see langword="null"/>.</summary>
    public void ApplyTo(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Every column is overwritten, including the writing settings, which For has already
        // cleared for a non-writing device.
        device.FileDeviceMode = this.Mode;

        // Empty becomes null: an awaiting location is null in the settings.
        device.FileFolder = this.Folder.Length == 0 ? null : this.Folder;
        device.FileName = this.Name.Length == 0 ? null : this.Name;
        device.FileFormat = this.Format;
        device.FileEncoding = this.Encoding;
        device.FileSeparator = this.Separator;
        device.FileDecimal = this.Decimal;
        device.FileHeaderRow = this.HeaderRow;
        device.FileWrites = this.AllowsWrites;
        // Empty header text is stored as null, the same as the folder and the name above.
        device.FileHeaderText = this.HeaderText.Length == 0 ? null : this.HeaderText;
        device.FileLineEnd = this.LineEnd;
    }

    /// <summary>
    /// The same location, read by both — the same mode, names compared
    /// case-insensitively, folders by their full path.
    /// </summary>
    public bool ReadsSameFilesAs(FileEndpoint other)
    {
        // A null other throws rather than comparing as unequal.
        ArgumentNullException.ThrowIfNull(other);

        // Folders compare by full path without a trailing separator; an
        // unresolvable spelling (illegal characters) compares as itself.
        return this.Mode == other.Mode
            && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizedFolder(this.Folder), NormalizedFolder(other.Folder), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Serializes back to the canonical location —
    /// <see cref="Parse"/> of the result yields an equal endpoint
    /// (<c>Docs/REQUIREMENTS.md</c>, "Device Types").
    /// </summary>
    /// <remarks>
    /// Folder, name and format always appear; every other token is written only
    /// when it differs from its default, which <see cref="Parse"/> restores. The
    /// order is fixed for canonical text, not for reading.
    /// </remarks>
    public override string ToString()
    {
        // Folder, name and format are always present, even when empty, so an awaiting endpoint
        // still round-trips.
        var builder = new List<string>
        {
            "folder=" + Uri.EscapeDataString(this.Folder),
            "name=" + Uri.EscapeDataString(this.Name),
            "format=" + Token(FormatTokens, this.Format),
        };

        // Automatic is the default and is omitted; every other value is written.
        if (this.Encoding != FileTextEncoding.Automatic)
        {
            builder.Add("encoding=" + Token(EncodingTokens, this.Encoding));
        }

        // The separator is emitted only for delimited content, but Parse accepts it for any
        // format.
        if (this.Format == FileContentFormat.Delimited && this.Separator != FileFieldSeparator.Automatic)
        {
            builder.Add("separator=" + Token(SeparatorTokens, this.Separator));
        }

        if (this.Decimal != FileDecimalSeparator.Automatic)
        {
            builder.Add("decimal=" + Token(DecimalTokens, this.Decimal));
        }

        // 1 is the default; only delimited content carries a header row.
        if (this.Format == FileContentFormat.Delimited && this.HeaderRow != DefaultHeaderRow)
        {
            // Invariant culture keeps the digits plain, matching the invariant parse in Parse.
            builder.Add("header=" + this.HeaderRow.ToString(CultureInfo.InvariantCulture));
        }

        // Writing settings are written only for a device that writes.
        if (this.AllowsWrites)
        {
            builder.Add("writes=1");

            // Omitted while empty.
            if (this.HeaderText.Length > 0)
            {
                // Escaping keeps '&', '=' and '%' inside the header text from being read as
                // address syntax.
                builder.Add("headerText=" + Uri.EscapeDataString(this.HeaderText));
            }

            // Non-default only, same reason as encoding above.
            if (this.LineEnd != FileLineEnd.Automatic)
            {
                builder.Add("lineEnd=" + Token(LineEndTokens, this.LineEnd));
            }
        }

        // Any mode other than Inbox is written as "single".
        var modeToken = this.Mode == FileDeviceMode.Inbox ? InboxToken : SingleToken;

        // The mode always comes first and the query keys follow in the fixed order built above, so
        // equal endpoints give identical text.
        return $"{Scheme}://{modeToken}?{string.Join('&', builder)}";
    }

    /// <summary>The address token of <paramref name="format"/> —
    /// <c>delimited</c>, <c>text</c>, <c>json</c> or <c>xml</c>, always
    /// lower-case, read back by <see cref="Parse"/>.</summary>
    public static string FormatToken(FileContentFormat format) => Token(FormatTokens, format);

    /// <summary>The address token of each value.</summary>
    private static readonly (FileContentFormat Format, string Token)[] FormatTokens =
    [
        (FileContentFormat.Delimited, "delimited"),
        (FileContentFormat.Text, "text"),
        (FileContentFormat.Json, "json"),
        (FileContentFormat.Xml, "xml"),
    ];

    /// <summary>
    /// Each table maps one enum value to one lower-case token. Parse matches tokens
    /// case-insensitively and ToString writes them exactly as listed here.
    /// </summary>
    private static readonly (FileTextEncoding Encoding, string Token)[] EncodingTokens =
    [
        (FileTextEncoding.Automatic, "auto"),
        (FileTextEncoding.Utf8, "utf8"),
        (FileTextEncoding.Windows1252, "windows1252"),
    ];

    private static readonly (FileFieldSeparator Separator, string Token)[] SeparatorTokens =
    [
        (FileFieldSeparator.Automatic, "auto"),
        (FileFieldSeparator.Semicolon, "semicolon"),
        (FileFieldSeparator.Comma, "comma"),
        (FileFieldSeparator.Tab, "tab"),
    ];

    private static readonly (FileDecimalSeparator Decimal, string Token)[] DecimalTokens =
    [
        (FileDecimalSeparator.Automatic, "auto"),
        (FileDecimalSeparator.Point, "point"),
        (FileDecimalSeparator.Comma, "comma"),
    ];

    private static readonly (FileLineEnd LineEnd, string Token)[] LineEndTokens =
    [
        (FileLineEnd.Automatic, "auto"),
        (FileLineEnd.CrLf, "crlf"),
        (FileLineEnd.Lf, "lf"),
    ];

    /// <summary>
    /// First throws InvalidOperationException when the value has no entry in the table, such as an
    /// enum value cast from an undefined number. Every enum member added needs a row here, or
    /// ToString and FormatToken throw.
    /// </summary>
    private static string Token<T>((T Value, string Token)[] tokens, T value)
        where T : struct, Enum =>
        tokens.First(entry => EqualityComparer<T>.Default.Equals(entry.Value, value)).Token;

    /// <summary>The endpoint's value for <paramref name="key"/>'s token, or
    /// <paramref name="fallback"/> when the key is absent; <see langword="false"/>
    /// when the value is not one of <paramref name="tokens"/>' tokens.</summary>
    private static bool TryToken<T>(
        Dictionary<string, string> values,
        string key,
        (T Value, string Token)[] tokens,
        T fallback,
        out T value)
        where T : struct, Enum
    {
        // The fallback is assigned first so the out value is defined on every path, including the
        // failing one.
        value = fallback;

        if (!values.TryGetValue(key, out var token))
        {
            return true;
        }

        foreach (var (candidate, candidateToken) in tokens)
        {
            if (string.Equals(candidateToken, token, StringComparison.OrdinalIgnoreCase))
            {
                value = candidate;
                return true;
            }
        }

        // An unknown token fails, rather than falling back, so a misspelled value is never
        // silently replaced by a default.
        return false;
    }

    /// <summary>Full path, or the trimmed spelling on anything
    /// <see cref="Path.GetFullPath(string)"/> refuses — illegal characters,
    /// unsupported formats, overlong paths.</summary>
    /// <remarks>
    /// <see cref="Path.TrimEndingDirectorySeparator(string)"/>: Windows treats
    /// <c>C:\watch</c> and <c>C:\watch\</c> as the same directory, though
    /// <see cref="Path.GetFullPath(string)"/> alone does not force them equal.
    /// A drive root (<c>C:\</c>) keeps its separator.
    /// </remarks>
    private static string NormalizedFolder(string folder)
    {
        try
        {
            // A relative folder resolves against the current directory. The trailing separator is
            // then trimmed, so "C:\watch\" and "C:\watch" compare equal.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim()));
        }
        catch (Exception exception)
            when (exception is ArgumentException
                || exception is NotSupportedException
                || exception is PathTooLongException)
        {
            // On failure the spelling itself is compared, trimmed but not otherwise normalised.
            return folder.Trim();
        }
    }
}
