using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Where a tag of the database driver reads and writes, and the address text that says so.
/// </summary>
/// <remarks>
/// A designed tag reads one column of a table, from the row its key names or from the newest
/// row by a date column. A query tag reads the first cell of its own statement. A write either
/// goes to the designed cell or runs a command.
/// </remarks>
public sealed class DatabaseTagAddress
{
    /// <summary>What the head reads, or none when the tag reads nothing.</summary>
    public DatabaseTagSource? Source { get; private init; }

    /// <summary>
    /// Which row a designed tag reads: the one its key names, or the newest by its date column.
    /// </summary>
    public DatabaseRowSelector Row { get; private init; }

    /// <summary>The parts a table name may have.</summary>
    private const int TableParts = 2;

    /// <summary>The parts a column name may have.</summary>
    private const int ColumnParts = 1;

    /// <summary>The head of a designed tag that reads the row its key names.</summary>
    private const string RowHead = "row";

    /// <summary>The head of a designed tag that reads the newest row by its date column.</summary>
    private const string NewestHead = "newest";

    /// <summary>The head of a tag that reads its own statement.</summary>
    private const string QueryHead = "query";

    /// <summary>The head of a tag that reads nothing.</summary>
    private const string NoneHead = "none";

    /// <summary>The data types a database tag may have.</summary>
    public static IReadOnlySet<OpcUaDataType> SupportedTypes { get; } = new HashSet<OpcUaDataType>
    {
        OpcUaDataType.Boolean,
        OpcUaDataType.Int32,
        OpcUaDataType.Int64,
        OpcUaDataType.Float,
        OpcUaDataType.Double,
        OpcUaDataType.String,
        OpcUaDataType.DateTime,
    };

    /// <summary>
    /// The type a tag is given when none is chosen. It must stay in SupportedTypes, or Check would
    /// refuse that default.
    /// </summary>
    public const OpcUaDataType NaturalType = OpcUaDataType.Double;

    private DatabaseTagAddress()
    {
    }

    /// <summary>
    /// Empty when the address has no "table" part.
    /// </summary>
    public string Table { get; private init; } = string.Empty;

    /// <summary>
    /// The column a designed tag reads. On the tag it is stored as Address.
    /// </summary>
    public string Column { get; private init; } = string.Empty;

    /// <summary>
    /// The column that names the rows, compared with <see cref="KeyValue"/>.
    /// </summary>
    public string KeyColumn { get; private init; } = string.Empty;

    /// <summary>
    /// Compared as entered, without trimming. Empty when the address has no "equals" part.
    /// </summary>
    public string KeyValue { get; private init; } = string.Empty;

    /// <summary>
    /// The column a <see cref="DatabaseRowSelector.Newest"/> read compares — the <c>by</c> of
    /// the address, as <see cref="KeyColumn"/> is the <c>key</c>.
    /// </summary>
    public string DateColumn { get; private init; } = string.Empty;

    /// <summary>How the tag writes: to its designed cell, or through a command.</summary>
    public DatabaseWriteMode? WriteMode { get; private init; }

    /// <summary>What a <see cref="DatabaseWriteMode.Command"/> is run through.</summary>
    public DatabaseStatement? Command { get; private init; }

    /// <summary>
    /// The statement a <see cref="DatabaseTagSource.Query"/> tag reads.
    /// </summary>
    public DatabaseStatement? Query { get; private init; }

    /// <summary>
    /// Whether every write of the tag runs a command.
    /// </summary>
    public bool EveryWriteCounts => WriteMode == DatabaseWriteMode.Command;

    /// <summary>
    /// Whether the tag takes writes at all: an address without a write part only reads.
    /// </summary>
    public bool IsWritable => WriteMode is not null;

    /// <summary>
    /// The key designed reads of the same row share, or none for a tag that is not designed.
    /// </summary>
    public string RowGroup =>
        Source != DatabaseTagSource.Fields
            ? null!
            : string.Join(
                '\u001f',
                [Row == DatabaseRowSelector.Key ? RowHead : NewestHead, Table,
                    Row == DatabaseRowSelector.Key ? KeyColumn : DateColumn,
                    Row == DatabaseRowSelector.Key ? KeyValue : string.Empty]);

    /// <summary>
    /// The write modes a tag of this source may take.
    /// </summary>
    public static IReadOnlyList<DatabaseWriteMode> WriteModesFor(DatabaseTagSource source) =>
        source != DatabaseTagSource.Fields
            ? [DatabaseWriteMode.Command]
            : [DatabaseWriteMode.Cell, DatabaseWriteMode.Command];

