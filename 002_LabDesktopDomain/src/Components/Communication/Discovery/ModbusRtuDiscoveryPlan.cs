/*
 * Builds a validated Modbus RTU discovery plan by pairing a chosen serial line with the user's
 * start and end unit identifiers. Create checks line identity and then the unit range in a fixed
 * order, and throws a ConnectorInputRefusalException at the first failure. It then lets
 * ModbusRtuEndpoint.Create check the line settings, using the start identifier as the endpoint's
 * unit. The plan copies the serial settings back from that endpoint and lists every unit
 * identifier in the range, one probe per identifier.
 */
namespace Lab.Desktop.Domain.Components.Communication.Discovery;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// 已用串口线规则与显式单元标识范围合成且校验过的 RTU 发现方案。
/// </summary>
public sealed record ModbusRtuDiscoveryPlan : DeviceDiscoveryOptions
{
    /// <summary>
    /// 单元标识下界（规范要求的有效下界）。
    /// </summary>
    public const int MinimumUnitId = 1;

    /// <summary>
    /// 单元标识上界（规范要求的有效上界）。
    /// </summary>
    public const int MaximumUnitId = 247;

    /// <summary>
    /// 初始化 RTU 发现方案。
    /// </summary>
    /// <param name="lineId">串口线标识快照。</param>
    /// <param name="serialPort">串口号快照。</param>
    /// <param name="baudRate">波特率快照。</param>
    /// <param name="serialFormat">串口格式快照。</param>
    /// <param name="responseTimeoutMs">响应超时快照。</param>
    /// <param name="minimumTransactionIntervalMs">事务最小间隔快照。</param>
    /// <param name="mode">串行模式快照。</param>
    /// <param name="unitIds">探测前已去重且升序排序的单元标识集合。</param>
    private ModbusRtuDiscoveryPlan(
        Guid lineId,
        string serialPort,
        int baudRate,
        SerialLineFormat serialFormat,
        int responseTimeoutMs,
        int minimumTransactionIntervalMs,
        ModbusSerialMode mode,
        IReadOnlyList<byte> unitIds)
    {
        // The constructor stores its values as given; the ascending, duplicate-free order of
        // unitIds depends on Create, the only code here that builds a plan.
        LineId = lineId;
        SerialPort = serialPort;
        BaudRate = baudRate;
        SerialFormat = serialFormat;
        ResponseTimeoutMs = responseTimeoutMs;
        MinimumTransactionIntervalMs = minimumTransactionIntervalMs;
        Mode = mode;
        UnitIds = unitIds;
    }

    /// <summary>
    /// 串口线标识。
    /// </summary>
    public Guid LineId { get; }

    /// <summary>
    /// 串口号。
    /// </summary>
    public string SerialPort { get; }

    /// <summary>
    /// 波特率。
    /// </summary>
    public int BaudRate { get; }

    /// <summary>
    /// 串口格式规则。
    /// </summary>
    public SerialLineFormat SerialFormat { get; }

    /// <summary>
    /// 每次探测的响应等待毫秒数。
    /// </summary>
    public int ResponseTimeoutMs { get; }

    /// <summary>
    /// 探测事务共享的最小毫秒间隔。
    /// </summary>
    public int MinimumTransactionIntervalMs { get; }

    /// <summary>
    /// Modbus 串行模式。
    /// </summary>
    public ModbusSerialMode Mode { get; }

    /// <summary>
    /// 探测前已去重且升序排序的单元标识。
    /// </summary>
    public IReadOnlyList<byte> UnitIds { get; }

    /// <summary>
    /// 探测次数。
    /// </summary>
    public int ProbeCount => UnitIds.Count;

    /// <summary>
    /// 已用串口线规则与显式单元标识范围合成已校验的方案。
    /// </summary>
    /// <param name="line">已选的串口线配置值。</param>
    /// <param name="options">待发现的用户输入。</param>
    /// <returns>已校验的 RTU 发现方案。</returns>
    /// <exception cref="ConnectorInputRefusalException">输入未选择串口线、标识越界或范围不升序。</exception>
    public static ModbusRtuDiscoveryPlan Create(SerialLine line, ModbusRtuDiscoveryOptions options)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(options);

        // An empty Guid on either side counts as no line selected. It is checked before the two
        // ids are compared, so an unselected line is never reported as a mismatch.
        if (line.Id == Guid.Empty || options.SerialLineId == Guid.Empty)
        {
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.SerialLineIdRequired));
        }

        // The options must name the same line that was passed in, otherwise the serial settings
        // would belong to a different line.
        if (line.Id != options.SerialLineId)
        {
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.DiscoveryLineMismatch));
        }

        // Both ends must lie in 1..247, and the refusal carries those bounds as arguments; passing
        // both checks is what keeps the later checked byte casts from overflowing.
        if (options.StartUnitId is < MinimumUnitId or > MaximumUnitId)
        {
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.StartUnitIdOutOfRange, MinimumUnitId, MaximumUnitId));
        }

        if (options.EndUnitId is < MinimumUnitId or > MaximumUnitId)
        {
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.EndUnitIdOutOfRange, MinimumUnitId, MaximumUnitId));
        }

        // Equal ends are allowed, so Start 5 and End 5 give a single probe for unit 5. Any
        // exception from ModbusRtuEndpoint.Create after this point propagates, and no plan is
        // built.
        if (options.EndUnitId < options.StartUnitId)
        {
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.UnitIdRangeNotAscending));
        }

        // 串口线参数按端点规则校验，以起始单元标识作为端点的单元标识。
        ModbusRtuEndpoint endpoint = ModbusRtuEndpoint.Create(
            line.Id,
            line.SerialPort,
            line.BaudRate,
            line.SerialFormat,
            line.ResponseTimeoutMs,
            checked((byte)options.StartUnitId),
            line.MinimumTransactionIntervalMs,
            line.Mode);

        // 单元范围 [StartUnitId, EndUnitId] 按升序逐一枚举。
        byte[] unitIds = Enumerable.Range(options.StartUnitId, options.EndUnitId - options.StartUnitId + 1).Select(value => checked((byte)value)).ToArray();

        // The unit count is End − Start + 1, so the defaults 1 and 32 give the 32 identifiers 1
        // through 32, ascending and without duplicates. Serial settings are read from the endpoint
        // rather than from line, so the plan holds exactly what the endpoint check accepted.
        return new ModbusRtuDiscoveryPlan(
            endpoint.LineId,
            endpoint.SerialPort,
            endpoint.BaudRate,
            endpoint.SerialFormat,
            endpoint.ResponseTimeoutMs,
            endpoint.MinimumTransactionIntervalMs,
            endpoint.Mode,
            unitIds);
    }
}
