/*
 * Builds the wiring choices offered for a served source: a leading none choice, then enabled tags
 * of enabled devices, value-holding variables, alarms and, when commands are offered, commands of
 * enabled devices. Each group is sorted by name, ignoring case. Choices caches this list and
 * rebuilds it only when one of the four source collections is a different object from the last
 * build, so an in-place change to a collection is not seen until one of them is replaced.
 * ChoicesFor and NameOf sit on top of Choices. When a stored identity is absent from the list,
 * StoredChoice resolves it against all devices and registries, disabled ones included, and
 * otherwise falls back to a missing choice.
 */
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.OpcUa;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The choices a variable, alarm or source wire may hold. A variable wires to a tag or variable
/// (materialising or deliberately plumbing); an alarm evaluates its own wires and is wired by nothing.
/// A held source that no longer resolves is kept as a choice naming what was lost. Localized.
/// </summary>
public sealed class ServedSourceCatalog
{
    private readonly ICommunicationService _communication;
    private readonly ILogicVariableRegistry _variables;
    private readonly ILogicAlarmRegistry? _alarms;
    private readonly ILogicFolderRegistry? _folders;
    private readonly IStringLocalizer<ServedSourceStrings> _text;
    private readonly IStringLocalizer<SharedStrings>? _vocabulary;
    /// <summary>
    /// Guards _builtFrom and _choices so the cache check and any rebuild happen as one step across
    /// threads.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Holds the four collection references that _choices was built from, in the order devices,
    /// variables, alarms, folders. It starts empty, so the first read always builds.
    /// </summary>
    private object[] _builtFrom = [];
    private IReadOnlyList<ServedSourceChoice> _choices = [];

    public ServedSourceCatalog(ICommunicationService communication, ILogicVariableRegistry variables,
        IStringLocalizer<ServedSourceStrings> text, bool offersCommands,
        IStringLocalizer<SharedStrings>? vocabulary = null, ILogicFolderRegistry? folders = null,
        ILogicAlarmRegistry? alarms = null)
    {
        _communication = communication;
        _variables = variables;
        _text = text;
        OffersCommands = offersCommands;
        _vocabulary = vocabulary;
        _folders = folders;
        _alarms = alarms;
    }

    public bool OffersCommands { get; }

