using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
/// How open the rig is, read from its own permission mask: one badge for the whole
/// station.
/// </summary>
public sealed record StationPosture(string Label, string Detail);
