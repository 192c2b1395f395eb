using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The address→value model — the identities every driver, the OPC UA bridge and the
/// runtime resolver share.
///
/// <para><b>Two keys name a tag, and they are deliberately different.</b> The
/// <see cref="Device.Name"/> is a <i>human</i> label — punctuation, spaces and accents are
/// welcome: "Planta Norte / Célula 1". It is fit for display, not for addressing. So:</para>
///
/// <list type="bullet">
///   <item><c>GatewayKey</c> = <c>"{AssetName}:{TagName}"</c> — the opaque identity over the
///   gateway, NOT the browse position: the hierarchy lives in OPC UA organizational
///   nodes.</item>
///   <item><c>Alias</c> = <c>"{Driver}.{Folder}.{Device}.{Tag}"</c> — the <i>typed</i>
///   address, written dotted with every segment sanitized.</item>
/// </list>
///
/// <para>Both indexes exclude an address shared by more than one tag rather than picking
/// one of them.</para></summary>
public static class TagAddressing
{
    /// <summary>The asset name length cap.</summary>
    public const int MaxAssetNameLength = 128;

    /// <summary>Segment ceiling — where the fixed stack buffers stop and
    /// <see cref="Segment"/> takes its exact-size heap path, so the two can never drift
    /// apart.</summary>
    private const int MaxStackSegment = 256;


    /// <summary>The device's technical browse segment — the device name (or its id when the
    /// name is blank) <i>sanitized but NOT uniquified</i>. The asset name is built from it,
    /// so display names never enter a gateway-facing path verbatim.</summary>
    public static string DeviceSegment(Device device)
    {
        // Rejects a null device up front, so the name and id reads below never run on a null
        // reference.
        ArgumentNullException.ThrowIfNull(device);

        // A blank or whitespace name falls back to the id in "N" form (32 hex digits, no hyphens),
        // so the segment is never empty; a set name is trimmed before sanitizing.
        return TechnicalSegment(string.IsNullOrWhiteSpace(device.Name) ? device.Id.ToString("N") : device.Name.Trim());
    }

    /// <summary>The per-device OPC asset name — <c>"{Driver}.{DeviceSegment}"</c>,
    /// e.g. <c>"ModbusTcp.PLC1"</c>. Driver-prefixed, so gateway tags group per driver and
    /// per device.</summary>
    public static string AssetName(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // The driver kind is written by its enum name with a dot, and the device segment has no
        // dots or colons, so "ModbusTcp.PLC1" splits cleanly on its first dot.
        return $"{device.DriverKind}.{DeviceSegment(device)}";
    }

    /// <summary>The gateway identity —
    /// <c>GatewayKey = "{AssetName}:{TagName}"</c>.
    ///
    /// <para>The colon is the separator on purpose: the asset half never contains one, so
    /// the key splits exactly at its FIRST colon.</para></summary>
    public static string GatewayKey(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(tag);

        // The device is null-checked inside AssetName; only the tag needs its own check here.
        return GatewayKey(AssetName(device), tag.Name);
    }

    /// <summary>The string that keys <c>Tag.GatewayKey</c>.</summary>
    public static string GatewayKey(string assetName, string tagName) => $"{assetName}:{tagName}";

    /// <summary>The <c>"{Driver}.{Folder}.{Device}.{Tag}"</c> alias of a tag on its device,
    /// every segment sanitized by <see cref="Segment"/>.</summary>
    public static string Alias(Device device, Tag tag) => Alias(device.DriverKind, device.FolderPath,
        device.Name, tag.Name);

    /// <summary>The <c>"{Driver}.{Folder}.{Device}.{Tag}"</c> composition from its raw
    /// parts, for callers outside the aggregates; the folder part is left out when there
    /// are no folder segments.</summary>
    public static string Alias(DriverKind driver, string? folderPath, string device, string tag)
    {
        // Modbus RTU always yields no folder segments, so its aliases always have exactly three
        // dotted parts.
        var folder = AddressFolderSegments(driver, folderPath);

        // With no folders, "ModbusTcp" + "PLC 1" + "Temp.A" gives "ModbusTcp.PLC_1.Temp_A", with
        // no empty segment between the dots.
        return folder.Count == 0
            ? $"{driver}.{Segment(device)}.{Segment(tag)}"
            : $"{driver}.{string.Join('.', folder)}.{Segment(device)}.{Segment(tag)}";
    }

    /// <summary>The folder segments an alias carries: the FIRST TWO
    /// <see cref="DeviceFolderPath.Segments"/>, each sanitized by <see cref="Segment"/> —
    /// and none at all for a serial Modbus RTU device.</summary>
    public static IReadOnlyList<string> AddressFolderSegments(DriverKind driver, string? folderPath) =>
        driver == DriverKind.ModbusRtu
            ? []
            : DeviceFolderPath.Segments(folderPath).Take(2).Select(Segment).ToList();

