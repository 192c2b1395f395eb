using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua;
using Opc.Ua.Client;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The answer to "which security will this station's sessions use?", in one place.
/// </summary>
internal static class OpcUaSessionSecurity
{
    /// <summary>
    /// Cause text for a session refused because the equipment offers no secured endpoint. The phrase
    /// "allow a session without security on this device" is this station's setting, deliberately -
    /// quoting it is the retry hint.
    /// </summary>
    internal const string UnsecuredRefusal =
        "This equipment offers no secured OPC UA endpoint, so the session was refused."
        + " Reading starts once you allow a session without security on this device, and everything the"
        + " session carries then travels in the clear.";

    /// <summary>
    /// Select the server's endpoint and check it against this station's stance - one selection, one
    /// verdict. A refusal is the service error the connection reports as the cause.
    /// </summary>
    internal static async Task<(EndpointDescription Endpoint, string Address, bool AllowsUnsecuredSession)>
        SelectEndpointAsync(string address, CancellationToken cancellationToken)
    {
        (string resolved, bool allowsUnsecuredSession) = OpcUaEndpoint.Read(address);
        // useSecurity asks the stack to prefer a secured endpoint; it may still return an
        // unsecured one when the server offers nothing else, which is why the check after this
        // exists.
        EndpointDescription endpoint = await Opc.Ua.Client.CoreClientUtils.SelectEndpointAsync(
                Program.SouthboundClientConfiguration,
                resolved,
                useSecurity: true,
                Program.Telemetry,
                cancellationToken)
            .ConfigureAwait(false);

        // The check runs after selection and before any session, so a refused endpoint never gets
        // a session opened on it.
        EnsureAllowed(endpoint, allowsUnsecuredSession);
        return (endpoint, resolved, allowsUnsecuredSession);
    }

    /// <summary>
    /// Refuse an unsecured endpoint unless this station's stance allows one.
    /// </summary>
    internal static void EnsureAllowed(EndpointDescription endpoint, bool allowsUnsecuredSession)
    {
        // An endpoint counted as unsecured is refused only when this device's address does not
        // allow it; an allowed one passes and its traffic travels unencrypted.
        if (!allowsUnsecuredSession && IsUnsecured(endpoint))
            throw new ServiceResultException(StatusCodes.BadSecurityModeRejected, UnsecuredRefusal);
    }

    /// <summary>
    /// No endpoint, no message security mode, or no security policy (missing or the None policy).
    /// </summary>
    internal static bool IsUnsecured(EndpointDescription? endpoint) =>
        endpoint is null
        || endpoint.SecurityMode <= MessageSecurityMode.None
        || string.IsNullOrEmpty(endpoint.SecurityPolicyUri)
        || string.Equals(
            endpoint.SecurityPolicyUri,
            SecurityPolicies.None,
            StringComparison.Ordinal);
}
