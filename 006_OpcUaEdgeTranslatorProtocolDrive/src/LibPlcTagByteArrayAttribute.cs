namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Buffers;
using System.Reflection;
using libplctag;

/// <summary>
/// Reads a byte array attribute of a <see cref="libplctag.Tag"/>, which the wrapper does not expose.
///
/// <para>
/// Follows the length-then-buffer cycle the native API requires: the attribute's length is asked for first, and the
/// buffer is cut to the number of bytes the native reports it filled.
/// </para>
/// </summary>
internal static class LibPlcTagByteArrayAttribute
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// These private field names are looked up by reflection. If either is missing or renamed,
    /// HandleReachable is false and Read throws InvalidOperationException.
    /// </summary>
    private static readonly FieldInfo? WrapperField = typeof(Tag).GetField("_tag", Instance);
    private static readonly FieldInfo? HandleField = WrapperField?.FieldType.GetField("nativeTagHandle", Instance);

    /// <summary>Whether this build of libplctag.NET reaches the native tag, so raw bytes can be read at all.</summary>
    internal static bool HandleReachable => HandleField is not null && HandleField.FieldType == typeof(int);

    internal static byte[] Read(Tag tag, string attributeName)
    {
        int handle = HandleOf(tag);

        // The native returns the default when it has no length for the attribute; the tag's own status then says why.
        int length = global::libplctag.NativeImport.plctag.plc_tag_get_int_attribute(handle, attributeName + ".length", int.MinValue);
        // int.MinValue is the marker for "no length", kept apart from the negative status codes.
        if (length == int.MinValue)
        {
            int status = global::libplctag.NativeImport.plctag.plc_tag_status(handle);
            // A non-negative tag status gives no reason for the failure, so it is reported as
            // ErrorUnsupported.
            throw new LibPlcTagException(status < 0 ? (Status)status : Status.ErrorUnsupported);
        }

        // Any other negative length is itself a native status code.
        if (length < 0)
        {
            throw new LibPlcTagException((Status)length);
        }

        byte[] buffer = new byte[length];
        return BytesOf(global::libplctag.NativeImport.plctag.plc_tag_get_byte_array_attribute(handle, attributeName, buffer, buffer.Length), buffer);
    }

    /// <summary>
    /// For example, an 8-byte buffer with an answer of 5 returns the first 5 bytes. An answer of 0
    /// or 8 returns all 8.
    /// </summary>
    internal static byte[] BytesOf(int answer, byte[] buffer)
    {
        if (answer < 0)
        {
            throw new LibPlcTagException((Status)answer);
        }

        // A count of zero, or one that fills the buffer, leaves the buffer whole.
        return answer == 0 || answer >= buffer.Length ? buffer : buffer[..answer];
    }

    private static int HandleOf(Tag tag)
    {
        if (!HandleReachable)
        {
            throw new InvalidOperationException(
                "This version of libplctag.NET does not keep the native tag handle where the Rockwell driver reads it.");
        }

        // The handle is stored as an int, which HandleReachable checks before this cast.
        return (int)HandleField!.GetValue(WrapperField!.GetValue(tag)!)!;
    }
}
