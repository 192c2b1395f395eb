using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// One logic variable as a bind option: the storage address of the
/// variable and the name to show.
/// </summary>
/// <param name="Address">The storage address; empty on the "none" option,
/// which <see cref="For"/> prepends, localised
/// (<see cref="Shell.UnsetNames.None"/>).</param>
/// <param name="Name">The name in the picker.</param>
public sealed record VariableBindChoice(string Address, string Name)
{
    /// <summary>
    /// The variables of the given output type, ready to offer, sorted by
    /// name — "under a folder: name" where a variable sits under one, so
    /// variables of the same name can be told apart.
    /// </summary>
    /// <param name="runtime">The logic runtime, or null.</param>
    /// <param name="outputType">The type to filter by.</param>
    /// <param name="vocabulary">The localisation vocabulary for
    /// <see cref="Shell.UnsetNames.None"/>, or null.</param>
    public static IReadOnlyList<VariableBindChoice> For(
        ILogicRuntime? runtime,
        ApplicationDataType outputType,
        Microsoft.Extensions.Localization.IStringLocalizer? vocabulary = null)
    {
        // The "none" option always comes first, even with no runtime, so a bind can be cleared;
        // the sort below only orders the variables added after it.
        var choices = new List<VariableBindChoice>
        {
            new(string.Empty, Shell.UnsetNames.None(vocabulary)),
        };
        if (runtime is not null)
        {
            // Read once so every variable is resolved against the same folder list.
            var folders = runtime.Folders;
            choices.AddRange(runtime.Variables
                .Where(variable => variable.OutputType == outputType)
                .Select(variable => new VariableBindChoice(
                    LogicFolderPath.Address(folders, LogicRoot.Variables, variable.FolderId, variable.Name),
                    LogicFolderPath.DisplayName(folders, variable.FolderId, variable.Name)))
                .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase));
        }

        return choices;
    }
}
