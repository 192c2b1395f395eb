using System.Collections.Concurrent;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;
using Opc.Ua.Edge.Translator;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// A device made out of one file, reached over the file system.
    /// </summary>
    /// <remarks>
    /// OPC UA Commands are not offered: the writes of this driver are tags,
    /// not functions.
    /// </remarks>
    internal sealed class FileDeviceAsset : IAsyncAsset, IAssetReadDiagnostics, IStatusRefreshingAsset
    {
        /// <summary>
        /// The name of the driver, as used in its diagnostics.
        /// </summary>
        internal const string DriverName = "File";

        // How long the answer to whether the device's folder exists is kept
        // before the folder is asked again.
        private static readonly TimeSpan FolderLookInterval = TimeSpan.FromSeconds(1);

        // How long a taken status is kept before a status refresh takes it again.
        private static readonly TimeSpan StatusLookInterval = TimeSpan.FromSeconds(1);

        private readonly FileEndpoint _endpoint;
        private readonly TimeProvider _time;

        // What the device's tags ask of its files.
        private readonly FileReadRequests _requests;

        // Exactly one of these is in use, whichever the mode says; the other
        // stays null.
        private readonly SingleFileSource _single;
        private readonly InboxSource _inbox;

        // Tags whose address could not be read.
        private readonly RefusedTagAddressLog _refused = new(DriverName);

        // Why the tags that answered no value did not, by tag name.
        private readonly ConcurrentDictionary<string, AssetReadRefusal> _missing = new(StringComparer.Ordinal);

        // Held around a read and a write both, so the file this driver looked
        // at, the file name it had written, and what it read out of it cannot
        // change between the two.
        private readonly object _turn = new();

        // When the device's folder was last asked whether it exists.
        private DateTimeOffset _folderLookedAt = DateTimeOffset.MinValue;

        // When the device's status was last taken, and what it was.
        private DateTimeOffset _statusTakenAt = DateTimeOffset.MinValue;
        private volatile FileDeviceStatus? _status;

        internal FileDeviceAsset(string assetName, FileEndpoint endpoint, IEnumerable<FileTagAddress> addresses, IReadOnlySet<string> readers, TimeProvider? time = null)
        {
            AssetName = assetName ?? throw new ArgumentNullException(nameof(assetName));
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _time = time ?? TimeProvider.System;
            _requests = new FileReadRequests();

            // A null address list gives a device with no requests yet; tags still add theirs when
            // first read.
            foreach (FileTagAddress address in addresses ?? [])
            {
                _requests.Add(address, endpoint.Format);
            }

            if (endpoint.Mode == FileDeviceMode.Inbox)
            {
                // With no readers given, the inbox starts with an empty set compared ordinally.
                _inbox = new InboxSource(endpoint, _requests, _time, readers ?? new HashSet<string>(StringComparer.Ordinal));
            }
            else
            {
                _single = new SingleFileSource(endpoint, _requests, _time);
            }
        }

        internal string AssetName { get; }

        /// <summary>Whether the device's folder was reachable when last asked.</summary>
        public bool IsConnected => _connected;

        private volatile bool _connected;

        internal void Open()
        {
            if (!Directory.Exists(_endpoint.Folder))
            {
                throw new DirectoryNotFoundException($"The folder '{_endpoint.Folder}' cannot be reached from this station: it does not exist, or the Windows account the station runs under has no access to it.");
            }

            _connected = true;
            _folderLookedAt = _time.GetUtcNow();
        }

        public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
        {
            // The device's folder is named by its endpoint; there is nothing to
            // connect to.
            return Task.CompletedTask;
        }

        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            // Taken under the same lock as reads and writes, so a source is never disposed in the
            // middle of one.
            lock (_turn)
            {
                _connected = false;
                _single?.Dispose();
                _inbox?.Dispose();
            }

            return Task.CompletedTask;
        }

        public ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The read is synchronous under the lock. It is wrapped in a completed ValueTask,
                // so a failure reaches the caller as a faulted task rather than a throw from this
                // call.
                return new ValueTask<AssetReading>(new AssetReading(Read(tag, out DateTime? sourceTimestamp), sourceTimestamp));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return ValueTask.FromCanceled<AssetReading>(cancellationToken);
            }
            catch (Exception ex)
            {
                return ValueTask.FromException<AssetReading>(ex);
            }
        }

        public Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                bool written = Write(tag, value, out string? refusal, out WriteRefusal? coded);

                // Write sets refusal and coded whenever it returns false, and the refusal is
                // turned into an answer here.
                return Task.FromResult(written ? AssetWriteAnswer.Delivered : AssetWriteAnswer.Refused(refusal!, coded!));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<AssetWriteAnswer>(cancellationToken);
            }
            catch (Exception ex)
            {
                return Task.FromException<AssetWriteAnswer>(ex);
            }
        }

        public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken)
        {
            return Task.FromResult(new AssetActionAnswer("This driver carries no commands; write a tag of the device instead.", new List<object>()));
        }

        private object? Read(AssetTag tag, out DateTime? sourceTimestamp)
        {
            ArgumentNullException.ThrowIfNull(tag);

            sourceTimestamp = null;

            lock (_turn)
            {
                FileTagAddress address;

                try
                {
                    // An address that does not parse is logged once in _refused.
                    // ExplainMissingValue reports that log ahead of any recorded read miss.
                    address = tag.ReadAddressOnce(FileTagAddress.Parse);
                }
                catch (FormatException badAddress)
                {
                    _refused.RefuseRead(tag, badAddress.Message);
                    return null;
                }

                // A type this driver never reads: waiting for the file could
                // never supply it.
                if (!FileValues.TryTypeOf(tag.Type, out OpcUaDataType type))
                {
                    return Missing(tag, $"The {DriverName} driver does not read a value of type {tag.Type}.", waiting: false);
                }

                // An unreachable folder returns no value and records no reason of its own.
                if (!FolderReachable())
                {
                    return null;
                }

                // Addresses are added at read time as well as at construction. The answer of Add
                // is handed to the source's Current.
                bool wasNamed = _requests.Add(address, _endpoint.Format);

                AssetReadRefusal? skipped = null;
                TrackedFile? file;

                if (_inbox is not null)
                {
                    file = _inbox.Current(wasNamed);
                    // The inbox is told which tag has read its current file.
                    _inbox.ReadBy(tag.Name);
                }
                else
                {
                    file = _single!.Current(wasNamed, out skipped);
                }

                // A file the device skipped is refused with the reason it was
                // skipped.
                if (skipped is not null)
                {
                    return Missing(tag, skipped);
                }

                TakeStatus(file);

                object? value = ReadFrom(tag, address, type, file, out sourceTimestamp);

                if (value is not null)
                {
                    // A tag that answers again drops the reason it last missed, so
                    // ExplainMissingValue stops giving a stale one.
                    _missing.TryRemove(tag.Name, out _);
                }

                return value;
            }
        }

        /// <inheritdoc/>
        public AssetReadRefusal? ExplainMissingValue(AssetTag tag)
        {
            // A refused address is explained ahead of a missed read, since no read of that tag can
            // succeed.
            return tag is null
                ? null
                : _refused.Explain(tag) ?? (_missing.TryGetValue(tag.Name, out AssetReadRefusal? refusal) ? refusal : null);
        }

        private object? ReadFrom(AssetTag tag, FileTagAddress address, OpcUaDataType type, TrackedFile? file, out DateTime? sourceTimestamp)
        {
            sourceTimestamp = null;

            if (file is null)
            {
                // Before any file arrives, an existence tag still answers false, and every other
                // tag waits.
                return address.Source == FileTagSource.Exists
                    ? (object)false
                    : Missing(tag, "No file has arrived in the inbox yet.", waiting: true);
            }

            switch (address.Source)
            {
                case FileTagSource.Exists:
                    // Existence and file name come from the tracked file alone. They answer even
                    // when the file has a problem or is gone.
                    return file.Exists;

                case FileTagSource.Name:
                    return file.RelativeName;
            }

            if (file.Problem is { } unread)
            {
                return Missing(tag, unread);
            }

            if (!file.Exists)
            {
                return Missing(tag, FileOpening.Missing(file.RelativeName));
            }

            // The last write time is marked as UTC, so OPC UA timestamps are not shifted by a
            // local offset.
            sourceTimestamp = DateTime.SpecifyKind(file.LastWriteUtc, DateTimeKind.Utc);

            switch (address.Source)
            {
                case FileTagSource.Size:
                    return file.Length;

                case FileTagSource.Modified:
                    return sourceTimestamp.Value;

                case FileTagSource.Lines:
                    return file.LineCount;

                case FileTagSource.WholeFile:
                    // The file's whole text, without its trailing line ends.
                    if (file.Document.Text is not { } asRead)
                    {
                        return Missing(tag, "The file has not been read yet.", waiting: true);
                    }

                    // Only trailing CR and LF are cut. For example "42\r\n\r\n" reads as "42",
                    // while leading and inner line ends stay.
                    return ValueOf(tag, asRead.TrimEnd('\r', '\n'), type, file.Reading);

                default:
                    // Anything else is read through the format the tag names,
                    // and only when that is the one this device declares.
                    if (address.Format != _endpoint.Format)
                    {
                        return Missing(tag, $"This tag reads a {FileEndpoint.FormatToken(address.Format.GetValueOrDefault())} value, and the device reads its file as {FileEndpoint.FormatToken(_endpoint.Format)}.", waiting: false);
                    }

                    return address.Format switch
                    {
                        FileContentFormat.Delimited => ReadColumn(tag, address, type, file),
                        FileContentFormat.Text => ReadLine(tag, address, type, file),
                        FileContentFormat.Json => ReadJson(tag, address, type, file),
                        _ => ReadXml(tag, address, type, file)
                    };
            }
        }

        private object? ReadColumn(AssetTag tag, FileTagAddress address, OpcUaDataType type, TrackedFile file)
        {
            FileLineReader reader = file.Lines;

            string? line = address.Row switch
            {
                FileRowSelector.Number => reader.Row(address.RowNumber),
                FileRowSelector.Matching => reader.LastMatch(new FileKeyRequest(address.KeyColumnName, address.KeyColumnNumber, address.MatchText)),
                _ => reader.LastRow
            };

            if (line is null)
            {
                return address.Row switch
                {
                    FileRowSelector.Number => Missing(tag, string.Create(CultureInfo.InvariantCulture, $"The file has no data row {address.RowNumber}."), waiting: false),
                    FileRowSelector.Matching => Missing(tag, $"No row of the file has '{address.MatchText}' in its key column.", waiting: false),
                    _ => Missing(tag, "The file has no data row yet.", waiting: true)
                };
            }

            // A negative index means the column was found neither by name nor by number.
            int columnIndex = reader.ColumnIndex(address.ColumnName!, address.ColumnNumber);

            if (columnIndex < 0)
            {
                return Missing(
                    tag,
                    reader.Header is null
                        ? $"The file has no header row yet to find the column '{address.ColumnName}' in."
                        : $"The header row has no column '{address.ColumnName}'.",
                    waiting: false);
            }

            // Split with the separator the file was read with, not the one declared.
            IReadOnlyList<string> fields = DelimitedLine.Split(line, file.Reading.Separator);

            // Short rows are refused rather than padded. The message counts columns from 1, so
            // index 2 reads as column 3.
            if (columnIndex >= fields.Count)
            {
                return Missing(tag, string.Create(CultureInfo.InvariantCulture, $"The row has {fields.Count} column(s), and the value is column {columnIndex + 1}."), waiting: false);
            }

            return ValueOf(tag, fields[columnIndex], type, file.Reading);
        }

        private object? ReadLine(AssetTag tag, FileTagAddress address, OpcUaDataType type, TrackedFile file)
        {
            FileLineReader reader = file.Lines;

            string? line = address.Row switch
            {
                FileRowSelector.Number => reader.Row(address.RowNumber),
                FileRowSelector.Matching => reader.LastContaining(address.MatchText),
                _ => reader.LastRow
            };

            if (line is null)
            {
                return address.Row switch
                {
                    FileRowSelector.Number => Missing(tag, string.Create(CultureInfo.InvariantCulture, $"The file has no line {address.RowNumber}."), waiting: false),
                    FileRowSelector.Matching => Missing(tag, $"No line of the file contains '{address.MatchText}'.", waiting: false),
                    _ => Missing(tag, "The file has no line yet.", waiting: true)
                };
            }

            // The extraction may reject a line that was found; that is final, so no waiting.
            if (!address.Extraction.TryExtract(line, "text", out string? text, out string cause))
            {
                return Missing(tag, cause, waiting: false);
            }

            return ValueOf(tag, text, type, file.Reading);
        }

        private object? ReadJson(AssetTag tag, FileTagAddress address, OpcUaDataType type, TrackedFile file)
        {
            if (!file.Document.TryJson(out JsonElement document, out string cause))
            {
                // Still being written is the one cause that waiting could
                // amend; a file already finished that is not JSON cannot be.
                return Missing(tag, cause, waiting: !file.Settled);
            }

            if (!FileValues.TryFollow(document, address.JsonPath!, out JsonElement found))
            {
                return Missing(tag, $"The file has nothing at the path '{address.JsonPath}'.", waiting: false);
            }

            // With no text reading yet, numbers are taken with a decimal point.
            return FileValues.TryFromJson(found, type, file.Reading?.DecimalComma ?? false, out object? value, out cause)
                ? value
                : Missing(tag, cause, waiting: false);
        }

        private object? ReadXml(AssetTag tag, FileTagAddress address, OpcUaDataType type, TrackedFile file)
        {
            if (!file.Document.TryXml(out XDocument document, out string cause))
            {
                // Still being written is the one cause that waiting could
                // amend; a file already finished that is not XML cannot be.
                return Missing(tag, cause, waiting: !file.Settled);
            }

            if (!FileValues.TryFollow(document, address.XmlPath!, out string text))
            {
                return Missing(tag, $"The file has nothing at the path '{address.XmlPath}'.", waiting: false);
            }

            return ValueOf(tag, text, type, file.Reading);
        }

        /// <summary>
        /// A tag's raw text taken as a value of its type, with the decimal
        /// separator the file was read with. A text that is no value of the
        /// type is refused with the reason.
        /// </summary>
        private object? ValueOf(AssetTag tag, string text, OpcUaDataType type, FileTextReading? reading)
        {
            // A missing reading means a decimal point, as for JSON.
            return FileValues.TryFromText(text, type, reading?.DecimalComma ?? false, out object? value, out string? cause)
                ? value
                : Missing(tag, cause, waiting: false);
        }

        /// <summary>
        /// Refuses a read with a reason of its own. <paramref name="waiting"/>
        /// is whether the device next being asked could amend it.
        /// </summary>
        private object? Missing(AssetTag tag, string cause, bool waiting) =>
            Missing(tag, new AssetReadRefusal(cause, waiting, false));

        /// <summary>
        /// Records why a tag's read missed, and returns no value.
        /// </summary>
        private object? Missing(AssetTag tag, AssetReadRefusal refusal)
        {
            // The last reason overwrites any earlier one for the same tag.
            _missing[tag.Name] = refusal;
            return null;
        }

        private bool FolderReachable()
        {
            DateTimeOffset now = _time.GetUtcNow();

            // Within the interval the last answer is returned without touching the file system. A
            // folder that vanished can read as connected for up to one interval.
            if (now - _folderLookedAt < FolderLookInterval)
            {
                return _connected;
            }

            _folderLookedAt = now;

            // Every later read and write in the interval relies on this one answer, and
            // IsConnected reports it.
            _connected = Directory.Exists(_endpoint.Folder);

            return _connected;
        }

        /// <summary>
        /// Writes a tag's value to the device's file, or renames the file the
        /// writes go to; the refusal is returned rather than raised.
        /// </summary>
        private bool Write(AssetTag tag, object? value, out string? refusal, out WriteRefusal? coded)
        {
            ArgumentNullException.ThrowIfNull(tag);
            ArgumentNullException.ThrowIfNull(value);

            coded = null;

            lock (_turn)
            {
                FileTagAddress address;

                try
                {
                    address = tag.ReadAddressOnce(FileTagAddress.Parse);
                }
                catch (FormatException badAddress)
                {
                    refusal = _refused.RefuseWrite(tag, badAddress.Message);
                    coded = WriteRefusal.For(WriteRefusalReason.AddressNotWritable);
                    return false;
                }

                if (!address.IsWritable)
                {
                    refusal = "This tag is read only.";
                    coded = WriteRefusal.For(WriteRefusalReason.ReadOnlyPoint);
                    return false;
                }

                // Writes exist only in single file mode. An inbox device refuses them even when
                // writes are allowed.
                if (!_endpoint.AllowsWrites || _single is null)
                {
                    refusal = "Writing is not turned on for this device.";
                    coded = WriteRefusal.For(WriteRefusalReason.DeviceTakesNoWrites);
                    return false;
                }

                // The file name tag renames the file the writes below go to, and
                // only that: it writes no file.
                if (address.WritesName)
                {
                    if (!WriteName(value, out refusal))
                    {
                        coded = WriteRefusal.For(WriteRefusalReason.ValueNotAccepted);
                        return false;
                    }

                    return true;
                }

                if (!FolderReachable())
                {
                    refusal = $"The folder '{_endpoint.Folder}' cannot be reached from this station.";
                    coded = WriteRefusal.For(WriteRefusalReason.TargetMissing);
                    return false;
                }

                if (!_single.TryNameInUse(_time.GetUtcNow(), out string expected, out string found))
                {
                    refusal = $"The file name '{expected}' does not name a file inside the folder, so nothing is written.";
                    coded = WriteRefusal.For(WriteRefusalReason.TargetMissing);
                    return false;
                }

                // An appended line whose template holds nothing of the written
                // value is appended only when true is written.
                if (address.WriteMode == FileWriteMode.AppendLine
                    && address.Template is { ValueCount: 0 }
                    && value is bool and false)
                {
                    refusal = "This tag appends its line when true is written; writing false appends nothing.";
                    coded = WriteRefusal.For(WriteRefusalReason.CommandOnTrueOnly);
                    return false;
                }

                try
                {
                    // An overwrite replaces the file with the value's bare text; the template is
                    // used only when appending.
                    bool written = address.WriteMode == FileWriteMode.ReplaceFile
                        ? FileWriter.TryReplace(found, _endpoint, decimalComma => GenericWriteTemplate.ValueText(value, null, decimalComma), out refusal)
                        : FileWriter.TryAppendLine(found, _endpoint, decimalComma => Line(address, value, decimalComma), out refusal);

                    // The file is looked at again after every write.
                    _single.LookAgain();
                    coded = written ? null : WriteRefusal.For(WriteRefusalReason.ValueNotAccepted);

                    return written;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    refusal = FileOpening.Describe(ex, expected);
                    coded = WriteRefusal.For(WriteRefusalReason.ValueNotAccepted);

                    // The device is marked disconnected only when the folder itself is gone, not
                    // when a subfolder of the file name is missing.
                    if (ex is DirectoryNotFoundException && !Directory.Exists(_endpoint.Folder))
                    {
                        _connected = false;
                        coded = WriteRefusal.For(WriteRefusalReason.TargetMissing);
                    }
                    else if (ex is UnauthorizedAccessException)
                    {
                        // Other I/O failures keep the device connected.
                        coded = WriteRefusal.For(WriteRefusalReason.AccessRefused);
                    }

                    return false;
                }
            }
        }

        /// <inheritdoc/>
        public Task RefreshStatusAsync(CancellationToken cancellationToken)
        {
            // Follows the same pattern as ReadAsync: cancellation of this token becomes a
            // cancelled task, and any other failure a faulted one.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                RefreshStatus();

                return Task.CompletedTask;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled(cancellationToken);
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Takes the device's status again from its current file, unless the
        /// device is not connected or the status was taken less than
        /// <see cref="StatusLookInterval"/> ago.
        /// </summary>
        private void RefreshStatus()
        {
            lock (_turn)
            {
                TimeSpan sinceTaken = _time.GetUtcNow() - _statusTakenAt;

                // A negative span means the clock went back since the status was taken. Such a
                // status is taken again rather than kept until the clock catches up.
                if (!_connected || (sinceTaken >= TimeSpan.Zero && sinceTaken < StatusLookInterval))
                {
                    return;
                }

                // Current is passed false here, as a status refresh is not a tag read.
                TakeStatus(_inbox is not null
                    ? _inbox.Current(false)
                    : _single!.Current(false, out _));
            }
        }

        private void TakeStatus(TrackedFile? file)
        {
            // The status is volatile, so Status() outside the lock sees the last whole status
            // taken.
            _status = StatusOf(file);
            _statusTakenAt = _time.GetUtcNow();
        }

        internal FileDeviceStatus Status()
        {
            // Once any status is taken, Status() returns it until it is taken again, however old
            // it is.
            if (_status is { } polled)
            {
                return polled;
            }

            // Nothing taken yet: only the name of the file in use is known.
            string relativeName = string.Empty;

            if (_single is not null)
            {
                _single.TryNameInUse(_time.GetUtcNow(), out relativeName, out _);
            }

            // Before any status is taken, the device reports no file, no written name, nothing
            // read and none waiting.
            return new FileDeviceStatus(relativeName, false, false, null, null, null, null, 0);
        }

        private FileDeviceStatus StatusOf(TrackedFile? file)
        {
            FileTextReading? reading = file?.Reading;

            // With no file looked at, the name is the one in use.
            string relativeName = file?.RelativeName ?? string.Empty;

            // A single file device with no file tracked still shows the name writes would go to,
            // with the clock of this moment.
            if (_single is not null && file is null)
            {
                _single.TryNameInUse(_time.GetUtcNow(), out relativeName, out _);
            }

            return new FileDeviceStatus(
                relativeName,
                file?.Exists ?? false,
                _single?.WrittenName is not null,
                reading?.EncodingName,
                _endpoint.Format == FileContentFormat.Delimited ? reading?.SeparatorChoice : null,
                reading?.DecimalChoice,
                reading?.LineEndChoice,
                _inbox?.Waiting ?? 0);
        }

        /// <summary>
        /// One line a write appends, as the declared template prints it, or,
        /// when the address declares none, the value's own text; a value
        /// carrying a line break is refused.
        /// </summary>
        private (string? Line, string? Refusal) Line(FileTagAddress address, object value, bool decimalComma)
        {
            if (address.Template is { } declared)
            {
                // Templates print the station's local time, taken through the time provider so
                // tests can fix it.
                DateTime now = TimeZoneInfo.ConvertTime(_time.GetUtcNow(), _time.LocalTimeZone).DateTime;

                return declared.TryRender(value, decimalComma, now, out string line, out string reason)
                    ? (line, null)
                    : (null, reason);
            }

            string text = GenericWriteTemplate.ValueText(value, null, decimalComma);

            // An appended value must stay one line. Text holding CR or LF would split into several
            // lines and is refused.
            return text.AsSpan().IndexOfAny(['\r', '\n']) < 0
                ? (text, null)
                : (null, "The value holds a line break, and an appended line is one line.");
        }

        /// <summary>
        /// Points the writes of this activation at the file the name names,
        /// when that is a file inside the device's folder.
        /// </summary>
        private bool WriteName(object value, out string? refusal)
        {
            // A non-string value is printed with invariant culture, so 1.5 writes as "1.5" on any
            // station, and it is trimmed before checking.
            string text = (value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();

            FileDeviceFault fault = FileNamePattern.CheckWrittenName(text);

            refusal = fault switch
            {
                FileDeviceFault.None => null,
                FileDeviceFault.NameRequired => "A file name tag takes the name of a file; an empty name is refused.",
                FileDeviceFault.NameNotRelative => $"'{text}' is a full path; the file name tag takes a name inside the device's folder.",
                FileDeviceFault.NameEscapesFolder => $"'{text}' climbs out of the device's folder, which the driver never leaves.",
                FileDeviceFault.NameReserved => $"'{text}' is a name Windows keeps for a device.",
                FileDeviceFault.NameHasWildcard => $"'{text}' holds * or ?, which no file name holds.",
                _ => $"'{text}' holds a character no file name holds."
            };

            // Checked after the pattern tests. A name passing them can still resolve outside the
            // folder once joined to it.
            if (refusal is null && !FileNamePattern.TryConfine(_endpoint.Folder, text, out _))
            {
                refusal = $"'{text}' does not name a file inside the device's folder, which the driver never leaves.";
            }

            if (refusal is not null)
            {
                return false;
            }

            // The rename takes effect at once: the next poll and every write
            // of this activation name the new file.
            _single!.UseWrittenName(text);

            return true;
        }
    }
}
