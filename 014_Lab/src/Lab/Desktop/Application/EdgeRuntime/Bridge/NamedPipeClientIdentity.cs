using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// Which process is at the other end of a named pipe the station serves: on Windows the pipe's
/// client process id, elsewhere the peer credentials of the Unix domain socket the pipe is made of.
/// </summary>
internal static class NamedPipeClientIdentity
{
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    /// <summary>The id of the process connected to <paramref name="pipe"/>; null when the system cannot tell.</summary>
    public static int? ProcessId(NamedPipeServerStream pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        var handle = pipe.SafePipeHandle;
        bool added = false;
        try
        {
            handle.DangerousAddRef(ref added);
            if (OperatingSystem.IsWindows())
            {
                return GetNamedPipeClientProcessId(handle.DangerousGetHandle(), out uint processId) ? (int)processId : null;
            }

            if (OperatingSystem.IsLinux())
            {
                var credentials = default(PeerCredentials);
                int size = Marshal.SizeOf<PeerCredentials>();
                return getsockopt((int)handle.DangerousGetHandle(), SolSocket, SoPeerCred, ref credentials, ref size) == 0
                    && credentials.ProcessId > 0
                    ? credentials.ProcessId
                    : null;
            }

            return null;
        }
        finally
        {
            if (added)
                handle.DangerousRelease();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PeerCredentials
    {
        public int ProcessId;
        public uint UserId;
        public uint GroupId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int option, ref PeerCredentials value, ref int length);
}
