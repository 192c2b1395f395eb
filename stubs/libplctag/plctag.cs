// Stand-in for libplctag.NativeImport (the raw calls into the libplctag C library that the libplctag wrapper ships).
// No native library is loaded: no handle names a tag, so every handle is reported as not found.
namespace libplctag.NativeImport;

public static class plctag
{
    /// <summary>Whether the wrapper unpacks its own native library on first load; there is none to unpack here.</summary>
    public static bool ForceExtractLibrary { get; set; } = true;

    /// <summary>The tag's status; no tag exists for any handle.</summary>
    public static int plc_tag_status(int tag) => (int)Status.ErrorNotFound;

    /// <summary>An integer attribute of the tag, or the default when the tag has none.</summary>
    public static int plc_tag_get_int_attribute(int tag, string attrib_name, int default_value) => default_value;

    /// <summary>Copies a byte array attribute into the buffer and answers the count, or a negative status.</summary>
    public static int plc_tag_get_byte_array_attribute(int tag, string attrib_name, byte[] buffer, int buffer_length) =>
        (int)Status.ErrorNotFound;
}