    /// <summary>
    /// The write mode a tag of this source gets when none is given.
    /// </summary>
    public static DatabaseWriteMode NaturalWriteModeFor(DatabaseTagSource source) =>
        source != DatabaseTagSource.Fields
            ? DatabaseWriteMode.Command
            : DatabaseWriteMode.Cell;

    /// <summary>
    /// Whether a tag of this shape needs its table, column and row fields.
    /// </summary>
    public static bool NeedsFields(
        TagAccessType access,
        DatabaseTagSource source,
        DatabaseWriteMode writeMode) =>
        source == DatabaseTagSource.Fields &&
        (access != TagAccessType.WriteOnly || writeMode == DatabaseWriteMode.Cell);

    /// <summary>
    /// Whether a tag of this shape reads a query.
    /// </summary>
    public static bool NeedsQuery(TagAccessType access, DatabaseTagSource source) =>
        source == DatabaseTagSource.Query && access != TagAccessType.WriteOnly;

    /// <summary>
    /// What refuses the database settings of a tag, or <see cref="DatabaseTagFault.None"/>.
    /// </summary>
    public static DatabaseTagFault Check(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        // An unset source or row falls back to the enum default. This must match BuildHref, or a
        // tag could be checked as one shape and written as another.
        var source = tag.DatabaseSource ?? default;
        return Check(
            tag.OpcUaType,
            tag.AccessType,
            source,
            tag.DatabaseTable,
            tag.Address,
            tag.DatabaseRow ?? default,
            tag.DatabaseKeyColumn,
            tag.DatabaseKeyValue,
            tag.DatabaseDateColumn,
            tag.DatabaseQuery,
            tag.DatabaseWriteMode ??
                NaturalWriteModeFor(source),
            tag.DatabaseCommand);
    }

    /// <summary>
    /// Checked on plain values, for callers with no tag in hand.
    /// </summary>
    public static DatabaseTagFault Check(
        OpcUaDataType type,
        TagAccessType access,
        DatabaseTagSource source,
        string table,
        string column,
        DatabaseRowSelector row,
        string keyColumn,
        string keyValue,
        string dateColumn,
        string query,
        DatabaseWriteMode writeMode,
        string command)
    {
        // The type is checked first, so an unsupported type is reported before any field fault.
        if (!SupportedTypes.Contains(type)) return DatabaseTagFault.TypeNotOffered;
        // A write-only command tag skips the field checks, because it never reads or writes a
        // cell.
        if (NeedsFields(access, source, writeMode))
        {
            var fault = FieldsFault(table, column, row, keyColumn, keyValue, dateColumn);
            if (fault != DatabaseTagFault.None) return fault;
        }
        if (NeedsQuery(access, source))
        {
            // A null or blank query is given to Read as it is. Whether it is refused is decided by
            // CheckQuery, not here.
            var fault = DatabaseStatement.Read(query).CheckQuery();
            if (fault != DatabaseTagFault.None) return fault;
        }
        // A read-only tag is never judged on its write settings, so a stale command cannot refuse
        // it.
        if (access == TagAccessType.ReadOnly) return DatabaseTagFault.None;

        // A cell write needs a designed tag. Any other write is judged by its command alone.
        return writeMode == DatabaseWriteMode.Cell
            ? source == DatabaseTagSource.Fields
                ? DatabaseTagFault.None
                : DatabaseTagFault.CellNeedsFields
            : DatabaseStatement.Read(command).CheckCommand();
    }

    private static DatabaseTagFault FieldsFault(
        string table,
        string column,
        DatabaseRowSelector row,
        string keyColumn,
        string keyValue,
        string dateColumn)
    {
        // The order of these checks fixes which fault is reported when several apply: table, then
        // column, then the row's fields.
        var fault = NameFault(table, TableParts, DatabaseTagFault.TableRequired, DatabaseTagFault.TableInvalid);
        if (fault != DatabaseTagFault.None) return fault;

        fault = NameFault(column, ColumnParts, DatabaseTagFault.ColumnRequired, DatabaseTagFault.ColumnInvalid);
        if (fault != DatabaseTagFault.None) return fault;

        // A newest read skips the key column and key value, and a key read skips the date column.
        // Only the selected row's fields can refuse the tag.
        if (row == DatabaseRowSelector.Newest)
            return NameFault(dateColumn, ColumnParts, DatabaseTagFault.DateColumnRequired, DatabaseTagFault.DateColumnInvalid);

        fault = NameFault(keyColumn, ColumnParts, DatabaseTagFault.KeyColumnRequired, DatabaseTagFault.KeyColumnInvalid);
        if (fault != DatabaseTagFault.None) return fault;

        return string.IsNullOrWhiteSpace(keyValue)
            ? DatabaseTagFault.KeyValueRequired
            : DatabaseTagFault.None;
    }

