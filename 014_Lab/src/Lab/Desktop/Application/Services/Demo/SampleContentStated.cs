using Lab.Desktop.Application.Services.Keyboard;
using Lab.Desktop.Domain.Base.Node.Definitions;
using Lab.Desktop.Domain.Base.Node.Entity;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.OpcUa.Communications;
using Lab.Desktop.Domain.Components.OpcUa.Definitions;
using Lab.Desktop.Domain.Features.Action.Base;
using Lab.Desktop.Domain.Features.Action.DataGet;
using Lab.Desktop.Domain.Features.Action.DataSet;
using Lab.Desktop.Domain.Features.Action.Debug;
using Lab.Desktop.Domain.Features.Alarms.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Action;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.ActualAlarms;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Button;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Control;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.DeviceList;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.GridPlot;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Grouping;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Label;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Led;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Line;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Log;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.ModuleImage;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.PdfPlot;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.ProcessEditor;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.ProcessMap;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.ProcessSequence;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Schedule;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.SpreadSheet;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.Switch;
using Lab.Desktop.Domain.Features.Dashboard.Widgets.WebPlot;
using Lab.Desktop.Domain.Features.Process.Base;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Trigger.Base.Definitions;
using Lab.Desktop.Domain.Features.Variables.Base.Definitions;
using Lab.Desktop.Domain.Features.Variables.Base.Values;
using MQTTnet;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lab.Desktop.Application.Services.Demo;

/// <summary>
/// Immutable set of ids for everything a sample created, grouped by kind. Each collection is kept
/// as given, so the same id can appear more than once.
/// </summary>
public sealed record SampleContentStated(
    IReadOnlyCollection<Guid> DeviceIds,
    IReadOnlyCollection<Guid> VariableIds,
    IReadOnlyCollection<Guid> ActionIds,
    IReadOnlyCollection<Guid> TriggerIds,
    IReadOnlyCollection<Guid> AlarmIds,
    IReadOnlyCollection<Guid> ProcessModelIds,
    IReadOnlyCollection<Guid> FolderIds)
{
    /// <summary>Returns a copy with the given variable and process model ids appended.</summary>
    public SampleContentStated Including(IReadOnlyCollection<Guid> variables, IReadOnlyCollection<Guid> processModels)
    {
        // Either argument being null throws before any copy is made. Empty collections are
        // accepted and leave that list's contents as they were.
        ArgumentNullException.ThrowIfNull(variables);
        ArgumentNullException.ThrowIfNull(processModels);

        // The `with` copy leaves the current instance unchanged and shares the device, action,
        // trigger, alarm and folder collections with the copy. Only the variable and process model
        // lists are rebuilt.
        return this with
        {
            VariableIds = [.. this.VariableIds, .. variables],
            ProcessModelIds = [.. this.ProcessModelIds, .. processModels]
        };
    }
}
