namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>A row that writes a value to one channel: a recipe setpoint or a segment target.</summary>
public interface IChannelTargetRow
{
    /// <summary>The targeted channel; <see cref="Guid.Empty"/> while none is chosen.</summary>
    Guid ChannelId { get; set; }

    /// <summary>The value token written to the channel.</summary>
    string Value { get; set; }
}
