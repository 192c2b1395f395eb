using System;
using System.IO;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Interfaces;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// One file of a device, looked at again on every read: whether it exists, its size and
    /// write time, and what its readers took out of it.
    /// </summary>
    internal sealed class TrackedFile : IDisposable
    {
        // A file not written for this long is taken as finished.
        private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(1);

        private readonly FileEndpoint _endpoint;
        private readonly TimeProvider _time;
        private AssetReadRefusal? _openProblem;

        internal TrackedFile(FileEndpoint endpoint, FileReadRequests requests, TimeProvider time, string relativeName, string path)
        {
            _endpoint = endpoint;
            _time = time;
            RelativeName = relativeName;
            Path = path;
            Document = new FileDocumentReader(endpoint);
            Lines = new FileLineReader(endpoint, requests);
        }

        internal string RelativeName { get; }

        internal string Path { get; }

        internal bool Exists { get; private set; }

        internal long Length { get; private set; } = -1;

        internal DateTime LastWriteUtc { get; private set; }

        internal bool Settled { get; private set; }

        internal FileDocumentReader Document { get; }

        internal FileLineReader Lines { get; }

        private bool IsDocument => _endpoint.Format is FileContentFormat.Json or FileContentFormat.Xml;

        internal FileTextReading? Reading => IsDocument ? Document.Reading : Lines.Reading;

        internal long LineCount => IsDocument ? Document.LineCount : Lines.LineCount;

        internal AssetReadRefusal? Problem => _openProblem ?? (IsDocument ? Document.Problem : Lines.Problem);

        /// <summary>Forgets what was read, so the next look reads the file from its start.</summary>
        internal void Forget()
        {
            Document.Reset();
            Lines.Reset();
            Length = -1;
        }

        /// <summary>Looks at the file again and reads what changed.</summary>
        internal void Look()
        {
            var info = new FileInfo(Path);
            _openProblem = null;

            if (!info.Exists)
            {
                Exists = false;
                Settled = false;
                Forget();
                return;
            }

            Exists = true;
            long length = info.Length;
            DateTime written = info.LastWriteTimeUtc;
            Settled = _time.GetUtcNow().UtcDateTime - written >= SettleTime;

            // A file that shrank, or was written at an earlier time, was written anew.
            bool rewritten = length < Length || written < LastWriteUtc;

            try
            {
                using FileStream stream = FileOpening.OpenShared(Path);

                if (IsDocument)
                {
                    Document.Update(stream, length, written);
                }
                else
                {
                    Lines.Update(stream, length, rewritten, Settled);

                    // A whole file tag reads the document's text in any format.
                    stream.Seek(0, SeekOrigin.Begin);
                    Document.Update(stream, length, written);
                }
            }
            catch (Exception ex) when (FileOpening.IsMissing(ex))
            {
                Exists = false;
                Forget();
                return;
            }
            catch (Exception ex) when (FileOpening.IsInUse(ex))
            {
                _openProblem = FileOpening.InUse(RelativeName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _openProblem = new AssetReadRefusal(FileOpening.Describe(ex, RelativeName), true, false);
            }

            Length = length;
            LastWriteUtc = written;
        }

        public void Dispose() => Document.Dispose();
    }
}
