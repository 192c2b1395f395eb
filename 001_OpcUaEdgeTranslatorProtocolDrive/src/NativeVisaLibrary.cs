/*
 * Loads a native VISA shared library and turns its exports into managed delegates. Each public
 * method forwards to one export and returns its raw integer status unchanged. TryLoad tries the
 * platform's candidate names in order and stops at the first one the runtime can load. The private
 * constructor then resolves every export, so a library that lacks any export is rejected as a
 * whole. Strings go out as ASCII bytes ending in a zero byte. Text comes back through fixed
 * 256-byte buffers and is cut at the first zero byte.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Calls an installed VISA implementation directly through its <c>visa32.dll</c> /
/// <c>visa64.dll</c> (Windows) or <c>libvisa.so</c> (Linux) exports.
/// </summary>
/// <remarks>
/// Any VISA implementation that provides these exports can be used; the first
/// library found by name is bound.
/// </remarks>
internal sealed class NativeVisaLibrary : IVisaLibrary
{
    /// <summary>
    /// Only the first name that loads is examined. If it lacks an export, its handle is freed and
    /// null is returned without trying any later name. The "not installed" reason is reached only
    /// when no name loads at all.
    /// </summary>
    public static NativeVisaLibrary? TryLoad(out string? reason)
    {
        foreach (var name in LibraryNames())
        {
            if (NativeLibrary.TryLoad(name, out var handle))
            {
                try
                {
                    reason = null;
                    return new NativeVisaLibrary(handle);
                }
                catch (EntryPointNotFoundException exception)
                {
                    // A library that is not VISA - discard it and look no further.
                    NativeLibrary.Free(handle);
                    reason = $"{name} is not a VISA library: {exception.Message}";
                    return null;
                }
            }
        }

        // LibraryNames is enumerated again here to build the message. On Linux that gives
        // "libvisa.so, libvisa.so.0".
        reason = "No VISA library (" + string.Join(", ", LibraryNames()) + ") is installed on this computer.";
        return null;
    }

    public int OpenDefaultResourceManager(out uint resourceManager)
    {
        return _openDefaultRM(out resourceManager);
    }

    public int FindResources(uint resourceManager, string expression, out uint findList, out uint count, out string? first)
    {
        // The native call writes the first match's description into this buffer, and Text decodes
        // it up to its first zero byte.
        var description = new byte[256];
        var status = _findRsrc(resourceManager, CString(expression), out findList, out count, description);
        first = Text(description);
        return status;
    }

    public int FindNext(uint findList, out string? next)
    {
        var description = new byte[256];
        var status = _findNext(findList, description);
        next = Text(description);
        return status;
    }

    public int Open(uint resourceManager, string resource, uint accessMode, uint openTimeoutMs, out uint session)
    {
        return _open(resourceManager, CString(resource), accessMode, openTimeoutMs, out session);
    }

    public int Close(uint handle)
    {
        return _close(handle);
    }

    public int SetAttribute(uint session, uint attribute, ulong value)
    {
        return _setAttribute(session, attribute, (nuint)value);
    }

    public int Write(uint session, ReadOnlySpan<byte> bytes, out uint written)
    {
        // The span is copied into a new array because the delegate takes byte[]. The whole span
        // length is sent as the count, and written reports how many bytes the library accepted.
        return _write(session, bytes.ToArray(), (uint)bytes.Length, out written);
    }

    public int Read(uint session, Span<byte> buffer, out uint read)
    {
        // The read goes into a managed array of the same size. Only the reported count, clamped to
        // the buffer length, is copied back. For example, a 64-byte buffer with read = 10 gets 10
        // bytes, and the rest of the buffer is left untouched.
        var marshalled = new byte[buffer.Length];
        var status = _read(session, marshalled, (uint)marshalled.Length, out read);
        marshalled.AsSpan(0, (int)Math.Min(read, (uint)marshalled.Length)).CopyTo(buffer);
        return status;
    }

    public int Clear(uint session)
    {
        return _clear(session);
    }

    public string Describe(uint handle, int status)
    {
        var description = new byte[256];
        // A negative status from the description call returns an empty string instead of whatever
        // the buffer holds.
        return _statusDesc(handle, status, description) < 0 ? string.Empty : Text(description);
    }

    private static IEnumerable<string> LibraryNames()
    {
        // Windows offers one candidate, chosen by process bitness. Other systems offer two, which
        // TryLoad tries in the order yielded.
        if (OperatingSystem.IsWindows())
        {
            // A 64-bit process loads visa64.dll, a 32-bit process visa32.dll
            yield return Environment.Is64BitProcess ? "visa64.dll" : "visa32.dll";
        }
        else
        {
            // The unversioned name first, then the versioned one
            yield return "libvisa.so";
            yield return "libvisa.so.0";
        }
    }

    private static T Export<T>(nint handle, string name) where T : Delegate
    {
        // NativeLibrary.GetExport throws EntryPointNotFoundException for a missing symbol, and
        // TryLoad catches exactly that exception.
        return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(handle, name));
    }

    private static byte[] CString(string text)
    {
        // The terminator is appended before encoding. Encoding.ASCII replaces any non-ASCII
        // character with '?'.
        return Encoding.ASCII.GetBytes(text + "\0");
    }

    private static string Text(byte[] buffer)
    {
        // If the buffer has no zero byte, all of it is decoded. For example, bytes 'A', 'B', 0,
        // 'X' give "AB".
        var end = Array.IndexOf(buffer, (byte)0);
        return Encoding.ASCII.GetString(buffer, 0, end < 0 ? buffer.Length : end);
    }

    // viOpen/viWrite/viRead carry access and time-out flags and byte counts, so they are
    // declared with unsigned 32-bit parameters.
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViOpenDefaultRM(out uint session);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViClose(uint handle);

    /// <summary>
    /// The [Out] LPArray marshalling copies whatever the native side writes back into the managed
    /// array after the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViFindRsrc(uint session, byte[] expression, out uint findList, out uint count, [MarshalAs(UnmanagedType.LPArray)][Out] byte[] description);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViFindNext(uint findList, [MarshalAs(UnmanagedType.LPArray)][Out] byte[] description);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViOpen(uint session, byte[] resource, uint accessMode, uint openTimeout, out uint instrument);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViSetAttribute(uint handle, uint attribute, nuint value);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViWrite(uint session, byte[] buffer, uint count, out uint written);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViRead(uint session, [MarshalAs(UnmanagedType.LPArray)][Out] byte[] buffer, uint count, out uint read);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViClear(uint session);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ViStatusDesc(uint handle, int status, [MarshalAs(UnmanagedType.LPArray)][Out] byte[] description);

    private readonly ViOpenDefaultRM _openDefaultRM;
    private readonly ViFindRsrc _findRsrc;
    private readonly ViFindNext _findNext;
    private readonly ViOpen _open;
    private readonly ViClose _close;
    private readonly ViSetAttribute _setAttribute;
    private readonly ViWrite _write;
    private readonly ViRead _read;
    private readonly ViClear _clear;
    private readonly ViStatusDesc _statusDesc;

    /// <summary>
    /// Exports are resolved one at a time. The first missing one throws out of the constructor, so
    /// a partially bound instance is never returned.
    /// </summary>
    private NativeVisaLibrary(nint handle)
    {
        _openDefaultRM = Export<ViOpenDefaultRM>(handle, "viOpenDefaultRM");
        _findRsrc = Export<ViFindRsrc>(handle, "viFindRsrc");
        _findNext = Export<ViFindNext>(handle, "viFindNext");
        _open = Export<ViOpen>(handle, "viOpen");
        _close = Export<ViClose>(handle, "viClose");
        _setAttribute = Export<ViSetAttribute>(handle, "viSetAttribute");
        _write = Export<ViWrite>(handle, "viWrite");
        _read = Export<ViRead>(handle, "viRead");
        _clear = Export<ViClear>(handle, "viClear");
        _statusDesc = Export<ViStatusDesc>(handle, "viStatusDesc");
    }
}
