/*
 * Turns a navigator section into its fixed English heading, with no localization.
 */
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Logic;

/// <summary>
/// The section names.
/// </summary>
public static class LogicSectionWords
{
    public static string Of(LogicSection section)
    {
        // Any section not named above, Triggers included or an undefined enum value, falls to the
        // discard arm and reads "Triggers".
        return section switch
        {
            LogicSection.Variables => "Variables",
            LogicSection.Alarms => "Alarms",
            LogicSection.Actions => "Actions",
            _ => "Triggers"
        };
    }
}
