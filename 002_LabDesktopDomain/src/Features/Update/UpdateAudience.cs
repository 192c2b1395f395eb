using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Domain.Features.Update;

/// <summary>Which station users get the interactive software-update decisions.</summary>
public static class UpdateAudience
{
    /// <summary>The permission that lets a user fetch, install, restart into or skip an update.</summary>
    public const LocalPermission AnswersForTheStation = LocalPermission.SettingsChange;

    public static bool Decides(LocalPermission permissions) => (permissions & AnswersForTheStation) != 0;
}
