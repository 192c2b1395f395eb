using System;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>The Windows classic COM registration, read through a seam.</summary>
internal interface IComRegistry
{
    /// <summary>Whether a key exists under the classes root, in the 32-bit view it registers under.</summary>
    bool HasKey(string subKey);

    /// <summary>The text value of a key, or null where the key or the value is absent.</summary>
    string? Value(string subKey, string valueName);

    /// <summary>Whether a file exists; a seam so the storage check is testable anywhere.</summary>
    bool FileExists(string path);
}

/// <summary>
/// Which OPC DA components a machine's registration still lacks, one bit apiece.
/// </summary>
[Flags]
internal enum OpcDaComponents
{
    /// <summary>The machine holds every component a station needs.</summary>
    None = 0,

    /// <summary>The server enumerator that lists the installed OPC servers.</summary>
    ServerEnumerator = 1 << 0,

    /// <summary>The interface proxy and stub that carry OPC calls across processes.</summary>
    ProxyStub = 1 << 1,
}
