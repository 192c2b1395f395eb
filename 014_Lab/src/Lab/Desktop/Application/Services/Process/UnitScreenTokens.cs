using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// The declaration vocabulary of general screens. {unit} in
/// any declared component address means the current unit's
/// source segment; {unit.name} in texts the unit's own name.
/// One declaration serves every unit, so many units
/// share one general screen.
/// </summary>
public static class UnitScreenTokens
{
    /// <summary>The segment reference in addresses.</summary>
    public const string Unit = "{unit}";
    /// <summary>The name reference in texts.</summary>
    public const string UnitName = "{unit.name}";
    /// <summary>The prefix of a channel-name token in texts:
    /// <c>{channel.name:&lt;channel-segment&gt;}</c>, bound to the
    /// binding unit's display name so one general screen speaks
    /// every unit's own vocabulary. The segment is
    /// the MODEL's channel segment, not the source segment, which
    /// can differ.</summary>
    public const string ChannelNamePrefix = "{channel.name:";
    /// <summary>The closing brace of the token.</summary>
    public const string ChannelNameSuffix = "}";

    /// <summary>A complete channel-name token for the channel
    /// with the segment shown.</summary>
    public static string ChannelName(string channelName)
        => ChannelNamePrefix + TagAddressing.Segment(channelName) + ChannelNameSuffix;
}
