using System.Globalization;
using System.Text;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// What an instrument said it is when asked (flkModel): its model code, its firmware and, on a
/// 2680 Series, which module sits in each of its six slots.
/// </summary>
internal sealed class NetDaqModel
{
    private readonly string _modules;

    internal NetDaqModel(uint code, string mainVersion, string modules)
    {
        Code = code;
        MainVersion = mainVersion;
        _modules = modules;
    }

    /// <summary>The model code: 0 a 2640A, 1 a 2645A, 2 a 2680A, 3 a 2686A.</summary>
    public uint Code { get; }

    public string DisplayName => Code switch
    {
        0 => "2640A",
        1 => "2645A",
        2 => "2680A",
        3 => "2686A",
        _ => string.Create(CultureInfo.InvariantCulture, $"instrument of model {Code}"),
    };

    /// <summary>A 2680A or a 2686A, whose channels sit on modules.</summary>
    public bool Is2680Series => Code is 2 or 3;

    /// <summary>A 2645A, the NetDAQ with the fast front end.</summary>
    public bool IsFastNetDaq => Code == 1;

    /// <summary>The firmware version as the instrument spells it, e.g. "2.1".</summary>
    public string MainVersion { get; }

    /// <summary>The firmware's major version, or null when the version does not start with a number.</summary>
    public int? MajorVersion
    {
        get
        {
            var digits = MainVersion.TrimStart();
            var end = 0;
            while (end < digits.Length && char.IsAsciiDigit(digits[end]))
            {
                end++;
            }

            return end > 0 && int.TryParse(digits[..end], NumberStyles.None, CultureInfo.InvariantCulture, out var major)
                ? major
                : null;
        }
    }

    /// <summary>
    /// The module kind in a slot of a 2680 Series (1 to 6): 'F' a fast analog input module, 'P' a
    /// precision one, 'D' the digital I/O module; a space for an empty slot or one out of range.
    /// </summary>
    public char ModuleIn(int slot) =>
        slot >= 1 && slot <= _modules.Length ? _modules[slot - 1] : ' ';

    /// <summary>
    /// The model from flkModel's answer: the version buffer holds the firmware version as text,
    /// ended by a zero byte; on a 2680 Series the six bytes after it name the module in each slot.
    /// </summary>
    internal static NetDaqModel Of(uint code, byte[] version)
    {
        ArgumentNullException.ThrowIfNull(version);
        var end = Array.IndexOf(version, (byte)0);
        if (end < 0)
        {
            end = version.Length;
        }

        var text = Encoding.Latin1.GetString(version, 0, end).Trim();
        var modules = new StringBuilder(6);
        if (code is 2 or 3)
        {
            for (var slot = 0; slot < 6 && end + 1 + slot < version.Length; slot++)
            {
                var kind = char.ToUpperInvariant((char)version[end + 1 + slot]);
                modules.Append(kind is 'F' or 'P' or 'D' ? kind : ' ');
            }
        }

        return new NetDaqModel(code, text, modules.ToString());
    }
}
