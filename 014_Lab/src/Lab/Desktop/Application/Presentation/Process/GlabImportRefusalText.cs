using System;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The operator's text of a refused <c>.glab</c> import, keyed by its
/// <see cref="GlabImportRefusal"/>; the domain carries no text of its own.
/// <paramref name="text"/> is the process page's string localizer — resolved
/// through its indexer, a missing key therefore shows its own name instead of
/// failing the import over sentence text.</summary>
public static class GlabImportRefusalText
{
    public static string For(GlabImportException refused, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(refused);
        ArgumentNullException.ThrowIfNull(text);
        // The key is built from the reason's enum name, so renaming a GlabImportRefusal member
        // needs a matching resource key.
        return text[$"GlabImportRefusal_{refused.Reason}"];
    }
}
