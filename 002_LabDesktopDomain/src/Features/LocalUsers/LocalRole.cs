using System;
using System.ComponentModel.DataAnnotations.Schema;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Domain.Features.LocalUsers;

/// <summary>
/// A station role: a named permission mask of a given kind.
/// </summary>
public sealed class LocalRole
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public LocalPermission Permissions { get; set; }

    public LocalRoleKind Kind { get; set; }

    /// <summary>
    /// Derived from Kind and not stored. Every kind except Custom counts as built-in, Admin
    /// included.
    /// </summary>
    [NotMapped]
    public bool IsBuiltIn => Kind != LocalRoleKind.Custom;
}
