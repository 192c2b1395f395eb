using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Http;

namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// Turns an enrollment ticket that a browser on the network was sent to into that device's key,
/// kept as the same-origin cookie the device context reads; the browser then goes on to the start
/// page, so the ticket never stays in its address bar or history.
/// </summary>
public static class DeviceKeyExchange
{
    /// <summary>The path a browser redeems its ticket at.</summary>
    public const string Path = "/device-key";

    private const string TicketParameter = "ticket";

    /// <summary>How long a browser remembers its device: the longest a browser keeps a cookie.</summary>
    private static readonly TimeSpan KeyLifetime = TimeSpan.FromDays(400);

    /// <summary>The station-relative address that redeems <paramref name="ticket"/>.</summary>
    public static string AddressFor(string ticket)
    {
        ArgumentException.ThrowIfNullOrEmpty(ticket);
        return $"{Path}?{TicketParameter}={Uri.EscapeDataString(ticket)}";
    }

    public static async Task InvokeAsync(HttpContext context, Func<Task> next, IStationDeviceService devices, WebHostOptions options)
    {
        if (!HttpMethods.IsGet(context.Request.Method)
            || !string.Equals(context.Request.Path.Value, Path, StringComparison.OrdinalIgnoreCase))
        {
            await next();
            return;
        }

        var ticket = context.Request.Query[TicketParameter].ToString();
        // A showcase has no device facades, so no key is handed out there.
        if (options.IsVisitorShowcase || string.IsNullOrEmpty(ticket))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var address = context.Connection.RemoteIpAddress is { } remote
            ? (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString()
            : string.Empty;
        try
        {
            var enrollment = await devices.RedeemEnrollmentAsync(ticket, address, context.RequestAborted);
            context.Response.Cookies.Append(StationDeviceContext.CookieName, enrollment.Key, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Secure = context.Request.IsHttps,
                Path = "/",
                MaxAge = KeyLifetime,
            });
            AppLog.For(LogSource.Web, "Remote access").Information(
                "The browser at {Address:l} took its device key as {Device}", address, enrollment.Device.Name);
            context.Response.Redirect("/");
        }
        catch (Exception refusal) when (refusal is not OperationCanceledException)
        {
            AppLog.For(LogSource.Web, "Remote access").Warning(refusal, "The browser at {Address:l} presented a device ticket that was refused", address);
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync("This device key was not accepted. Ask the station for a new one.");
        }
    }
}
