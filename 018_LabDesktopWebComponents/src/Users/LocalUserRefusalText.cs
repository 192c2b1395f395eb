namespace Lab.Desktop.Web.Components.Users;

using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Microsoft.Extensions.Localization;
/// <summary>
/// A local-user refusal translated into the picked language. The domain states each in English and
/// carries its facts; only the display localizes, against the same <c>UserRefusal_{reason}</c> keys
/// the Desktop resources resolve.
/// </summary>
public static class LocalUserRefusalText
{
    /// <summary>The refusal a thrown user failure carries, localized — or the message as thrown.</summary>
    public static string For(LocalUserRefusal refusal, IStringLocalizer text)
    {
        // Both localizer and refusal are used below; a null here would surface later as a less
        // telling exception from the indexer.
        ArgumentNullException.ThrowIfNull(refusal);
        ArgumentNullException.ThrowIfNull(text);

        // The indexer takes object[], so the refusal's facts are copied once and passed as the
        // format arguments of whichever key is chosen.
        object[] arguments = refusal.Arguments.ToArray();
        // The PIN shape refusal reads from the shared Pin_Shape key rather than its own
        // UserRefusal_ key.
        return refusal.Reason == LocalUserRefusalReason.PinShape
            ? text["Pin_Shape", arguments]
            : text[$"UserRefusal_{refusal.Reason}", arguments];
    }
    /// <summary>
    /// <paramref name="exception"/> → the localized refusal it carries, looking through Blazor's
    /// one-level wrapper. Falls back to a registration refusal, then to the exception's own message.
    /// </summary>
    public static string Of(Exception exception, IStringLocalizer text, IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(vocabulary);

        // A direct LocalUserException is taken first; otherwise GetBaseException reaches the
        // innermost exception, which covers a wrapped one.
        if ((exception as LocalUserException ?? exception.GetBaseException() as LocalUserException) is { } user)
            return For(user.Refusal, text);

        // When neither a user refusal nor a station lock refusal is found, the exception's own
        // message is shown untranslated.
        return StationLockRefusalText.Of(exception, vocabulary) ?? exception.Message;
    }
}
