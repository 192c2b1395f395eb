using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Lifecycle wording from the friendly vocabulary catalogs (NFR-15).
/// <para>
/// One lookup both the state column and the filter checkboxes read, so they cannot drift
/// apart — and so neither ever falls back to the raw name.
/// </para></summary>
public static class AlarmStateNames
{
    /// <summary>The localized name the alarms surface uses for a lifecycle state.</summary>
    public static string For(AlarmState state, IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        // Any state not listed, including values added later, resolves under the Unknown key
        // rather than the raw name.
        return vocabulary[Key(state)];
    }

    /// <summary>The catalog key a lifecycle state localizes under.</summary>
    private static string Key(AlarmState state) => state switch
    {
        AlarmState.Normal => "AlarmState_Normal",
        AlarmState.ActiveUnacked => "AlarmState_ActiveUnacked",
        AlarmState.ActiveAcked => "AlarmState_ActiveAcked",
        AlarmState.ClearedUnacked => "AlarmState_ClearedUnacked",
        _ => "AlarmState_Unknown",
    };
}
