using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The files arriving in an inbox device's folder, taken oldest first: the current one
    /// is moved to the Processed folder once every reading tag has read it, and the next
    /// one is taken.
    /// </summary>
    internal sealed class InboxSource : IDisposable
    {
        private readonly FileEndpoint _endpoint;
        private readonly FileReadRequests _requests;
        private readonly TimeProvider _time;
        private readonly IReadOnlySet<string> _readers;
        private readonly HashSet<string> _readBy = new(StringComparer.Ordinal);
        private TrackedFile? _file;

        internal InboxSource(FileEndpoint endpoint, FileReadRequests requests, TimeProvider time, IReadOnlySet<string> readers)
        {
            _endpoint = endpoint;
            _requests = requests;
            _time = time;
            _readers = readers;
        }

        /// <summary>How many files wait behind the current one.</summary>
        internal int Waiting { get; private set; }

        /// <summary>Records that a tag has read the current file.</summary>
        internal void ReadBy(string tagName)
        {
            if (_file is not null)
            {
                _readBy.Add(tagName);
            }
        }

        /// <summary>
        /// The inbox file looked at now, null while none has arrived; <paramref name="wasNamed"/>
        /// says a tag added a request, so the file is read again from its start.
        /// </summary>
        internal TrackedFile? Current(bool wasNamed)
        {
            if (_file is not null && _readBy.Count > 0 && _readers.All(_readBy.Contains))
            {
                Processed(_file);
                _file.Dispose();
                _file = null;
            }

            List<FileInfo> arrived = Arrived();

            if (_file is null && arrived.Count > 0)
            {
                FileInfo next = arrived[0];
                _readBy.Clear();
                _file = new TrackedFile(_endpoint, _requests, _time, next.Name, next.FullName);
            }
            else if (wasNamed)
            {
                _file?.Forget();
            }

            Waiting = _file is null ? arrived.Count : arrived.Count(f => f.FullName != _file.Path);
            _file?.Look();
            return _file;
        }

        // The files in the folder the endpoint's name matches, oldest first.
        private List<FileInfo> Arrived()
        {
            var folder = new DirectoryInfo(_endpoint.Folder);

            if (!folder.Exists)
            {
                return [];
            }

            string pattern = string.IsNullOrWhiteSpace(_endpoint.Name) ? "*" : _endpoint.Name;

            return folder.EnumerateFiles(pattern, SearchOption.TopDirectoryOnly)
                .OrderBy(f => f.LastWriteTimeUtc)
                .ThenBy(f => f.Name, StringComparer.Ordinal)
                .ToList();
        }

        // Moves a read file to the Processed folder, under a free name.
        private void Processed(TrackedFile file)
        {
            if (!File.Exists(file.Path))
            {
                return;
            }

            Directory.CreateDirectory(_endpoint.ProcessedFolder);
            string target = Path.Combine(_endpoint.ProcessedFolder, file.RelativeName);

            for (int n = 1; File.Exists(target); n++)
            {
                target = Path.Combine(_endpoint.ProcessedFolder, $"{Path.GetFileNameWithoutExtension(file.RelativeName)} ({n}){Path.GetExtension(file.RelativeName)}");
            }

            File.Move(file.Path, target);
        }

        public void Dispose()
        {
            _file?.Dispose();
            _file = null;
        }
    }
}
