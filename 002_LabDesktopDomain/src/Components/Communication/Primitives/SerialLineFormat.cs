/*
 * Stores a serial line format as a single byte index into a fixed catalog of ten codes. It exposes
 * the catalog sorted for display, filters it by Modbus serial mode, and parses codes without
 * regard to case.
 */
namespace Lab.Desktop.Domain.Components.Communication.Primitives;

// The serial line shape (7E1, 7N2, ...) as a closed, ordered value object.
public readonly record struct SerialLineFormat
{
    public const string DefaultCode = "8E1";

    /// <summary>
    /// The position of each entry is the stored value, and index 0 must stay "8E1" because
    /// default(SerialLineFormat) has value 0 and must equal DefaultCode.
    /// </summary>
    private static readonly (string Code, int DataBits, char Parity, int StopBits)[] _catalog =
    [
        ("8E1", 8, 'E', 1), ("8N1", 8, 'N', 1), ("8N2", 8, 'N', 2), ("8E2", 8, 'E', 2), ("8O1", 8, 'O', 1),
        ("8O2", 8, 'O', 2), ("7E1", 7, 'E', 1), ("7O1", 7, 'O', 1), ("7N2", 7, 'N', 2), ("7E2", 7, 'E', 2)
    ];

    /// <summary>
    /// Sorts by data bits descending, then parity N, E, O, then stop bits, giving 8N1, 8N2, 8E1,
    /// 8E2, 8O1, 8O2, 7N2, 7E1, 7E2, 7O1. Static initializers run in textual order, so this must
    /// stay after _catalog and before EightBit.
    /// </summary>
    public static IReadOnlyList<SerialLineFormat> All { get; } = Array.AsReadOnly(_catalog
        .Select((_, index) => new SerialLineFormat((byte)index))
        .OrderByDescending(format => format.DataBits).ThenBy(format => format.Parity switch
        {
            'N' => 0, 'E' => 1, 'O' => 2, _ => 3
        }).ThenBy(format => format.StopBits).ToArray());

    private static IReadOnlyList<SerialLineFormat> EightBit { get; } = Array.AsReadOnly(
        All.Where(format => format.DataBits == 8).ToArray());

    private readonly byte _value;

    private SerialLineFormat(byte value) => _value = value;

    public static SerialLineFormat Default => default;

    /// <summary>
    /// ASCII mode offers every format; any other mode offers only the six 8-bit formats.
    /// </summary>
    public static IReadOnlyList<SerialLineFormat> For(ModbusSerialMode mode)
        => mode == ModbusSerialMode.Ascii ? All : EightBit;

    public string Code => Descriptor.Code;
    public int DataBits => Descriptor.DataBits;
    public char Parity => Descriptor.Parity;
    public int StopBits => Descriptor.StopBits;

    public bool IsOfferedFor(ModbusSerialMode mode) => mode == ModbusSerialMode.Ascii || DataBits == 8;

    private (string Code, int DataBits, char Parity, int StopBits) Descriptor => _value < _catalog.Length
        ? _catalog[_value] : throw new InvalidOperationException(InvalidMessage(_value.ToString()));

    public static SerialLineFormat Parse(string? value)
        => TryParse(value, out var format) ? format : throw new ArgumentException(InvalidMessage(value));

    public static bool TryParse(string? value, out SerialLineFormat format)
    {
        // Trimmed and compared ignoring case, so " 7e1 " parses; null matches no code.
        var code = value?.Trim();
        foreach (var candidate in All)
        {
            if (!string.Equals(code, candidate.Code, StringComparison.OrdinalIgnoreCase))
                continue;
            format = candidate;
            return true;
        }

        // On failure the output is 8E1 while the method returns false.
        format = default;
        return false;
    }

    /// <summary>
    /// Lists the valid codes in the sorted order of All, since ToString returns Code.
    /// </summary>
    public static string InvalidMessage(string? value)
        => $"Serial format '{value ?? string.Empty}' is invalid. Valid formats: {string.Join(", ", All)}.";

    public override string ToString() => Code;
}
