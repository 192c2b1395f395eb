/*
 * Rebuilds Serilog log events so that only a fixed set of context properties, a rendered and
 * scrubbed message text and a truncated exception text reach sinks. RedactEvent copies whitelisted
 * scalars, fills AssetName, TagName and RunId from alias properties, and resolves Area and
 * Component. It then renders the original template with every property sanitized by name and type,
 * and passes the result through RedactText. RedactText masks credential patterns, replaces
 * JSON-like and XML-like fragments and long hex or base64 runs with a marker, and caps the length
 * with a truncation suffix. All state is static and read-only, so calls need no particular order.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Serilog.Events;
using Serilog.Parsing;

namespace App.Validation;

/// <summary>Central privacy sink for diagnostic events before rendering and persistence.</summary>
internal static class LogRedactor
{
    /// <summary>
    /// Cap for each preserved or alias-promoted property value; Truncate also redacts, so these
    /// values go through RedactText too.
    /// </summary>
    private const int ScalarMaxLength = 512;
    /// <summary>
    /// Default RedactText limit and the cap on the rendered message text, 16 * 1024 = 16384
    /// characters.
    /// </summary>
    private const int MessageMaxLength = 16 * 1024;
    /// <summary>
    /// Cap on the exception's ToString text, which replaces the original exception object in the
    /// output event.
    /// </summary>
    internal const int ExceptionMaxLength = 64 * 1024;
    /// <summary>
    /// Limit for string property values substituted into the message: 4096 characters, a quarter of
    /// the message cap.
    /// </summary>
    private const int StructuredMaxLength = 4 * 1024;
    /// <summary>
    /// The bracketed text of these markers starts with a capital letter, so RedactJson's array
    /// checks keep them when already-redacted text is scanned again.
    /// </summary>
    private const string PayloadOmitted = "[PROTOCOL PAYLOAD OMITTED]";
    private const string StructuredOmitted = "[STRUCTURED VALUE OMITTED]";
    private const string Redacted = "[REDACTED]";

    /// <summary>
    /// Shared parser for the brace-escaped message text built in RedactEvent.
    /// </summary>
    private static readonly MessageTemplateParser TemplateParser = new();
    /// <summary>
    /// Only these names, plus the Device, Asset, Tag and Run aliases promoted later, reach the
    /// output event; every other source property only feeds the rendered message.
    /// </summary>
    private static readonly string[] PreservedPropertyNames =
    [
        "Area",
        "Component",
        "SourceContext",
        "AssetName",
        "TagName",
        "Operation",
        "Client",
        "Session",
        "Unit",
        "Procedure",
        "RunId",
        "RemoteDevice",
        "DiagnosticDetail"
    ];
    /// <summary>
    /// Matches an Authorization header value with an optional Basic or Bearer scheme, up to the
    /// next whitespace, comma or semicolon.
    /// </summary>
    private static readonly Regex AuthorizationHeaderPattern = new(
        @"(?i)\bAuthorization\s*:\s*(?:Basic|Bearer)?\s*[^\s,;]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 keeps the key, optional quotes and the = or : separator; the value is a quoted
    /// string with backslash escapes or an unquoted run ending at a line break, comma, semicolon,
    /// closing brace or ampersand, e.g. api_key: abc; becomes api_key: [REDACTED];.
    /// </summary>
    private static readonly Regex CredentialAssignmentPattern = new(
        @"(?i)((?:""|')?(?:password|passwd|pwd|token|access[_-]?token|refresh[_-]?token|client[_-]?secret|api[_-]?key)(?:""|')?\s*[=:]\s*)(?:""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*'|[^\r\n,;}&]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex UrlCredentialPattern = new(
        @"(?i)([a-z][a-z0-9+.-]*://)[^\s/@:]+:[^\s/@]+@",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static LogEvent RedactEvent(LogEvent source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // Output properties are built from scratch; the source collection is only read.
        List<LogEventProperty> properties = new();
        foreach (string propertyName in PreservedPropertyNames)
        {
            if (!source.Properties.TryGetValue(propertyName, out LogEventPropertyValue? propertyValue))
            {
                continue;
            }

            // DiagnosticDetail keeps its bool type because IsDiagnosticDetailEnabled tests for a
            // boolean true; a value of any other type, such as the string "true", takes the text
            // path below and then never counts as enabled.
            if (propertyName == "DiagnosticDetail" && propertyValue is ScalarValue { Value: bool detail })
            {
                properties.Add(new LogEventProperty(propertyName, new ScalarValue(detail)));
                continue;
            }

            // Non-scalar values render as null, so they are dropped by the blank check below, as
            // are empty strings.
            string? value = RenderScalarForPersistence(propertyValue);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            properties.Add(new LogEventProperty(
                propertyName,
                new ScalarValue(Truncate(value, ScalarMaxLength))));
        }

        // Runs after the whitelist loop so a value already stored under the canonical name wins;
        // aliases are tried in the given order, e.g. Device before Asset.
        PromoteDevicePropertyAlias(source, properties, "AssetName", "Device", "Asset");
        PromoteDevicePropertyAlias(source, properties, "TagName", "Tag");
        PromoteDevicePropertyAlias(source, properties, "RunId", "Run");

        string? sourceContext = GetFirstValue(properties, "SourceContext");
        // An explicit Area naming a defined LogSource member, in any letter case, is kept;
        // otherwise the source context decides.
        LogSource area = ResolveSource(
            GetFirstValue(properties, "Area"),
            sourceContext);
        // Area is always written back as the enum name, replacing whatever text came in.
        SetOrAddProperty(properties, "Area", area.ToString());

        // A preserved Component wins; otherwise a label is derived from SourceContext.
        string? component = GetFirstValue(properties, "Component") ??
            ResolveComponent(sourceContext, area);
        SetOrAddProperty(properties, "Component", component);

        // The message is rendered with sanitized properties, then redacted and capped, and only
        // then are braces doubled, so the parser reads the result as literal text with no property
        // tokens; e.g. a rendered got {x} becomes the template got {{x}}, which renders back to
        // got {x}.
        string safeTemplate = Truncate(RenderForPersistence(source), MessageMaxLength)
            .Replace("{", "{{", StringComparison.Ordinal)
            .Replace("}", "}}", StringComparison.Ordinal);
        MessageTemplate messageTemplate = TemplateParser.Parse(safeTemplate);
        // The original exception object is not carried over, only its truncated and redacted
        // ToString text wrapped in a DiagnosticException.
        Exception? exception = source.Exception is null
            ? null
            : new DiagnosticException(Truncate(source.Exception.ToString(), ExceptionMaxLength));

        // Timestamp and level are copied unchanged.
        return new LogEvent(source.Timestamp, source.Level, exception, messageTemplate, properties);
    }

    public static bool IsDiagnosticDetailEnabled(LogEvent logEvent)
    {
        // True only for a scalar holding the boolean true, which RedactEvent preserves as a bool.
        return logEvent.Properties.TryGetValue("DiagnosticDetail", out LogEventPropertyValue? value) &&
            value is ScalarValue { Value: true };
    }

    public static string? GetPropertyText(LogEvent logEvent, string propertyName)
    {
        // Renders the named scalar with invariant culture and does no redaction of its own; absent
        // names and non-scalar values give null.
        return logEvent.Properties.TryGetValue(propertyName, out LogEventPropertyValue? value)
            ? RenderScalarForPersistence(value)
            : null;
    }

    public static string RedactText(string? text, int maximumLength = MessageMaxLength)
    {
        // Null and empty input return before the limit is checked, so an invalid limit only throws
        // for non-empty text.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        if (maximumLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumLength));
        }

        // Only the first twice-the-limit characters are scanned, which bounds regex work on huge
        // input; checked makes a limit above int.MaxValue / 2 throw OverflowException instead of
        // wrapping negative.
        int scanLength = Math.Min(text.Length, checked(maximumLength * 2));
        string scanned = text[..scanLength];
        // e.g. Authorization: Bearer abc becomes Authorization: [REDACTED].
        string sanitized = AuthorizationHeaderPattern.Replace(scanned, "Authorization: [REDACTED]");
        sanitized = CredentialAssignmentPattern.Replace(sanitized, "$1[REDACTED]");
        sanitized = UrlCredentialPattern.Replace(sanitized, "$1[REDACTED]@");
        // JSON-like and XML-like fragments are replaced before the blob pattern runs, so a long
        // hex value inside such a fragment disappears along with its container.
        sanitized = RedactEmbeddedStructures(sanitized);
        // Binary/protocol blobs are not safe diagnostics. Omit them after safe parsing.
        sanitized = Regex.Replace(
            sanitized,
            @"(?i)\b[0-9a-f]{64,}\b|\b[A-Za-z0-9+/]{80,}={0,2}\b",
            PayloadOmitted,
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

        // Returned as is only when the scan window cut nothing and the redacted text fits the
        // limit.
        if (sanitized.Length <= maximumLength && text.Length <= scanLength)
        {
            return sanitized;
        }

        // The suffix is 12 characters (one ellipsis plus [TRUNCATED]), so a limit of 512 gives 500
        // kept characters plus the suffix, exactly 512; a limit of 12 or less keeps no content and
        // returns only the suffix.
        int contentLimit = Math.Max(0, maximumLength - 12);
        return sanitized[..Math.Min(contentLimit, sanitized.Length)] + "…[TRUNCATED]";
    }

    /// <summary>
    /// Every truncation in this class also redacts, because it delegates to RedactText.
    /// </summary>
    private static string Truncate(string text, int maximumLength) => RedactText(text, maximumLength);

    private static string RenderForPersistence(LogEvent source)
    {
        // All source properties, not just the preserved ones, are sanitized so every token in the
        // original template renders from a sanitized value.
        List<LogEventProperty> safeProperties = new(source.Properties.Count);
        foreach (KeyValuePair<string, LogEventPropertyValue> property in source.Properties)
        {
            safeProperties.Add(new LogEventProperty(
                property.Key,
                SanitizePropertyValue(property.Key, property.Value)));
        }

        // A throwaway event reuses the original template; rendering with invariant culture makes
        // numbers and dates independent of the machine's culture.
        return new LogEvent(
                source.Timestamp,
                source.Level,
                exception: null,
                source.MessageTemplate,
                safeProperties)
            .RenderMessage(CultureInfo.InvariantCulture);
    }

    private static LogEventPropertyValue SanitizePropertyValue(string propertyName, LogEventPropertyValue value)
    {
        // Names are compared after removing non-alphanumerics and lowercasing, so Access_Token and
        // accessToken both become accesstoken.
        string normalizedName = NormalizePropertyName(propertyName);
        // Secret names are checked first and cover numbers too, e.g. a property called Token
        // holding 42 renders as [REDACTED].
        if (IsSecretProperty(normalizedName))
        {
            return new ScalarValue(Redacted);
        }

        // Payload-like names keep plain numeric and bool values, so FrameCount = 3 still renders
        // 3, while a string or object under such a name is omitted.
        if (IsPayloadProperty(normalizedName) && !IsCommonScalar(value))
        {
            return new ScalarValue(PayloadOmitted);
        }

        if (value is not ScalarValue scalar)
        {
            // Never serialize structured sink data into diagnostic text: complete arrays,
            // Serilog containers, or arbitrary objects can otherwise smuggle protocol
            // payloads past string-length limits and into the telemetry sinks.
            return new ScalarValue(StructuredOmitted);
        }

        // Non-string scalars such as numbers, dates or enums pass through unchanged.
        if (scalar.Value is not string text)
        {
            return scalar;
        }

        // Strings get the same scrubbing as message text, but with the smaller structured limit.
        return new ScalarValue(RedactText(text, StructuredMaxLength));
    }

    private static string NormalizePropertyName(string propertyName)
    {
        return new string(propertyName
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    private static bool IsSecretProperty(string propertyName)
    {
        // Mostly substring tests, but pwd, user and username must equal the whole normalized name,
        // so userid is not treated as secret.
        bool isSecret = propertyName.Contains("password", StringComparison.Ordinal) ||
            propertyName.Contains("passwd", StringComparison.Ordinal) ||
            propertyName is "pwd" or "user" or "username" ||
            propertyName.Contains("token", StringComparison.Ordinal) ||
            propertyName.Contains("secret", StringComparison.Ordinal) ||
            propertyName.Contains("credential", StringComparison.Ordinal) ||
            propertyName.Contains("authorization", StringComparison.Ordinal) ||
            propertyName.Contains("apikey", StringComparison.Ordinal);
        return isSecret;
    }

    private static bool IsPayloadProperty(string propertyName)
    {
        // raw counts only as a prefix, so rawdata matches but draw does not.
        return propertyName.Contains("payload", StringComparison.Ordinal) ||
            propertyName is "body" or "requestbody" or "responsebody" or "requestcontent" or "responsecontent" ||
            propertyName.Contains("packet", StringComparison.Ordinal) ||
            propertyName.Contains("frame", StringComparison.Ordinal) ||
            propertyName.Contains("buffer", StringComparison.Ordinal) ||
            propertyName.Contains("bytes", StringComparison.Ordinal) ||
            propertyName.StartsWith("raw", StringComparison.Ordinal) ||
            propertyName.Contains("arguments", StringComparison.Ordinal);
    }

    private static bool IsCommonScalar(LogEventPropertyValue value)
    {
        // Exact primitive numeric types and bool only; strings, chars, dates, enums and null
        // values do not count.
        return value is ScalarValue
        {
            Value: bool or byte or sbyte or short or ushort or int or uint or long or ulong or
                float or double or decimal
        };
    }

    private static string RedactEmbeddedStructures(string text)
    {
        // JSON is handled first, then the single span from the first '<' to the last '>' is
        // replaced when it reads as XML; e.g. a <b>x</b> c becomes a [PROTOCOL PAYLOAD OMITTED] c,
        // while a < b and c > d stays because a space follows '<'.
        string redacted = RedactJson(text);
        int objectStart = redacted.IndexOf('<');
        int objectEnd = redacted.LastIndexOf('>');
        return objectStart >= 0 && objectEnd > objectStart &&
            LooksLikeXmlFragment(redacted[objectStart..(objectEnd + 1)])
                ? string.Concat(
                    redacted.AsSpan(0, objectStart),
                    PayloadOmitted.AsSpan(),
                    redacted.AsSpan(objectEnd + 1))
                : redacted;
    }

    /// <summary>
    /// Copies text while replacing each top-level bracketed fragment that looks like JSON; scanning
    /// resumes after a fragment's closing delimiter, so brackets nested inside a kept fragment are
    /// not examined again.
    /// </summary>
    private static string RedactJson(string text)
    {
        StringBuilder builder = new(text.Length);
        int index = 0;
        while (index < text.Length)
        {
            int structureStart = text.IndexOfAny(['{', '['], index);
            if (structureStart < 0)
            {
                builder.Append(text, index, text.Length - index);
                break;
            }

            builder.Append(text, index, structureStart - index);
            // -1 means the delimiters starting here never balance before the end, or close with
            // the wrong kind.
            int structureEnd = FindJsonDelimiterEnd(text, structureStart);
            if (structureEnd < 0)
            {
                // An unbalanced tail ends the scan: it is dropped whole if it contains a quoted
                // member name, otherwise kept verbatim, including any later brackets.
                ReadOnlySpan<char> trailing = text.AsSpan(structureStart);
                if (LooksLikeJsonMemberName(trailing))
                {
                    builder.Append(PayloadOmitted);
                    break;
                }
                builder.Append(trailing);
                break;
            }

            ReadOnlySpan<char> candidate = text.AsSpan(structureStart, structureEnd - structureStart + 1);
            // e.g. [1, 2] and {} are omitted, while [1 of 3] is kept because its number is
            // followed by text rather than a comma.
            if (LooksLikeSensitiveJson(candidate))
            {
                builder.Append(PayloadOmitted);
                index = structureEnd + 1;
            }
            else
            {
                // A member name anywhere inside, as in [x "a": 1], also omits the fragment even
                // though the array test above failed.
                if (LooksLikeJsonMemberName(candidate))
                {
                    builder.Append(PayloadOmitted);
                }
                else
                {
                    builder.Append(candidate);
                }
                index = structureEnd + 1;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Looks for a double-quoted string, honoring backslash escapes, that is followed by optional
    /// whitespace and a colon; e.g. {"id": 1} matches, ["id", 1] does not.
    /// </summary>
    private static bool LooksLikeJsonMemberName(ReadOnlySpan<char> text)
    {
        for (int index = 0; index < text.Length; index++)
        {
            if (text[index] != '"')
            {
                continue;
            }

            bool escaped = false;
            for (int cursor = index + 1; cursor < text.Length; cursor++)
            {
                char character = text[cursor];
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                if (character == '\\')
                {
                    escaped = true;
                    continue;
                }
                if (character != '"')
                {
                    continue;
                }

                int afterString = cursor + 1;
                while (afterString < text.Length && char.IsWhiteSpace(text[afterString]))
                {
                    afterString++;
                }

                if (afterString < text.Length && text[afterString] == ':')
                {
                    return true;
                }

                // Resume the outer search after this string's closing quote, so that quote is not
                // read as the start of a new string.
                index = cursor;
                break;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the index of the delimiter closing the one at start, tracking nested brackets on a
    /// stack and ignoring brackets inside double-quoted strings.
    /// </summary>
    private static int FindJsonDelimiterEnd(string text, int start)
    {
        Stack<char> closingDelimiters = new();
        bool inString = false;
        bool escaped = false;

        for (int index = start; index < text.Length; index++)
        {
            char character = text[index];
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                }
                else if (character == '\\')
                {
                    escaped = true;
                }
                else if (character == '"')
                {
                    inString = false;
                }
                continue;
            }

            if (character == '"')
            {
                inString = true;
            }
            else if (character is '[' or '{')
            {
                closingDelimiters.Push(character == '{' ? '}' : ']');
            }
            else if (character is ']' or '}')
            {
                // A closer with nothing open or of the wrong kind, e.g. the ] in {], fails the
                // whole fragment.
                if (closingDelimiters.Count == 0 || closingDelimiters.Pop() != character)
                {
                    return -1;
                }

                if (closingDelimiters.Count == 0)
                {
                    return index;
                }
            }
        }

        // Reaching the end with delimiters still open, or inside an unterminated string, also
        // gives -1.
        return -1;
    }

    private static bool LooksLikeSensitiveJson(ReadOnlySpan<char> text)
    {
        if (text.Length < 2)
        {
            return false;
        }

        // The trimmed inside of the brackets; {} and [ ] count as sensitive because they are
        // empty.
        ReadOnlySpan<char> trimmed = text[1..^1].Trim();
        if (trimmed.IsEmpty)
        {
            return true;
        }

        // Objects need a member name; arrays count when their first element is a nested structure,
        // a string, or a complete literal or number followed by a comma or the end, e.g. [true]
        // and [-0.5e3, 1] but not [trueish] or [n/a].
        return text[0] switch
        {
            '{' => LooksLikeJsonMemberName(text),
            '[' => trimmed[0] switch
            {
                '{' or '[' or '"' => true,
                't' => IsCompleteJsonFragment(trimmed, "true".AsSpan()),
                'f' => IsCompleteJsonFragment(trimmed, "false".AsSpan()),
                'n' => IsCompleteJsonFragment(trimmed, "null".AsSpan()),
                '-' or >= '0' and <= '9' => IsCompleteJsonNumber(trimmed),
                _ => false,
            },
            _ => false,
        };
    }

    private static bool IsCompleteJsonFragment(ReadOnlySpan<char> text, ReadOnlySpan<char> expectedEnd)
    {
        return text.StartsWith(expectedEnd, StringComparison.Ordinal) &&
            IsCompleteJsonFragment(text, expectedEnd.Length);
    }

    private static bool IsCompleteJsonFragment(ReadOnlySpan<char> text, int end)
    {
        // Skips whitespace after the token ending at end and accepts only the end of the text or a
        // comma.
        while (end < text.Length && char.IsWhiteSpace(text[end]))
        {
            end++;
        }

        return end == text.Length || text[end] is ',';
    }

    /// <summary>
    /// Follows the JSON number grammar: optional minus, a single 0 or a digit run starting 1-9, and
    /// an optional fraction and exponent, each needing at least one digit; e.g. 01 fails because
    /// the 1 after the leading 0 is neither end nor comma, and 1. fails on the empty fraction.
    /// </summary>
    private static bool IsCompleteJsonNumber(ReadOnlySpan<char> text)
    {
        int index = 0;
        if (text[index] == '-')
        {
            if (++index == text.Length)
            {
                return false;
            }
        }

        if (text[index] == '0')
        {
            index++;
        }
        else if (text[index] is >= '1' and <= '9')
        {
            // Consumes the first digit and then any following digits; the inner break stops at the
            // end of the text or at a non-digit.
            do
            {
                index++;
                if (index >= text.Length || text[index] is < '0' or > '9')
                {
                    break;
                }
            }
            while (text[index] is >= '0' and <= '9');
        }
        else
        {
            return false;
        }

        if (index < text.Length && text[index] == '.')
        {
            int fractionStart = ++index;
            while (index < text.Length && text[index] is >= '0' and <= '9')
            {
                index++;
            }

            if (index == fractionStart)
            {
                return false;
            }
        }

        if (index < text.Length && text[index] is 'E' or 'e')
        {
            index++;
            if (index < text.Length && text[index] is '+' or '-')
            {
                index++;
            }

            int exponentStart = index;
            while (index < text.Length && text[index] is >= '0' and <= '9')
            {
                index++;
            }

            if (index == exponentStart)
            {
                return false;
            }
        }

        return IsCompleteJsonFragment(text, index);
    }

    private static bool LooksLikeXmlFragment(string text)
    {
        // Recognize an embedded XML object without treating arbitrary protocol
        // payloads as safe plaintext.
        string trimmed = text.Trim();
        if (trimmed.Length < 4 || trimmed[0] != '<')
        {
            return false;
        }

        // An XML declaration is skipped by jumping to the next '<' after it; without one, the name
        // is read right after the leading '<'.
        int start = trimmed.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
            ? trimmed.IndexOf('<', 2)
            : 0;
        if (start < 0 || start + 1 >= trimmed.Length)
        {
            return false;
        }

        char nameStart = trimmed[start + 1];
        bool validName = char.IsLetter(nameStart) || nameStart is ':' or '_';
        // A closing tag or a self-closing end is required, so <a/>, the 4-character minimum,
        // qualifies but <ab> alone does not.
        return validName && (trimmed.Contains("</", StringComparison.Ordinal) ||
            trimmed.EndsWith("/>", StringComparison.Ordinal));
    }

    private static string? RenderScalarForPersistence(LogEventPropertyValue? value)
    {
        // Strings are returned as is; IFormattable scalars use invariant culture, so 1.5 renders
        // as 1.5 under any culture; other scalars use ToString, and null scalar values and
        // non-scalar values give null.
        return value switch
        {
            ScalarValue { Value: string stringValue } => stringValue,
            ScalarValue { Value: IFormattable formattable } => formattable.ToString(null, CultureInfo.InvariantCulture),
            ScalarValue scalar => scalar.Value?.ToString(),
            _ => null,
        };
    }

    private static string? GetFirstValue(IEnumerable<LogEventProperty> properties, string name)
    {
        // Only the first property with this name counts; its value is rendered as text.
        LogEventPropertyValue? value = properties
            .FirstOrDefault(property => property.Name == name)?.Value;
        return value is null ? null : RenderScalarForPersistence(value);
    }

    private static LogSource ResolveSource(string? areaValue, string? sourceContext)
    {
        // TryParse also accepts numeric text, so IsDefined rejects numbers that name no member.
        if (Enum.TryParse(areaValue, true, out LogSource parsedArea) &&
            Enum.IsDefined(parsedArea))
        {
            return parsedArea;
        }

        return LogSourceClassifier.Classify(sourceContext);
    }

    private static string ResolveComponent(string? logger, LogSource source)
    {
        // Without a logger name, the label comes from the resolved area.
        if (string.IsNullOrWhiteSpace(logger))
        {
            return FormatSourceLabel(source);
        }

        if (logger.StartsWith("Opc.Ua", StringComparison.OrdinalIgnoreCase))
        {
            return "OPC UA SDK";
        }

        if (logger.StartsWith("Microsoft.AspNetCore", StringComparison.OrdinalIgnoreCase))
        {
            return "Web host";
        }

        // Otherwise the text after the last dot is used, e.g. App.Validation.LogRedactor gives
        // LogRedactor; a name without a dot, or one ending in a dot, is returned whole.
        int typeSeparator = logger.LastIndexOf('.');
        return typeSeparator < 0 || typeSeparator == logger.Length - 1
            ? logger
            : logger[(typeSeparator + 1)..];
    }

    private static string FormatSourceLabel(LogSource source) => source switch
    {
        LogSource.App => "Desktop host",
        LogSource.Server => "OPC UA server",
        LogSource.Connector => "Connector",
        LogSource.Logic => "Logic runtime",
        LogSource.Process => "Process runtime",
        LogSource.Dashboard => "Dashboard",
        LogSource.Agent => "Agent access",
        LogSource.Licensing => "Licensing",
        _ => "Desktop host",
    };

    private static void SetOrAddProperty(List<LogEventProperty> properties, string name, string? value)
    {
        // Every existing entry with the name is removed before appending, so the list holds
        // exactly one such property, now at the end; a null value is stored as a null scalar.
        properties.RemoveAll(property => property.Name == name);
        properties.Add(new LogEventProperty(name, new ScalarValue(value)));
    }

    private static void PromoteDevicePropertyAlias(
        LogEvent source,
        List<LogEventProperty> properties,
        string propertyName,
        params string[] aliases)
    {
        // Fills a canonical property from the first alias in the source event that renders to
        // non-blank text, capped and redacted like preserved values; nothing happens if the
        // canonical name already has a rendered value.
        if (GetFirstValue(properties, propertyName) is not null)
        {
            return;
        }

        foreach (string alias in aliases)
        {
            if (!source.Properties.TryGetValue(alias, out LogEventPropertyValue? propertyValue))
            {
                continue;
            }

            string? value = RenderScalarForPersistence(propertyValue);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            properties.Add(new LogEventProperty(
                propertyName,
                new ScalarValue(Truncate(value, ScalarMaxLength))));
            return;
        }
    }
}