    private static DatabaseTagFault NameFault(
        string text, int parts, DatabaseTagFault missing, DatabaseTagFault invalid)
    {
        if (string.IsNullOrWhiteSpace(text)) return missing;

        // A table name may have up to two dotted parts and a column name only one, following
        // TableParts and ColumnParts.
        return DatabaseObjectName.TryParse(text, parts, out _) ? DatabaseTagFault.None : invalid;
    }

    /// <summary>
    /// Builds the tag's address from its database settings: a head naming what it reads,
    /// then its parts.
    /// </summary>
    public static string BuildHref(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        var source = tag.DatabaseSource ?? default;
        // An unset write mode takes the natural one for the source: Cell for a designed tag,
        // otherwise Command.
        var writeMode = tag.DatabaseWriteMode ?? NaturalWriteModeFor(source);

        var parts = new List<string>();
        string head;
        // This uses the same shape test as Check, so the parts written are the parts that were
        // validated.
        if (NeedsFields(tag.AccessType, source, writeMode))
        {
            // The head follows what the tag reads, even for a write-only cell tag, so the cell's
            // row can be found again from the address.
            head = tag.DatabaseRow == DatabaseRowSelector.Newest ? NewestHead : RowHead;
            Append(parts, "table", tag.DatabaseTable?.Trim());
            Append(parts, "column", tag.Address?.Trim());
            if (tag.DatabaseRow == DatabaseRowSelector.Newest)
            {
                Append(parts, "by", tag.DatabaseDateColumn?.Trim());
            }
            else
            {
                Append(parts, "key", tag.DatabaseKeyColumn?.Trim());
                // A value as entered: a trim of it would change what it compares against.
                Append(parts, "equals", tag.DatabaseKeyValue);
            }
        }
        else if (NeedsQuery(tag.AccessType, source))
        {
            head = QueryHead;
            Append(parts, "sql", tag.DatabaseQuery?.Trim());
        }
        else
        {
            head = NoneHead;
        }

        if (tag.AccessType != TagAccessType.ReadOnly)
        {
            if (writeMode == DatabaseWriteMode.Cell)
            {
                parts.Add("write=cell");
            }
            else
            {
                parts.Add("write=command");
                Append(parts, "command", tag.DatabaseCommand?.Trim());
            }
        }

        // A tag that reads nothing and only reads, or has no parts, comes out as the bare head,
        // with no trailing '?'.
        return parts.Count == 0 ? head : head + "?" + string.Join('&', parts);
    }

