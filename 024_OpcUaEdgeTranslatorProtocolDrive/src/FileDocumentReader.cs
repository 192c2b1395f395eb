using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// A whole-file structure — JSON or XML — read as one document.
    /// </summary>
    /// <remarks>
    /// One parse per change of the file, not one per signal.
    /// A document larger than <see cref="MaxDocumentBytes"/> is refused.
    /// </remarks>
    internal sealed class FileDocumentReader : IDisposable
    {
        /// <summary>
        /// Four MiB, checked against the length the caller passes before any buffer is allocated,
        /// so one array of at most this size is held per document.
        /// </summary>
        public const int MaxDocumentBytes = 4 * 1024 * 1024;

        /// <remarks>
        /// Comments are allowed in JSON (the <c>//</c> of JSONC): the configuration of a service frequently carries
        /// them, and a file refused for a comment would go unmapped without saying why.
        /// </remarks>
        private static readonly JsonDocumentOptions JsonOptions = new()
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
            MaxDepth = 64
        };

        /// <remarks>
        /// Document type definitions and external resources are closed: a station reads a file, not whatever the
        /// file points to.
        /// </remarks>
        private static readonly XmlReaderSettings XmlSettings = new()
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        };

        private readonly FileEndpoint _endpoint;

        /// <summary>
        /// -1 matches no real length, so the first Update always reads even for an empty file with
        /// a default write time.
        /// </summary>
        private long _length = -1;
        private DateTime _written;

        private JsonDocument? _json;
        private string? _jsonError;
        private XDocument? _xml;
        private string? _xmlError;

        public FileDocumentReader(FileEndpoint endpoint)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        }

        /// <summary>
        /// The text the document was read from — the decoded contents behind <see cref="Reading"/> — is null when
        /// the document cannot be read; <see cref="Problem"/> is then the reason.
        /// </summary>
        public string? Text { get; private set; }

        /// <summary>
        /// The mechanical reading of the decoded text — the encoding and the preamble — null while the file is
        /// not read yet or too large; Problem is then the reason.
        /// </summary>
        /// <remarks>
        /// A document is read as one reading, so its preamble is decoded away before its structure is parsed: a
        /// UTF-8 byte order mark in front of a JSON text is BOM 239/187/191 — invalid JSON — and the same mark
        /// decoded in an ANSI code page is three characters in front of an otherwise valid <c>&lt;?xml</c>.
        /// </remarks>
        public FileTextReading? Reading { get; private set; }

        public AssetReadRefusal? Problem { get; private set; }

        /// <summary>The number of lines — what the file reports its records in.</summary>
        public long LineCount { get; private set; }

        /// <summary>
        /// Forgets the document everywhere.
        /// </summary>
        public void Reset()
        {
            _length = -1;

            Text = null;
            Reading = null;
            Problem = null;
            LineCount = 0;

            ForgetParsed();
        }

        /// <summary>
        /// Decodes the file the first time, and every time it changes, and nothing else.
        /// </summary>
        public void Update(Stream stream, long length, DateTime writtenUtc)
        {
            ArgumentNullException.ThrowIfNull(stream);

            // Skips only when a previous pass left a result, text or refusal; after Reset both are
            // null and the same length and time read again.
            if (length == _length && writtenUtc == _written && (Text is not null || Problem is not null))
            {
                return;
            }

            _length = length;
            _written = writtenUtc;

            // The parsed JSON and XML belong to the old text, so they are dropped before any
            // return below, the refusal for size included.
            ForgetParsed();

            if (length > MaxDocumentBytes)
            {
                Text = null;
                Problem = new AssetReadRefusal(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "The file is {0} KiB; a JSON, XML or whole-file reading takes files up to {1} MiB.",
                        length / 1024,
                        MaxDocumentBytes / 1024 / 1024),
                    StillWaiting: false,
                    ConnectionLost: false);
                return;
            }

            // The buffer is sized from the length given, not from the stream; a file that shrank
            // since then leaves the loop at end of stream with fewer bytes read.
            var bytes = new byte[length];

            // The stream may already stand anywhere, so the read always starts at byte zero.
            stream.Seek(0, SeekOrigin.Begin);

            var read = 0;
            while (read < bytes.Length)
            {
                var chunk = stream.Read(bytes, read, bytes.Length - read);
                if (chunk == 0)
                {
                    break;
                }

                read += chunk;
            }

            // Takes unterminated text because a whole document has no line to wait for; the last
            // line of it is part of the structure.
            var reading = FileTextDetection.Detect(
                new ReadOnlySpan<byte>(bytes, 0, read),
                isWholeFile: true,
                format: _endpoint.Format,
                encoding: _endpoint.Encoding,
                separator: _endpoint.Separator,
                decimalSeparator: _endpoint.Decimal,
                lineEnd: _endpoint.LineEnd,
                headerRow: _endpoint.HeaderRow);

            Reading = reading;
            // The preamble is sliced off by byte count before decoding, so a byte order mark never
            // reaches the JSON or XML parser.
            Text = reading.Encoding.GetString(new ReadOnlySpan<byte>(bytes, 0, read)[reading.PreambleLength..]);
            Problem = null;

            // A final line with no line end still counts: "a\nb" is 2 lines, "a\nb\n" is 2, and an
            // empty text is 0.
            LineCount = (int)Text.Count(character => character == '\n') + (Text.Length > 0 && !Text.EndsWith('\n') ? 1 : 0);
        }

        /// <summary>
        /// The document parsed as JSON, or why it could not be — parsed once per change of the file.
        /// </summary>
        public bool TryJson(out JsonElement root, out string? error)
        {
            root = default;
            error = null;

            if (Text is null)
            {
                error = "The file has not been read.";
                return false;
            }

            // A parse failure is remembered as well as a success, so a bad file is parsed once per
            // change and not once per signal.
            if (_json is null && _jsonError is null)
            {
                try
                {
                    // Only JsonException is caught; the depth limit of 64 surfaces as one, so a
                    // deeply nested file is reported as not JSON.
                    _json = JsonDocument.Parse(Text, JsonOptions);
                }
                catch (JsonException exception)
                {
                    // The JsonDocument holds pooled memory and is released in ForgetParsed; the
                    // root handed out is valid only until the next change or Dispose.
                    _jsonError = "The file is not JSON: " + exception.Message;
                }
            }

            if (_json is null)
            {
                error = _jsonError;
                return false;
            }

            root = _json.RootElement;
            return true;
        }

        /// <summary>
        /// The document parsed as XML, or why it could not be — parsed once per change of the file.
        /// </summary>
        public bool TryXml(out XDocument? document, out string? error)
        {
            document = null;
            error = null;

            if (Text is null)
            {
                error = "The file has not been read.";
                return false;
            }

            if (_xml is null && _xmlError is null)
            {
                try
                {
                    // Loading through an XmlReader, not XDocument.Parse, is what applies the
                    // closed DTD and resolver settings.
                    using (var text = new StringReader(Text))
                    using (var reader = XmlReader.Create(text, XmlSettings))
                    {
                        _xml = XDocument.Load(reader);
                    }
                }
                catch (XmlException exception)
                {
                    _xmlError = "The file is not XML: " + exception.Message;
                }
            }

            if (_xml is null)
            {
                error = _xmlError;
                return false;
            }

            document = _xml;
            return true;
        }

        public void Dispose()
        {
            ForgetParsed();
        }

        private void ForgetParsed()
        {
            _json?.Dispose();
            _json = null;
            _jsonError = null;

            // XDocument holds no pooled memory, so dropping the reference is enough; only the
            // JsonDocument needs Dispose.
            _xml = null;
            _xmlError = null;
        }
    }
}
