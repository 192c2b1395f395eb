/*
 * Finds the one file an endpoint reads, either the named file or a file waiting in an inbox, and
 * reads at most a sample from its start. It detects the sample's encoding and layout and turns
 * what it finds into a Thing Description of read-only properties. Fixed points for the file itself
 * come first. After them comes one point per value a format parser yields: the columns of the last
 * delimited row, JSON scalars by dotted path, or XML leaf elements by slash path. The parsers
 * share one list and stop once it grows past the maximum, so the scan can report the limit and
 * trim the list. A missing, unreadable or unparseable file ends in a ProtocolDiscoveryException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Looks at the file a discovery plan names (the file in use, or the oldest one waiting in an inbox) and offers its
    /// points: what the file itself shows (exists, size, time written, its text whole) and the values inside it: each
    /// column of the last row of a delimited file, each value of a JSON document, each leaf element of an XML one.
    /// Only the first <see cref="FileTextDetection.SampleBytes"/> are read.
    /// </summary>
    internal static class FileDiscoveryScan
    {
        /// <summary>
        /// The arguments are checked before the task is created, so a null plan or clock throws at
        /// the call and not inside the returned task. The token cancels the task if it has not
        /// started yet, and the scan checks it again after locating the file.
        /// </summary>
        public static Task<ProtocolDiscoveryResult> ScanAsync(FileDiscoveryPlan plan, TimeProvider time,
            IProgress<DiscoveryProgress>? progress, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(plan);
            ArgumentNullException.ThrowIfNull(time);
            return Task.Run(() => Scan(plan, time, progress, cancellationToken), cancellationToken);
        }

        private static ProtocolDiscoveryResult Scan(FileDiscoveryPlan plan, TimeProvider time,
            IProgress<DiscoveryProgress>? progress, CancellationToken cancellationToken)
        {
            FileEndpoint endpoint = plan.Endpoint;
            // Locating comes before any reading, so a file that is absent or refused throws here
            // with a message naming the folder.
            string path = Locate(endpoint, time);
            cancellationToken.ThrowIfCancellationRequested();

            byte[] head;
            bool wholeFile;
            using (FileStream stream = FileOpening.OpenShared(path))
            {
                // The buffer is the whole file or the first SampleBytes, whichever is smaller. If
                // SampleBytes were 4096, a 300-byte file would give a 300-byte buffer and
                // wholeFile true, while a 10000-byte file would give 4096 bytes and wholeFile
                // false. An empty file gives an empty buffer that counts as whole.
                head = new byte[(int)Math.Min(stream.Length, FileTextDetection.SampleBytes)];
                stream.ReadExactly(head);
                // wholeFile tells the detector and the delimited parser whether the sample's last
                // line may be cut off.
                wholeFile = head.Length == stream.Length;
            }

            // Detection combines the endpoint's configured settings with the sample. Its result
            // supplies the encoding, the preamble length and the separator used below.
            FileTextReading reading = FileTextDetection.Detect(head, wholeFile, endpoint.Format, endpoint.Encoding,
                endpoint.Separator, endpoint.Decimal, endpoint.LineEnd, endpoint.HeaderRow);
            // The preamble bytes, such as a byte order mark, are skipped so they do not become
            // part of the text, for example the first header name.
            string text = reading.Encoding.GetString(head, reading.PreambleLength, head.Length - reading.PreambleLength);

            // Column is set only for a delimited column without a header name; Add later puts that
            // number into the point's form.
            var values = new List<(string Name, Tag Tag, OpcUaDataType Type, int? Column)>();
            // Each parser returns whether it was cut short. All of them return false here and
            // signal the limit instead by collecting one value more than the maximum.
            bool limited = endpoint.Format switch
            {
                FileContentFormat.Delimited => Columns(plan, text, reading, wholeFile, values),
                FileContentFormat.Json => JsonValues(text, values),
                FileContentFormat.Xml => XmlValues(text, values),
                _ => false,
            };
            // Suppose the maximum is 200. A JSON walk stops after collecting 201 values, so the
            // count exceeds the limit, FileScanLimited is reported, and RemoveRange(200, 1) keeps
            // the first 200. The Min and Max keep the range valid when limited is true but the
            // list is already within the maximum.
            if (limited || values.Count > FileDiscoveryOptions.MaximumValues)
            {
                progress?.Report(new DiscoveryProgress(0, null, null, null,
                    new DiscoveryStep(DiscoveryStepKind.FileScanLimited, endpoint.Name)));
                values.RemoveRange(Math.Min(values.Count, FileDiscoveryOptions.MaximumValues), Math.Max(0, values.Count - FileDiscoveryOptions.MaximumValues));
            }

            // A device name from the plan wins over the endpoint's name. The result also becomes
            // the description's name, title and id, and the suggested name.
            string name = plan.DeviceName ?? endpoint.Name;
            var device = new Device { Name = name, DriverKind = DriverKind.File };
            endpoint.ApplyTo(device);

            // Ordinal keys and the TryAdd in Add mean the first point with a given name wins. The
            // fixed points are added first, so a column or path called "size" is dropped in favour
            // of the file-size point.
            var properties = new Dictionary<string, Property>(StringComparer.Ordinal);
            Add(properties, device, "exists", Point(FileTagSource.Exists), OpcUaDataType.Boolean, null);
            Add(properties, device, "size", Point(FileTagSource.Size), OpcUaDataType.Int64, null);
            Add(properties, device, "modified", Point(FileTagSource.Modified), OpcUaDataType.DateTime, null);
            // Only an inbox, whose current file can change, gets a point for that file's name.
            if (endpoint.Mode == FileDeviceMode.Inbox)
                Add(properties, device, "name", Point(FileTagSource.Name), OpcUaDataType.String, null);
            Add(properties, device, "whole", Point(FileTagSource.WholeFile), OpcUaDataType.String, null);
            foreach (var value in values)
                Add(properties, device, value.Name, value.Tag, value.Type, value.Column);

            // This second report carries the final number of points, after trimming and after any
            // duplicate names were dropped.
            progress?.Report(new DiscoveryProgress(properties.Count));

            // The description declares no security and no actions. Its base is the endpoint's text
            // form, which is also returned as the result's endpoint.
            var description = new ThingDescription
            {
                Context = ["https://www.w3.org/2022/wot/td/v1.1"],
                Id = "urn:" + name,
                SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
                Security = ["nosec_sc"],
                Type = ["Thing"],
                Name = name,
                Base = endpoint.ToString(),
                Title = name,
                Properties = properties,
                Actions = new Dictionary<string, TDAction>()
            };

            return new ProtocolDiscoveryResult
            {
                Endpoint = description.Base,
                SuggestedName = name,
                Description = description,
                BrowseChannels = false
            };
        }

        /// <summary>The full path of the file the endpoint reads now; a file that is not there is refused.</summary>
        private static string Locate(FileEndpoint endpoint, TimeProvider time)
        {
            // Each source is built for this one lookup and disposed when Locate returns.
            var requests = new FileReadRequests();
            if (endpoint.Mode == FileDeviceMode.Inbox)
            {
                using var inbox = new InboxSource(endpoint, requests, time, new HashSet<string>(StringComparer.Ordinal));
                // Only an existing file is accepted; a null result or a file that does not exist
                // becomes the "no file waits" error.
                return inbox.Current(false) is { Exists: true } waiting
                    ? waiting.Path
                    : throw new ProtocolDiscoveryException(
                        $"No file named '{endpoint.Name}' waits in the folder '{endpoint.Folder}'.");
            }

            using var single = new SingleFileSource(endpoint, requests, time);
            // A null file means the source skipped it; the skip's cause, when there is one,
            // becomes the error text.
            TrackedFile? file = single.Current(false, out var skipped);
            if (file is null)
                throw new ProtocolDiscoveryException(skipped?.Cause ?? $"The file '{endpoint.Name}' cannot be read.");

            return file.Exists
                ? file.Path
                : throw new ProtocolDiscoveryException(
                    $"There is no file '{file.RelativeName}' in the folder '{endpoint.Folder}'.");
        }

        /// <summary>One column of the last row per point, named by the header where the file has one.</summary>
        private static bool Columns(FileDiscoveryPlan plan, string text, FileTextReading reading, bool wholeFile,
            List<(string, Tag, OpcUaDataType, int?)> values)
        {
            // Splitting on LF and trimming a trailing CR gives the same lines for LF and CRLF
            // files.
            List<string> lines = [.. text.Split('\n').Select(line => line.TrimEnd('\r'))];
            // The last line of a sample that stops inside the file may be cut short.
            if (!wholeFile && lines.Count > 1)
                lines.RemoveAt(lines.Count - 1);
            // Blank lines are removed after the cut, so HeaderRow counts non-blank lines only.
            lines.RemoveAll(string.IsNullOrWhiteSpace);
            // With no lines there are no value points, and only the fixed file points remain.
            if (lines.Count == 0)
                return false;

            IReadOnlyList<string>? header = null;
            int headerRow = plan.Endpoint.HeaderRow;
            // With detection on, the first line is taken as a header only when it looks like one
            // next to the second line. Otherwise HeaderRow is 1-based and ignored when out of
            // range, so 0 means no header.
            if (plan.DetectsHeader)
            {
                IReadOnlyList<string> first = DelimitedLine.Split(lines[0], reading.Separator);
                IReadOnlyList<string>? second = lines.Count > 1 ? DelimitedLine.Split(lines[1], reading.Separator) : null;
                header = FileTextDetection.LooksLikeHeader(first, second) ? first : null;
            }
            else if (headerRow >= 1 && headerRow <= lines.Count)
            {
                header = DelimitedLine.Split(lines[headerRow - 1], reading.Separator);
            }

            // Values are sampled from the last complete line, which is the header itself when the
            // file holds no other row.
            IReadOnlyList<string> last = DelimitedLine.Split(lines[^1], reading.Separator);
            // The point count follows whichever of the header and the last row is longer. A
            // three-name header over a four-field row gives four points, the fourth named column4.
            int count = Math.Max(last.Count, header?.Count ?? 0);
            for (int index = 0; index < count; index++)
            {
                // A blank header cell counts as no name, so that column is addressed by its
                // number.
                string? named = header is not null && index < header.Count && !string.IsNullOrWhiteSpace(header[index])
                    ? header[index].Trim()
                    : null;
                string sample = index < last.Count ? last[index] : string.Empty;
                // A comma becomes a dot before parsing, so "3,5" and "3.5" both make a Double
                // point. Anything else, an empty field included, makes a String point.
                OpcUaDataType type = double.TryParse(sample.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    ? OpcUaDataType.Double
                    : OpcUaDataType.String;
                var tag = Point(FileTagSource.Value);
                // A column without a header name is read by its number.
                tag.Address = named ?? (index + 1).ToString(CultureInfo.InvariantCulture);
                // A header "temp;;state" over the row "21,4;7;on" gives temp (Double, address
                // temp), column2 (Double, address 2, column 2) and state (String).
                values.Add((named ?? $"column{index + 1}", tag, type, named is null ? index + 1 : null));
            }

            return false;
        }

        /// <summary>Every value of the document that is no object or list, by its dotted path.</summary>
        private static bool JsonValues(string text, List<(string, Tag, OpcUaDataType, int?)> values)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(text);
            }
            catch (JsonException exception)
            {
                // A parse failure is rethrown as a discovery error carrying the parser's message,
                // so the whole scan fails instead of offering only the file points.
                throw new ProtocolDiscoveryException($"The file is no JSON document: {exception.Message}");
            }

            // The document is disposed after the walk; the collected values keep only paths, tags
            // and types, and no JsonElement.
            using (document)
            {
                Walk(document.RootElement, string.Empty);
            }

            return false;

            void Walk(JsonElement element, string path)
            {
                // The check runs before each element, so the list can grow to one past the
                // maximum, which the caller takes as the sign that the scan was limited.
                if (values.Count > FileDiscoveryOptions.MaximumValues)
                    return;
                switch (element.ValueKind)
                {
                    case JsonValueKind.Object:
                        foreach (JsonProperty member in element.EnumerateObject())
                            Walk(member.Value, path.Length == 0 ? member.Name : path + "." + member.Name);
                        break;
                    case JsonValueKind.Array:
                        int index = 0;
                        foreach (JsonElement item in element.EnumerateArray())
                            Walk(item, $"{path}[{index++}]");
                        break;
                    default:
                        // A scalar at the root has an empty path and is skipped, as is any path
                        // MqttValuePath does not accept.
                        if (path.Length == 0 || !MqttValuePath.TryParse(path, out _))
                            return;
                        var tag = Point(FileTagSource.Value);
                        tag.Address = path;
                        // Numbers map to Double and true or false to Boolean; strings and null map
                        // to String.
                        values.Add((path, tag, element.ValueKind switch
                        {
                            JsonValueKind.Number => OpcUaDataType.Double,
                            JsonValueKind.True or JsonValueKind.False => OpcUaDataType.Boolean,
                            _ => OpcUaDataType.String
                        }, null));
                        break;
                }
            }
        }

        /// <summary>Every element holding text and no element, by its path from the document element.</summary>
        private static bool XmlValues(string text, List<(string, Tag, OpcUaDataType, int?)> values)
        {
            XDocument document;
            try
            {
                document = XDocument.Parse(text);
            }
            catch (System.Xml.XmlException exception)
            {
                throw new ProtocolDiscoveryException($"The file is no XML document: {exception.Message}");
            }

            if (document.Root is null)
                return false;

            // Leaves are elements with no child elements, including the root when it has none. An
            // element that holds both text and child elements is not offered.
            foreach (XElement leaf in document.Root.DescendantsAndSelf().Where(element => !element.HasElements))
            {
                // This check uses the same one-past-the-maximum rule as the JSON walk.
                if (values.Count > FileDiscoveryOptions.MaximumValues)
                    break;
                // The path joins each ancestor's step from the root down, using local names only.
                // For example, <r><v>1</v><v>x</v></r> gives r/v[1] as Double and r/v[2] as
                // String.
                string path = string.Join('/', leaf.AncestorsAndSelf().Reverse().Select(Step));
                if (!XmlValuePath.TryParse(path, out _))
                    continue;
                var tag = Point(FileTagSource.Value);
                tag.Address = path;
                // Only a dot counts as the decimal point here, unlike delimited columns, so "3,5"
                // makes a String point.
                values.Add((path, tag, double.TryParse(leaf.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    ? OpcUaDataType.Double
                    : OpcUaDataType.String, null));
            }

            return false;

            // An element that has siblings of its name is told apart by its position.
            static string Step(XElement element)
            {
                string name = element.Name.LocalName;
                // The root has no parent and is never given an index.
                if (element.Parent is not { } parent)
                    return name;
                List<XElement> same = [.. parent.Elements(element.Name)];
                // Siblings are matched by full name, and the index is 1-based in document order.
                return same.Count == 1 ? name : $"{name}[{same.IndexOf(element) + 1}]";
            }
        }

        /// <summary>
        /// Every point is read-only and named after its source; the value parsers then set its
        /// address.
        /// </summary>
        private static Tag Point(FileTagSource source) =>
            new() { Name = source.ToString(), FileSource = source, AccessType = TagAccessType.ReadOnly };

        private static void Add(Dictionary<string, Property> properties, Device device, string name, Tag tag,
            OpcUaDataType type, int? column)
        {
            string href = FileTagAddress.BuildHref(device, tag);
            // The form carries the XSD type and the OPC UA type name next to the href.
            var form = JObject.FromObject(new { href, type = WotTypeMap.XsdType(type), dataType = type.ToString() });
            if (column is { } number)
            {
                // A column with no header name is shown as its localized "column N".
                form["file:nameKey"] = "Column";
                form["file:column"] = number;
            }

            // TryAdd leaves an earlier property of the same name in place. WoT types other than
            // boolean, integer and string become Number.
            properties.TryAdd(name, new Property
            {
                Title = name,
                Type = WotTypeMap.WotType(type) switch
                {
                    "boolean" => TypeEnum.Boolean,
                    "integer" => TypeEnum.Integer,
                    "string" => TypeEnum.String,
                    _ => TypeEnum.Number
                },
                ReadOnly = true,
                Observable = true,
                Forms = [form]
            });
        }
    }
}
