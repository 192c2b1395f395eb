/*
 * Renames logic variables and alarms and routes every public rename or device refile through the
 * ConfigurationMutationGate, which runs the core work. Each rename is described as a
 * RenameOperation: it holds the tag address rewrites the new name causes, an apply callback that
 * saves the new name, and a rollback callback that saves the old name again. The builders follow
 * the same steps. They look the item up by id, validate the new name on a detached copy, then
 * derive old and new addresses from the item's folder prefix. Static helpers build addresses and
 * tag keys, drop unchanged address pairs, and gather rollback failures without stopping.
 */
using Admission;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

/// <summary>
/// Owns configuration renames across communication, process, logic and user assets:
/// remaps every affected tag address and tag key, and can restore the old name.
/// </summary>
internal sealed partial class ConfigurationRenameService(
    IServiceScopeFactory scopeFactory,
    IConnectorProvisioningService connector,
    ILogicRuntime logic,
    IVariableService variables,
    IAlarmService alarms,
    IUserAssetService assets,
    IProcessService process,
    IProcessRunConsole runConsole,
    ReferenceRewriter references,
    ConfigurationMutationGate configurationMutations,
    IDeclaredFolderService declaredFolders) : IConfigurationRenameService
{
    private readonly IServiceScopeFactory scopeFactory = scopeFactory;
    private readonly IConnectorProvisioningService connectorProvisioning = connector;
    private readonly ILogicRuntime logicRuntime = logic;
    private readonly IVariableService variableService = variables;
    private readonly IAlarmService alarmService = alarms;
    private readonly IUserAssetService userAssetService = assets;
    private readonly IProcessService processService = process;
    private readonly IProcessRunConsole processRunConsole = runConsole;
    private readonly ReferenceRewriter projectReferences = references;
    private readonly ConfigurationMutationGate configurationMutations = configurationMutations;
    private readonly IDeclaredFolderService declaredFolders = declaredFolders;
    /// <summary>
    /// Binary semaphore: the initial count of 1 and the maximum of 1 admit one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim renameLock = new(1, 1);

    /// <summary>
    /// The core call is wrapped in a lambda, so it starts only when the gate runs it. The int the
    /// core produces is passed back through the gate's task.
    /// </summary>
    public Task<int> RenameAsync(ConfigurationRenameKind kind, Guid id, string newName,
        CancellationToken cancellationToken = default) => configurationMutations.RunAsync(() =>
        RenameAsyncCore(kind, id, newName, cancellationToken), cancellationToken);

    /// <summary>
    /// Uses the same gating as RenameAsync, so refiling a device is serialized with renames under
    /// whatever rules RunAsync enforces.
    /// </summary>
    public Task<int> RefileDeviceAsync(Guid deviceId, string folderPath,
        CancellationToken cancellationToken = default) => configurationMutations.RunAsync(() =>
        RefileDeviceAsyncCore(deviceId, folderPath, cancellationToken), cancellationToken);

    /// <summary>
    /// Fails with TargetGone if no runtime variable has this id. The returned operation only
    /// describes the change; nothing is saved until Apply runs.
    /// </summary>
    private RenameOperation BuildVariableOperation(Guid id, string newName)
    {
        var variable = logicRuntime.Variables.FirstOrDefault(item => item.Id == id)
            ?? throw CreateNotFoundException(ConfigurationRenameKind.Variable);
        var oldName = variable.Name;
        // Validation runs against a detached copy, so the live variable keeps its name if
        // ValidateVariableName throws.
        var candidate = variable.CreateDetachedCopy();
        candidate.Name = newName;
        ValidationRules.ValidateVariableName(candidate, logicRuntime.Variables, logicRuntime.Folders);
        // The prefix reflects the variable's current folder, so old and new addresses differ only
        // in the last segment.
        var oldPath = BuildLogicPrefix(LogicRoot.Variables, LogicSection.Variables, variable.FolderId);
        // If TagAddressing.Segment yields the same text for both names, the pair is dropped and
        // the operation carries no address rewrites.
        var addresses = ZipAddressReplacements(new[] { oldPath + TagAddressing.Segment(oldName) },
            new[] { oldPath + TagAddressing.Segment(newName) });
        // Rollback saves the oldName captured before any change, not a value re-read later.
        return new RenameOperation(oldName, newName, addresses, Array.Empty<TagRenameRule>(), Array.Empty<string>(),
            cancellation => SaveVariableNameAsync(id, newName, cancellation),
            cancellation => SaveVariableNameAsync(id, oldName, cancellation));
    }

    /// <summary>
    /// Mirrors BuildVariableOperation but checks the alarm list, uses alarm validation, and uses
    /// the Alarms root.
    /// </summary>
    private RenameOperation BuildAlarmOperation(Guid id, string newName)
    {
        var alarm = logicRuntime.Alarms.FirstOrDefault(item => item.Id == id)
            ?? throw CreateNotFoundException(ConfigurationRenameKind.Alarm);
        var oldName = alarm.Name;
        var candidate = alarm.CreateDetachedCopy();
        candidate.Name = newName;
        ValidationRules.ValidateAlarmName(candidate, logicRuntime.Alarms, logicRuntime.Folders);
        var oldPath = BuildLogicPrefix(LogicRoot.Alarms, LogicSection.Alarms, alarm.FolderId);
        var addresses = ZipAddressReplacements(new[] { oldPath + TagAddressing.Segment(oldName) },
            new[] { oldPath + TagAddressing.Segment(newName) });
        return new RenameOperation(oldName, newName, addresses, Array.Empty<TagRenameRule>(), Array.Empty<string>(),
            cancellation => SaveAlarmNameAsync(id, newName, cancellation),
            cancellation => SaveAlarmNameAsync(id, oldName, cancellation));
    }

    /// <summary>
    /// Only Image, Icon and Color have folder names. Any other kind is refused with
    /// FolderSectionMismatch and the kind's name.
    /// </summary>
    private static string GetAssetFolderName(UserAssetKind kind) => kind switch
    {
        UserAssetKind.Image => "Images",
        UserAssetKind.Icon => "Icons",
        UserAssetKind.Color => "Colors",
        _ => throw ValidationRules.CreateException(ConfigurationNameRefusalReason.FolderSectionMismatch, kind.ToString())
    };

    /// <summary>
    /// Folder segments are joined with dots under the root's enum name. For example, segments Line1
    /// and Pumps under root Variables give "Variables.Line1.Pumps.". With no segments the result is
    /// "Variables.". The trailing dot lets a name segment be appended directly.
    /// </summary>
    private string BuildLogicPrefix(LogicRoot root, LogicSection section, Guid? folderId)
    {
        var segments = LogicFolderPath.Segments(logicRuntime.Folders, folderId);
        if (segments.Count != 0)
            return $"{root}.{string.Join('.', segments)}.";
        return $"{root}.";
    }

    /// <summary>
    /// Refusal reason TargetGone, with the kind's name as detail.
    /// </summary>
    private static ConfigurationNameException CreateNotFoundException(ConfigurationRenameKind kind) =>
        ValidationRules.CreateException(ConfigurationNameRefusalReason.TargetGone, kind.ToString());

    /// <summary>
    /// Pairs are matched by position, and Zip stops at the shorter list. Pairs that are equal under
    /// ordinal comparison are removed, but a case-only change such as "a.pump" to "a.Pump" is kept
    /// as a rule.
    /// </summary>
    private static IReadOnlyList<TagRenameRule> ZipAddressReplacements(IReadOnlyList<string> oldAddresses,
        IReadOnlyList<string> newAddresses) =>
        oldAddresses.Zip(newAddresses)
            .Where(static pair => !string.Equals(pair.First, pair.Second, StringComparison.Ordinal))
            .Select(static pair => new TagRenameRule(pair.First, pair.Second))
            .ToArray();

    /// <summary>
    /// Any exception from restore is wrapped with the item name and collected rather than rethrown,
    /// so later restores can still be attempted and the caller sees every failure.
    /// </summary>
    private static void TryRollback(Action restore, string itemName, ICollection<Exception> errors)
    {
        try
        {
            restore();
        }
        catch (Exception exception)
        {
            errors.Add(new InvalidOperationException("Could not restore " + itemName + ".", exception));
        }
    }

    /// <summary>
    /// Lists declared folders in the connector-devices area keyed by the driver kind's name. It
    /// passes default, so this listing cannot be cancelled.
    /// </summary>
    private Task<IReadOnlyList<string>> ListDeviceFolderPathsAsync(Device device) =>
        declaredFolders.ListAsync(DeclaredFolderArea.ConnectorDevices, device.DriverKind.ToString(), default);

    /// <summary>
    /// Yields exactly two keys under the unit address. For a unit address U and the field Owner,
    /// they are "U.LastRun.Metadata.Owner" and "U.Procedure.Metadata.Owner".
    /// </summary>
    private static string[] GetTagKeys(ProcessModel model, Unit unit, string fieldName)
    {
        var unitAddress = ProcessTagAddresses.UnitAddress(model, unit);
        return
        [
            $"{unitAddress}.LastRun.Metadata.{fieldName}",
            $"{unitAddress}.Procedure.Metadata.{fieldName}"
        ];
    }

    /// <summary>
    /// The unit's name is passed through TagAddressing.Segment before it goes into the evaluation
    /// address. The suffix is then joined with a single dot.
    /// </summary>
    private static string BuildUnitAddress(ProcessModel model, Unit unit, string evaluationName, string suffix) =>
        ProcessTagAddresses.EvaluationAddress(model, TagAddressing.Segment(unit.Name), evaluationName) + "." + suffix;

    /// <summary>
    /// Tag key replacements and old tag keys are always empty here. Staging mutation is required
    /// either when asked for or whenever a staged metadata rename is supplied.
    /// </summary>
    private static RenameOperation CreateOperation(string oldName, string newName,
        IReadOnlyList<TagRenameRule> addressReplacements, IReadOnlyList<Guid> processUnitIds,
        Func<CancellationToken, Task> apply, Func<CancellationToken, Task> rollback,
        int internalReferenceCount = 0, MetadataRenameStage? stagedMetadataRename = null,
        bool requiresStagingMutation = false) =>
        new(oldName, newName, addressReplacements, Array.Empty<TagRenameRule>(), Array.Empty<string>(),
            processUnitIds, internalReferenceCount, stagedMetadataRename,
            requiresStagingMutation || stagedMetadataRename is not null, apply, rollback);

    /// <summary>
    /// Holds a planned rename: the names, the rewrites it implies, and the two callbacks. Its
    /// fields are readonly, and Apply and Rollback only invoke the stored delegates.
    /// </summary>
    private sealed class RenameOperation
    {
        private readonly Func<CancellationToken, Task> applyCallback;
        private readonly Func<CancellationToken, Task> rollbackCallback;
        private readonly string oldName;
        private readonly string newName;
        private readonly IReadOnlyList<TagRenameRule> addressReplacements;
        private readonly IReadOnlyList<TagRenameRule> tagKeyReplacements;
        private readonly IReadOnlyList<string> oldTagKeys;
        private readonly IReadOnlyList<Guid> processUnitIds;
        private readonly int internalReferenceCount;
        private readonly MetadataRenameStage? stagedMetadataRename;
        private readonly bool requiresStagingMutation;

        /// <summary>
        /// Default overload: no process unit ids, zero internal references, no staged metadata, and
        /// no staging mutation.
        /// </summary>
        public RenameOperation(string oldName, string newName, IReadOnlyList<TagRenameRule> addressReplacements,
            IReadOnlyList<TagRenameRule> tagKeyReplacements, IReadOnlyList<string> oldTagKeys,
            Func<CancellationToken, Task> apply, Func<CancellationToken, Task> rollback)
            : this(oldName, newName, addressReplacements, tagKeyReplacements, oldTagKeys,
                Array.Empty<Guid>(), 0, null, false, apply, rollback)
        {
        }

        public RenameOperation(string oldName, string newName, IReadOnlyList<TagRenameRule> addressReplacements,
            IReadOnlyList<TagRenameRule> tagKeyReplacements, IReadOnlyList<string> oldTagKeys,
            IReadOnlyList<Guid> processUnitIds, int internalReferenceCount,
            MetadataRenameStage? stagedMetadataRename, bool requiresStagingMutation,
            Func<CancellationToken, Task> apply, Func<CancellationToken, Task> rollback)
        {
            this.oldName = oldName;
            this.newName = newName;
            this.addressReplacements = addressReplacements;
            this.tagKeyReplacements = tagKeyReplacements;
            this.oldTagKeys = oldTagKeys;
            this.processUnitIds = processUnitIds;
            this.internalReferenceCount = internalReferenceCount;
            this.stagedMetadataRename = stagedMetadataRename;
            this.requiresStagingMutation = requiresStagingMutation;
            applyCallback = apply;
            rollbackCallback = rollback;
        }

        private string OldName => oldName;

        private string NewName => newName;

        /// <summary>
        /// Uses ordinal comparison, so a case-only rename such as "pump" to "Pump" counts as a
        /// label change.
        /// </summary>
        public bool LabelChanges => !string.Equals(OldName, NewName, StringComparison.Ordinal);

        /// <summary>
        /// True when any address or tag key rewrite exists or internal references are counted. A
        /// label change whose addresses come out equal can therefore leave this false.
        /// </summary>
        public bool IdentityChanges =>
            AddressReplacements.Count > 0 || TagKeyReplacements.Count > 0 || InternalReferenceCount > 0;

        public IReadOnlyList<TagRenameRule> AddressReplacements => addressReplacements;

        public IReadOnlyList<TagRenameRule> TagKeyReplacements => tagKeyReplacements;

        public IReadOnlyList<string> OldTagKeys => oldTagKeys;

        public IReadOnlyList<Guid> ProcessUnitIds => processUnitIds;

        public int InternalReferenceCount => internalReferenceCount;

        public MetadataRenameStage? StagedMetadataRename => stagedMetadataRename;

        public bool RequiresStagingMutation => requiresStagingMutation;

        /// <summary>
        /// Each call invokes the callback again. Nothing here tracks whether Apply or Rollback has
        /// already run.
        /// </summary>
        public Task Apply(CancellationToken cancellationToken) => applyCallback(cancellationToken);

        public Task Rollback(CancellationToken cancellationToken) => rollbackCallback(cancellationToken);
    }
}
