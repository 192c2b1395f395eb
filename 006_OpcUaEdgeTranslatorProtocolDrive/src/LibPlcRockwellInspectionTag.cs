namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using libplctag;
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A read-only view of an Allen-Bradley tag.
///
/// Every answer is checked before the value is returned, and a failure is raised as a
/// <see cref="LibPlcTagException"/> whose message is the native status the controller reported, so a caller can always
/// tell a tag that does not exist from one the controller refused.
/// </summary>
internal interface IRockwellInspectionTag : IDisposable
{
    Task ReadAsync(CancellationToken cancellationToken);

    int GetSize();

    byte GetUInt8(int offset);

    ushort GetUInt16(int offset);

    uint GetUInt32(int offset);

    string GetString(int offset);

    int GetStringTotalLength(int offset);
}

internal sealed class LibPlcRockwellInspectionTag : IRockwellInspectionTag
{
    private readonly Tag _tag;
    private int _disposed;

    public LibPlcRockwellInspectionTag(RockwellRoute route, string name)
    {
        // The empty call makes sure the static constructor of PlcTagNativeLibrary has already run,
        // so library extraction is turned off before libplctag loads its native library for this
        // tag.
        PlcTagNativeLibrary.UseShippedLibrary();

        // Each read waits at most ten seconds for the controller to answer.
        _tag = new Tag
        {
            Gateway = route.Gateway,
            Path = RockwellPlcAttributes.PathOf(route),
            PlcType = RockwellPlcAttributes.PlcTypeOf(route),
            Protocol = Protocol.ab_eip,
            Name = name,
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    public Task ReadAsync(CancellationToken cancellationToken) => _tag.ReadAsync(cancellationToken);

    public int GetSize() => _tag.GetSize();

    public byte GetUInt8(int offset) => _tag.GetUInt8(offset);

    public ushort GetUInt16(int offset) => _tag.GetUInt16(offset);

    public uint GetUInt32(int offset) => _tag.GetUInt32(offset);

    public string GetString(int offset) => _tag.GetString(offset);

    public int GetStringTotalLength(int offset) => _tag.GetStringTotalLength(offset);

    public void Dispose()
    {
        // Only the first Dispose call, from any thread, releases the native tag. Later calls do
        // nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _tag.Dispose();
        }
    }
}
