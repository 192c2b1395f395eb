// Stand-in for libplctag.NativeImport (the raw calls into the libplctag C library that the libplctag wrapper ships).
// No native library is loaded: a handle names a Tag of this replacement (NativeTag), whose status and raw type bytes
// (the CIP type of the value its last read answered) are the attributes these calls give.
using System.Collections.Concurrent;

namespace libplctag.NativeImport;

public static class plctag
{
    internal static readonly ConcurrentDictionary<int, NativeTag> Tags = new();

    /// <summary>Whether the wrapper unpacks its own native library on first load; there is none to unpack here.</summary>
    public static bool ForceExtractLibrary { get; set; } = true;

    /// <summary>The tag's status; a handle that names no tag is not found.</summary>
    public static int plc_tag_status(int tag) => Tags.TryGetValue(tag, out NativeTag? native) ? (int)native.Status : (int)Status.ErrorNotFound;

    /// <summary>An integer attribute of the tag (the length of its raw type bytes), or the default when the tag has none.</summary>
    public static int plc_tag_get_int_attribute(int tag, string attrib_name, int default_value) =>
        attrib_name == "raw_tag_type_bytes.length" && Tags.TryGetValue(tag, out NativeTag? native) && native.TypeBytes.Length > 0
            ? native.TypeBytes.Length
            : default_value;

    /// <summary>Copies a byte array attribute into the buffer and answers the count, or a negative status.</summary>
    public static int plc_tag_get_byte_array_attribute(int tag, string attrib_name, byte[] buffer, int buffer_length)
    {
        if (!Tags.TryGetValue(tag, out NativeTag? native))
        {
            return (int)Status.ErrorNotFound;
        }

        if (attrib_name != "raw_tag_type_bytes" || native.TypeBytes.Length == 0)
        {
            return (int)Status.ErrorUnsupported;
        }

        int count = Math.Min(buffer_length, native.TypeBytes.Length);
        Array.Copy(native.TypeBytes, buffer, count);
        return count;
    }
}

/// <summary>The native side of a Tag: its handle, status and raw type bytes.</summary>
internal sealed class NativeTag : IDisposable
{
    private static int _lastHandle;

    // Read by handle through plctag's attribute calls.
    private readonly int nativeTagHandle = Interlocked.Increment(ref _lastHandle);

    internal NativeTag() => plctag.Tags[nativeTagHandle] = this;

    internal Status Status { get; set; } = Status.Ok;

    internal byte[] TypeBytes { get; set; } = [];

    public void Dispose() => plctag.Tags.TryRemove(nativeTagHandle, out _);
}
