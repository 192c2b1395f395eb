using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ChannelNode
{
    #region Simulated tags
    /// <summary>
    /// Splits a simulated address's <c>?default=…&amp;values=…</c> query into
    /// the plain address and the parameters it carries; parameters the node
    /// doesn't surface as inputs are reattached intact on save.
    /// </summary>
    private void LoadSimulatedParameters(string? address)
    {
        // Keys compare case-insensitively, so when a key repeats in any casing, the last
        // occurrence wins.
        var (plain, parameters) = SplitAddress(address);
        Address = plain;
        // Carried along intact on save.
        _otherSignalArgs.Clear();
        foreach (var (key, value) in parameters)
        {
            // The default and the values are rebuilt from their inputs on save, so keeping them
            // here would write them twice.
            if (!key.Equals("default", StringComparison.OrdinalIgnoreCase) &&
                !key.Equals("values", StringComparison.OrdinalIgnoreCase))
                _otherSignalArgs[key] = value;
        }

        if (parameters.TryGetValue("values", out var values))
            EnumValues = values;
        if (!parameters.TryGetValue("default", out var rawDefault)) return;

        switch (OpcUaType)
        {
            case OpcUaDataType.Boolean:
                // Accepts "true" in any case or "1"; anything else, including "yes", loads as
                // false.
                DefaultBool = rawDefault.Equals("true", StringComparison.OrdinalIgnoreCase) || rawDefault == "1";
                break;
            case OpcUaDataType.DateTime:
                // An unparsable date leaves DefaultDate unchanged rather than failing the load.
                if (DateTime.TryParse(rawDefault, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal, out var date))
                    DefaultDate = date;
                break;
            default:
                // Every type other than Boolean and DateTime keeps the default as raw text.
                DefaultText = rawDefault;
                break;
        }
    }

    /// <summary>
    /// The address as saved: the plain address with the default, the
    /// enumeration values and the carried parameters as its query.
    /// </summary>
    private string BuildSimulatedAddress()
    {
        var plain = (Address ?? string.Empty).Trim();
        var parameters = new List<string>();
        var arg = CurrentDefaultArg();
        if (arg is not null)
            parameters.Add($"default={Uri.EscapeDataString(arg)}");
        // Values made only of separators, such as ";;", split to nothing and are left out.
        if (ShowEnumValues && !string.IsNullOrWhiteSpace(EnumValues) &&
            EnumValues.Split(';', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 })
            parameters.Add($"values={Uri.EscapeDataString(EnumValues.Trim())}");
        foreach (var (key, value) in _otherSignalArgs)
            parameters.Add($"{Uri.EscapeDataString(key)}={Uri.EscapeDataString(value)}");
        // Without parameters no "?" is appended, so a plain address round-trips unchanged.
        return parameters.Count == 0 ? plain : plain + "?" + string.Join('&', parameters);
    }

    /// <summary>The tag's default rendered the way the connector parses it: the invariant form of the editor type.</summary>
    private string? CurrentDefaultArg()
    {
        if (!ShowDefaultValue)
            return null;
        if (ShowDefaultBool)
            return DefaultBool ? "true" : "false";
        if (ShowDefaultDate)
            return DefaultDate.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        // A blank text default writes no default parameter at all.
        return string.IsNullOrWhiteSpace(DefaultText) ? null : DefaultText.Trim();
    }

    /// <summary>Splits an address at its single <c>?</c> into the plain address and its unescaped parameters.</summary>
    private static (string Address, Dictionary<string, string> Parameters) SplitAddress(string? address)
    {
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(address))
            return (string.Empty, parameters);
        // Splits at the first "?". Any later "?" stays inside the query and ends up in a parameter
        // value.
        var at = address.IndexOf('?');
        if (at < 0)
            return (address, parameters);
        var plain = address[..at];
        foreach (var pair in address[(at + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            // A pair with no "=" or with an empty key (such as "=x") is dropped, and so is not
            // reattached on save.
            if (equals > 0)
                parameters[Uri.UnescapeDataString(pair[..equals])] = Uri.UnescapeDataString(pair[(equals + 1)..]);
        }
        return (plain, parameters);
    }

    #endregion
    #region Database tags
    public static IReadOnlyList<DatabaseTagSource> DatabaseSources { get; } = [.. Enum.GetValues<DatabaseTagSource>()];
    public static IReadOnlyList<DatabaseRowSelector> DatabaseRows { get; } = [.. Enum.GetValues<DatabaseRowSelector>()];
    public bool IsDatabase => _driver.Kind == DriverKind.Database;

    public DatabaseTagSource DatabaseSource { get; set; }
    public string? DatabaseTable { get; set; }
    public DatabaseRowSelector DatabaseRow { get; set; } = DatabaseRowSelector.Key;
    public string? DatabaseKeyColumn { get; set; }
    public string? DatabaseKeyValue { get; set; }
    public string? DatabaseDateColumn { get; set; }
    public string? DatabaseQuery { get; set; }
    public DatabaseWriteMode DatabaseWriteMode { get; set; }
    public string? DatabaseCommand { get; set; }

    /// <summary>
    /// The write modes the selected source offers. A saved write mode the
    /// source doesn't offer stays in the list as is, so the editor never
    /// silently rewrites what it loaded.
    /// </summary>
    public IReadOnlyList<DatabaseWriteMode> DatabaseWriteModes
    {
        get
        {
            var modes = DatabaseTagAddress.WriteModesFor(DatabaseSource);
            // Appended at the end so the picker can still show the loaded mode.
            // SettleDatabaseWriteMode is what actually replaces it.
            return modes.Contains(DatabaseWriteMode) ? modes : [.. modes, DatabaseWriteMode];
        }
    }

    /// <summary>
    /// The source picker: hidden only on a write-only tag with a custom
    /// command, which reads nothing.
    /// </summary>
    public bool ShowDatabaseSource =>
        IsDatabase && (AccessType != TagAccessType.WriteOnly
                       || DatabaseWriteMode != DatabaseWriteMode.Command);

    /// <summary>The table and row inputs, as the address rules need them.</summary>
    public bool ShowDatabaseFields =>
        IsDatabase && DatabaseTagAddress.NeedsFields(AccessType, DatabaseSource, DatabaseWriteMode);

    public bool ShowDatabaseKey => ShowDatabaseFields && DatabaseRow == DatabaseRowSelector.Key;
    public bool ShowDatabaseDateColumn => ShowDatabaseFields && DatabaseRow == DatabaseRowSelector.Newest;
    public bool ShowDatabaseQuery => IsDatabase && DatabaseTagAddress.NeedsQuery(AccessType, DatabaseSource);
    public bool ShowDatabaseWriteMode => IsDatabase && AccessType != TagAccessType.ReadOnly;
    public bool ShowDatabaseCommand =>
        ShowDatabaseWriteMode && DatabaseWriteMode == DatabaseWriteMode.Command;

    /// <summary>
    /// Resets a write mode the selected source doesn't offer to that source's
    /// natural one, so the read/write combination never goes invalid under
    /// the operator.
    /// </summary>
    public void SettleDatabaseWriteMode()
    {
        if (!IsDatabase)
            return;
        var modes = DatabaseTagAddress.WriteModesFor(DatabaseSource);
        // Only an unoffered mode is replaced, so a valid choice made by the operator survives a
        // source switch.
        if (!modes.Contains(DatabaseWriteMode))
            DatabaseWriteMode = DatabaseTagAddress.NaturalWriteModeFor(DatabaseSource);
    }

    /// <summary>
    /// Checked only for database tags; other drivers always report no fault.
    /// </summary>
    private DatabaseTagFault DatabaseFault =>
        IsDatabase
            ? DatabaseTagAddress.Check(OpcUaType, AccessType, DatabaseSource, DatabaseTable, Address, DatabaseRow,
                DatabaseKeyColumn, DatabaseKeyValue, DatabaseDateColumn, DatabaseQuery, DatabaseWriteMode,
                DatabaseCommand)
            : DatabaseTagFault.None;

    /// <summary>The localized reason the tag's database settings are invalid, or empty when they are valid.</summary>
    private string DatabaseFaultText(IStringLocalizer text) => DatabaseFault switch
    {
        DatabaseTagFault.None => string.Empty,
        DatabaseTagFault.TableInvalid => text["DatabaseTagFault_TableInvalid", 128],
        DatabaseTagFault.TypeNotOffered => text["DatabaseTagFault_TypeNotOffered",
            string.Join(", ", DatabaseTagAddress.SupportedTypes.Order())],
        _ => text[$"DatabaseTagFault_{DatabaseFault}"],
    };
    #endregion
    #region File tags
    public static IReadOnlyList<FileTagSource> FileSources { get; } = [.. Enum.GetValues<FileTagSource>()];
    public static IReadOnlyList<FileRowSelector> FileRows { get; } = [.. Enum.GetValues<FileRowSelector>()];
    public static IReadOnlyList<FileWriteMode> FileWriteModes { get; } = [.. Enum.GetValues<FileWriteMode>()];
    public bool IsFile => _driver.Kind == DriverKind.File;

    /// <summary>The device's file settings for the open dialog, when it has saved some.</summary>
    public Func<FileTagContext>? FileContext { get; set; }

    /// <summary>The file settings determining which inputs show and which offers hold.</summary>
    private FileTagContext FileDevice => FileContext?.Invoke() ?? _loadedFileContext;

    /// <summary>The file the value comes from — device writes, or its own.</summary>
    public FileTagSource FileSource { get; set; }

    /// <summary>How the value's row is found in a delimited file.</summary>
    public FileRowSelector FileRow { get; set; } = FileRowSelector.Last;

    /// <summary>The line a fresh FixedLine tag reads: the first.</summary>
    private const int DefaultFileRowNumber = 1;

    /// <summary>The 1-based line for the FixedLine mode.</summary>
    public int? FileRowNumber { get; set; } = DefaultFileRowNumber;

    /// <summary>The Key mode's match target — a column header, or a column number blank.</summary>
    public string? FileKeyColumn { get; set; }

    /// <summary>The text the Key and Marker rows are matched against.</summary>
    public string? FileMatchText { get; set; }

    /// <summary>How the value is written into its file.</summary>
    public FileWriteMode FileWriteMode { get; set; } = FileWriteMode.ReplaceFile;

    /// <summary>Raw mode: the line template carrying {value}/{timestamp}.</summary>
    public string? FileLineTemplate { get; set; }

    /// <summary>The value-locating inputs: a tag on the device's file that reads.</summary>
    public bool ShowFileValueFields =>
        IsFile && FileSource == FileTagSource.WholeFile && AccessType != TagAccessType.WriteOnly;

    /// <summary>
    /// The column input is shown for Delimited only; DelimitedStream locates values through the
    /// extraction inputs instead.
    /// </summary>
    public bool ShowFileColumn => ShowFileValueFields && FileDevice.Format == FileContentFormat.Delimited;

    /// <summary>The search path is structured only — the row modes are a delimited file's alone.</summary>
    public bool ShowFilePath
    {
        get
        {
            if (!ShowFileValueFields)
                return false;
            var format = FileDevice.Format;
            return format is FileContentFormat.Json or FileContentFormat.Xml;
        }
    }

    /// <summary>The row pickers serve the line-based formats — structured files locate by path.</summary>
    public bool ShowFileRow => ShowFileValueFields && FileDevice.Format is FileContentFormat.Delimited or FileContentFormat.Delimited;

    public bool ShowFileRowNumber => ShowFileRow && FileRow == FileRowSelector.Number;
    // The key column names a header column, which only a delimited file has.
    public bool ShowFileKeyColumn => ShowFileRow && FileRow == FileRowSelector.Last
        && FileDevice.Format == FileContentFormat.Delimited;
    public bool ShowFileMatchText => ShowFileRow && FileRow == FileRowSelector.Last;

    // The text extraction picker is text-stream-only — the same formats the Text
    // port reads lines from.
    public bool ShowFileExtraction => ShowFileValueFields && FileDevice.Format == FileContentFormat.Delimited;
    public bool ShowFilePosition => ShowFileExtraction && GenericExtraction == GenericExtraction.FixedPosition;
    public bool ShowFileSeparatorField => ShowFileExtraction && GenericExtraction == GenericExtraction.Separator;
    public bool ShowFilePattern => ShowFileExtraction && GenericExtraction == GenericExtraction.RegularExpression;

    public bool ShowFileWriteMode =>
        IsFile && AccessType != TagAccessType.ReadOnly
               && FileSource is FileTagSource.WholeFile or FileTagSource.Value;

    /// <summary>Only Raw has a free template: the other modes derive their lines from the file's format.</summary>
    public bool ShowFileLineTemplate =>
        ShowFileWriteMode && FileWriteMode == FileWriteMode.AppendLine;

    /// <summary>What the address means in the active mode: the path, or the column the operator reads in their own file.</summary>
    public string FileAddressLabel(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text[FileDevice.Format switch
        {
            FileContentFormat.Json => "FileTag_JsonPathLabel",
            FileContentFormat.Xml => "FileTag_XmlPathLabel",
            _ => "FileTag_ColumnLabel",
        }];
    }

    /// <summary>The address's help line: accepted forms, and for Delimited whether a header row is needed at all.</summary>
    public string FileAddressNote(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return FileDevice.Format switch
        {
            FileContentFormat.Json => text["FileTag_JsonPathNote"],
            FileContentFormat.Xml => text["FileTag_XmlPathNote"],
            _ => FileDevice.HeaderRow > 0
                ? text["FileTag_ColumnNote"]
                : text["FileTag_ColumnNumberNote"],
        };
    }

    /// <summary>The OPC UA type options: the source's offer plus the current type, so a saved type outside it is never lost.</summary>
    private IReadOnlyList<OpcUaDataType> FileOpcUaTypes
    {
        get
        {
            var offered = FileTagAddress.TypesFor(FileSource);
            // Keeps the enum's declaration order and adds the current type even when the source
            // does not offer it.
            return [.. Enum.GetValues<OpcUaDataType>().Where(
                type => offered.Contains(type) || type == OpcUaType)];
        }
    }

    /// <summary>The access options at the configured write permission: read-only offers nothing else.</summary>
    private IReadOnlyList<TagAccessType> FileAccessTypes
    {
        get
        {
            var offered = FileTagAddress.AccessesFor(FileSource, FileDevice.TagsMayWrite);
            // A saved access the source no longer offers is appended, so the list still holds the
            // selected value.
            return offered.Contains(AccessType) ? offered : [.. offered, AccessType];
        }
    }

    /// <summary>
    /// Brings the two choices the address's source decides — access and OPC UA
    /// type — inside it when the operator switches to a source that can't hold
    /// them, and onto the source's natural type. Returns whether the type
    /// choice moved, so the dialog can repopulate its list.
    /// </summary>
    public bool SettleFileToSource()
    {
        if (!IsFile)
            return false;
        // Read the previous source before overwriting it: the type rule below compares against the
        // old source's natural type.
        var previous = _settledFileSource;
        _settledFileSource = FileSource;
        // Falls back to Read, which the reset assumes every source offers.
        if (!FileTagAddress.AccessesFor(FileSource, FileDevice.TagsMayWrite).Contains(AccessType))
            AccessType = TagAccessType.ReadOnly;
        // Keep the current type only when the new source offers it and it is either that source's
        // natural type or not the previous source's natural type. In that case the operator picked
        // it, so it stays. A type that was only the old source's natural default moves to the new
        // source's natural type. For example, if the previous source's natural type was chosen by
        // default and the new source offers it but has another natural type, the type moves and
        // this returns true.
        var natural = FileTagAddress.NaturalTypeFor(FileSource);
        if (FileTagAddress.TypesFor(FileSource).Contains(OpcUaType)
            && (OpcUaType == natural || OpcUaType != FileTagAddress.NaturalTypeFor(previous)))
            return false;
        // Reached when the type is not offered by the new source, or when it was merely the old
        // source's default.
        OpcUaType = natural;
        return true;
    }

    /// <summary>
    /// Every device setting and input goes into the check, so a device change can raise a fault
    /// without any edit to the tag.
    /// </summary>
    private FileTagFault FileFault =>
        IsFile
            ? FileTagAddress.Check(FileDevice.Format, FileDevice.Mode, FileDevice.Writes,
                FileDevice.HeaderRow, OpcUaType, AccessType, FileSource, Address, FileRow,
                FileRowNumber, FileKeyColumn, FileMatchText, GenericExtraction, GenericStart,
                GenericLength, GenericSeparator, GenericField, GenericPattern, FileWriteMode,
                FileLineTemplate)
            : FileTagFault.None;

    /// <summary>The localized reason the tag's file settings are invalid, or empty when they are valid.</summary>
    private string FileFaultText(IStringLocalizer text) => FileFault switch
    {
        FileTagFault.None => string.Empty,
        // The shared extraction reasons read through the Generic catalogue: the text
        // port reports the same defects through the same entry.
        FileTagFault.PatternRequired or FileTagFault.PatternInvalid
            or FileTagFault.PatternNeedsOneGroup or FileTagFault.PatternInvalid
            or FileTagFault.FieldOutOfRange =>
            text[$"GenericTagFault_{FileFault}"],
        FileTagFault.TypeNotForSource => text["FileTagFault_TypeNotForSource",
            string.Join(", ", FileTagAddress.TypesFor(FileSource))],
        _ => text[$"FileTagFault_{FileFault}"],
    };
    #endregion
    private void LoadDatabase(Tag tag)
    {
        DatabaseSource = tag.DatabaseSource ?? DatabaseTagSource.Fields;
        DatabaseTable = tag.DatabaseTable;
        DatabaseRow = tag.DatabaseRow ?? DatabaseRowSelector.Key;
        DatabaseKeyColumn = tag.DatabaseKeyColumn;
        DatabaseKeyValue = tag.DatabaseKeyValue;
        DatabaseDateColumn = tag.DatabaseDateColumn;
        DatabaseQuery = tag.DatabaseQuery;
        // An unsaved mode follows the loaded source, so it is offered by that source from the
        // start.
        DatabaseWriteMode = tag.DatabaseWriteMode ?? DatabaseTagAddress.NaturalWriteModeFor(DatabaseSource);
        DatabaseCommand = tag.DatabaseCommand;
    }

    private Tag WithDatabaseFields(Tag tag)
    {
        if (!IsDatabase)
            return tag;
        var writes = AccessType != TagAccessType.ReadOnly;
        var read = DatabaseSource == DatabaseTagSource.Fields;
        tag.DatabaseSource = DatabaseSource;
        // A query source keeps no address, so a stale table address is not saved with it.
        tag.Address = read ? Address?.Trim() ?? string.Empty : string.Empty;
        tag.DatabaseTable = read && !string.IsNullOrWhiteSpace(DatabaseTable) ? DatabaseTable.Trim() : null;
        // Only LastByDate is stored. Null reads back as LastByKey on load, matching that default.
        tag.DatabaseRow = read && DatabaseRow == DatabaseRowSelector.Newest
            ? DatabaseRowSelector.Newest
            : null;
        tag.DatabaseKeyColumn = read && DatabaseRow == DatabaseRowSelector.Key &&
                                !string.IsNullOrWhiteSpace(DatabaseKeyColumn)
            ? DatabaseKeyColumn.Trim()
            : null;
        // Unlike the other inputs, the key value is neither trimmed nor dropped when it is
        // whitespace: blanks can be part of the value matched.
        tag.DatabaseKeyValue = read && DatabaseRow == DatabaseRowSelector.Key &&
                               !string.IsNullOrEmpty(DatabaseKeyValue)
            ? DatabaseKeyValue
            : null;
        tag.DatabaseDateColumn = read && DatabaseRow == DatabaseRowSelector.Newest &&
                                 !string.IsNullOrWhiteSpace(DatabaseDateColumn)
            ? DatabaseDateColumn.Trim()
            : null;
        // A query is stored only for a non-table source, the inverse of the table fields above.
        tag.DatabaseQuery = !read && !string.IsNullOrWhiteSpace(DatabaseQuery)
            ? DatabaseQuery.Trim()
            : null;
        // Write mode only matters when the tag writes.
        tag.DatabaseWriteMode = writes ? DatabaseWriteMode : null;
        // The command is saved only when the tag writes with a custom command, so switching mode
        // clears it.
        tag.DatabaseCommand = writes && DatabaseWriteMode == DatabaseWriteMode.Command &&
                              !string.IsNullOrWhiteSpace(DatabaseCommand)
            ? DatabaseCommand.Trim()
            : null;
        return tag;
    }

    private void LoadFile(Device? device, Tag tag)
    {
        if (device is not null)
            _loadedFileContext = new FileTagContext(device.FileFormat,
                device.FileDeviceMode, device.FileWrites, device.FileHeaderRow);
        FileSource = tag.FileSource ?? FileTagSource.WholeFile;
        // A loaded source counts as settled, so the first settle keeps the saved choices.
        _settledFileSource = FileSource;
        FileRow = tag.FileRow ?? FileRowSelector.Last;
        // Taken as is, so a missing row number replaces the initial default with null.
        FileRowNumber = tag.FileRowNumber;
        FileKeyColumn = tag.FileKeyColumn;
        FileMatchText = tag.FileMatchText;
        // The load default here is LineTemplate, not the property's initial UpdateCell, so a tag
        // saved without a mode reloads as a template tag.
        FileWriteMode = tag.FileWriteMode ?? FileWriteMode.AppendLine;
        FileLineTemplate = tag.FileLineTemplate;
    }
}
