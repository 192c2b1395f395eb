namespace Lab.Desktop.Web.Components.Users;

using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Microsoft.Extensions.Localization;
/// <summary>One section of the admin role catalogue turned into what the page shows.</summary>
/// <param name="Permission">The fact-side grant the switch sends with a create or save call.</param>
/// <param name="Group">The domain part of the name, localized — <c>Device</c> from <c>Device.Lock</c>.</param>
/// <param name="GroupKey">The domain part of the name, untranslated — the identity a page keys on.</param>
/// <param name="Label">The action part of the name, localized — <c>Lock Terminal</c>.</param>
/// <param name="Description">One calm sentence saying what the section lets the bearer do.</param>
public sealed record PermissionInfo(LocalPermission Permission, string GroupKey, string Group, string Label, string Description);
