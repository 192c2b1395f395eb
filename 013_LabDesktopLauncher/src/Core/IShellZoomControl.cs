/*
 * Contract to reset zoom, sync it to web content and take a reported device pixel ratio.
 */
namespace Lab.Desktop.Launcher.Core;

internal interface IShellZoomControl
{
    void ResetZoom();
    void SyncZoomToWeb();
    void ReportDevicePixelRatio(double devicePixelRatio);
}
