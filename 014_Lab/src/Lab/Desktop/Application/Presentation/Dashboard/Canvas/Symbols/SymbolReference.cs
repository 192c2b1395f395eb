/*
 * Builds and checks symbol references of the form "system:" plus a catalog key, or "user:" plus a
 * D-format GUID.
 */
using System;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public static class SymbolReference
{
    public static string ForSystem(string key) => "system:" + key;

    public static string ForUser(Guid id) => $"user:{id:D}";

    /// <summary>
    /// The prefix match is case-sensitive; on any failure id is left as Guid.Empty.
    /// </summary>
    public static bool TryParseUser(string? reference, out Guid id)
    {
        id = Guid.Empty;
        return reference is not null &&
               reference.Length > "user:".Length &&
               reference.StartsWith("user:", StringComparison.Ordinal) &&
               Guid.TryParseExact(reference["user:".Length..], "D", out id);
    }

    /// <summary>
    /// System references must resolve in the catalog, while user references are checked for form
    /// only.
    /// </summary>
    public static bool IsValid(string? reference)
    {
        return SystemSymbolCatalog.Resolve(reference) is not null ||
               TryParseUser(reference, out _);
    }
}
