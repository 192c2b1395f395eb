using System;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The one file a single file device reads and writes: the one its endpoint names (dated
    /// names resolved with the station's local time), or the one a file name tag wrote.
    /// </summary>
    internal sealed class SingleFileSource : IDisposable
    {
        private readonly FileEndpoint _endpoint;
        private readonly FileReadRequests _requests;
        private readonly TimeProvider _time;
        private TrackedFile? _file;

        internal SingleFileSource(FileEndpoint endpoint, FileReadRequests requests, TimeProvider time)
        {
            _endpoint = endpoint;
            _requests = requests;
            _time = time;
        }

        /// <summary>The name a file name tag wrote for this activation, if any.</summary>
        internal string? WrittenName { get; private set; }

        internal void UseWrittenName(string name) => WrittenName = name;

        /// <summary>
        /// The file name in use at <paramref name="now"/> and its full path, false when the
        /// name does not name a file inside the folder.
        /// </summary>
        internal bool TryNameInUse(DateTimeOffset now, out string expected, out string found)
        {
            string name = WrittenName ?? _endpoint.Name;
            DateTime localNow = TimeZoneInfo.ConvertTime(now, _time.LocalTimeZone).DateTime;

            if (!FileNamePattern.TryResolve(name, localNow, out expected))
            {
                expected = name;
                found = string.Empty;
                return false;
            }

            return FileNamePattern.TryConfine(_endpoint.Folder, expected, out found);
        }

        /// <summary>
        /// The file looked at now; <paramref name="wasNamed"/> says a tag added a request, so
        /// the file is read again from its start. A name that cannot be used is the skip reason.
        /// </summary>
        internal TrackedFile? Current(bool wasNamed, out AssetReadRefusal? skipped)
        {
            skipped = null;

            if (!TryNameInUse(_time.GetUtcNow(), out string expected, out string found))
            {
                skipped = new AssetReadRefusal($"The file name '{expected}' does not name a file inside the folder.", false, false);
                return null;
            }

            if (_file is null || _file.Path != found)
            {
                _file?.Dispose();
                _file = new TrackedFile(_endpoint, _requests, _time, expected, found);
            }
            else if (wasNamed)
            {
                _file.Forget();
            }

            _file.Look();
            return _file;
        }

        /// <summary>Makes the next look read the file from its start, as after a write.</summary>
        internal void LookAgain() => _file?.Forget();

        public void Dispose()
        {
            _file?.Dispose();
            _file = null;
        }
    }
}