    public IReadOnlyList<ServedSourceChoice> Choices
    {
        get
        {
            // The collections are read before the lock is taken. These same references are both
            // compared with the cache and used for the rebuild, so the cache records exactly what
            // the list came from.
            var devices = _communication.Connector.Devices;
            var variables = _variables.Variables;
            var alarms = _alarms?.Alarms ?? [];
            var folders = _folders?.Folders ?? [];
            object[] snapshot = [devices, variables, alarms, folders];
            lock (_gate)
            {
                // This is a reference comparison only: the list is reused while every collection
                // is the same object, even if its contents changed in place.
                if (_builtFrom.Length == snapshot.Length
                    && _builtFrom.Zip(snapshot).All(pair => ReferenceEquals(pair.First, pair.Second)))
                    return _choices;
                // A tag is writable only when it is not read-only and its device's driver supports
                // tag writes. These queries are deferred and only run when spread into the list
                // below, which is still under the lock.
                IOrderedEnumerable<ServedSourceChoice> tags = devices.Where(device => device.Enabled)
                    .SelectMany(device => device.Tags.Where(tag => tag.Enabled)
                        .Select(tag => ServedSourceChoice.Tag(tag.Id, TagName(device, tag), tag.AccessType != TagAccessType.ReadOnly && device.DriverInfo.SupportsTagWrites, _text)))
                    .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);
                // Only variables passing HoldsValue are offered. The name carries the folder path,
                // and Memory variables are flagged.
                var feeding = variables.Where(HoldsValue)
                    .Select(variable => ServedSourceChoice.Variable(variable.Id, LogicFolderPath.DisplayName(folders, variable.FolderId, variable.Name),
                        variable.Kind == VariableKind.Memory, _text))
                    .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);
                var alarmChoices = alarms.Select(alarm => ServedSourceChoice.Alarm(alarm.Id,
                        LogicFolderPath.DisplayName(folders, alarm.FolderId, alarm.Name), _text))
                    .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase);
                // Commands come only from enabled devices, and only when the catalog was built
                // with offersCommands; otherwise this group is empty.
                IEnumerable<ServedSourceChoice> commands = OffersCommands
                    ? devices.Where(device => device.Enabled).SelectMany(ServedDeviceCommands.Of)
                        .Select(command => ServedSourceChoice.Command(command.Id, CommandName(command.Device, command.Name), _text))
                        .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase)
                    : [];
                // None is always first, which ChoicesFor relies on when it inserts a held choice
                // at index 1.
                _choices = [ServedSourceChoice.None(_vocabulary), .. tags, .. feeding, .. alarmChoices, .. commands];
                _builtFrom = snapshot;
                return _choices;
            }
        }
    }

    /// <summary>
    /// The choices a stored identity actually offers. A held source that establishment has
    /// gone on to disable or strip is still a legitimate value, but the next opening must not
    /// let a configured device briefly read as reading unwired — so the held choice is
    /// carried wherever the source still names an entity, disabled or not.
    /// </summary>
    public IReadOnlyList<ServedSourceChoice> ChoicesFor(ServedSourceKind? kind, Guid? id)
    {
        var offered = Choices;
        string key = ServedSourceChoice.KeyFor(kind, id);
        // Example: a stored tag whose device has since been disabled is not in Choices, so the
        // result becomes None, the held tag, then the rest. An empty key, or a key already
        // offered, returns Choices unchanged. A non-empty key is taken to mean both kind and id
        // have values.
        return key.Length == 0 || offered.Any(choice => choice.Key == key)
            ? offered
            : [offered[0], StoredChoice(kind!.Value, id!.Value), .. offered.Skip(1)];
    }

    public string NameOf(ServedSourceKind? kind, Guid? id)
    {
        string key = ServedSourceChoice.KeyFor(kind, id);
        return key.Length == 0
            ? string.Empty
            : ChoicesFor(kind, id).FirstOrDefault(choice => choice.Key == key)?.Name ?? string.Empty;
    }

    /// <summary>Which variables offer a stable value to wire.</summary>
    public static bool HoldsValue(VariableDefinition variable)
    {
        ArgumentNullException.ThrowIfNull(variable);
        // Accepts only the Bool and Integer output types; variables of any other type are left out
        // of Choices.
        return variable.OutputType is
            ApplicationDataType.Bool or ApplicationDataType.Integer or ApplicationDataType.Integer
            or ApplicationDataType.Integer or ApplicationDataType.Integer;
    }

    /// <summary>
    /// Names what a stored identity now resolves to — including as "disabled" when the
    /// source still exists but establishment no longer runs it, which is a state (it can
    /// be wired-but-unformed), not a loss.
    /// </summary>
    private ServedSourceChoice StoredChoice(ServedSourceKind kind, Guid id)
    {
        var folders = _folders?.Folders ?? [];
        var devices = _communication.Connector.Devices;
        switch (kind)
        {
            case ServedSourceKind.Tag:
                // Searches every device, enabled or not, and stops at the first tag with the id.
                // Only the tag's own Enabled flag sets tagDisabled.
                foreach (var device in devices)
                {
                    var tag = device.Tags.FirstOrDefault(tag => tag.Id == id);
                    if (tag is not null)
                        return ServedSourceChoice.HeldTag(tag.Id, TagName(device, tag), tagDisabled: !tag.Enabled, _text);
                }
                break;
            case ServedSourceKind.Variable:
                var variable = _variables.Variables.FirstOrDefault(variable => variable.Id == id);
                // Unlike Choices, this does not apply HoldsValue, so a held variable of any output
                // type is still named.
                if (variable is not null)
                    return ServedSourceChoice.Variable(variable.Id, LogicFolderPath.DisplayName(folders, variable.FolderId, variable.Name),
                        variable.Kind == VariableKind.Memory, _text);
                break;
            case ServedSourceKind.Alarm:
                var alarm = _alarms?.Alarms.FirstOrDefault(alarm => alarm.Id == id);
                if (alarm is not null)
                    return ServedSourceChoice.Alarm(alarm.Id, LogicFolderPath.DisplayName(folders, alarm.FolderId, alarm.Name), _text);
                break;
            case ServedSourceKind.Command:
                foreach (var device in devices)
                {
                    var command = device.Commands.FirstOrDefault(command => command.Id == id);
                    // A command found on the device carries the device's Enabled state. One found
                    // only in the served command catalog is passed false.
                    if (command is not null)
                        return ServedSourceChoice.HeldCommand(id, CommandName(device, command.Name), device.Enabled, _text);
                    var cataloged = ServedDeviceCommands.Of(device).FirstOrDefault(command => command.Id == id);
                    if (cataloged is not null)
                        return ServedSourceChoice.HeldCommand(id, CommandName(device, cataloged.Name), false, _text);
                }
                break;
        }
        // Reached when nothing with this id exists for the kind, or when the kind matches no case,
        // so the stored value is kept as a choice naming what was lost.
        return ServedSourceChoice.Missing(kind, id, _text);
    }

    /// <summary>
    /// Example: driver display name Drv, device Pump1 and tag Speed give "Drv · Pump1 · Speed";
    /// command names use the same three-part form.
    /// </summary>
    private static string TagName(Lab.Desktop.Domain.Components.Communication.Entities.Device device, Lab.Desktop.Domain.Components.Communication.Entities.Tag tag)
        => $"{device.DriverInfo.DisplayName} · {device.Name} · {tag.Name}";

    private static string CommandName(Lab.Desktop.Domain.Components.Communication.Entities.Device device, string command)
        => $"{device.DriverInfo.DisplayName} · {device.Name} · {command}";
}
