namespace Lab.Desktop.Domain.Components.Communication.Discovery;

using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// Modbus RTU 待发现范围的用户输入：串口线标识与 [StartUnitId, EndUnitId] 单元标识范围。
/// </summary>
/// <param name="SerialLineId">要探测的串口线标识。</param>
/// <param name="StartUnitId">起始单元标识。</param>
/// <param name="EndUnitId">结束单元标识。</param>
public sealed record ModbusRtuDiscoveryOptions(
    Guid SerialLineId,
    int StartUnitId = ModbusRtuDiscoveryOptions.DefaultStartUnitId,
    int EndUnitId = ModbusRtuDiscoveryOptions.DefaultEndUnitId) : DeviceDiscoveryOptions
{
    /// <summary>
    /// 默认起始单元标识。
    /// </summary>
    public const int DefaultStartUnitId = 1;

    /// <summary>
    /// 默认结束单元标识。
    /// </summary>
    public const int DefaultEndUnitId = 32;
}
