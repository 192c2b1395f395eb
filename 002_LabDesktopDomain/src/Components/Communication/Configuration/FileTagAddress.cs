/*
 * Checks, builds and reads the address of a tag on a device that reads a local file: what the tag
 * reads, where in the file it looks, and how writing it changes the file. BuildHref turns a
 * device's format and a tag's settings into a head such as "column" or "size" plus an
 * ampersand-joined query of escaped key=value parts. Parse reads that text back into an immutable
 * FileTagAddress, and ApplyTo copies it onto a tag while resetting the tag to read-only. Check
 * reports the first fault in a tag's settings, reading faults before writing ones. ReadKeyOf drops
 * the write and template parts of an address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration
{
    /// <summary>
    /// The address of a tag of a device that reads a local file: what the tag reads, where in
    /// the file it looks, and what writing it does.
    /// </summary>
    public sealed class FileTagAddress
    {
        /// <summary>
        /// Heads of a Value source, one per file format; Parse matches on these and ValueHead
        /// writes them, so both directions use the same spelling.
        /// </summary>
        const string ColumnHead = "column";
        const string LineHead = "line";
        const string JsonHead = "json";
        const string XmlHead = "xml";

        /// <summary>
        /// Passed to GenericValueExtraction.Read when Parse reads the extraction parts of a
        /// text-file address.
        /// </summary>
        const string Owner = "file tag";

        /// <summary>
        /// Empty rather than null when absent; Parse reads it from "contains" for a matching row of
        /// a text file and from "equals" otherwise.
        /// </summary>
        public string MatchText { get; private init; } = string.Empty;

        /// <summary>
        /// Stays WholeText unless the format is Text, the only format whose extraction parts Parse
        /// reads.
        /// </summary>
        public GenericValueExtraction Extraction { get; private init; } = GenericValueExtraction.WholeText;

        /// <summary>
        /// Instances come only from Parse, which sets every property through its object
        /// initializer.
        /// </summary>
        private FileTagAddress()
        {
        }

        /// <summary>What the tag reads.</summary>
        public FileTagSource Source { get; private init; }

        /// <summary>
        /// The format of the file. <c>null</c> unless <see cref="Source"/> is
        /// <see cref="FileTagSource.Value"/> - the other sources do not look inside the file.
        /// </summary>
        public FileContentFormat? Format { get; private init; }

        /// <summary>CSV, TSV.</summary>
        public string? ColumnName { get; private init; }

        /// <summary>
        /// 0 when the address has no "number" part; ApplyTo prefers ColumnName when both are
        /// present.
        /// </summary>
        public int ColumnNumber { get; private init; }

        /// <summary>
        /// Last when the address has no "row" part, matching AppendRow, which writes nothing for
        /// Last.
        /// </summary>
        public FileRowSelector Row { get; private init; }

        /// <summary>
        /// 0 unless the address has a "rowNumber" part; only meaningful when Row is Number.
        /// </summary>
        public int RowNumber { get; private init; }

        /// <summary>The column that must equal <see cref="MatchText"/>.</summary>
        public string? KeyColumnName { get; private init; }

        /// <summary>
        /// 0 when the address has no "keyNumber" part; ApplyTo uses it only when KeyColumnName is
        /// null.
        /// </summary>
        public int KeyColumnNumber { get; private init; }

        /// <summary>JSON.</summary>
        public MqttValuePath? JsonPath { get; private init; }

        /// <summary>XML.</summary>
        public XmlValuePath? XmlPath { get; private init; }

        /// <summary>What writing it does. <c>null</c> for a tag that only reads.</summary>
        public FileWriteMode? WriteMode { get; private init; }

        /// <summary>The line written for the value. <c>null</c> is the value on its own.</summary>
        public FileLineTemplate? Template { get; private init; }

        /// <summary>Whether writing the tag sets the file's name.</summary>
        public bool WritesName { get; private init; }

        /// <summary>Whether writing the tag changes the file.</summary>
        public bool IsWritable => WriteMode.HasValue || WritesName;

        /// <summary>Whether every write adds a line instead of replacing the file.</summary>
        public bool EveryWriteCounts => WriteMode == FileWriteMode.AppendLine;

        /// <summary>
        /// Each call builds a new set. Exists takes only Boolean, Size and Lines only Int64,
        /// Modified only DateTime and Name only String; Value and WholeFile fall to the default arm
        /// and take the text types.
        /// </summary>
        public static IReadOnlySet<OpcUaDataType> TypesFor(FileTagSource source) => source switch
        {
            FileTagSource.Exists => new HashSet<OpcUaDataType> { OpcUaDataType.Boolean },
            FileTagSource.Size or FileTagSource.Lines => new HashSet<OpcUaDataType> { OpcUaDataType.Int64 },
            FileTagSource.Modified => new HashSet<OpcUaDataType> { OpcUaDataType.DateTime },
            FileTagSource.Name => new HashSet<OpcUaDataType> { OpcUaDataType.String },
            _ => TextTypes
        };

        /// <summary>
        /// The text types for Value and WholeFile sources; unlike SupportedTypes below, DateTime is
        /// not added here.
        /// </summary>
        static readonly IReadOnlySet<OpcUaDataType> TextTypes = GenericValueText.SupportedTypes;

        /// <summary>The types of a text value, and a timestamp.</summary>
        public static IReadOnlySet<OpcUaDataType> SupportedTypes { get; } =
            new HashSet<OpcUaDataType>(GenericValueText.SupportedTypes.Append(OpcUaDataType.DateTime));

        /// <summary>
        /// A default type per source; Value falls to the Double arm, while WholeFile and Name give
        /// String and Lines shares Int64 with Size.
        /// </summary>
        public static OpcUaDataType NaturalTypeFor(FileTagSource source) => source switch
        {
            FileTagSource.Exists => OpcUaDataType.Boolean,
            FileTagSource.Size or FileTagSource.Lines => OpcUaDataType.Int64,
            FileTagSource.Modified => OpcUaDataType.DateTime,
            FileTagSource.WholeFile or FileTagSource.Name => OpcUaDataType.String,
            _ => OpcUaDataType.Double
        };

        /// <summary>
        /// Value, WholeFile and Name are the only sources a write can change; Exists, Size,
        /// Modified and Lines are read only.
        /// </summary>
        public static bool IsWritableSource(FileTagSource source) =>
            source is FileTagSource.Value or FileTagSource.WholeFile or FileTagSource.Name;

        /// <summary>
        /// The access choices offered for a tag, always starting with ReadOnly.
        /// </summary>
        public static IReadOnlyList<TagAccessType> AccessesFor(FileTagSource source,
                                                               bool deviceWrites)
        {
            // A writable source still offers only ReadOnly when the device does not write.
            if (deviceWrites && IsWritableSource(source))
            {
                // A Name tag drops WriteOnly, so setting the file's name always keeps it readable;
                // Value and WholeFile offer all three.
                return source == FileTagSource.Name
                    ? new[] { TagAccessType.ReadOnly, TagAccessType.ReadAndWrite }
                    : new[] { TagAccessType.ReadOnly, TagAccessType.ReadAndWrite, TagAccessType.WriteOnly };
            }

            // For example, Size on a writing device, or any source on a device that does not
            // write, gives only ReadOnly.
            return new[] { TagAccessType.ReadOnly };
        }

        /// <summary>Why a tag cannot be saved, or <see cref="FileTagFault.None"/>.</summary>
        public static FileTagFault Check(Device device, Tag tag)
        {
            ArgumentNullException.ThrowIfNull(device);
            ArgumentNullException.ThrowIfNull(tag);

            // Fills unset tag settings with the same defaults BuildHref uses: source Value, row
            // Last, write mode AppendLine and the default extraction.
            return Check(device.FileFormat,
                         device.FileDeviceMode,
                         device.FileWrites,
                         device.FileHeaderRow,
                         tag.OpcUaType,
                         tag.AccessType,
                         tag.FileSource ?? FileTagSource.Value,
                         tag.Address,
                         tag.FileRow ?? FileRowSelector.Last,
                         tag.FileRowNumber,
                         tag.FileKeyColumn,
                         tag.FileMatchText,
                         tag.GenericExtraction.GetValueOrDefault(),
                         tag.GenericStart,
                         tag.GenericLength,
                         tag.GenericSeparator,
                         tag.GenericField,
                         tag.GenericPattern,
                         tag.FileWriteMode ?? FileWriteMode.AppendLine,
                         tag.FileLineTemplate);
        }

        /// <summary>
        /// Why one tag's shape cannot be read from a file, written to one, or both, or
        /// <see cref="FileTagFault.None"/>.
        /// <para>
        /// What is read is checked before what is written, so the first fault found is the
        /// one reported.
        /// </para>
        /// </summary>
        public static FileTagFault Check(FileContentFormat format,
                                         FileDeviceMode mode,
                                         bool deviceWrites,
                                         int headerRow,
                                         OpcUaDataType type,
                                         TagAccessType access,
                                         FileTagSource source,
                                         string? address,
                                         FileRowSelector row,
                                         int? rowNumber,
                                         string? keyColumn,
                                         string? matchText,
                                         GenericExtraction extraction,
                                         int? start,
                                         int? length,
                                         string? separator,
                                         int? field,
                                         string? pattern,
                                         FileWriteMode writeMode,
                                         string? template)
        {
            // For example, a Size tag typed String fails here, since TypesFor(Size) holds only
            // Int64.
            if (!TypesFor(source).Contains(type)) return FileTagFault.TypeNotForSource;

            // A WriteOnly tag never reads, so where its value sits in the file is not checked;
            // other sources never look inside the file.
            if (access != TagAccessType.WriteOnly && source == FileTagSource.Value)
            {
                // Xml and any other format fall to the default arm.
                var fault = format switch
                {
                    FileContentFormat.Delimited => DelimitedFault(headerRow, address, row, rowNumber, keyColumn, matchText),
                    FileContentFormat.Text => TextFault(row, rowNumber, matchText, extraction, start, length, separator, field, pattern),
                    FileContentFormat.Json => JsonFault(address),
                    _ => XmlFault(address)
                };
                if (fault != FileTagFault.None) return fault;
            }

            // A read-only tag has nothing to write, so the write checks below are skipped.
            if (access == TagAccessType.ReadOnly) return FileTagFault.None;

            // For example, a ReadAndWrite Size tag stops here.
            if (!IsWritableSource(source)) return FileTagFault.SourceNotWritable;

            // An Inbox device, or one whose writes are off, refuses every writing tag regardless
            // of source.
            if (!deviceWrites || mode == FileDeviceMode.Inbox) return FileTagFault.WritesNotAllowed;

            // Only an appended line has a template to check.
            if (source == FileTagSource.Name || writeMode != FileWriteMode.AppendLine
                || string.IsNullOrEmpty(template)) return FileTagFault.None;

            // The template is parsed only here, after every other check has passed, so its faults
            // are reported last.
            var templateFault = FileLineTemplate.TryParse(template, out var parsed);
            if (templateFault != FileTagFault.None) return templateFault;

            // A line without the value is only accepted for a boolean tag.
            return parsed.ValueCount == 0 && type != OpcUaDataType.Boolean
                ? FileTagFault.TemplateNeedsValue
                : FileTagFault.None;
        }

        /// <summary>
        /// Checks a CSV or TSV value: the value's column, then the row selector's own needs; a Last
        /// row needs nothing more.
        /// </summary>
        static FileTagFault DelimitedFault(int headerRow,
                                           string? column,
                                           FileRowSelector row,
                                           int? rowNumber,
                                           string? keyColumn,
                                           string? matchText)
        {
            // The missing-column fault is passed in so the same helper reports ColumnRequired here
            // and KeyColumnRequired for the key column.
            var fault = ColumnFault(headerRow, column, FileTagFault.ColumnRequired);
            if (fault != FileTagFault.None) return fault;

            switch (row)
            {
                case FileRowSelector.Number:
                    // Null and zero are both rejected; row numbers start at 1.
                    if (rowNumber is null or < 1) return FileTagFault.RowNumberOutOfRange;
                    break;

                case FileRowSelector.Matching:
                    // A matching row needs both the column to compare and the text to compare it
                    // with.
                    fault = ColumnFault(headerRow, keyColumn, FileTagFault.KeyColumnRequired);
                    if (fault != FileTagFault.None) return fault;
                    if (string.IsNullOrEmpty(matchText)) return FileTagFault.MatchTextRequired;
                    break;
            }

            return FileTagFault.None;
        }

        /// <summary>A column name needs a header row; a column number starts at 1.</summary>
        static FileTagFault ColumnFault(int headerRow, string? column, FileTagFault missing)
        {
            // Whitespace-only counts as missing.
            var trimmed = column?.Trim() ?? string.Empty;

            if (trimmed.Length == 0) return missing;

            // For example, "3" is column 3, "0" gives ColumnNumberOutOfRange, and "Temp" is a
            // name; a digit string too large for int fails the parse and is handled as a name.
            if (IsColumnNumber(trimmed, out var number))
            {
                return number < 1 ? FileTagFault.ColumnNumberOutOfRange : FileTagFault.None;
            }

            // A name can only be looked up when the file has a header row, so a header row of 0 or
            // less rejects it.
            return headerRow <= 0 ? FileTagFault.ColumnNameNeedsHeader : FileTagFault.None;
        }

        /// <summary>
        /// Checks a plain-text value: the row selector first, then the extraction settings, which
        /// are checked by GenericValueExtraction with text notation.
        /// </summary>
        static FileTagFault TextFault(FileRowSelector row,
                                      int? rowNumber,
                                      string? matchText,
                                      GenericExtraction extraction,
                                      int? start,
                                      int? length,
                                      string? separator,
                                      int? field,
                                      string? pattern)
        {
            // "rowNumber is null or < 1" binds as one pattern on rowNumber, so this fires for a
            // null or non-positive number only when the row is Number.
            if (row == FileRowSelector.Number && rowNumber is null or < 1)
            {
                return FileTagFault.RowNumberOutOfRange;
            }

            if (row == FileRowSelector.Matching && string.IsNullOrEmpty(matchText))
            {
                return FileTagFault.MatchTextRequired;
            }

            // A null result means no fault; each GenericTagFault is translated to the FileTagFault
            // of the same name.
            var fault = GenericValueExtraction.Fault(GenericNotation.Text, null, extraction, start, length, separator, field, pattern);
            // Any fault not listed below, including any added to GenericTagFault later, maps to
            // PatternNeedsOneGroup.
            return fault switch
            {
                null => FileTagFault.None,
                GenericTagFault.StartOutOfRange => FileTagFault.StartOutOfRange,
                GenericTagFault.LengthOutOfRange => FileTagFault.LengthOutOfRange,
                GenericTagFault.SeparatorRequired => FileTagFault.SeparatorRequired,
                GenericTagFault.SeparatorUnreadable => FileTagFault.SeparatorUnreadable,
                GenericTagFault.FieldOutOfRange => FileTagFault.FieldOutOfRange,
                GenericTagFault.PatternRequired => FileTagFault.PatternRequired,
                GenericTagFault.PatternInvalid => FileTagFault.PatternInvalid,
                _ => FileTagFault.PatternNeedsOneGroup
            };
        }

        /// <summary>
        /// Whitespace-only and unparsable paths give different faults: PathRequired and
        /// JsonPathInvalid.
        /// </summary>
        static FileTagFault JsonFault(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return FileTagFault.PathRequired;

            if (!MqttValuePath.TryParse(path, out var parsed)) return FileTagFault.JsonPathInvalid;

            // The whole document is not a value the operator picks from.
            return parsed.IsWholePayload ? FileTagFault.PathRequired : FileTagFault.None;
        }

        /// <summary>
        /// Validity here comes from XmlValuePath.IsValid, while Parse uses XmlValuePath.TryParse on
        /// the same text.
        /// </summary>
        static FileTagFault XmlFault(string? path)
        {
            return string.IsNullOrWhiteSpace(path) ? FileTagFault.PathRequired :
                   XmlValuePath.IsValid(path) ? FileTagFault.None : FileTagFault.XmlPathInvalid;
        }

        /// <summary>Whether the column is a position and not a name.</summary>
        public static bool IsColumnNumber(string? column, out int number)
        {
            // Left at 0 when the check fails before parsing.
            number = 0;
            var trimmed = column?.Trim() ?? string.Empty;

            // IsAsciiDigit rejects signs, spaces and non-ASCII digits, and NumberStyles.None keeps
            // TryParse just as strict; " 12 " passes as 12 after trimming, and digits beyond int
            // range fail.
            return trimmed.Length > 0 && trimmed.All(char.IsAsciiDigit)
                && int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>What a tag reads from the file of its device.</summary>
        public static string BuildHref(Device device, Tag tag)
        {
            // Builds the address from the tag's settings and only the device's format; whether the
            // device writes is not consulted here.
            ArgumentNullException.ThrowIfNull(device);
            ArgumentNullException.ThrowIfNull(tag);

            // An unset source means Value, as in Check.
            var source = tag.FileSource ?? FileTagSource.Value;

            var parts = new List<string>();

            // Lines is the default arm, so any source not listed also gets "lines".
            var head = source switch
            {
                FileTagSource.Value => ValueHead(device.FileFormat),
                FileTagSource.WholeFile => "whole",
                FileTagSource.Exists => "exists",
                FileTagSource.Size => "size",
                FileTagSource.Modified => "modified",
                FileTagSource.Name => "name",
                _ => "lines"
            };

            // Only a value looks inside the file, so only it has parts for the file's format.
            if (source == FileTagSource.Value) AppendValueParts(parts, device.FileFormat, tag);

            // Write parts appear only for a tag that is not ReadOnly and whose source can be
            // written.
            if (tag.AccessType != TagAccessType.ReadOnly && IsWritableSource(source))
            {
                if (source == FileTagSource.Name)
                {
                    parts.Add("write=name");
                }
                else if (tag.FileWriteMode == FileWriteMode.ReplaceFile)
                {
                    parts.Add("write=replace");
                }
                else
                {
                    parts.Add("write=append");

                    if (!string.IsNullOrEmpty(tag.FileLineTemplate))
                    {
                        // Escaping turns '&' and '=' in the template into percent codes, so it
                        // stays one part; Parse unescapes it.
                        parts.Add("template=" + Uri.EscapeDataString(tag.FileLineTemplate));
                    }
                }
            }

            // For example, a delimited ReadOnly tag on column "Temp" with row Number 3 gives
            // "column?name=Temp&row=number&rowNumber=3", and an Exists tag gives just "exists".
            return parts.Count == 0 ? head : head + "?" + string.Join('&', parts);
        }

        /// <summary>
        /// The part of an address that says what is read, without the parts that say how it
        /// is written.
        /// </summary>
        public static string ReadKeyOf(string? href)
        {
            // Trims, and treats null as empty, as Parse does.
            var address = href?.Trim() ?? string.Empty;

            var query = address.IndexOf('?');
            // Without a query the whole address is the read key.
            if (query < 0) return address;

            // Values are escaped when built, so a value cannot begin a pair with "write=" or
            // "template="; only real write parts are dropped.
            var kept = address[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(pair => !pair.StartsWith("write=", StringComparison.Ordinal)
                               && !pair.StartsWith("template=", StringComparison.Ordinal))
                .ToArray();

            // For example, "column?name=Temp&write=append&template=x" gives "column?name=Temp",
            // and "line?write=replace" gives "line".
            return kept.Length == 0 ? address[..query] : address[..query] + "?" + string.Join('&', kept);
        }

        /// <summary>
        /// Reads an address written by BuildHref; an unknown head, a malformed part or an unknown
        /// row or write value throws FormatException.
        /// </summary>
        public static FileTagAddress Parse(string? href)
        {
            var address = href?.Trim() ?? string.Empty;

            var query = address.IndexOf('?');
            var head = query < 0 ? address : address[..query];

            var raw = new Dictionary<string, string>(StringComparer.Ordinal);
            if (query >= 0)
            {
                // Empty pieces from doubled or trailing '&' are skipped.
                foreach (var pair in address[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var at = pair.IndexOf('=');
                    // A piece with no '=' or with '=' first has no key and is rejected.
                    if (at <= 0) throw new FormatException($"'{pair}' is not a part of a file tag address.");
                    // Only the first '=' splits, so a value may itself contain '='; a repeated key
                    // keeps its last value.
                    raw[pair[..at]] = pair[(at + 1)..];
                }
            }

            // A Value head also fixes the format; every other head leaves Format null.
            var (source, format) = head switch
            {
                ColumnHead => (FileTagSource.Value, FileContentFormat.Delimited),
                LineHead => (FileTagSource.Value, FileContentFormat.Text),
                JsonHead => (FileTagSource.Value, FileContentFormat.Json),
                XmlHead => (FileTagSource.Value, FileContentFormat.Xml),
                "whole" => (FileTagSource.WholeFile, default(FileContentFormat?)),
                "exists" => (FileTagSource.Exists, default(FileContentFormat?)),
                "size" => (FileTagSource.Size, default(FileContentFormat?)),
                "modified" => (FileTagSource.Modified, default(FileContentFormat?)),
                "name" => (FileTagSource.Name, default(FileContentFormat?)),
                "lines" => (FileTagSource.Lines, default(FileContentFormat?)),
                _ => throw new FormatException($"'{head}' is not what a tag of the file driver reads.")
            };

            // "last" and a missing part both give Last.
            var row = Text(raw, "row") switch
            {
                "last" or null => FileRowSelector.Last,
                "number" => FileRowSelector.Number,
                "match" => FileRowSelector.Matching,
                var other => throw new FormatException($"'{other}' is not a row of a file tag address.")
            };

            MqttValuePath? jsonPath = null;
            if (format == FileContentFormat.Json)
            {
                // A JSON value must name something inside the document; a path that fails to parse
                // or selects the whole payload throws.
                if (!MqttValuePath.TryParse(Text(raw, "path"), out var path) || path.IsWholePayload)
                {
                    throw new FormatException("A JSON value of a file needs a path.");
                }
                jsonPath = path;
            }

            XmlValuePath? xmlPath = null;
            if (format == FileContentFormat.Xml)
            {
                if (!XmlValuePath.TryParse(Text(raw, "path"), out var path))
                {
                    throw new FormatException("An XML value of a file needs a path.");
                }
                xmlPath = path;
            }

            FileWriteMode? writeMode = null;
            var writesName = false;
            FileLineTemplate? template = null;

            // No "write" part means a read-only address: WriteMode stays null and WritesName
            // false.
            switch (Text(raw, "write"))
            {
                case null:
                    break;

                case "append":
                    writeMode = FileWriteMode.AppendLine;
                    // An empty or missing template leaves Template null, so the value is written
                    // on its own.
                    if (Text(raw, "template") is { Length: > 0 } line
                        && FileLineTemplate.TryParse(line, out template) != FileTagFault.None)
                    {
                        throw new FormatException($"'{line}' is not a line template.");
                    }
                    break;

                case "replace":
                    writeMode = FileWriteMode.ReplaceFile;
                    break;

                case "name":
                    writesName = true;
                    break;

                case var other:
                    throw new FormatException($"'{other}' is not a write of a file tag address.");
            }

            // Parts that do not belong to the source or format are still read if present; ApplyTo
            // decides which of them reach the tag.
            return new FileTagAddress
            {
                Source = source,
                Format = format,
                ColumnName = Text(raw, "name"),
                ColumnNumber = Integer(raw, "number"),
                Row = row,
                RowNumber = Integer(raw, "rowNumber"),
                KeyColumnName = Text(raw, "key"),
                KeyColumnNumber = Integer(raw, "keyNumber"),
                MatchText = Text(raw,
                        row == FileRowSelector.Matching && format == FileContentFormat.Text ? "contains" : "equals")
                    ?? string.Empty,
                Extraction = format == FileContentFormat.Text ? GenericValueExtraction.Read(raw, Owner) : GenericValueExtraction.WholeText,
                JsonPath = jsonPath,
                XmlPath = xmlPath,
                WriteMode = writeMode,
                Template = template,
                WritesName = writesName
            };
        }

        /// <summary>
        /// Writes the address onto a tag: what it reads and where, leaving the tag read-only.
        /// </summary>
        public void ApplyTo(Tag tag)
        {
            ArgumentNullException.ThrowIfNull(tag);

            tag.FileSource = Source;
            // Only a Value source keeps an address on the tag; plain text files keep none, since
            // their place in a line is held in the generic extraction settings.
            tag.Address = Source == FileTagSource.Value
                ? Format switch
                {
                    FileContentFormat.Delimited => ColumnName ?? ColumnNumber.ToString(CultureInfo.InvariantCulture),
                    FileContentFormat.Json => JsonPath?.ToString() ?? string.Empty,
                    FileContentFormat.Xml => XmlPath?.ToString() ?? string.Empty,
                    _ => string.Empty
                }
                : string.Empty;

            // Last is stored as null, the value Check and BuildHref read back as Last.
            tag.FileRow = Row == FileRowSelector.Last ? null : Row;
            tag.FileRowNumber = Row == FileRowSelector.Number ? RowNumber : null;
            // Only a delimited file has a key column; a matching row of a text file keeps just its
            // match text.
            tag.FileKeyColumn = Row == FileRowSelector.Matching && Format == FileContentFormat.Delimited
                ? KeyColumnName ?? KeyColumnNumber.ToString(CultureInfo.InvariantCulture)
                : null;
            tag.FileMatchText = Row == FileRowSelector.Matching ? MatchText : null;

            // Extraction settings are copied only for text files, and each field only for the
            // extraction that uses it.
            if (Format == FileContentFormat.Text)
            {
                tag.GenericExtraction = Extraction.Extraction;
                tag.GenericStart = Extraction.Extraction == GenericExtraction.FixedPosition ? Extraction.Start : null;
                tag.GenericLength = Extraction.Extraction == GenericExtraction.FixedPosition ? Extraction.Length : null;
                // The separator is encoded and formatted back in text notation; if encoding fails,
                // the formatted result of an empty byte array is stored.
                tag.GenericSeparator = Extraction.Extraction == GenericExtraction.Separator
                    ? GenericBytes.Format(GenericBytes.TryEncode(Extraction.Separator, out var encoded) ? encoded : [], GenericNotation.Text)
                    : null;
                tag.GenericField = Extraction.Extraction == GenericExtraction.Separator ? Extraction.Field : null;
                tag.GenericPattern = Extraction.Pattern?.ToString();
            }

            // Nothing writes a file until its tag says so.
            tag.AccessType = TagAccessType.ReadOnly;
            // Clearing the write mode and template here, together with ReadOnly, means BuildHref
            // for this tag adds no write parts until its access is changed.
            tag.FileWriteMode = null;
            tag.FileLineTemplate = null;
        }

        /// <summary>
        /// The inverse of the Value heads Parse accepts; Xml and any other format give "xml".
        /// </summary>
        static string ValueHead(FileContentFormat format) => format switch
        {
            FileContentFormat.Delimited => ColumnHead,
            FileContentFormat.Text => LineHead,
            FileContentFormat.Json => JsonHead,
            _ => XmlHead
        };

        static void AppendValueParts(List<string> parts, FileContentFormat format, Tag tag)
        {
            // An unset row means Last, which AppendRow writes as nothing.
            var row = tag.FileRow ?? FileRowSelector.Last;
            switch (format)
            {
                case FileContentFormat.Delimited:
                    AppendColumn(parts, tag.Address, "name", "number");
                    AppendRow(parts, row, tag.FileRowNumber);
                    if (row == FileRowSelector.Matching)
                    {
                        AppendColumn(parts, tag.FileKeyColumn, "key", "keyNumber");
                        if (!string.IsNullOrEmpty(tag.FileMatchText))
                        {
                            // Only written for a matching row, and only when there is match text;
                            // Parse then reads it back as MatchText.
                            parts.Add("equals=" + Uri.EscapeDataString(tag.FileMatchText));
                        }
                    }
                    break;

                case FileContentFormat.Text:
                    AppendRow(parts, row, tag.FileRowNumber);
                    if (row == FileRowSelector.Matching && !string.IsNullOrEmpty(tag.FileMatchText))
                    {
                        parts.Add("contains=" + Uri.EscapeDataString(tag.FileMatchText));
                    }
                    // The extraction parts are written by GenericValueExtraction, which
                    // GenericValueExtraction.Read reads back when this address is parsed.
                    GenericValueExtraction.AppendHref(parts, GenericNotation.Text,
                        tag.GenericExtraction.GetValueOrDefault(),
                        tag.GenericStart, tag.GenericLength, tag.GenericSeparator,
                        tag.GenericField, tag.GenericPattern);
                    break;

                default:
                    // The stored path is parsed and written back through ToString; a path that
                    // does not parse or comes out empty adds no path part.
                    var path = format == FileContentFormat.Json
                        ? MqttValuePath.TryParse(tag.Address, out var parsed) ? parsed.ToString() : null
                        : XmlValuePath.TryParse(tag.Address, out var parsedX) ? parsedX.ToString() : null;
                    if (!string.IsNullOrEmpty(path)) parts.Add("path=" + Uri.EscapeDataString(path));
                    break;
            }
        }

        /// <summary>
        /// Writes a column as a number part when it is all digits and fits in an int, for example "
        /// 007 " as "number=7", and otherwise as an escaped name part.
        /// </summary>
        static void AppendColumn(List<string> parts, string? column, string nameKey, string numberKey)
        {
            var trimmed = column?.Trim() ?? string.Empty;
            if (trimmed.Length == 0) return;

            parts.Add(IsColumnNumber(trimmed, out var number)
                ? numberKey + "=" + number.ToString(CultureInfo.InvariantCulture)
                : nameKey + "=" + Uri.EscapeDataString(trimmed));
        }

        /// <summary>
        /// Last adds nothing; Number always adds its number, writing 0 when none is set.
        /// </summary>
        static void AppendRow(List<string> parts, FileRowSelector row, int? rowNumber)
        {
            switch (row)
            {
                case FileRowSelector.Number:
                    parts.Add("row=number");
                    parts.Add("rowNumber=" + (rowNumber ?? 0).ToString(CultureInfo.InvariantCulture));
                    break;
                case FileRowSelector.Matching:
                    parts.Add("row=match");
                    break;
            }
        }

        /// <summary>
        /// Unescapes the value; a missing key gives null, and a key with nothing after '=' gives an
        /// empty string.
        /// </summary>
        static string? Text(Dictionary<string, string> raw, string key)
        {
            return raw.TryGetValue(key, out var value) ? Uri.UnescapeDataString(value) : null;
        }

        /// <summary>
        /// A missing key gives 0; the value is not unescaped, and NumberStyles.None rejects signs
        /// and spaces, so "-1" and numbers beyond int range throw FormatException.
        /// </summary>
        static int Integer(Dictionary<string, string> raw, string key)
        {
            if (!raw.TryGetValue(key, out var value)) return 0;

            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            {
                throw new FormatException($"'{value}' is not a number for {key}.");
            }
            return parsed;
        }
    }
}