    /// <summary>Makes one path segment safe: every non-alphanumeric char (dots, spaces,
    /// separators) becomes <c>_</c>, and a segment starting with a digit gets a <c>_</c>
    /// prefix (segments must not start with digits). An empty input yields <c>"_"</c>.</summary>
    public static string Segment(string value)
    {
        // Null and empty both map to "_", so an alias never gets two dots in a row.
        if (string.IsNullOrEmpty(value))
        {
            return "_";
        }

        // Segments are short config strings — sanitize on a stack buffer (heap only past
        // MaxStackSegment).
        Span<char> tmp = value.Length <= MaxStackSegment ? stackalloc char[MaxStackSegment] : new char[value.Length];
        var length = 0;
        foreach (var ch in value)
        {
            // Each char maps to one char, so the output length always equals the input length;
            // non-ASCII letters such as "é" pass through because char.IsLetterOrDigit accepts
            // them.
            tmp[length++] = char.IsLetterOrDigit(ch) ? ch : '_';
        }

        var cleaned = new string(tmp[..length]);

        // cleaned is never empty here, because empty input has already returned; "1A" becomes
        // "_1A".
        return char.IsDigit(cleaned[0]) ? '_' + cleaned : cleaned;
    }

    /// <summary>Resolves a gateway key to its tag — ONLY through a gateway key
    /// (<see cref="Tag.GatewayKey"/>) that no other tag shares; <c>null</c> otherwise.</summary>
    public static Tag? ResolveByGatewayKey(IEnumerable<Device> devices, string gatewayKey)
    {
        ArgumentNullException.ThrowIfNull(devices);

        // A null or empty key returns null without walking the devices.
        return gatewayKey is { Length: > 0 }
            ? Unambiguous(devices, tag => tag.GatewayKey, gatewayKey).GetValueOrDefault(gatewayKey)
            : null;
    }

    /// <summary>Gateway-key → tag, ONLY for keys unique across every device — the runtime
    /// resolver's index.</summary>
    public static IReadOnlyDictionary<string, Tag> IndexByGatewayKey(IEnumerable<Device> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);

        return Unambiguous(devices, tag => tag.GatewayKey);
    }

    /// <summary>Alias → tag, ONLY for aliases unique across every device. An alias
    /// collision — possible when folder or device names differ only in characters the
    /// sanitization replaces — must be EXCLUDED, not picked: silently binding the
    /// first-wins tag would give another tag's alias to the wrong tag.</summary>
    public static IReadOnlyDictionary<string, Tag> IndexByAlias(IEnumerable<Device> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);

        return Unambiguous(devices, tag => tag.Alias);
    }

    /// <summary>The shared alias-or-gateway-key index core: a single pass, addresses seen
    /// on more than one tag go to a poison set (excluded from the map). When
    /// <paramref name="onlyKey"/> is set only that address is indexed.</summary>
    private static Dictionary<string, Tag> Unambiguous(
        IEnumerable<Device> devices,
        Func<Tag, string?> addressOf,
        string? onlyKey = null)
    {
        var byAddress = new Dictionary<string, Tag>(StringComparer.Ordinal);
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);
        foreach (var device in devices)
        {
            foreach (var tag in device.Tags)
            {
                var address = addressOf(tag);
                // Tags with no address are skipped, and with onlyKey set every other address is
                // ignored, so a single lookup builds only one entry.
                if (address is not { Length: > 0 } || (onlyKey is not null && !string.Equals(address, onlyKey,
                        StringComparison.Ordinal)))
                {
                    continue;
                }

                // The first tag at an address is added; the second removes it and marks the
                // address ambiguous, so a third never adds it back. Example: keys A, A, A leave A
                // out of the result.
                if (!ambiguous.Contains(address) && !byAddress.TryAdd(address, tag))
                {
                    byAddress.Remove(address);
                    ambiguous.Add(address);
                }
            }
        }

        // An address that appears exactly once is kept; any shared address is missing, never
        // replaced by one of its tags.
        return byAddress;
    }

    /// <summary>Sanitizes a path segment WITHOUT prefixing leading digits — the asset's
    /// root folder, where a device named "001" keeps its digits.</summary>
    private static string TechnicalSegment(string value)
    {
        // Same mapping as Segment, but an empty value gives an empty string and leading digits
        // stay, so "001" stays "001".
        Span<char> tmp = value.Length <= MaxStackSegment ? stackalloc char[MaxStackSegment] : new char[value.Length];
        var length = 0;
        foreach (var ch in value)
        {
            tmp[length++] = char.IsLetterOrDigit(ch) ? ch : '_';
        }

        return new string(tmp[..length]);
    }
}
