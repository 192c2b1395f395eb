/*
 * Tells whether a driver is built in, bundled or supplied by the user.
 */
namespace Lab.Desktop.Application.EdgeRuntime.Drivers;

public enum DriverOrigin
{
    BuiltIn = 0,
    Bundled = 1,
    User = 2,
}
