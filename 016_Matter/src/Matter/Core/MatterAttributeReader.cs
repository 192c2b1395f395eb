/*
 * Reads a set of attribute paths from a device over a message exchange and returns what it
 * reported. One read request goes out first. Each ReportData reply is then acknowledged and parsed
 * into the shared report list. When a reply flags that more chunks follow, a success status
 * response is sent, and its answer is the next chunk. Parsing walks the TLV tag by tag, skips
 * unknown tags, and fills the omitted fields of a compressed path from the report before it. After
 * the last chunk, MergeListItems folds list items that were reported one at a time back into whole
 * lists.
 */
namespace Matter.Core;

/// <summary>
/// Reads attributes from a device and follows chunked reports until the device
/// says no more are coming.
/// </summary>
internal static class MatterAttributeReader
{
    /// <summary>
    /// Protocol id passed with every message this reader sends.
    /// </summary>
    private const byte InteractionModelProtocol = 1;
    /// <summary>
    /// Written under tag 255 in both the read request and each status response.
    /// </summary>
    private const byte InteractionModelRevision = 12;
    private const byte SuccessStatus = 0;
    /// <summary>
    /// Bounds the chunk loop: at most 64 data reports are processed, and a 64th that still flags
    /// more throws instead of requesting a 65th.
    /// </summary>
    private const int MaximumChunks = 64;

    internal static IReadOnlyList<MatterAttributeReport> Read(
        MessageExchange exchange,
        IReadOnlyList<MatterAttributePath> paths,
        string description,
        TimeSpan? responseWait = null)
    {
        // Blocks the calling thread until the async read finishes; GetResult rethrows the original
        // exception rather than an AggregateException.
        return ReadAsync(exchange, paths, description, responseWait).GetAwaiter().GetResult();
    }

    internal static async Task<IReadOnlyList<MatterAttributeReport>> ReadAsync(
        MessageExchange exchange,
        IReadOnlyList<MatterAttributePath> paths,
        string description,
        TimeSpan? responseWait = null)
    {
        ArgumentNullException.ThrowIfNull(exchange);
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0)
        {
            throw new ArgumentException("A read names at least one attribute.", nameof(paths));
        }

        // The same wait applies separately to the initial request and to every follow-up status
        // response, not to the read as a whole.
        var wait = responseWait ?? MessageExchange.DefaultResponseWait;
        var response = await exchange.SendAndReceiveMessageAsync(
            BuildReadRequest(paths),
            InteractionModelProtocol,
            ProtocolOpCode.ReadRequest,
            wait).ConfigureAwait(false);

