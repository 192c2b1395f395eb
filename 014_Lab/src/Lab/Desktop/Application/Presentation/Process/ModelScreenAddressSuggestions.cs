using Admission;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>Reference suggestions for the escape-hatch fields of the edited model.
///
/// <para>These fields own tokens the generic sources have no opinion about — <c>process/…</c>
/// and the <c>{unit}</c> placeholder — so they need their own list. Suggesting is advisory: a field
/// accepts any reference, and completion must never gate what is typed.</para>
///
/// <para>Labels come from one shape only: the model's own channels, offered against the <c>{unit}</c>
/// placeholder (<see cref="ProcessTagAddresses.ChannelAddress(ProcessModel, string, ProcessChannel)"/>).
/// Only channels compatible with the accepted type are offered, and only writable ones when asked.</para>
/// </summary>
public static class ModelScreenAddressSuggestions
{
    public static IReadOnlyList<AddressSuggestion> For(ProcessModel? model,
                                                       ApplicationDataType? accepted,
                                                       bool writableOnly = false,
                                                       IStringLocalizer? vocabulary = null)
    {
        // With no edited model there are no channels to offer, and an empty list never blocks
        // typing.
        if (model is null)
            return [];

        var suggestions = new List<AddressSuggestion>();
        // Suggestions follow the model's channel order, so the list stays stable between edits.
        foreach (var channel in model.OrderedChannels)
        {
            // The writable filter applies only when the caller asks, for fields that write back.
            if (writableOnly && !channel.Role.IsWritable())
                continue;
            // Only an outright incompatible fit is dropped; partial fits stay offered because
            // suggesting is advisory.
            if (LogicValueCompatibility.Fit(accepted, channel.DataType) == LogicValueFit.None)
                continue;

            suggestions.Add(new AddressSuggestion(
                ProcessTagAddresses.ChannelAddress(model, "{unit}", channel),
                LogicGlyphs.ForValueType(channel.DataType),
                // The caller's vocabulary names the value's family; without one, the fixed
                // wording is used.
                vocabulary is null
                    ? ValueCategoryNames.Recorded(channel.DataType)
                    : ValueCategoryNames.For(channel.DataType, vocabulary)));
        }
        return suggestions;
    }
}
