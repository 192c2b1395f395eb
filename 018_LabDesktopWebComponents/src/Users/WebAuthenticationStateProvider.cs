using System.Security.Claims;

using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
/// The Web's answer to <see cref="AuthenticationStateProvider"/>, mapping the station's
/// sign-in onto the framework's own vocabulary.
/// </summary>
/// <remarks>
/// The principal carries one claim per permission flag in the gate's effective mask and
/// is rebuilt whenever the gate or the station session reports a change.
/// </remarks>
public sealed class WebAuthenticationStateProvider : AuthenticationStateProvider, IDisposable
{
    private readonly WebCommandGate _gate;
    private readonly ILocalUserSession _station;
    private readonly EventHandler _changed;

    public WebAuthenticationStateProvider(WebCommandGate gate, ILocalUserSession station)
    {
        _gate = gate;
        _station = station;
        // One handler instance serves both sources, so Dispose can unsubscribe exactly what the
        // constructor subscribed.
        _changed = (_, _) => NotifyAuthenticationStateChanged(Task.FromResult(Build()));
        _gate.Changed += _changed;
        _station.Changed += _changed;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync() =>
        Task.FromResult(Build());

    private AuthenticationState Build()
    {
        // An identity built without an authentication type reports itself as unauthenticated,
        // which is how the framework sees a signed-out view.
        if (!_gate.ViewAuthenticated)
        {
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        }

        var name = _gate.Operator?.DisplayName ?? "Not signed in";
        var identity = new ClaimsIdentity(
            WebAuthorization.AuthenticationType, ClaimTypes.Name, roleType: null);
        identity.AddClaim(new Claim(ClaimTypes.Name, name));

        var mask = _gate.EffectivePermissions;
        foreach (var permission in Enum.GetValues<LocalPermission>())
        {
            // HasFlag(None) is always true, so None is skipped. Any composite enum value whose
            // bits are all in the mask also gets its own claim.
            if (permission != LocalPermission.None && mask.HasFlag(permission))
            {
                identity.AddClaim(new Claim(WebAuthorization.PermissionClaim, permission.ToString()));
            }
        }

        return new AuthenticationState(new ClaimsPrincipal(identity));
    }

    public void Dispose()
    {
        _gate.Changed -= _changed;
        _station.Changed -= _changed;
    }
}
