using System.Text;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The bytes an instrument sent, gathered until its terminator closes an answer. Bytes are read as Latin-1, as the
/// commands are written, so every byte stands for one character and none is lost between reads.
/// </summary>
internal sealed class ScpiLineBuffer
{
    private readonly StringBuilder _text = new();
    private readonly string _terminator;

    public ScpiLineBuffer(ScpiTerminator terminator)
    {
        _terminator = ScpiEndpoint.TextOf(terminator);
    }

    /// <summary>Adds what the instrument sent; a line split across reads is joined here.</summary>
    public void Append(ReadOnlySpan<byte> bytes)
    {
        if (!bytes.IsEmpty)
        {
            _text.Append(Encoding.Latin1.GetString(bytes));
        }
    }

    /// <summary>
    /// The first whole answer, without its terminator, taken out of the buffer; false while no terminator has
    /// arrived. What follows the terminator stays for the next answer.
    /// </summary>
    public bool TryTakeAnswer(out string answer)
    {
        var held = _text.ToString();
        var end = held.IndexOf(_terminator, StringComparison.Ordinal);
        if (end < 0)
        {
            answer = string.Empty;
            return false;
        }

        answer = held[..end];
        _text.Remove(0, end + _terminator.Length);
        return true;
    }

    /// <summary>What arrived with no terminator after it, taken out of the buffer.</summary>
    public string TakeRemainder()
    {
        var remainder = _text.ToString();
        _text.Clear();
        return remainder;
    }

    /// <summary>Forgets whatever the instrument sent and no answer took.</summary>
    public void Clear() => _text.Clear();
}
