/*
 * Decides whether the send-report action is shown and, when it is used, which ReportRefusal stops
 * it. The decision is made from plain flags or from the account service's state.
 */
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Account.Primitives;

namespace Lab.Desktop.Application.Shell;

public static class StationReportAccess
{
    /// <summary>The action is offered where the account holds the report send permission and the screen is not a published demonstration.</summary>
    public static bool IsOffered(bool holdsReportsSend, bool publishedDemonstration)
    {
        return holdsReportsSend && !publishedDemonstration;
    }
    /// <summary>
    /// Decides the refusal before any report is sent.
    /// </summary>
    public static ReportRefusal RefusalOf(bool onStationScreen, bool localSession, bool accountSignedIn, bool holdsCredential)
    {
        if (!onStationScreen)
        {
            return ReportRefusal.NotStationScreen;
        }

        // Sending passes only outside a local session and when the account is either not signed in
        // or holds a credential. For example, a signed-in remote account without a credential gets
        // NoCredential, while a signed-out remote one gets None.
        return !localSession && (!accountSignedIn || holdsCredential) ? ReportRefusal.None : ReportRefusal.NoCredential;
    }

    public static ReportRefusal RefusalOf(bool onStationScreen, IAccountService? account)
    {
        // A null account counts as a local session, so it is refused with NoCredential.
        return RefusalOf(onStationScreen, account is null || account.IsLocalSession, IsSignedIn(account), account?.CanAuthenticateCalls == true);
    }

    public static bool GoesWithoutAccount(IAccountService? account)
    {
        return !IsSignedIn(account);
    }

    private static bool IsSignedIn(IAccountService? account)
    {
        // Both the online and the offline signed-in states count as signed in; a null account or
        // any other state does not.
        return account?.State is AccountState.SignedInOffline or AccountState.SignedIn;
    }
}
