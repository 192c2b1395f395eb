/*
 * Gives MCP clients read-only access to the Logic address space: browsing its tree and reading
 * single points by dot address. Both tools parse the text into a LogicAddress first and answer a
 * parse failure with the list of reserved roots. Browse lists the children of an address and reads
 * each point child's value and quality, plus substitution and communicating when the handle has a
 * tag reading. Read resolves one point to a handle and reports the same fields. Every handle is
 * refreshed before it is read.
 */
using ModelContextProtocol.Server;
using System.ComponentModel;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Holds only the address space it browses and reads; no other state is kept between calls.
/// </summary>
[McpServerToolType]
public sealed class LogicTools(ILogicAddressSpace addressSpace)
{
    private readonly ILogicAddressSpace _addressSpace = addressSpace;
    /// <summary>
    /// Returned as the hint with every parse error, so a client can retry from a valid root.
    /// </summary>
    private const string RootsHint =
        "Addresses are dot paths under one of the reserved roots: System, Server, Connector, Variables, Alarms, Process, Assets.";

    [McpServerTool(Name = "logic_browse", ReadOnly = true, OpenWorld = false)]
    [Description(
        "Browses the Logic address space — the dot-rooted tree every Logic expression reads: System (app "
        + "diagnostics), Server (embedded OPC UA server diagnostics), Connector (driver → device → tag), Variables "
        + "(user logic variables), Alarms, Process (models, units and their live run) and Assets (the resource "
        + "library). "
        + "Pass no address for the seven roots; pass a dot address (e.g. 'Connector.Simulated' or 'Variables') "
        + "to list its children. Under Variables and Alarms the operator's folders are real address levels, so "
        + "'Variables.Forno' lists what that folder holds and its variables read as 'Variables.Forno.<name>'. "
        + "Child points include their live value and quality (good); a Connector tag point also carries "
        + "substitution and communicating, exactly as logic_read reports them, and every other child carries neither. "
        + "Browsing a point address lists its readable members (Value, State(), …).")]
    public object LogicBrowse(
        [Description("Dot address to browse, e.g. 'Connector.Simulated.Pump'. Omit or empty for the roots.")] string? address = null)
    {
        // current stays null for a null, empty or whitespace address, and that null is passed to
        // Browse as the roots request.
        LogicAddress? current = null;
        if (!string.IsNullOrWhiteSpace(address))
        {
            var (parsed, error) = ParseAddress(address);
            if (error != null) return new { error, hint = RootsHint };
            current = parsed;
        }

        var nodes = _addressSpace.Browse(current);
        // An empty child list alone is not an error, because a point or an empty folder has no
        // children. The address is reported missing only when Resolve also finds no point and
        // IsKnownFolder finds no folder.
        if (current != null && nodes.Count == 0 && _addressSpace.Resolve(current) == null && !IsKnownFolder(current))
            return new { error = $"Nothing exists at '{address}'.", hint = "Browse from a shorter address (or the roots) to see what is available." };

        return new
        {
            address = current?.ToExpressionText(),
            children = nodes.Select(node =>
            {
                object? value = null;
                bool? good = null;
                string? substitution = null;
                bool? communicating = null;
                // Only Point nodes that have an address are resolved and read; every other node
                // keeps value, good, substitution and communicating null.
                if (node is { Kind: LogicNodeKind.Point, Address: not null })
                {
                    var handle = _addressSpace.Resolve(node.Address);
                    if (handle is not null)
                    {
                        // Refresh runs before any value, quality or reading is taken from the
                        // handle, in the same order LogicRead uses.
                        handle.Refresh();
                        value = handle.ReadValue();
                        good = handle.Good();
                        TagSnapshot? reading = handle.TagReading;
                        // substitution and communicating are filled only when the handle exposes a
                        // TagReading; otherwise they stay null in the reply.
                        if (reading is not null)
                        {
                            substitution = reading.Substitution.ToString();
                            communicating = reading.Communicating;
                        }
                    }
                }
                // The child's address falls back to node.ExpressionText when the node carries no
                // LogicAddress.
                return new
                {
                    node.Name,
                    kind = node.Kind.ToString(),
                    address = node.Address?.ToExpressionText() ?? node.ExpressionText,
                    hasChildren = node.HasChildren,
                    value = McpToolSupport.JsonSafeValue(value),
                    good,
                    substitution,
                    communicating
                }; }).ToArray()
        };
    }

