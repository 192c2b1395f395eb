namespace Lab.Desktop.Domain.Features.Process.History;

using System.Globalization;
using Primitives;

/// <summary>One frozen mapped value on a run's database row.</summary>
/// <remarks>
/// The value is stored as its neutral serialized form — text plus a
/// <see cref="DatabaseValueKind"/> — so the Run layer never references a database
/// provider type and never stores a <c>DbParameter</c>. The driver adapter
/// re-hydrates the typed value at persistence time.
/// </remarks>
public sealed class RunDatabaseRowValue
{
    /// <summary>
    /// The fixed seven-digit fraction keeps the full DateTime tick precision, so a round trip
    /// through ToValue loses no sub-second part. ToValue parses with exactly this format, so
    /// changing it strands every row already stored in the old form.
    /// </summary>
    private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffffff";

    public Guid RowId { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public RunDatabaseRow? Row { get; set; }
    public int Order { get; set; }
    public required string Column { get; set; }
    public DatabaseValueKind Kind { get; set; }
    public string? Value { get; set; }

    /// <summary>Freezes a typed value as its neutral serialized form.</summary>
    public static RunDatabaseRowValue From(string column, object? value, int order)
    {
        ArgumentNullException.ThrowIfNull(column);
        // Integers widen to long and reals to double, so a decimal with more digits than a double
        // holds is rounded when frozen. The "R" format keeps the double round-trippable.
        var (kind, text) = value switch
        {
            null => (DatabaseValueKind.Null, (string?)null),
            string s => (DatabaseValueKind.Text, s),
            bool b => (DatabaseValueKind.Boolean, b ? "true" : "false"),
            int or long or short or byte => (DatabaseValueKind.Integer, Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)),
            double or float or decimal => (DatabaseValueKind.Real, Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)),
            DateTime d => (DatabaseValueKind.DateTime, d.ToString(DateTimeFormat, CultureInfo.InvariantCulture)),
            _ => (DatabaseValueKind.Text, Convert.ToString(value, CultureInfo.InvariantCulture)),
        };

        // Id is left at its fresh Guid and RowId stays unset; the caller attaches the value to a
        // row.
        return new RunDatabaseRowValue { Column = column, Order = order, Kind = kind, Value = text };
    }

    /// <summary>Re-hydrates the typed value. Falls back to the raw text.</summary>
    public object? ToValue() => Kind switch
    {
        DatabaseValueKind.Null => null,
        DatabaseValueKind.Integer when long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => i,
        DatabaseValueKind.Real when double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) => r,
        DatabaseValueKind.Boolean when bool.TryParse(Value, out var b) => b,
        DatabaseValueKind.DateTime when DateTime.TryParseExact(Value, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) => d,
        _ => Value,
    };
}
