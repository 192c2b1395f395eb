namespace Lab.Desktop.Web.Components.Users;

using Microsoft.Extensions.Localization;
/// <summary>One role of the roster, turned into what the admin dialogs show.</summary>
/// <param name="Name">The shown name — localized when built in.</param>
/// <param name="Description">Optional explanation; empty falls back to the reach summary.</param>
public sealed record LocalRoleRow(Guid Id, string Name, bool IsBuiltIn, IReadOnlyList<AreaReach> Reach, string Description)
{
    /// <summary>The second line: the description, or the reach summary without one.</summary>
    public string SubTextOf(IStringLocalizer text)
        => string.IsNullOrWhiteSpace(Description) ? StationReach.SummaryOf(Reach, text) : Description;
}
