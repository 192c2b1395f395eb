namespace Lab.Desktop.Web.Components.Users;

using Microsoft.Extensions.Localization;
/// <summary>One account of the roster, turned into what the admin page shows.</summary>
/// <param name="SubText">The second line: the account name when the name is a real name.</param>
/// <param name="IsMaster">Offers the Master mark action — false once it is marked.</param>
/// <param name="IsCurrent">The signed-in account, whose own marks and removal it keeps.</param>
public sealed record LocalUserRow(Guid Id, string DisplayName, string RoleName, string SubText, bool IsMaster, bool IsCurrent)
{
}
