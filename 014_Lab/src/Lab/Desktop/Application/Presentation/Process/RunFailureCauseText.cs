using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>
/// FR-0026 / FR-0050 / FR-0051 — the operator-facing text of a run failure cause (I-0120).
/// </summary>
public static class RunFailureCauseText
{
    /// <summary>
    /// Any enum value, including an undefined number, forms a key; a missing entry surfaces as the
    /// key text.
    /// </summary>
    public static string For(RunFailureCause cause, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The enum member name is the .resx key suffix, so the key cannot be misspelled by hand.
        return text[$"RunFailureCause_{cause}"];
    }
}
