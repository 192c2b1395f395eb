using System.Collections.Generic;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Turns the connector_discover tool's File arguments into the options the scan
/// needs, or the reason a scan cannot start, worded for an MCP client and naming
/// the follow-up the tool takes.
/// </summary>
internal static class FileDiscoveryArguments
{
    /// <summary>
    /// Builds the listing options from the names this tool was given and the
    /// configured File devices a scan of a device may name; on a refusal the
    /// failure result goes back unchanged.
    /// </summary>
    public static object? TryBuild(
        string? fileDevice,
        string? fileFolder,
        string? fileName,
        string? fileMode,
        string? fileFormat,
        IReadOnlyList<Device> configured,
        out FileDiscoveryOptions? options)
    {
        ArgumentNullException.ThrowIfNull(configured);
        options = null;

        // A configured device already names the folder and the file and how to
        // read them; a scan from scratch names them itself.
        if (!string.IsNullOrWhiteSpace(fileDevice))
        {
            // Any of the from-scratch arguments, even an empty string, refuses a device scan; only
            // null counts as absent here.
            if (fileFolder is not null || fileName is not null || fileMode is not null || fileFormat is not null)
            {
                return McpToolSupport.Error(
                    "A scan of a configured device reads the file the device names.",
                    "Pass fileDevice alone, or omit it and pass fileFolder, fileName and fileFormat.");
            }
            // Trimmed, case-insensitive match among File devices only; the first of duplicate
            // names is used.
            var device = configured.FirstOrDefault(candidate =>
                candidate.DriverKind == DriverKind.File
                && string.Equals(candidate.Name, fileDevice.Trim(), StringComparison.OrdinalIgnoreCase));
            if (device is null)
            {
                return McpToolSupport.Error($"No File device is named '{fileDevice}'.",
                    "Call connector_browse to list the File devices, or scan a file with fileFolder, fileName and fileFormat.");
            }
            // Folder and name stay null since the device supplies them; mode and format are
            // placeholders the device's own settings are expected to replace.
            options = new FileDiscoveryOptions(device.Id, null, null, FileDeviceMode.SingleFile, FileContentFormat.Delimited);
            return null;
        }

        // Folder and name are both required for a scan from scratch; fileFormat is not, and falls
        // back to comma-separated.
        if (string.IsNullOrWhiteSpace(fileFolder) || string.IsNullOrWhiteSpace(fileName))
        {
            return McpToolSupport.Error(
                "A File scan needs a file.",
                "Pass fileFolder (C:\\TestMachine\\Logs or \\\\server\\share\\folder), fileName (last.csv, Log_{yyyy-MM-dd}.csv, or with fileMode=Inbox a pattern such as Test_*.csv) and fileFormat, or fileDevice naming a configured File device.");
        }

        // Mode is parsed before format, so when both are invalid only the mode's failure is
        // reported.
        if (!McpToolSupport.TryParseOptional(fileMode, out FileDeviceMode? parsedMode, out var failure)
            || !McpToolSupport.TryParseOptional(fileFormat, out FileContentFormat? parsedFormat, out failure))
        {
            return failure;
        }
        // The folder is checked before the name because the name check assumes the default or
        // parsed mode, not the folder.
        if (FileEndpoint.CheckFolder(fileFolder) != FileDeviceFault.None)
        {
            return McpToolSupport.Error($"fileFolder '{fileFolder}' is not a folder this station can read.",
                "Pass a full path: a drive and a folder (C:\\Test) or a share and a folder under it (\\\\server\\tests).");
        }
        var mode = parsedMode ?? FileDeviceMode.SingleFile;
        // The name is judged against the mode: Inbox accepts a pattern like Test_*.csv, other
        // modes a single name that may carry a date template.
        if (FileNamePattern.Check(fileName, mode) != FileDeviceFault.None)
        {
            return McpToolSupport.Error(
                $"fileName '{fileName}' does not name {(mode == FileDeviceMode.Inbox ? "files" : "a file")} inside the folder.",
                mode == FileDeviceMode.Inbox
                    ? "Pass a pattern of files directly in the folder, e.g. Test_*.csv."
                    : "Pass a name inside the folder, e.g. last.csv or Log_{yyyy-MM-dd}.csv; no full path, no '..'.");
        }

        // Stored values are trimmed, though the checks above ran on the untrimmed text.
        options = new FileDiscoveryOptions(null, fileFolder.Trim(), fileName.Trim(), mode, parsedFormat ?? FileContentFormat.Delimited);
        return null;
    }
}