    /// <summary>
    /// The part of an address that describes its read: the address without its write parts.
    /// </summary>
    public static string ReadKeyOf(string href)
    {
        var text = href?.Trim() ?? string.Empty;
        var split = text.IndexOf('?');
        if (split < 0) return text;

        // This splits the text as written, without unescaping it, so two addresses give the same
        // read key only if their read parts match character for character.
        var rest = text[(split + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries);
        // The write's parts are not part of what is read.
        var read = rest.Where(pair => !pair.StartsWith("write=", StringComparison.Ordinal)
                                      && !pair.StartsWith("command=", StringComparison.Ordinal))
            .ToArray();
        // With only write parts, the head stands alone, as BuildHref emits it: "row?write=cell"
        // gives "row".
        return read.Length == 0 ? text[..split] : text[..split] + "?" + string.Join('&', read);
    }

    /// <summary>
    /// Reads one head and its parts off an address text.
    /// </summary>
    public static DatabaseTagAddress Parse(string href)
    {
        var text = href?.Trim() ?? string.Empty;
        var splitAt = text.IndexOf('?');
        var head = splitAt < 0 ? text : text[..splitAt];

        var parts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (splitAt >= 0)
        {
            foreach (var pair in text[(splitAt + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                // A part with no '=' or an empty key (eq of 0) refuses the whole address instead
                // of being skipped.
                if (eq <= 0) throw new FormatException($"'{pair}' is not a part of a database tag address.");
                // A repeated part keeps its last value. Only the value is unescaped; keys are
                // compared as written, ordinally.
                parts[pair[..eq]] = Uri.UnescapeDataString(pair[(eq + 1)..]);
            }
        }

        // The head is matched exactly and case-sensitively. Query and none heads still take the
        // Key selector, which has no effect because RowGroup and ApplyTo look at Row only for
        // designed tags.
        var (source, row) = head switch
        {
            RowHead => (DatabaseTagSource.Fields, DatabaseRowSelector.Key),
            NewestHead => (DatabaseTagSource.Fields, DatabaseRowSelector.Newest),
            QueryHead => (DatabaseTagSource.Query, DatabaseRowSelector.Key),
            NoneHead => ((DatabaseTagSource?)null, DatabaseRowSelector.Key),
            _ => throw new FormatException(
                $"'{head}' is not what a tag of the database driver reads."),
        };

        var write = parts.GetValueOrDefault("write");
        DatabaseWriteMode? writeMode = write switch
        {
            null => null,
            "cell" => DatabaseWriteMode.Cell,
            "command" => DatabaseWriteMode.Command,
            _ => throw new FormatException($"'{write}' is not a write of a database tag address.")
        };
        return new DatabaseTagAddress
        {
            Source = source,
            Row = row,
            Table = parts.GetValueOrDefault("table") ?? string.Empty,
            Column = parts.GetValueOrDefault("column") ?? string.Empty,
            KeyColumn = parts.GetValueOrDefault("key") ?? string.Empty,
            KeyValue = parts.GetValueOrDefault("equals") ?? string.Empty,
            DateColumn = parts.GetValueOrDefault("by") ?? string.Empty,
            Query = source == DatabaseTagSource.Query
                ? DatabaseStatement.Read(parts.GetValueOrDefault("sql"))
                : null,
            WriteMode = writeMode,
            Command = writeMode == DatabaseWriteMode.Command
                ? DatabaseStatement.Read(parts.GetValueOrDefault("command"))
                : null,
        };
    }

    /// <summary>
    /// Writes the address onto the tag: every field its shape uses, the others cleared.
    /// </summary>
    public void ApplyTo(Tag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        // A none head has no source, so the tag takes the default source.
        tag.DatabaseSource = Source ?? default;
        tag.DatabaseTable = Source == DatabaseTagSource.Fields && Table.Length > 0
            ? Table
            : null;
        // Address is cleared to empty, not null, when the tag is not designed, unlike the other
        // fields.
        tag.Address = Source == DatabaseTagSource.Fields
            ? Column
            : string.Empty;
        // Only Newest is stored; a key row is left null and is read back as the default selector.
        tag.DatabaseRow = Source == DatabaseTagSource.Fields && Row == DatabaseRowSelector.Newest
            ? DatabaseRowSelector.Newest
            : null;
        tag.DatabaseKeyColumn = Source == DatabaseTagSource.Fields && Row == DatabaseRowSelector.Key && KeyColumn.Length > 0
            ? KeyColumn
            : null;
        tag.DatabaseKeyValue = Source == DatabaseTagSource.Fields && Row == DatabaseRowSelector.Key && KeyValue.Length > 0
            ? KeyValue
            : null;
        tag.DatabaseDateColumn = Source == DatabaseTagSource.Fields && Row == DatabaseRowSelector.Newest && DateColumn.Length > 0
            ? DateColumn
            : null;
        // A query that reads as empty is stored as null rather than empty text.
        tag.DatabaseQuery = Source == DatabaseTagSource.Query && Query is { IsEmpty: false } read ? read.Text : null;
        // The write fields follow the address: with no write part the tag is read-only and its
        // write settings are cleared. A write on a head that reads nothing makes it write-only.
        tag.AccessType = WriteMode is null
            ? TagAccessType.ReadOnly
            : Source is null || tag.AccessType == TagAccessType.WriteOnly
                ? TagAccessType.WriteOnly
                : TagAccessType.ReadAndWrite;
        tag.DatabaseWriteMode = WriteMode;
        tag.DatabaseCommand = WriteMode == DatabaseWriteMode.Command && Command is { IsEmpty: false } command
            ? command.Text
            : null;
    }

    /// <summary>
    /// Adds nothing for a null or empty value, so a missing part never appears as "key=" and
    /// parsing it back yields the empty default. The value is percent-escaped, so '&amp;', '=' and
    /// '?' inside it cannot split the address.
    /// </summary>
    private static void Append(List<string> parts, string key, string value)
    {
        if (!string.IsNullOrEmpty(value)) parts.Add($"{key}={Uri.EscapeDataString(value)}");
    }
}
