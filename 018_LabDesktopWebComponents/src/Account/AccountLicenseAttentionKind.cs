namespace Lab.Desktop.Web.Components.Account;

/// <summary>What about the station's licence or subscription asks for the operator's attention, if anything.</summary>
public enum AccountLicenseAttentionKind
{
    None,
    PaymentPastDue,
    EndingSoon,
    EndingDateUnknown,
    Canceled,
    SeatUnavailable,
    LicenseNotConfirmed,
    LicenseExpired,
    PerpetualNotCovered
}
