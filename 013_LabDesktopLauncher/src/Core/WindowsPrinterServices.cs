/*
 * Reads the Windows spooler's print queues and prints through them in two ways: raw bytes written
 * straight to a queue, and a PDF handed to the program registered for its printto verb. Both
 * printer services list queues through WindowsPrintQueues.Read, and both hand every call to their
 * unavailable counterparts when not on Windows. The blocking spooler work runs on the thread pool
 * through Task.Run. Every native buffer and handle is released in a finally block, in the reverse
 * of the order it was taken.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;

namespace Lab.Desktop.Launcher.Core;

/// <summary>The installed print queues, read from the Windows spooler.</summary>
internal static class WindowsPrintQueues
{
    /// <summary>
    /// Combined in Read: local queues plus connections to shared queues on other machines.
    /// </summary>
    private const uint PrinterEnumLocal = 0x00000002;
    private const uint PrinterEnumConnections = 0x00000004;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr buffer, uint bufferSize, out uint needed, out uint returned);

    // PRINTER_INFO_4: pPrinterName, pServerName, Attributes.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        /// <summary>
        /// Field order must match the native level-4 structure, because each entry is read by
        /// position with PtrToStructure.
        /// </summary>
        public IntPtr PrinterName;
        public IntPtr ServerName;
        public uint Attributes;
    }

    public static IReadOnlyList<string> Read()
    {
        const uint flags = PrinterEnumLocal | PrinterEnumConnections;
        // A sizing call with no buffer: it fails, but it reports in needed how many bytes the full
        // list takes. Zero means there is nothing to list.
        EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out uint needed, out _);
        if (needed == 0)
        {
            return Array.Empty<string>();
        }

        // The second call uses exactly the reported size; if it still fails, the Win32 error is
        // thrown.
        IntPtr buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out uint returned))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Entries lie back to back, so entry i starts at i times the structure size. On 64-bit
            // the structure is 24 bytes (two pointers, a uint and padding), so entry 2 starts at
            // byte 48.
            int stride = Marshal.SizeOf<PrinterInfo4>();
            var queues = new List<string>((int)returned);
            for (int i = 0; i < returned; i++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * stride);
                // A null or empty name pointer yields no string, and that entry is skipped.
                if (Marshal.PtrToStringUni(info.PrinterName) is { Length: > 0 } name)
                {
                    queues.Add(name);
                }
            }

            return queues;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}

/// <summary>
/// Sends label commands (ZPL, EPL and the like) to a Windows print queue as a RAW spooler document, untouched by
/// any driver. Off Windows it behaves as the application's default: no queues, and a send is refused.
/// </summary>
internal sealed class WindowsRawPrinterService : IRawPrinterService
{
    /// <summary>
    /// Used off Windows for both listing queues and sending.
    /// </summary>
    private readonly UnavailableRawPrinterService _unavailable = new();

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    public Task<IReadOnlyList<string>> GetInstalledQueuesAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return _unavailable.GetInstalledQueuesAsync(cancellationToken);
        }

        // The token only keeps the read from starting; a read already running is not interrupted.
        return Task.Run(WindowsPrintQueues.Read, cancellationToken);
    }

    public Task SendAsync(string queueName, ReadOnlyMemory<byte> commands, string documentName, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return _unavailable.SendAsync(queueName, commands, documentName, cancellationToken);
        }

        // Copied before Task.Run, because the native call takes a byte array and the caller's
        // memory is not held once this method returns.
        byte[] bytes = commands.ToArray();
        return Task.Run(() => Send(queueName, bytes, documentName), cancellationToken);
    }

    private static void Send(string queueName, byte[] bytes, string documentName)
    {
        if (!OpenPrinter(queueName, out IntPtr printer, IntPtr.Zero))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"The print queue '{queueName}' could not be opened.");
        }

        try
        {
            // The RAW data type has the spooler pass the bytes to the printer with no driver
            // rendering. OutputFile stays null, so the job goes to the queue itself.
            var doc = new DocInfo1 { DocName = documentName, DataType = "RAW" };
            // Zero is the failure value; any other value is the job id.
            if (StartDocPrinter(printer, 1, ref doc) == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                if (!StartPagePrinter(printer))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                bool sent = WritePrinter(printer, bytes, bytes.Length, out int written);
                // The last error is read right after WritePrinter, before EndPagePrinter can
                // overwrite it.
                int error = Marshal.GetLastWin32Error();
                // The page is closed whether or not the write worked, so the document can still be
                // ended below.
                EndPagePrinter(printer);
                // A short write also fails: for example, 200 of 512 bytes taken throws with "took
                // 200 of 512 bytes".
                if (!sent || written != bytes.Length)
                {
                    throw new Win32Exception(error, $"The print queue '{queueName}' took {written} of {bytes.Length} bytes.");
                }
            }
            finally
            {
                // Once the document is started it is always ended, even when a step above threw.
                // ClosePrinter then runs in the outer finally, so an opened handle is always
                // closed.
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }
}

/// <summary>
/// Prints a PDF on a Windows print queue through the program registered for PDF files (its "printto" verb). Off
/// Windows it behaves as the application's default: no queues, and a print is refused.
/// </summary>
internal sealed class WindowsPdfPrinterService : IPdfPrinterService
{
    private readonly UnavailablePdfPrinterService _unavailable = new();

    public Task<IReadOnlyList<string>> GetInstalledQueuesAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return _unavailable.GetInstalledQueuesAsync(cancellationToken);
        }

        return Task.Run(WindowsPrintQueues.Read, cancellationToken);
    }

    public async Task PrintAsync(string pdfPath, string queueName, string documentName, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            await _unavailable.PrintAsync(pdfPath, queueName, documentName, cancellationToken);
            return;
        }

        // Checked before launching, so a missing file surfaces as FileNotFoundException carrying
        // its path.
        if (!File.Exists(pdfPath))
        {
            throw new FileNotFoundException("The PDF to print does not exist.", pdfPath);
        }

        using Process? printer = Process.Start(new ProcessStartInfo(pdfPath)
        {
            UseShellExecute = true,
            Verb = "printto",
            Arguments = $"\"{queueName}\"",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
        // A null from Process.Start means the shell started no new process, and that case is
        // reported as no registered program.
        if (printer is null)
        {
            throw new InvalidOperationException($"No program is registered to print '{documentName}'.");
        }

        // Waits for the printing program to exit. Cancelling stops the wait but does not end that
        // process.
        await printer.WaitForExitAsync(cancellationToken);
    }
}
