using System;
using System.IO;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Writes a device's file in the encoding, decimal separator and line end the file
    /// already has, or that the endpoint declares.
    /// </summary>
    internal static class FileWriter
    {
        // How much of an existing file is looked at to learn how it is written.
        private const int HeadBytes = 64 * 1024;

        /// <summary>Replaces the file with the text <paramref name="text"/> gives.</summary>
        internal static bool TryReplace(string path, FileEndpoint endpoint, Func<bool, string> text, out string? refusal)
        {
            FileTextReading reading = ReadingOf(path, endpoint);
            refusal = null;
            File.WriteAllText(path, text(reading.DecimalComma), Encoding(reading));
            return true;
        }

        /// <summary>Appends the line <paramref name="line"/> gives, or returns its refusal.</summary>
        internal static bool TryAppendLine(string path, FileEndpoint endpoint, Func<bool, (string? Line, string? Refusal)> line, out string? refusal)
        {
            FileTextReading reading = ReadingOf(path, endpoint);
            (string? text, refusal) = line(reading.DecimalComma);

            if (text is null)
            {
                return false;
            }

            bool exists = File.Exists(path) && new FileInfo(path).Length > 0;
            string before = exists && !EndsWithLineEnd(path) ? reading.LineEnd : string.Empty;

            // A new file gets the declared header text first.
            string header = !exists && !string.IsNullOrEmpty(endpoint.HeaderText) ? endpoint.HeaderText + reading.LineEnd : string.Empty;

            File.AppendAllText(path, before + header + text + reading.LineEnd, Encoding(reading));
            return true;
        }

        private static Encoding Encoding(FileTextReading reading) =>
            reading.Encoding is UTF8Encoding ? new UTF8Encoding(false) : reading.Encoding;

        private static FileTextReading ReadingOf(string path, FileEndpoint endpoint)
        {
            byte[] head = [];
            bool whole = true;

            if (File.Exists(path))
            {
                using FileStream stream = FileOpening.OpenShared(path);
                head = new byte[(int)Math.Min(stream.Length, HeadBytes)];
                stream.ReadExactly(head);
                whole = stream.Length <= HeadBytes;
            }

            return FileTextDetection.Detect(head, whole, endpoint.Format, endpoint.Encoding, endpoint.Separator, endpoint.Decimal, endpoint.LineEnd, endpoint.HeaderRow);
        }

        private static bool EndsWithLineEnd(string path)
        {
            using FileStream stream = FileOpening.OpenShared(path);
            stream.Seek(-1, SeekOrigin.End);
            int last = stream.ReadByte();
            return last is '\n' or '\r';
        }
    }
}
