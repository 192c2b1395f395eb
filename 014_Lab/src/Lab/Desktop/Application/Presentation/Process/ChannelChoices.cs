using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
///     The channel choices a cell's editor offers.
/// </summary>
public static class ChannelChoices
{
    /// <summary>
    ///     The channels an editor offers: <see cref="ProcessModel.OrderedChannels" />, in declaration order, that satisfy
    ///     <paramref name="fits" />.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         And, prepended, every channel the cell <em>still</em> references that is not among them — <em>lost</em>.
    ///         Such a reference must never render as an <em>empty</em> picker, so it is offered by what it <em>is</em>,
    ///         named so it cannot be mistaken for a channel to click, and unselectable.
    ///     </para>
    /// </remarks>
    public static List<IdOption> Offer(ProcessModel model,
        Func<ProcessChannel, bool> fits,
        IEnumerable<Guid> referenced,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(fits);
        ArgumentNullException.ThrowIfNull(referenced);
        ArgumentNullException.ThrowIfNull(text);

        List<IdOption> options =
        [
            .. model.OrderedChannels.Where(fits)
                .Select(channel => new IdOption(channel.Id, channel.DisplayLabel))
        ];
        // The set's element type is nullable to match IdOption.Id, so the Guid references below
        // are compared as Guid? values.
        HashSet<Guid?> eligible = [.. options.Select(option => option.Id)];
        List<IdOption> result =
        [
            .. referenced.Where(id => id != Guid.Empty && !eligible.Contains(id)).Distinct().Select(id => Lost(model, id, text)),
            .. options
        ];

        return result;
    }

    /// <summary>
    ///     <paramref name="offered" /> with every channel that cannot be interpolated refused.
    ///     <para>
    ///         A ramp reads a numeric <em>value</em>, so only a numeric channel can be ramped.
    ///     </para>
    /// </summary>
    public static IReadOnlyList<IdOption> ForRamp(ProcessModel model, IReadOnlyList<IdOption> offered, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(text);

        IReadOnlyList<IdOption> result =
        [
            ..offered.Select(option =>
                option is not { IsSelectable: true, Id: { } channelId } || Interpolates(model, channelId)
                    ? option
                    : option with
                    {
                        IsSelectable = false,
                        UnavailableReason = text["Channels_RampNeedsNumericChannel", option.Name]
                    })
        ];
        return result;
    }

    private static bool Interpolates(ProcessModel model, Guid channelId)
    {
        ProcessChannel? channel = model.Channels.FirstOrDefault(channel => channel.Id == channelId);
        // An Id that is not found counts as not numeric, so the option is refused rather than left
        // selectable.
        return channel is not null
               && channel.DataType is ApplicationDataType.Real or ApplicationDataType.Real or ApplicationDataType.Integer;
    }

    /// <summary>
    ///     The entry that stands for a channel the cell references and the model no longer offers — <see cref="Offer" />.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         When the channel is gone, the text is formed from <see cref="Guid.ToString()" />'s <c>D</c> format, so it
    ///         does not vary with the machine's culture. The entry's <see cref="IdOption.Id" /> is the
    ///         <em>referenced</em> guid, not <see cref="Guid.Empty" /> — "none" and "this one" are different facts.
    ///     </para>
    /// </remarks>
    public static IdOption Lost(ProcessModel model, Guid channelId, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(text);

        ProcessChannel? channel = model.Channels.FirstOrDefault(channel => channel.Id == channelId);

        // The channel can still exist yet fail the editor's filter. In that case it is shown by
        // its own label, but it still cannot be selected.
        return channel is null
            ? new IdOption(channelId,
                text["Channels_MissingChannel", $"{channelId:D}"])
            {
                IsSelectable = false,
                UnavailableReason = text["Channels_ChannelGone"]
            }
            : new IdOption(channelId, channel.DisplayLabel)
            {
                IsSelectable = false,
                UnavailableReason = text["Channels_RowPointsAtLostChannel", channel.Name]
            };
    }
}
