/*
 * Permission flags stored in a long; each of bits 0 to 24 is used exactly once, though not in
 * declaration order.
 */
using System;

namespace Lab.Desktop.Domain.Features.LocalUsers.Primitives;

/// <summary>
/// Flags combine with bitwise or: DashboardView | DashboardOperate is 1 + 2 = 3. A new permission
/// needs bit 25 or higher so that it shares no bit.
/// </summary>
[Flags]
public enum LocalPermission : long
{
    None = 0,

    DashboardView = 1L << 0,

    DashboardOperate = 1L << 1,

    DashboardEdit = 1L << 2,

    ConnectorView = 1L << 3,

    ConnectorCalibrate = 1L << 4,

    ConnectorConfigure = 1L << 5,

    /// <summary>
    /// ProcessView sits at bit 20 (value 1048576), apart from the other process bits at 6, 7 and
    /// 18.
    /// </summary>
    ProcessView = 1L << 20,

    ProcessRun = 1L << 6,

    ProcessManage = 1L << 7,

    ProcessEditRecipes = 1L << 18,

    HistoriesView = 1L << 8,

    HistoriesExport = 1L << 9,

    HistoriesManage = 1L << 21,

    LogicView = 1L << 10,

    LogicConfigure = 1L << 11,

    LogicOperate = 1L << 12,

    ValidationView = 1L << 16,

    SettingsChange = 1L << 13,

    AgentManage = 1L << 14,

    RemoteAccessView = 1L << 23,

    RemoteAccessConfigure = 1L << 24,

    UsersManage = 1L << 15,

    EventsView = 1L << 19,

    RemoteAccess = 1L << 17,

    ReportsSend = 1L << 22
}
