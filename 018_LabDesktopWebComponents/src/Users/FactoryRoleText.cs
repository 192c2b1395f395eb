using Lab.Desktop.Domain.Features.LocalUsers;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
///     How the shipped factory roles read to a person. The factory roles live in the store under a
///     stored key; here they wear the connection's language. A role carrying anything else is an
///     operator's own text and reads back unchanged.
/// </summary>
public static class FactoryRoleText
{
    /// <summary>The name of a role, in the connection's language when it is a factory role.</summary>
    public static string NameOf(LocalRole role, IStringLocalizer text) => NameOf(role.Name, text);

    /// <summary>The name of a role by its stored text, so a page can name a role it does not hold.</summary>
    public static string NameOf(string stored, IStringLocalizer text) =>
        stored switch
        {
            "factory:anonymous" => text["Role_FactoryAnonymousName"],
            "factory:admin" => text["Role_FactoryAdminName"],
            "factory:viewer" => text["Role_FactoryViewerName"],
            "factory:operator" => text["Role_FactoryOperatorName"],
            "factory:maintainer" => text["Role_FactoryMaintainerName"],
            "factory:developer" => text["Role_FactoryDeveloperName"],
            _ => stored
        };

    /// <summary>The description of a role, in the connection's language when it is a factory role.</summary>
    public static string DescriptionOf(LocalRole role, IStringLocalizer text) =>
        DescriptionOf(role.Description, text);

    /// <summary>The description of a role by its stored text — see
    ///     <see cref="NameOf(string, IStringLocalizer)" />.</summary>
    public static string DescriptionOf(string stored, IStringLocalizer text) =>
        stored switch
        {
            "factory:anonymous" => text["Role_FactoryAnonymousDescription"],
            "factory:admin" => text["Role_FactoryAdminDescription"],
            "factory:viewer" => text["Role_FactoryViewerDescription"],
            "factory:operator" => text["Role_FactoryOperatorDescription"],
            "factory:maintainer" => text["Role_FactoryMaintainerDescription"],
            "factory:developer" => text["Role_FactoryDeveloperDescription"],
            _ => stored
        };
}