        var reports = new List<MatterAttributeReport>();
        var chunk = 1;
        while (true)
        {
            if (response is null)
            {
                throw new MatterTransportException($"Matter attribute read {description} timed out.");
            }

            // Each received message is acknowledged before its content is checked, so a reply that
            // is then rejected is still acknowledged.
            await exchange.AcknowledgeReliableMessageAsync(response).ConfigureAwait(false);
            if (MessageFrame.IsError(response) || response.MessagePayload.OpCode != ProtocolOpCode.ReportData)
            {
                throw new MatterInteractionException($"Matter rejected attribute read {description}.");
            }

            // Reports from every chunk accumulate in one list, and the merge runs only once the
            // last chunk arrives, so a list split across chunks is reassembled.
            if (!ReadReportData(response.MessagePayload.ApplicationPayload, reports))
            {
                return MergeListItems(reports);
            }

            if (chunk >= MaximumChunks)
            {
                throw new MatterTransportException(
                    $"Matter attribute read {description} did not end after {MaximumChunks} reports.");
            }

            // The answer to this success status is checked again at the top of the loop, so a
            // timeout or rejection on any chunk throws just like on the first.
            response = await exchange.SendAndReceiveMessageAsync(
                SuccessStatusResponse(),
                InteractionModelProtocol,
                ProtocolOpCode.StatusResponse,
                wait).ConfigureAwait(false);
            chunk++;
        }
    }

    /// <summary>
    /// Folds list items that arrived one by one back into the list they belong to.
    /// An item with an index inside the list replaces that entry; any other item is appended.
    /// </summary>
    internal static IReadOnlyList<MatterAttributeReport> MergeListItems(IReadOnlyList<MatterAttributeReport> reports)
    {
        ArgumentNullException.ThrowIfNull(reports);

        var merged = new List<MatterAttributeReport>(reports.Count);
        // Maps each endpoint, cluster and attribute to the very list object held by the merged
        // report, so later items for that path change the report already added.
        var lists = new Dictionary<(ushort?, uint?, uint?), List<object?>>();
        foreach (var report in reports)
        {
            var key = (report.Endpoint, report.Cluster, report.Attribute);
            // A status ends any list being built for its path, so a later item for that path
            // starts a fresh list.
            if (report.Status is not null)
            {
                lists.Remove(key);
                merged.Add(report);
                continue;
            }

            if (!report.IsListItem)
            {
                if (report.Value is List<object> whole)
                {
                    // The whole list is copied so that appending items never changes the value of
                    // the report it came from.
                    var copy = new List<object?>(whole);
                    lists[key] = copy;
                    merged.Add(WithValue(report, copy));
                }
                else
                {
                    lists.Remove(key);
                    merged.Add(report);
                }

                continue;
            }

            // An item with no whole list before it starts an empty list, and a merged entry is
            // placed where that first item stood.
            if (!lists.TryGetValue(key, out var items))
            {
                items = new List<object?>();
                lists[key] = items;
                merged.Add(WithValue(report, items));
            }

            // Example: a whole list [a, b], then an item with index 1 and value c, gives [a, c];
            // an item with a null index, or an index of 5 (not below the count), is appended
            // instead.
            if (report.ListIndex is { } index && index < items.Count)
            {
                items[index] = report.Value;
                continue;
            }

            items.Add(report.Value);
        }

        return merged;
    }

    private static MatterAttributeReport WithValue(MatterAttributeReport report, List<object?> value)
    {
        // The merged entry carries no list flag, index or status, so it looks like a plain data
        // report of the whole list.
        return new MatterAttributeReport(
            report.Endpoint,
            report.Cluster,
            report.Attribute,
            false,
            null,
            value,
            null,
            null);
    }

    /// <summary>
    /// Every path always names its endpoint (tag 2), cluster (tag 3) and attribute (tag 4) inside
    /// an anonymous list in the array under tag 0.
    /// </summary>
    internal static MatterTLV BuildReadRequest(IReadOnlyList<MatterAttributePath> paths)
    {
        var request = new MatterTLV();
        request.AddStructure();
        request.AddArray(0);
        foreach (var path in paths)
        {
            request.AddList();
            request.AddUInt16(2, path.Endpoint);
            request.AddUInt32(3, path.Cluster);
            request.AddUInt32(4, path.Attribute);
            request.EndContainer();
        }

        request.EndContainer();
        request.AddBool(3, false);
        request.AddUInt8(255, InteractionModelRevision);
        request.EndContainer();
        return request;
    }

    /// <summary>
    /// Adds the attribute reports of one data report to <paramref name="reports"/>
    /// and tells whether more chunks follow.
    /// </summary>
    internal static bool ReadReportData(MatterTLV payload, List<MatterAttributeReport> reports)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(reports);

        try
        {
            // A report without tag 3 counts as the last chunk.
            var moreChunkedMessages = false;
            // Carried across entries of this chunk only, so a compressed path can take fields from
            // the entry just before it.
            MatterAttributeReport? previous = null;
            payload.OpenStructure();
            while (!payload.IsEndContainerNext())
            {
                var tag = payload.PeekTagNumber();
                switch (tag)
                {
                    case 1:
                        payload.OpenArray(1);
                        while (!payload.IsEndContainerNext())
                        {
                            previous = ReadAttributeReport(payload, previous);
                            reports.Add(previous);
                        }

                        payload.CloseContainer();
                        break;
                    case 3:
                        moreChunkedMessages = payload.GetBoolean(3);
                        break;
                    default:
                        // Unknown tags are still read so that the reader stays positioned on the
                        // next element.
                        payload.GetObject(tag);
                        break;
                }
            }

            payload.CloseContainer();
            return moreChunkedMessages;
        }
        catch (Exception ex) when (ex is not MatterTransportException)
        {
            // Any parsing error, including overflow from a checked cast, becomes one transport
            // exception; transport exceptions pass through unwrapped.
            throw new MatterTransportException("Matter returned a malformed data report.", ex);
        }
    }

    private static MatterAttributeReport ReadAttributeReport(MatterTLV payload, MatterAttributeReport? previous)
    {
        // If an entry carries both a status and data, whichever comes later wins.
        MatterAttributeReport? report = null;
        payload.OpenStructure(null);
        while (!payload.IsEndContainerNext())
        {
            var tag = payload.PeekTagNumber();
            switch (tag)
            {
                case 0:
                    report = ReadAttributeStatus(payload, previous);
                    break;
                case 1:
                    report = ReadAttributeData(payload, previous);
                    break;
                default:
                    payload.GetObject(tag);
                    break;
            }
        }

        payload.CloseContainer();
        return report ?? throw new FormatException("An attribute report carried neither data nor a status.");
    }

    private static MatterAttributeReport ReadAttributeStatus(MatterTLV payload, MatterAttributeReport? previous)
    {
        // Without a tag 0 path, all the path fields stay null.
        var path = default(PathFields);
        byte? status = null;
        byte? clusterStatus = null;
        payload.OpenStructure(0);
        while (!payload.IsEndContainerNext())
        {
            var tag = payload.PeekTagNumber();
            switch (tag)
            {
                case 0:
                    path = ReadPath(payload, 0, previous);
                    break;
                case 1:
                    payload.OpenStructure(1);
                    while (!payload.IsEndContainerNext())
                    {
                        var statusTag = payload.PeekTagNumber();
                        switch (statusTag)
                        {
                            case 0:
                                // The checked cast throws for values above 255 instead of
                                // truncating them.
                                status = checked((byte)ReadUnsigned(payload, 0));
                                break;
                            case 1:
                                clusterStatus = checked((byte)ReadUnsigned(payload, 1));
                                break;
                            default:
                                payload.GetObject(statusTag);
                                break;
                        }
                    }

                    payload.CloseContainer();
                    break;
                default:
                    payload.GetObject(tag);
                    break;
            }
        }

        payload.CloseContainer();
        if (status is not { } answered)
        {
            throw new FormatException("An attribute status carried no status.");
        }

        return new MatterAttributeReport(
            path.Endpoint,
            path.Cluster,
            path.Attribute,
            path.IsListItem,
            path.ListIndex,
            null,
            answered,
            clusterStatus);
    }

    private static MatterAttributeReport ReadAttributeData(MatterTLV payload, MatterAttributeReport? previous)
    {
        var path = default(PathFields);
        object? value = null;
        // Tracked apart from value because null is a valid decoded value, yet a missing tag 2 is
        // an error.
        var hasData = false;
        payload.OpenStructure(1);
        while (!payload.IsEndContainerNext())
        {
            var tag = payload.PeekTagNumber();
            switch (tag)
            {
                case 1:
                    path = ReadPath(payload, 1, previous);
                    break;
                case 2:
                    value = payload.GetObject(2);
                    hasData = true;
                    break;
                default:
                    payload.GetObject(tag);
                    break;
            }
        }

        payload.CloseContainer();
        if (!hasData)
        {
            throw new FormatException("An attribute data report carried no data.");
        }

        return new MatterAttributeReport(
            path.Endpoint,
            path.Cluster,
            path.Attribute,
            path.IsListItem,
            path.ListIndex,
            value,
            null,
            null);
    }

    /// <summary>
    /// Reads an attribute path. A compressed path takes the fields it leaves out
    /// from the report before it.
    /// </summary>
    private static PathFields ReadPath(MatterTLV payload, int tag, MatterAttributeReport? previous)
    {
        var compressed = false;
        ushort? endpoint = null;
        uint? cluster = null;
        uint? attribute = null;
        var isListItem = false;
        ushort? listIndex = null;
        // Tag 0 marks the path as compressed; the index under tag 5 may be null.
        payload.OpenList(tag);
        while (!payload.IsEndContainerNext())
        {
            var fieldTag = payload.PeekTagNumber();
            switch (fieldTag)
            {
                case 0:
                    compressed = payload.GetBoolean(0);
                    break;
                case 2:
                    endpoint = checked((ushort)ReadUnsigned(payload, 2));
                    break;
                case 3:
                    cluster = checked((uint)ReadUnsigned(payload, 3));
                    break;
                case 4:
                    attribute = checked((uint)ReadUnsigned(payload, 4));
                    break;
                case 5:
                    isListItem = true;
                    // A tag 5 field marks a list item even when its index is null, and
                    // MergeListItems appends a null-index item.
                    var index = payload.GetObject(5);
                    listIndex = index is null ? null : checked((ushort)ToUnsigned(index));
                    break;
                default:
                    payload.GetObject(fieldTag);
                    break;
            }
        }

        payload.CloseContainer();
        // Only the missing fields are borrowed: a previous report of endpoint 1, cluster 6,
        // attribute 0 and a compressed path naming only attribute 2 give endpoint 1, cluster 6,
        // attribute 2. A compressed first entry keeps its nulls.
        if (compressed && previous is not null)
        {
            endpoint ??= previous.Endpoint;
            cluster ??= previous.Cluster;
            attribute ??= previous.Attribute;
        }

        return new PathFields(endpoint, cluster, attribute, isListItem, listIndex);
    }

    private static ulong ReadUnsigned(MatterTLV payload, int tag)
    {
        return ToUnsigned(payload.GetObject(tag));
    }

    private static ulong ToUnsigned(object? value)
    {
        // The decoder may give either ulong or long; a long of 0 or more is accepted, while -1
        // throws.
        return value switch
        {
            ulong unsigned => unsigned,
            long signed when signed >= 0 => (ulong)signed,
            _ => throw new FormatException("Expected an unsigned integer."),
        };
    }

    /// <summary>
    /// Tag 0 carries status 0, and tag 255 carries the revision.
    /// </summary>
    private static MatterTLV SuccessStatusResponse()
    {
        var response = new MatterTLV();
        response.AddStructure();
        response.AddUInt8(0, SuccessStatus);
        response.AddUInt8(255, InteractionModelRevision);
        response.EndContainer();
        return response;
    }

    /// <summary>
    /// Holds a decoded path; any field the wire left out and no earlier report filled stays null.
    /// </summary>
    private readonly record struct PathFields(
        ushort? Endpoint,
        uint? Cluster,
        uint? Attribute,
        bool IsListItem,
        ushort? ListIndex);
}
