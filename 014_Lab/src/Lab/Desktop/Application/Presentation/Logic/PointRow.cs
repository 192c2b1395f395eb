namespace Lab.Desktop.Application.Presentation.Logic;

using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// A row in the logic designer's tree: what it stands for, and the value it shows right now.
/// </summary>
public sealed class PointRow
{
    /// <summary>A row for a tag, a parameter, a ticket field, or an expression.</summary>
    public PointRow(LogicBrowseNode node)
    {
        this.Name = node.Name;
        this.Kind = node.Kind;
        this.Address = node.Address;
        this.ExpressionText = node.ExpressionText;
    }

    /// <summary>A row for an action.</summary>
    public PointRow(ActionDefinition action)
    {
        this.Name = action.Name;
        // An action row borrows the point kind, but UpdateLiveValue returns on the action branch
        // before the kind is ever checked.
        this.Kind = LogicNodeKind.Point;
        this.ExpressionText = string.Empty;
        this.Action = action;
    }

    /// <summary>
    /// The action this row stands for — or null when it stands for anything else. Lets the Inspector hand
    /// the designer back the object itself when the operator edits or removes a row.
    /// </summary>
    public ActionDefinition Action { get; }

    /// <summary>A row for a trigger.</summary>
    public PointRow(TriggerDefinition trigger)
    {
        this.Name = trigger.Name;
        // A trigger row also borrows the point kind; the trigger branch in UpdateLiveValue returns
        // before the kind matters.
        this.Kind = LogicNodeKind.Point;
        this.ExpressionText = string.Empty;
        this.Trigger = trigger;
    }

    /// <summary>
    /// The trigger this row stands for — or null when it stands for anything else. The counterpart of
    /// <see cref="Action"/>.
    /// </summary>
    public TriggerDefinition Trigger { get; }

    /// <summary>A row for a folder — a section of the program's point tree.</summary>
    public PointRow(LogicFolder folder)
    {
        this.Name = folder.Name;
        // A folder row takes the field kind, so UpdateLiveValue returns early without resolving
        // anything and leaves the value empty.
        this.Kind = LogicNodeKind.Member;
        this.ExpressionText = string.Empty;
        this.Folder = folder;
    }

    /// <summary>
    /// The folder this row stands for — or null when it stands for anything else. The counterpart of
    /// <see cref="Action"/>.
    /// </summary>
    public LogicFolder Folder { get; }

    public string Name { get; }

    public LogicNodeKind Kind { get; }

    /// <summary><c>Null</c> for an expression and for an action — neither is a thing you can write.</summary>
    public LogicAddress Address { get; }

    /// <summary>
    /// The written source of an expression row; empty for an action, a trigger and a folder.
    /// </summary>
    public string ExpressionText { get; }

    /// <summary>
    /// What the point reads right now — <see cref="PointPicture.Words"/> when the point holds a picture.
    /// Empty until the row has been refreshed.
    /// </summary>
    public string ValueDisplay { get; set; }

    /// <summary>
    /// The picture the row shows, when it stands for a point that holds one the editor can draw;
    /// <see langword="null"/> otherwise.
    /// </summary>
    public PointPicture Picture { get; private set; }

    /// <summary>
    /// The alarm a row for an alarm tag stands for — set when the row's value is refreshed, null for
    /// every other row. The Inspector reads the alarm's configuration and state from it.
    /// </summary>
    public AlarmDefinition Alarm { get; set; }

    /// <summary>
    /// True for the row standing for an alarm.
    /// </summary>
    public bool IsAlarmRow => this.Alarm is not null;

    /// <summary>
    /// True when this row stands for the given program node.
    /// </summary>
    /// <remarks>
    /// An action, a trigger and a folder match by their ids; an expression matches by its written source,
    /// and only a node that is neither an action nor a trigger.
    /// </remarks>
    public bool StandsFor(LogicNode node)
    {
        ArgumentNullException.ThrowIfNull(node);

        // The order matters: the first of action, trigger or folder that the row holds decides the
        // match, and the text comparison below is never reached for them.
        if (this.Action is { } action)
        {
            return node.Action?.Id == action.Id;
        }

        if (this.Trigger is { } trigger)
        {
            return node.Trigger?.Id == trigger.Id;
        }

        if (this.Folder is { } folder)
        {
            return node.Folder?.Id == folder.Id;
        }

        // An empty source matches nothing, so rows without text cannot all match one node by their
        // shared empty string.
        return this.ExpressionText.Length > 0 &&
               node.Action is null &&
               node.Trigger is null &&
               string.Equals(this.ExpressionText, node.ExpressionText, StringComparison.Ordinal);
    }

