/*
 * Holds typed Modbus TCP discovery input and turns the unit identifier text into a sorted,
 * duplicate-free byte list. Parse trims the target, passes port, interval and framing through
 * unchanged, and hands the text to ParseUnitIds. ParseUnitIds splits the text on commas and reads
 * each token as one identifier or as a hyphenated range through ParseUnitId. It collects values
 * through Add with a shared seen set and sorts once at the end. Malformed text is refused with a
 * ConnectorInputRefusalException that names the reason and, for most cases, the offending token or
 * text.
 */
namespace Lab.Desktop.Domain.Components.Communication.Discovery;

using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// Modbus TCP 待发现范围的用户输入：目标、端口与单元标识范围。
/// <para>
/// 纯值对象：目标与端口保持键入原样，不在此处校验；
/// 组件只负责键入单元标识文本的分隔/整数解析。校验与快照合成属于应用层协作者。
/// </para>
/// </summary>
/// <param name="Target">主机名或 IP 地址的键入文本。</param>
/// <param name="Port">TCP 端口，模型不强制落域。</param>
/// <param name="UnitIds">待探测的单元标识，已去重且升序排序。</param>
/// <param name="MinimumTransactionIntervalMs">探测事务共享的最小毫秒间隔。</param>
/// <param name="Framing">Modbus/TCP 帧结构，默认 <see cref="ModbusTcpFraming.Mbap"/>。</param>
public sealed record ModbusTcpDiscoveryOptions(
    string Target,
    int Port,
    IReadOnlyList<byte> UnitIds,
    int MinimumTransactionIntervalMs = ModbusTcpDiscoveryOptions.DefaultMinimumTransactionIntervalMs,
    ModbusTcpFraming Framing = ModbusTcpFraming.Mbap) : DeviceDiscoveryOptions
{
    /// <summary>
    /// Modbus TCP 端点预填的常见端口。
    /// </summary>
    public const int DefaultPort = 502;

    /// <summary>
    /// 默认事务最小间隔。
    /// </summary>
    public const int DefaultMinimumTransactionIntervalMs = 0;

    /// <summary>
    /// 校验过的探测事务间最小间隔的下界。
    /// </summary>
    public const int MinimumAllowedTransactionIntervalMs = 0;

    /// <summary>
    /// 校验过的探测事务间最小间隔的上界。
    /// </summary>
    public const int MaximumAllowedTransactionIntervalMs = 1000;

    /// <summary>
    /// 解析键入的主机、端口、单元标识范围与事务节奏，组合为发现选项。
    /// <para>
    /// 单元标识文本在此处解析并去重且升序排序；目标仅去除首尾空白，
    /// 端口与事务间隔保持键入原样，不在此处校验。
    /// </para>
    /// </summary>
    /// <param name="target">键入的主机名或 IP 地址。</param>
    /// <param name="port">键入的端口。</param>
    /// <param name="unitIds">键入的单元标识；单个十进制字节或升序范围的逗号分隔列表，重叠或重复的值去重。</param>
    /// <param name="minimumTransactionIntervalMs">键入的事务节奏。</param>
    /// <param name="framing">Modbus/TCP 帧结构，默认 <see cref="ModbusTcpFraming.Mbap"/>。</param>
    /// <returns>键入输入的纯发现选项值。</returns>
    public static ModbusTcpDiscoveryOptions Parse(
        string target,
        int port,
        string unitIds,
        int minimumTransactionIntervalMs = ModbusTcpDiscoveryOptions.DefaultMinimumTransactionIntervalMs,
        ModbusTcpFraming framing = ModbusTcpFraming.Mbap)
    {
        // Unit text is parsed first, so a refusal is thrown before any options value exists; a
        // null target then becomes an empty string.
        IReadOnlyList<byte> parsedUnitIds = ParseUnitIds(unitIds);

        return new ModbusTcpDiscoveryOptions(
            target?.Trim() ?? string.Empty,
            port,
            parsedUnitIds,
            minimumTransactionIntervalMs,
            framing);
    }

    /// <summary>
    /// 将键入的单元标识范围解析为去重且升序排序的集合。
    /// </summary>
    /// <param name="text">待解析的文本。</param>
    /// <returns>单元标识集合。</returns>
    /// <exception cref="ConnectorInputRefusalException">文本为空、标记为空、格式错误、越界或不升序。</exception>
    private static IReadOnlyList<byte> ParseUnitIds(string? text)
    {
        // 未提供单元标识时以单元标识 1 探测。
        if (text is null)
        {
            return [1];
        }

        // Empty or whitespace-only text is refused, unlike null text, which falls back above.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.UnitIdListRequired));
        }

        // result keeps first-seen order until the final sort; seen ensures each value enters
        // result at most once.
        List<byte> result = new();
        HashSet<byte> seen = new();

        foreach (string token in text.Split(','))
        {
            string trimmedToken = token.Trim();

            // Empty tokens, as in "1,,2" or a trailing comma in "1,", make the whole list
            // malformed.
            if (trimmedToken.Length == 0)
            {
                throw new ConnectorInputRefusalException(
                    ConnectorRefusal.For(ConnectorRefusalReason.UnitIdListMalformed));
            }

            int rangeSeparator = trimmedToken.IndexOf('-');

            // With no hyphen the token is a single identifier; any value from 0 to 255 that byte
            // parsing accepts is kept, and no 1..247 bound is applied here.
            if (rangeSeparator < 0)
            {
                Add(ParseUnitId(trimmedToken), result, seen);
                continue;
            }

            // 连字符分隔起始标识和结束标识；拒绝缺少端点或含多个连字符的范围。
            if (rangeSeparator == 0
                || rangeSeparator == trimmedToken.Length - 1
                || trimmedToken.IndexOf('-', rangeSeparator + 1) >= 0)
            {
                throw new ConnectorInputRefusalException(
                    ConnectorRefusal.For(ConnectorRefusalReason.InvalidUnitIdRange, trimmedToken));
            }

            // Each side of the hyphen is trimmed again, so "1 - 3" reads as 1 through 3.
            byte first = ParseUnitId(trimmedToken[..rangeSeparator].Trim());
            byte last = ParseUnitId(trimmedToken[(rangeSeparator + 1)..].Trim());

            // A reversed range such as "5-3" is refused with the token as argument, while "3-3"
            // yields just 3.
            if (last < first)
            {
                throw new ConnectorInputRefusalException(
                    ConnectorRefusal.For(ConnectorRefusalReason.UnitIdRangeTokenNotAscending, trimmedToken));
            }

            // The counter is an int so that a range ending at 255 terminates; a byte counter would
            // wrap to 0 and never exceed last.
            for (int value = first; value <= last; value++)
            {
                Add((byte)value, result, seen);
            }
        }

        // Sorting fixes the order across tokens: "10,1-3,2" collects 10, 1, 2 and 3, drops the
        // repeated 2, and ends as 1, 2, 3, 10.
        result.Sort();

        return result.ToArray();
    }

    /// <summary>
    /// 解析单个单元标识。
    /// </summary>
    /// <param name="text">待解析的文本。</param>
    /// <returns>单元标识。</returns>
    /// <exception cref="ConnectorInputRefusalException">文本不是单字节十进制标识。</exception>
    private static byte ParseUnitId(string text)
    {
        // Text that does not parse to a byte, such as "256" or "x", is refused with that text as
        // argument.
        if (!byte.TryParse(text, out byte value))
        {
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.InvalidUnitId, text));
        }

        return value;
    }

    /// <summary>
    /// 将值加入结果（若尚未出现）。
    /// </summary>
    /// <param name="value">单元标识。</param>
    /// <param name="result">结果集合。</param>
    /// <param name="seen">已出现的标识集合。</param>
    private static void Add(byte value, ICollection<byte> result, ISet<byte> seen)
    {
        // The set's Add returns false for a value already present, so duplicates from repeated or
        // overlapping tokens are skipped.
        if (seen.Add(value))
        {
            result.Add(value);
        }
    }
}
