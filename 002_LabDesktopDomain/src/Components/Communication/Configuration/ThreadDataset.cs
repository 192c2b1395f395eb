namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The TLV types of the elements of a Thread active operational dataset.</summary>
internal static class ThreadDataset
{
    public const byte Channel = 0;
    public const byte PanId = 1;
    public const byte ExtendedPanId = 2;
    public const byte NetworkName = 3;
    public const byte PskC = 4;
    public const byte NetworkKey = 5;
    public const byte MeshLocalPrefix = 7;
    public const byte SecurityPolicy = 12;
    public const byte ActiveTimestamp = 14;
    public const byte ChannelMask = 53;
}