    /// <summary>
    /// Refreshes this row's value from the address space. <paramref name="text"/> is the designer's own
    /// vocabulary, because values, actions and triggers are words the page says.
    /// </summary>
    public void UpdateLiveValue(
        ILogicAddressSpace addressSpace,
        Domain.Features.Settings.Abstractions.ILocalizationService localization,
        Microsoft.Extensions.Localization.IStringLocalizer text,
        Microsoft.Extensions.Localization.IStringLocalizer vocabulary,
        System.Func<Guid, string> assetPath = null)
    {
        ArgumentNullException.ThrowIfNull(addressSpace);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(vocabulary);

        // An action runs, it does not read; a trigger waits to fire. Either way the row's live value is
        // where it stands, not something its expression holds — so neither is resolved as one.
        if (this.Trigger is { } trigger)
        {
            // Boxed once here so the localizer receives it as a format argument.
            object interval = trigger.IntervalMs;
            string enabled = trigger.Enabled ? text["Row_TriggerEvery", interval] : text["Row_Disabled"];

            // The fired line also counts the skips, and it appears only after the trigger has
            // fired at least once.
            this.ValueDisplay = trigger.LastFiredAt is { } at
                ? text["Row_TriggerLine", enabled, Shell.DateTimeReadout.DateAndTime(at, localization), trigger.SkipCount]
                : enabled;
            return;
        }

        if (this.Action is { } action)
        {
            string enabled = action.Enabled ? text["Row_Enabled"] : text["Row_Disabled"];

            // When the last run threw, or a write inside it failed, the line says so.
            string key = action.LastError is not null
                ? "Row_ActionLineWithError"
                : action.LastFailedWrites.Count > 0
                    ? "Row_ActionLineWithFailedWrites"
                    : "Row_ActionLine";

            this.ValueDisplay = action.LastRunAt is { } at
                ? text[key, enabled, Shell.DateTimeReadout.DateAndTime(at, localization)]
                : enabled;
            return;
        }

        // Only a point with an address is read; a field or an expression keeps whatever it last
        // showed.
        if (this.Kind != LogicNodeKind.Point || this.Address is null)
        {
            return;
        }

        // A picture a previous read left here would draw over the words.
        this.Picture = null;

        LogicPointHandle point = addressSpace.Resolve(this.Address);
        if (point is null)
        {
            // The address no longer resolves; a "?" here differs from the "—" shown for a bad
            // reading.
            this.ValueDisplay = "?";
            return;
        }

        // The handle is refreshed before its target, quality and value are read, so the row never
        // shows a stale reading.
        point.Refresh();

        // An alarm tag holds no value: the row shows its state and priority, and keeps the alarm for
        // the Inspector.
        if (point.Target is AlarmDefinition alarm)
        {
            // Alarm is set here and never cleared, so a row that once showed an alarm stays an
            // alarm row.
            this.Alarm = alarm;

            string state = Shell.AlarmStateNames.For(alarm.CurrentState, vocabulary);
            string priority = Shell.AlarmPriorityNames.For(alarm.Priority, vocabulary);
            this.ValueDisplay = alarm.ActiveSince() is { } since
                ? text["Row_AlarmLineSince", state, priority, Shell.DateTimeReadout.DateAndTime(since, localization)]
                : text["Row_AlarmLine", state, priority];
            return;
        }

        // A picture the tag holds is drawn, not read for its bits: the words of the picture are the twin.
        if (PointPicture.Read(point, assetPath, vocabulary) is { } reading)
        {
            this.ValueDisplay = reading.Words;
            // A picture that cannot be drawn still gives its words, but the row keeps no Picture
            // to draw.
            this.Picture = reading.Drawn is null ? null : reading;
            return;
        }

        // A reading of bad quality, or a value the readout cannot put into words, shows "—".
        this.ValueDisplay = !point.Good() ? "—" : Shell.ValueReadout.Point(point, localization) ?? "—";
    }
}
