/*
 * Turns the OPC UA server's served list into anonymous objects for MCP answers. Each entry is
 * resolved against the current Connector devices and the Logic variables, alarms and folders
 * through OpcUaServedSource.Find. Rows resolves and sorts the whole list, and Row renders a single
 * entry.
 */
using Lab.Desktop.Application.OpcUa;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;

namespace Lab.Desktop.Application.Mcp;

internal static class OpcUaServedListMcp
{
    public const string EmptyListHint =
        "The list is empty, so the server serves nothing of the station: add rows with server_list_upsert.";

    public static readonly IReadOnlyList<string> AlarmMembers =
        ["Active", "Acked", "State", "Priority", "Message"];

    public static object[] Rows(
        IOpcUaServedListService list,
        ICommunicationService communication,
        ILogicRuntime logic)
    {
        // Entries are ordered by kind, and an entry with no Kind maps to int.MaxValue so it sorts
        // after every kind. Within a kind, entries sort by source address ignoring case, and a
        // source that no longer resolves has a null address, which this comparer places first.
        return list.Entries
            .Select(entry => (entry, Source: SourceOf(entry, communication, logic)))
            .OrderBy(pair => (int)(pair.entry.Kind ?? (ServedSourceKind)int.MaxValue))
            .ThenBy(pair => pair.Source?.Address, StringComparer.OrdinalIgnoreCase)
            .Select(pair => Row(pair.entry, pair.Source))
            .ToArray();
    }

    public static object Row(OpcUaServedEntry entry, ICommunicationService communication, ILogicRuntime logic)
        => Row(entry, SourceOf(entry, communication, logic));

    private static object Row(OpcUaServedEntry entry, OpcUaServedSource? source)
        => new
        {
            id = entry.Id,
            source = entry.Kind?.ToString().ToLowerInvariant(),
            reference = entry.SourceId is { } referenceId
                ? new { id = referenceId, address = source?.Address, name = source?.Name, removed = source is null }
                : null,
            access = entry.Writable ? "ReadAndWrite" : "ReadOnly",
            node = source?.Node,
            members = entry.Kind == ServedSourceKind.Alarm ? AlarmMembers : null,
        };

    private static OpcUaServedSource? SourceOf(OpcUaServedEntry entry, ICommunicationService communication, ILogicRuntime logic)
        => OpcUaServedSource.Find(
            entry.Kind,
            entry.SourceId,
            communication.Connector.Devices,
            logic.Variables,
            logic.Alarms,
            logic.Folders);
}
