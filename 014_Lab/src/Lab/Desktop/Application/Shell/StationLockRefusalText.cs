/*
 * Turns save refusals into text for the operator. Of inspects a caught exception and hands it to
 * StationReadOnly or EngineeringLocked. Every fixed wording goes through Word, which uses the
 * vocabulary's entry when there is one and the built-in English text otherwise.
 */
using Lab.Desktop.Domain.Features.Configuration;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The wording a guarded save puts into its refusal, in the operator's own vocabulary - shared by the engineering shell behind administration and the runtime page behind the lock.
/// </summary>
public static class StationLockRefusalText
{
    /// <summary>The wording of a refusal raised while the runtime is stopped; the invariant text when the vocabulary has no entry for it.</summary>
    public static string RuntimeStopped(IStringLocalizer vocabulary)
    {
        return Word(vocabulary, "StationLock_RuntimeStopped", "Runtime stopped");
    }

    /// <summary>
    /// The wording of a refused station-owned save: its StationReadOnlyException Reason, or the RuntimeStopped wording when it carries none.
    /// </summary>
    public static string StationReadOnly(StationReadOnlyException exception, IStringLocalizer vocabulary)
    {
        System.ArgumentNullException.ThrowIfNull(exception);
        // The vocabulary is consulted only when Reason is null; a refusal with its own Reason is
        // shown as given.
        return exception.Reason ?? RuntimeStopped(vocabulary);
    }

    /// <summary>The settings surface's wording of an Engineering configuration lock.</summary>
    public static string EngineeringLocked(IStringLocalizer vocabulary)
    {
        return Word(vocabulary, "StationLock_EngineeringLocked", "Configuration is locked while a Unit is running.");
    }

    /// <summary>Names the refusal an ordinary save raised, or null when it raised none of these. Either exception may arrive wrapped by an async pipeline, which is why its base exception is read too.</summary>
    public static string? Of(System.Exception exception, IStringLocalizer vocabulary)
    {
        System.ArgumentNullException.ThrowIfNull(exception);
        System.ArgumentNullException.ThrowIfNull(vocabulary);
        // GetBaseException returns the innermost cause, so a refusal wrapped in other exceptions
        // is still recognised; the exception itself is tested first in case it is the refusal.
        var raised = exception.GetBaseException();
        // A read-only refusal is checked before an engineering lock, so it wins when both could
        // match.
        if ((exception as StationReadOnlyException ?? raised as StationReadOnlyException) is { } stationRefusal)
        {
            return StationReadOnly(stationRefusal, vocabulary);
        }

        if ((exception as EngineeringLockedException ?? raised as EngineeringLockedException) is not { } engineeringRefusal)
        {
            return null;
        }

        // Only the default engineering message is replaced by its localized wording; any other
        // message is shown untranslated.
        return string.Equals(engineeringRefusal.Message, "Configuration is locked while a Unit is running.", System.StringComparison.Ordinal) ? EngineeringLocked(vocabulary) : engineeringRefusal.Message;
    }

    private static string Word(IStringLocalizer vocabulary, string key, string fallback)
    {
        System.ArgumentNullException.ThrowIfNull(vocabulary);
        var text = vocabulary[key];
        // ResourceNotFound marks a missing key, so the fallback text is returned instead of
        // whatever the localizer gives for a missing entry.
        return text.ResourceNotFound ? fallback : text.Value;
    }
}