    [McpServerTool(Name = "logic_read", ReadOnly = true, OpenWorld = false)]
    [Description(
        "Reads one point of the Logic address space by its dot address — the same address an expression types, "
        + "e.g. 'Variables.Setpoint', 'Connector.Simulated.Pump.Flow', 'System.Uptime' or 'Alarms.HighLevel'. "
        + "Returns the live value and quality (good); IEEE non-finite numbers use the JSON strings NaN, Infinity or -Infinity. "
        + "A Connector tag point also carries substitution, exactly as tag_read reports it: 'None' when value "
        + "is what the device reported (or there is no value), otherwise which configured stand-in value is "
        + "('NaNReplaced', 'LastGoodHeld' or 'ReadFailureReplaced'). A stand-in counts as a value, so good stays true "
        + "unless the tag's limits fault it, and substitution is what tells it apart from a measurement. The "
        + "same point carries communicating, exactly as tag_read reports it: whether the device is still "
        + "answering. It is false when the latest read failed or nothing has been read yet. A reading that stood "
        + "past the tag's polling cadence (plus a short margin) without a new one counts as a failed read: value, good and "
        + "substitution answer as they do for one (by default no value and good false, so expressions over "
        + "the point read bad quality), and communicating is false. Other points carry neither substitution nor "
        + "communicating.")]
    public object LogicRead(
        [Description("Dot address of a point, e.g. 'Variables.Setpoint'.")] string address)
    {
        var (parsed, error) = ParseAddress(address);
        // The fallback message covers a failed parse that came back without an error text.
        if (parsed == null) return new { error = error ?? "An address is required.", hint = RootsHint };

        var handle = _addressSpace.Resolve(parsed);
        if (handle == null)
            return new { error = $"'{parsed.ToExpressionText()}' is not a readable point.", hint = "Use logic_browse to navigate to a point — folders and members are not directly readable." };

        // The reading is taken after the refresh, so value, good, substitution and communicating
        // all come from the refreshed handle.
        handle.Refresh();
        TagSnapshot? reading = handle.TagReading;
        return new
        {
            address = parsed.ToExpressionText(),
            value = McpToolSupport.JsonSafeValue(handle.ReadValue()),
            good = handle.Good(),
            substitution = reading?.Substitution.ToString(),
            communicating = reading?.Communicating
        };
    }

    /// <summary>
    /// An address with no segments, such as a bare root, counts as a folder. Otherwise the parent
    /// is browsed and must list a Folder child with an equal address: 'Variables.Forno' is known
    /// when browsing 'Variables' lists that folder.
    /// </summary>
    private bool IsKnownFolder(LogicAddress address)
    {
        if (address.Segments.Count == 0)
            return true;

        var parent = new LogicAddress(address.Root, address.Segments.Take(address.Segments.Count - 1).ToArray());
        return _addressSpace.Browse(parent).Any(node => node.Kind == LogicNodeKind.Folder && address.Equals(node.Address));
    }

    /// <summary>
    /// On failure the error names the first dot segment, trimmed, as the unknown root, so ' Foo
    /// .Bar' gives "Unknown root 'Foo'."; blank text gives the required-address message instead.
    /// </summary>
    private static (LogicAddress? Address, string? Error) ParseAddress(string text)
    {
        var parsed = LogicAddress.TryParse(text);
        return parsed != null
            ? (parsed, null)
            : (null, string.IsNullOrWhiteSpace(text) ? "An address is required." : $"Unknown root '{text.Split('.', System.StringSplitOptions.TrimEntries)[0]}'.");
    }
}
