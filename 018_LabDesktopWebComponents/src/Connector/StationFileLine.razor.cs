using System;
using System.Threading.Tasks;

using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// A labelled file path with an Open action. Reusable for any file or folder path; the action opens
/// its containing folder in the OS file manager, which is all a desktop shell can do with a path.
/// </summary>
public partial class StationFileLine
{
    /// <summary>The file or folder path.</summary>
    [Parameter][EditorRequired]
    public string Path { get; set; } = string.Empty;

    /// <summary>Optional row label; defaults to the location label.</summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Taken as a service provider rather than injecting the gate directly, so the gate can be
    /// resolved optionally and a missing registration leaves the action enabled instead of failing
    /// injection.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = null!;

    /// <summary>True unless the command gate reports a remote (non-local) session.</summary>
    private bool CanOpen => Services.GetService<WebCommandGate>() is not { IsLocal: false };

    /// <summary>
    /// The containing folder of a path; null when there is none (a bare file name, or no path).
    /// <c>Path.GetDirectoryName</c> already handles both separators and file/folder/root forms.
    /// </summary>
    internal static string? FolderOf(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : System.IO.Path.GetDirectoryName(path);

    // Opening the folder is optional, so the call goes through InteropGuard.OptionalAsync rather than
    // a bare try/catch swallow.
    private async Task OpenFolderAsync()
    {
        // A blank or whitespace path yields null here without touching the file system API, and a
        // root path has no parent, so both end up skipping the host call.
        var folder = FolderOf(Path);
        // A disabled button cannot fire, but a null folder still returns early so the host never
        // receives an empty request.
        if (folder is null)
        {
            return;
        }

        await InteropGuard.OptionalAsync(() => JS.InvokeVoidAsync("fentatiaSettings.postHost", "open-folder", folder).AsTask());
    }
}
