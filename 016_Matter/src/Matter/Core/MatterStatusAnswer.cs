using System.Globalization;

namespace Matter.Core;

/// <summary>
/// A node's answer to a write or an invoke (Matter Core spec §8.10, StatusIB): the interaction status, and the
/// cluster's own status where the node gave one.
/// </summary>
internal readonly record struct MatterStatusAnswer(byte Status, byte? ClusterStatus)
{
    public bool IsSuccess => Status == (byte)MatterInteractionStatus.Success;

    /// <summary>The status by its name in the specification, or its number when it has none here.</summary>
    public string Code => Enum.IsDefined((MatterInteractionStatus)Status)
        ? ((MatterInteractionStatus)Status).ToString()
        : string.Create(CultureInfo.InvariantCulture, $"0x{Status:X2}");

    public string Describe() => ClusterStatus is { } cluster
        ? string.Create(CultureInfo.InvariantCulture, $"{Code} (status 0x{Status:X2}, cluster status 0x{cluster:X2})")
        : string.Create(CultureInfo.InvariantCulture, $"{Code} (status 0x{Status:X2})");
}

/// <summary>Reads a StatusIB: a structure holding the status under tag 0 and the cluster status under tag 1.</summary>
internal static class MatterStatusReader
{
    internal static MatterStatusAnswer ReadStatusIB(MatterTLV payload, int tag)
    {
        ArgumentNullException.ThrowIfNull(payload);
        byte? status = null;
        byte? clusterStatus = null;
        payload.OpenStructure(tag);
        while (!payload.IsEndContainerNext())
        {
            var field = payload.PeekTagNumber();
            switch (field)
            {
                case 0:
                    status = checked((byte)payload.GetUnsignedInt(0));
                    break;
                case 1:
                    clusterStatus = checked((byte)payload.GetUnsignedInt(1));
                    break;
                default:
                    payload.GetObject(field);
                    break;
            }
        }

        payload.CloseContainer();
        return new MatterStatusAnswer(status ?? throw new FormatException("A status carried no status code."), clusterStatus);
    }

    /// <summary>Reads a Status Response message (Matter Core spec §10.7.1): a structure holding the status under tag 0.</summary>
    internal static MatterStatusAnswer ReadStatusResponse(MatterTLV payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        byte? status = null;
        payload.OpenStructure();
        while (!payload.IsEndContainerNext())
        {
            var field = payload.PeekTagNumber();
            if (field == 0)
            {
                status = checked((byte)payload.GetUnsignedInt(0));
                continue;
            }

            payload.GetObject(field);
        }

        payload.CloseContainer();
        return new MatterStatusAnswer(status ?? throw new FormatException("A status response carried no status code."), null);
    }
}
