namespace Matter.Core;

/// <summary>
/// How long each commissioning step is allowed to take, in one place so the fail-safe deadline the
/// device is armed with and the response timeout the commissioner holds stay equal.
/// </summary>
internal static class MatterCommissioningTiming
{
    /// <summary>
    /// How long the device waits for the rest of commissioning before it rolls back to the
    /// operational network it was on. Arming it with less than the device's own maximum risks
    /// the device expiring it mid-step: it answers every command it was sent and the commissioning
    /// still fails. In seconds.
    /// </summary>
    internal const ushort FailSafeExpirySeconds = 180;

    /// <summary>
    /// The longest resolving the commissionee's operational record is allowed to take. A Thread
    /// commissionee reattaches as a child, so its first answer can miss by a polling interval.
    /// In seconds.
    /// </summary>
    internal const int OperationalDiscoveryTimeoutSeconds = 90;

    /// <summary>
    /// What CASE establishment and the commissioning complete take once the record is found.
    /// In seconds.
    /// </summary>
    internal const int CaseAndCompletionAllowanceSeconds = 60;

    /// <summary>
    /// How long a Wi-Fi commissionee has to resolve its operational record before the provisioned
    /// network has been given time to connect at all. In seconds.
    /// </summary>
    internal const int WiFiConnectFallbackSeconds = 30;

    /// <summary>
    /// How much longer the commissioner keeps receiving than the device is told the deadline is,
    /// so a commissioning that lands at the last instant is still received.
    /// </summary>
    internal const int ConnectResponseMarginSeconds = 5;
}
