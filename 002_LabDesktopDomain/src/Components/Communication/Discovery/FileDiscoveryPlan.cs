/*
 * Builds a validated file discovery plan from either typed-in options or a named file device, and
 * refuses bad input with a ConnectorInputRefusalException that carries a refusal reason and its
 * format arguments. Both factories run all of their checks before calling the private constructor,
 * so a plan exists only after every check on its path has passed. The typed path leaves the device
 * identity empty and asks for header detection only for delimited content. The device path carries
 * the device's Id and Name and never asks for header detection.
 */
namespace Lab.Desktop.Domain.Components.Communication.Discovery;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// 文件源发现方案值对象。
/// </summary>
public sealed record FileDiscoveryPlan : DeviceDiscoveryOptions
{
    /// <summary>
    /// 初始化文件源发现方案。
    /// </summary>
    /// <param name="endpoint">文件源端点。</param>
    /// <param name="deviceId">命名设备标识。</param>
    /// <param name="deviceName">命名设备名称。</param>
    /// <param name="detectsHeader">是否识别表头。</param>
    private FileDiscoveryPlan(
        FileEndpoint endpoint,
        Guid? deviceId,
        string? deviceName,
        bool detectsHeader)
    {
        Endpoint = endpoint;
        DeviceId = deviceId;
        DeviceName = deviceName;
        DetectsHeader = detectsHeader;
    }

    /// <summary>
    /// 来源与文件模式合成的端点。
    /// </summary>
    public FileEndpoint Endpoint { get; }

    /// <summary>
    /// 命名设备标识；键入参数时为空。
    /// </summary>
    public Guid? DeviceId { get; }

    /// <summary>
    /// 命名设备名称；键入参数时为空。
    /// </summary>
    public string? DeviceName { get; }

    /// <summary>
    /// 是否需要考虑表头行。
    /// </summary>
    public bool DetectsHeader { get; }

    /// <summary>
    /// 从一次性键入的参数合成文件发现预设；字段保持键入原样，合成前校验。
    /// </summary>
    /// <param name="options">键入的参数。</param>
    /// <returns>已校验的文件发现预设。</returns>
    /// <exception cref="ConnectorInputRefusalException">输入不成立。</exception>
    public static FileDiscoveryPlan ForTyped(FileDiscoveryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // 先校验来源文件夹。
        if (FileEndpoint.AwaitsFolder(options.Folder))
        {
            // An awaited folder is caught before the fault check, so a missing folder and a
            // malformed folder report different reasons; the malformed reason carries the trimmed
            // folder text.
            throw Refused(ConnectorRefusalReason.FileDiscoveryFolderRequired);
        }

        if (FileEndpoint.CheckFolder(options.Folder) != FileDeviceFault.None)
        {
            throw Refused(ConnectorRefusalReason.FileDiscoveryFolderInvalid, options.Folder.Trim());
        }

        // 再按文件模式校验文件名。
        if (FileNamePattern.Check(options.Name, options.Mode) != FileDeviceFault.None)
        {
            // Name may be null here, and the refusal then carries an empty string as its argument.
            throw Refused(ConnectorRefusalReason.FileDiscoveryNameInvalid, options.Name?.Trim() ?? string.Empty);
        }

        // A typed plan has no device identity; DetectsHeader is true only when the format is
        // Delimited, so any other format yields false.
        return new FileDiscoveryPlan(
            FileEndpoint.Typed(
                options.Folder,
                options.Name,
                options.Mode,
                options.Format,
                1),
            deviceId: null,
            deviceName: null,
            detectsHeader: options.Format == FileContentFormat.Delimited);
    }

    /// <summary>
    /// 从一台命名的文件设备合成文件发现预设。
    /// </summary>
    /// <param name="device">未删除的命名文件源设备。</param>
    /// <returns>已校验的文件发现预设。</returns>
    /// <exception cref="ConnectorInputRefusalException">设备不是文件源或未配置。</exception>
    public static FileDiscoveryPlan ForDevice(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // A device of any other driver kind is refused as missing before its file fields are
        // looked at.
        if (device.DriverKind != DriverKind.File)
        {
            throw Refused(ConnectorRefusalReason.FileDiscoveryDeviceMissing);
        }

        // The short-circuit OR checks the awaited case first; an awaited endpoint and any fault
        // both give the same incomplete refusal, with the device name as argument.
        if (FileEndpoint.Awaits(device.FileFolder, device.FileName)
            || FileEndpoint.Check(device) != FileDeviceFault.None)
        {
            throw Refused(ConnectorRefusalReason.FileDiscoveryDeviceIncomplete, device.Name);
        }

        return new FileDiscoveryPlan(
            FileEndpoint.For(device),
            deviceId: device.Id,
            deviceName: device.Name,
            detectsHeader: false);
    }

    /// <summary>
    /// 创建带拒绝理由的输入拒绝异常。
    /// </summary>
    /// <param name="reason">拒绝理由。</param>
    /// <param name="arguments">理由的格式参数。</param>
    /// <returns>输入拒绝异常。</returns>
    private static ConnectorInputRefusalException Refused(ConnectorRefusalReason reason, params object[] arguments)
    {
        // The params array goes straight to ConnectorRefusal.For, so a call with no extra
        // arguments passes an empty array.
        return new ConnectorInputRefusalException(ConnectorRefusal.For(reason, arguments));
    }
}
