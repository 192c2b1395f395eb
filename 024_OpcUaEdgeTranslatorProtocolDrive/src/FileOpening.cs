using System.Globalization;
using System.IO;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Opening a file a device is writing while the station reads it.
    /// </summary>
    /// <remarks>
    /// The file drivers share ONE way of opening the file and ONE word for what a failure to open it means. The file
    /// is opened EVERY READ with the platform's own file sharing (<see cref="FileStream"/>), so the reader never asks
    /// the device to stand back, and a file not being there YET is reported as missing rather than as a fault.
    /// </remarks>
    internal static class FileOpening
    {
        /// <remarks>
        /// SHARING VIOLATION is the reader meeting the device's OWN lock — the device holding the file while it
        /// reads or writes it; LOCK VIOLATION meets a device that protected a range of it. Neither is a fault in the
        /// file: the station reads it again at the next pass.
        /// </remarks>
        private const int SharingViolation = unchecked((int)0x80070020);
        /// <summary>
        /// Both HRESULTs are Win32 errors in the 0x8007 facility; compared against
        /// IOException.HResult, which has the high bit set, hence unchecked.
        /// </summary>
        private const int LockViolation = unchecked((int)0x80070021);

        /// <summary>The disk is full — the HRESULT of ERROR_HANDLE_DISK_FULL.</summary>
        private const int HandleDiskFull = unchecked((int)0x80070027);

        /// <summary>A disk with no room left for what is asked of it — the HRESULT of ERROR_DISK_FULL.</summary>
        private const int DiskFull = unchecked((int)0x80070070);

        /// <summary>
        /// Opens the file for the platform to share with whatever the device is writing it with.
        /// </summary>
        public static FileStream OpenShared(string path)
        {
            return new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan);
        }

        /// <summary>
        /// Opens the file allowing nobody to write it for as long as it stays open.
        /// </summary>
        /// <remarks>
        /// A JSON or XML file is the device's COMPLETE statement at the instant it is read: there is no line to wait
        /// out, so a write in progress means the statement read now is not yet one. The write access the device holds
        /// while it writes refuses this read (<see cref="FileOpening.InUse"/>), and the station reads the whole
        /// file again at the next pass.
        /// </remarks>
        public static FileStream OpenComplete(string path)
        {
            return new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan);
        }

        /// <summary>Whether the failure is the device holding the file open against the reader.</summary>
        public static bool IsInUse(Exception exception)
        {
            return exception is IOException io && (io.HResult == SharingViolation || io.HResult == LockViolation);
        }

        /// <summary>Whether the failure is the location running out of room.</summary>
        public static bool IsDiskFull(Exception exception)
        {
            return exception is IOException io && (io.HResult == DiskFull || io.HResult == HandleDiskFull);
        }

        /// <remarks>
        /// One test for 'there is no such FILE YET', for the file and for the folder it would be in.
        /// </remarks>
        public static bool IsMissing(Exception exception)
        {
            return exception is FileNotFoundException or DirectoryNotFoundException;
        }

        /// <remarks>
        /// A file a service has not written yet — reported as missing rather than as a fault.
        /// </remarks>
        public static AssetReadRefusal Missing(string relativeName)
        {
            // Missing true with recovered false marks the absence as a condition to wait out, not
            // a fault in the file.
            return new AssetReadRefusal("The file '" + relativeName + "' does not exist yet.", StillWaiting: true, ConnectionLost: false);
        }

        /// <summary>
        /// Held by the device — left to read again at the next pass, no fault.
        /// </summary>
        public static AssetReadRefusal InUse(string relativeName)
        {
            // Also marked missing, so a held file is reported the way an absent one is and retried
            // at the next pass.
            return new AssetReadRefusal(
                "The file '" + relativeName + "' is in use by another program; it is read again at the next pass.",
                StillWaiting: true,
                ConnectionLost: false);
        }

        /// <summary>The failure as the operator is shown it, naming the file and the cause the operating system gave.</summary>
        public static string Describe(Exception exception, string relativeName)
        {
            if (exception is UnauthorizedAccessException)
            {
                return "Windows refused the station access to the file '" + relativeName + "':"
                    + " the account the station runs under has no permission there.";
            }

            if (IsDiskFull(exception))
            {
                return "The disk holding the file '" + relativeName + "' is full.";
            }

            // The operating system message is shown only for causes not named above.
            return IsInUse(exception)
                ? "The file '" + relativeName + "' is in use by another program."
                : string.Format(CultureInfo.InvariantCulture, "The file '{0}' could not be read: {1}", relativeName, exception.Message);
        }
    }
}
