/*
 * Holds the ids of sample content, with one read-only collection for each kind. Including derives
 * a new record through a with-expression, so the original stays unchanged and shares the five
 * collections it leaves alone by reference.
 */
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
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
        // Null arguments throw before anything is copied. Empty collections are accepted and leave
        // the matching ids as they were.
        ArgumentNullException.ThrowIfNull(variables);
        ArgumentNullException.ThrowIfNull(processModels);

        // Existing ids come first and the new ones follow, with duplicates kept: VariableIds [a,
        // b] including [b, c] gives [a, b, b, c].
        return this with
        {
            VariableIds = [.. this.VariableIds, .. variables],
            ProcessModelIds = [.. this.ProcessModelIds, .. processModels]
        };
    }
}
