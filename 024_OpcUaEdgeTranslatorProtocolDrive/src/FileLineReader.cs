using System.Globalization;
using System.IO;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// A file of lines — delimited rows or one record per line — read the way a device WRITES it: the device
    /// appending a line each takt, and the reading wanted being the latest line that answers a request.
    /// </summary>
    /// <remarks>
    /// Read forward and nowhere twice. The lines are read as BYTES from the offset already decoded, 1 MiB at a time,
    /// and everything asked of the file is taken on the way through — the header, the number of data rows, the rows
    /// asked for by number, the last row holding a key, and the last line containing a text. What persists between
    /// one pass and the next is the decoding and those answers.
    /// </remarks>
    /// <remarks>
    /// What survives a pass must prove the file was not rewritten behind it: the bytes at the head and the tail of
    /// what was read are kept, and a grown file whose kept bytes are no longer where they were is read again whole.
    /// </remarks>
    internal sealed class FileLineReader
    {
        /// <remarks>
        /// A LINE, not the file: the largest line read before the file is refused as not being text in lines.
        /// </remarks>
        public const int MaxLineBytes = 1024 * 1024;

        /// <summary>
        /// 4 KiB of the start and 256 bytes before the committed offset are compared on the next
        /// pass to detect a rewrite that only grew.
        /// </summary>
        private const int HeadAnchorBytes = 4 * 1024;
        private const int TailAnchorBytes = 256;
        private const int ChunkBytes = 1024 * 1024;

        private readonly FileEndpoint _endpoint;
        private readonly FileReadRequests _requests;

        /// <summary>The bytes already taken out of the file: the decoding, the lines seen, the rows cached.</summary>
        private long _committed;
        /// <summary>
        /// Anchors are checked only when the file grew past this length; a file that stayed the
        /// same size is trusted unless the caller says rewritten.
        /// </summary>
        private long _lengthSeen;

        /// <summary>The lines the file holds so far, every line counted whether or not anyone asked for it.</summary>
        private int _lines;

        /// <summary>The data rows the file holds so far — the rows a row mapping counts, header and blanks excluded.</summary>
        private int _dataRows;

        /// <summary>The header row named in the mapping, once read.</summary>
        private IReadOnlyList<string>? _header;

        /// <summary>The newest non-blank data row read — the latest reading written, for a request that names none.</summary>
        private string? _lastRow;

        /// <summary>
        /// The last line of the file while it has no line end yet, when unterminated lines are taken; it is served
        /// for every request until the next pass reads it whole.
        /// </summary>
        private string? _provisional;

        /// <summary>
        /// Data rows by number, kept only for the numbers some mapping asked. Cleared where the file is rewritten.
        /// </summary>
        private readonly Dictionary<int, string> _byNumber = [];

        /// <summary>The last data row whose value in a column is the value a request names.</summary>
        private readonly Dictionary<FileKeyRequest, string> _byKey = [];

        /// <summary>The last line containing a text some mapping searches the file for.</summary>
        private readonly Dictionary<string, string> _byContains = new(StringComparer.Ordinal);

        /// <summary>The bytes at the start of what was read — part of the test the read is gated behind.</summary>
        private byte[] _head = [];

        /// <summary>The bytes at the end of what was read — part of the test the read is gated behind.</summary>
        private byte[] _tail = [];

        public FileLineReader(FileEndpoint endpoint, FileReadRequests requests)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _requests = requests ?? throw new ArgumentNullException(nameof(requests));
        }

        /// <summary>The mechanical reading the file was decoded under — the rows and the header are taken under it.</summary>
        public FileTextReading? Reading { get; private set; }

        /// <summary>Why the file could not be read, or null while the counts kept are what the file holds.</summary>
        public AssetReadRefusal? Problem { get; private set; }

        /// <summary>The lines the file holds, the partial last one included — what the file reports its records in.</summary>
        public long LineCount => _lines + (_provisional is null ? 0 : 1);

        /// <summary>
        /// Forgets the file entirely: its decoding, the lines read, the rows cached, and which request was asked of
        /// what.
        /// </summary>
        public void Reset()
        {
            _committed = 0;
            _lengthSeen = 0;
            _head = [];
            _tail = [];

            _lines = 0;
            _dataRows = 0;
            _header = null;
            _lastRow = null;
            _provisional = null;

            _byNumber.Clear();
            _byKey.Clear();
            _byContains.Clear();

            Reading = null;
            Problem = null;
        }

        /// <summary>
        /// Reads what the file holds. Only what the file has gained since the last read is read, when the bytes
        /// kept from that read are still where they were.
        /// </summary>
        /// <remarks>
        /// The reading is detected again until two lines have been read; a reading that differs from the one the
        /// lines were taken under starts the file over.
        /// </remarks>
        public void Update(Stream stream, long length, bool rewritten, bool takeUnterminated)
        {
            ArgumentNullException.ThrowIfNull(stream);

            // A rewrite, or grown bytes whose kept head or tail moved, drops every answer, since
            // the counts would no longer describe the file.
            if (rewritten || length > _lengthSeen && _committed > 0 && !AnchorsHold(stream))
            {
                Reset();
            }

            // Detection on one line can misjudge the separator or encoding, so it is repeated
            // until two lines are committed.
            if (Reading is null || _lines < 2)
            {
                var reading = Detect(stream, length, takeUnterminated);
                if (Reading is not null && !SameReading(Reading, reading))
                {
                    Reset();
                }

                Reading = reading;
            }

            if (_committed == 0)
            {
                // Skips the byte order mark once on a fresh start; later passes resume at the
                // committed offset, which is already past it.
                _committed = Math.Min(Reading.PreambleLength, length);
            }

            ReadFrom(stream, length, takeUnterminated);

            _lengthSeen = length;
            // Anchors are taken after the read so they describe the bytes committed in this pass.
            TakeAnchors(stream);
        }

        /// <summary>
        /// The header row named in the mapping, once read — null when no header row is named or it is not reached yet.
        /// The one taken IN the pass, or — with every line read at an earlier pass — the last unterminated one held.
        /// </summary>
        public IReadOnlyList<string>? Header
        {
            get
            {
                var header = _header;
                // A header that is still the unterminated last line is split on demand and never
                // cached, because it may still grow.
                if (header is null && _provisional is not null && _endpoint.HeaderRow > 0 && _lines + 1 == _endpoint.HeaderRow)
                {
                    header = DelimitedLine.Split(_provisional, Reading!.Separator);
                }

                return header;
            }
        }

        /// <summary>
        /// The newest non-blank data row read, once read — null when none has been. An unterminated last line that
        /// is a data line comes first.
        /// </summary>
        public string? LastRow
        {
            get
            {
                var line = _provisional;
                return line is not null && IsDataLine(_lines + 1, line) ? line : _lastRow;
            }
        }

        /// <summary>
        /// The data row at a given number, once read — null when the file does not hold it yet.
        /// </summary>
        public string? Row(int number)
        {
            if (_byNumber.TryGetValue(number, out var held))
            {
                return held;
            }

            if (_provisional is null)
            {
                return null;
            }

            // In a delimited file rows are counted as data rows past the header and blanks,
            // elsewhere as lines; the provisional line is the next one in that count.
            return _endpoint.Format != FileContentFormat.Delimited
                ? number == _lines + 1 ? _provisional : null
                : IsDataLine(_lines + 1, _provisional) && number == _dataRows + 1 ? _provisional : null;
        }

        /// <summary>
        /// The most recent line in which the column holds the named value, whether the header was already given or
        /// arrives on the way through.
        /// </summary>
        /// <remarks>
        /// The unterminated last line counts as one: when it matches, it is served ahead of the lines already ended.
        /// </remarks>
        public string? LastMatch(FileKeyRequest key)
        {
            var served = _provisional is not null && IsDataLine(_lines + 1, _provisional) && Matches(_provisional, key)
                ? _provisional
                : _byKey.GetValueOrDefault(key);
            return served;
        }

        /// <summary>
        /// The last line containing the text, once read — or the unterminated last line, when it contains it.
        /// </summary>
        public string? LastContaining(string text)
        {
            var provisional = _provisional;
            return provisional is not null && provisional.Contains(text, StringComparison.Ordinal)
                ? provisional
                : _byContains.GetValueOrDefault(text);
        }

        /// <summary>
        /// Where a column is to be read from a row of the file: the number the mapping gives directly, or else the
        /// number of the header column the mapping names — or -1 when neither resolves, which the caller reports as
        /// an unavailable signal rather than as a wrong value.
        /// </summary>
        public int ColumnIndex(string name, int number)
        {
            if (number >= 1)
            {
                return number - 1;
            }

            var header = Header;
            if (header is null || string.IsNullOrWhiteSpace(name))
            {
                return -1;
            }

            for (var index = 0; index < header.Count; index++)
            {
                if (string.Equals(header[index].Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads every line the file gained and keeps, for each mapping, the one it asked for: the row of a number,
        /// the most recent line with a column holding a value, and the most recent line naming a text — discarding
        /// the lines it is not asked for, which is how a file larger than any measurement is read at the size of
        /// what is wanted from it.
        /// </summary>
        private void ReadFrom(Stream stream, long length, bool takeUnterminated)
        {
            var reading = Reading!;

            // UTF-16 uses two-byte units, 1200 little endian and 1201 big endian, so a line end is
            // the pair 0A 00 or 00 0A; any other code page is scanned byte by byte.
            var terminator = reading.Encoding.CodePage is 1200 or 1201 ? 2 : 1;
            var wide = reading.Encoding.CodePage == 1201;

            var line = new MemoryStream();
            var chunk = new byte[ChunkBytes];

            var position = _committed;

            stream.Seek(position, SeekOrigin.Begin);

            while (position < length)
            {
                var wanted = (int)Math.Min(chunk.Length, length - position);

                var got = ReadFully(stream, chunk, wanted);
                if (got == 0)
                {
                    break;
                }

                var start = 0;

                // Steps in whole units; a chunk is read at even sizes, so units do not straddle
                // chunks unless a short read lands on an odd count.
                for (var index = 0; index + terminator <= got; index += terminator)
                {
                    var ended = terminator == 1
                        ? chunk[index] == (byte)'\n'
                        : wide
                            ? chunk[index] == 0 && chunk[index + 1] == (byte)'\n'
                            : chunk[index] == (byte)'\n' && chunk[index + 1] == 0;

                    if (!ended)
                    {
                        continue;
                    }

                    line.Write(chunk, start, index - start);

                    ProcessLine(Decode(reading, line));

                    line.SetLength(0);
                    start = index + terminator;

                    // Committed only after a whole line ends, so a partial line is read again from
                    // its start on the next pass.
                    _committed = position + start;
                }

                // The unfinished rest of the chunk is carried into the next chunk, joining a line
                // that spans the 1 MiB boundary.
                line.Write(chunk, start, got - start);

                // A line longer than the budget is refused whole, with the budget named.
                if (line.Length > MaxLineBytes)
                {
                    // Returns with _committed before the long line, so every pass refuses the file
                    // again until it is rewritten.
                    Problem = new AssetReadRefusal(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "The file has a line longer than {0} KiB, which is not text in lines.",
                            MaxLineBytes / 1024),
                        StillWaiting: false,
                        ConnectionLost: false);
                    return;
                }

                position += got;
            }

            var tail = line.Length > 0 ? Decode(reading, line) : null;

            // A partial line is served only when the caller takes unterminated lines; it is never
            // counted in _lines.
            _provisional = takeUnterminated && !string.IsNullOrEmpty(tail) ? tail : null;
            Problem = null;
        }

        private void ProcessLine(string line)
        {
            _lines++;

            if (_endpoint.Format == FileContentFormat.Delimited)
            {
                // Lines before the header row are neither data nor header, so they count in _lines
                // only.
                if (_endpoint.HeaderRow > 0 && _lines < _endpoint.HeaderRow)
                {
                    return;
                }

                if (_endpoint.HeaderRow > 0 && _lines == _endpoint.HeaderRow)
                {
                    _header = DelimitedLine.Split(line, Reading!.Separator);
                    return;
                }

                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                _dataRows++;

                _lastRow = line;

                // Only requested row numbers are kept, so the memory held follows the mappings and
                // not the file size.
                if (_requests.RowNumbers.Contains(_dataRows))
                {
                    _byNumber[_dataRows] = line;
                }

                foreach (var key in _requests.Keys)
                {
                    if (Matches(line, key))
                    {
                        _byKey[key] = line;
                    }
                }

                return;
            }

            // Outside delimited files numbers are line numbers, blank lines included.
            if (_requests.RowNumbers.Contains(_lines))
            {
                _byNumber[_lines] = line;
            }

            if (!string.IsNullOrWhiteSpace(line))
            {
                _lastRow = line;
            }

            foreach (var text in _requests.Contains)
            {
                if (line.Contains(text, StringComparison.Ordinal))
                {
                    _byContains[text] = line;
                }
            }
        }

        /// <summary>
        /// Whether a line is a data line: not blank, and — in a delimited file — past the header row.
        /// </summary>
        private bool IsDataLine(int lineNumber, string line)
        {
            return !string.IsNullOrWhiteSpace(line)
                && (_endpoint.Format != FileContentFormat.Delimited || lineNumber > Math.Max(0, _endpoint.HeaderRow));
        }

        /// <summary>
        /// Whether a line holds a request's value in the request's column, under the reading the file is read under.
        /// </summary>
        private bool Matches(string line, FileKeyRequest key)
        {
            // Resolved per line because the header may arrive during the same pass; before it, a
            // named key matches nothing.
            var index = ColumnIndex(key.ColumnName, key.ColumnNumber);
            if (index < 0)
            {
                return false;
            }

            var columns = DelimitedLine.Split(line, Reading!.Separator);

            return index < columns.Count && string.Equals(columns[index].Trim(), key.Value.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private FileTextReading Detect(Stream stream, long length, bool takeUnterminated)
        {
            const int sampleBytes = 64 * 1024;

            var sampleSize = (int)Math.Min(sampleBytes, length);
            var sample = new byte[sampleSize];

            stream.Seek(0, SeekOrigin.Begin);

            var read = ReadFully(stream, sample, sampleSize);

            return FileTextDetection.Detect(
                new ReadOnlySpan<byte>(sample, 0, read),
                takeUnterminated && length <= sampleBytes,
                _endpoint.Format,
                _endpoint.Encoding,
                _endpoint.Separator,
                _endpoint.Decimal,
                _endpoint.LineEnd,
                _endpoint.HeaderRow);
        }

        /// <summary>
        /// Whether two readings decode and split the file the same way.
        /// </summary>
        private static bool SameReading(FileTextReading one, FileTextReading other)
        {
            // Line end and header row are left out; these four alone change how committed bytes
            // decode and split.
            return one.Encoding.CodePage == other.Encoding.CodePage
                && one.PreambleLength == other.PreambleLength
                && one.Separator == other.Separator
                && one.DecimalComma == other.DecimalComma;
        }

        /// <summary>
        /// Where the read stood — the bytes at the head and the tail of it are the test the next pass is proven by.
        /// </summary>
        private void TakeAnchors(Stream stream)
        {
            _head = ReadRange(stream, 0, (int)Math.Min(HeadAnchorBytes, _committed));

            var tail = (int)Math.Min(TailAnchorBytes, _committed);

            // The tail ends at the committed offset, not at the file length, since bytes past it
            // may still be written.
            _tail = ReadRange(stream, _committed - tail, tail);
        }

        /// <summary>
        /// Whether the bytes at the head and the tail of the read are still where they were.
        /// </summary>
        private bool AnchorsHold(Stream stream)
        {
            return ReadRange(stream, 0, _head.Length).AsSpan().SequenceEqual(_head)
                && ReadRange(stream, _committed - _tail.Length, _tail.Length).AsSpan().SequenceEqual(_tail);
        }

        private static byte[] ReadRange(Stream stream, long offset, int count)
        {
            if (count <= 0)
            {
                return [];
            }

            var bytes = new byte[count];

            stream.Seek(offset, SeekOrigin.Begin);

            var read = ReadFully(stream, bytes, count);

            return read == count ? bytes : bytes[..read];
        }

        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            var total = 0;

            while (total < count)
            {
                var got = stream.Read(buffer, total, count - total);
                if (got == 0)
                {
                    break;
                }

                total += got;
            }

            return total;
        }

        private static string Decode(FileTextReading reading, MemoryStream bytes)
        {
            // Only line feed ends a line, so the carriage return of a CRLF file is trimmed here.
            return reading.Encoding.GetString(bytes.GetBuffer(), 0, (int)bytes.Length).TrimEnd('\r');
        }
    }
}
