/*
 * Renames configuration entities one at a time and returns how many references were rewritten.
 * RenameAsyncCore takes a lock and builds a rename operation. It then holds tag and address leases
 * while ApplyOperationAsync runs, either directly or inside a staging mutation.
 * ApplyOperationAsync applies address rewrites, binding renames, staged metadata and the entity
 * rename in that order, and compensates in reverse when any step throws.
 * BuildUserAssetOperationAsync checks a user asset rename and produces an operation whose apply
 * and rollback call the asset service with the new and old names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;

namespace Reporting;

internal sealed partial class ConfigurationRenameService : IConfigurationRenameService
{
    private async Task<int> RenameAsyncCore(
        Lab.Desktop.Domain.Features.Configuration.Primitives.ConfigurationRenameKind configurationRenameKind,
        System.Guid guid,
        string newName,
        System.Threading.CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait throws without calling Release on a
        // lock that was never taken.
        await this.renameLock.WaitAsync(cancellationToken);
        try
        {
            var operation = await this.BuildRenameOperationAsync(
                configurationRenameKind,
                guid,
                newName,
                cancellationToken);
            // If the label does not change, there is nothing to rewrite, so 0 is returned before
            // any lease is taken.
            if (!operation.LabelChanges)
            {
                return 0;
            }

            var tagLease = await this.processService
                .AcquireTagRenameLeaseAsync(
                    operation.OldTagKeys,
                    cancellationToken);
            // The leases are nested, so the address lease is released before the tag lease, in
            // reverse order of acquisition.
            await using (tagLease)
            {
                var addressLease = await this.processService
                    .AcquireAddressRenameLeaseAsync(
                        operation.ProcessUnitIds,
                        cancellationToken);
                await using (addressLease)
                {
                    // Both branches yield the same count from ApplyOperationAsync; the staging
                    // console only wraps the call when the operation asks for it.
                    return operation.RequiresStagingMutation
                        ? await this.processRunConsole
                            .RunStagingMutationAsync(
                                () => this.ApplyOperationAsync(operation, cancellationToken),
                                cancellationToken)
                        : await this.ApplyOperationAsync(operation, cancellationToken);
                }
            }
        }
        finally
        {
            this.renameLock.Release();
        }
    }

    private async Task<Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel> LoadProcessModelAsync(
        System.Guid guid,
        System.Threading.CancellationToken cancellationToken)
    {
        var model = await this.processService
            .GetModelAsync(guid, cancellationToken);
        // A null model becomes a not-found error tagged with the ProcessModel kind.
        return model
            ?? throw CreateNotFoundException(
                ConfigurationRenameKind.ProcessModel);
    }

    private async Task<int> ApplyOperationAsync(
        RenameOperation operation,
        System.Threading.CancellationToken cancellationToken)
    {
        var configurationLease = await ((ILogicLifecycle)this.logicRuntime)
            .AcquireConfigurationMutationLeaseAsync(cancellationToken);
        await using (configurationLease)
        {
            // Both plans are built before anything is applied, so a failure while planning leaves
            // nothing to roll back.
            var addressPlan = await this.projectReferences.PlanRewriteAsync(
                operation.AddressReplacements,
                cancellationToken,
                null,
                true);
            var bindingPlan = await BindingRenamePlan.CreateAsync(
                this.processService,
                operation.TagKeyReplacements,
                cancellationToken);
            var textualReferenceMutation = StagedMetadataMutation.Create(
                this.processRunConsole,
                operation.StagedMetadataRename);
            // This flag becomes true just before operation.Apply, so the entity rename is rolled
            // back only when the failure came from that last step.
            var metadataStaged = false;
            try
            {
                await addressPlan.Apply(cancellationToken);
                await bindingPlan.ApplyAsync(cancellationToken);
                textualReferenceMutation.Apply();
                metadataStaged = true;
                await operation.Apply(cancellationToken);
            }
            catch (Exception ex)
            {
                // The rollback helpers are handed this list; once they have all run, its contents
                // decide which exception is thrown.
                var list = new List<Exception>();
                if (metadataStaged)
                {
                    await RollbackAsync(
                        operation.Rollback,
                        "renamed entity",
                        list);
                }

                // The remaining rollbacks run whichever apply step failed, undoing work in the
                // reverse order it was applied.
                TryRollback(textualReferenceMutation.Rollback, "staged metadata", list);
                await RollbackAsync(
                    bindingPlan.RollbackAsync,
                    "Process bindings",
                    list);
                await RollbackAsync(
                    addressPlan.Rollback,
                    "textual references",
                    list);
                // When compensation also failed, the original exception comes first in the
                // aggregate, followed by each rollback failure. Otherwise the bare throw rethrows
                // the original with its stack intact.
                if (list.Count > 0)
                {
                    throw new AggregateException(
                        "The rename failed and one or more compensating writes also failed.",
                        new Exception[1] { ex }.Concat(list));
                }

                throw;
            }

            // The total sums all three sources; for example, 3 address rewrites, 2 binding renames
            // and 1 internal reference return 6.
            return addressPlan.Count + bindingPlan.Count + operation.InternalReferenceCount;
        }
    }

    private async Task<RenameOperation> BuildUserAssetOperationAsync(
        UserAssetKind kind,
        System.Guid guid,
        string newName,
        System.Threading.CancellationToken cancellationToken)
    {
        var assetSegment = GetAssetFolderName(kind);
        var assets = await this.userAssetService
            .GetAllAsync(cancellationToken);
        // An unknown id is refused as TargetGone, and the refusal carries the requested kind's
        // name.
        var userAsset = assets.FirstOrDefault(
            (UserAsset item) => item.Id == guid)
                        ?? throw ValidationRules
                            .CreateException(ConfigurationNameRefusalReason.TargetGone,
                                kind.ToString(),
                                Array.Empty<object>());
        
        // A matching id with a different kind is refused, and both the requested kind and the
        // actual kind are reported.
        if (userAsset.Kind != kind)
        {
            throw ValidationRules.CreateException(ConfigurationNameRefusalReason.AssetKindMismatch,
                    kind.ToString(),
                    userAsset.Kind)
                ;
        }

        var oldName = userAsset.Name;
        // The new name is set on a detached copy rather than on userAsset, then validated against
        // the full asset list.
        var renamedCopy = userAsset.CreateDetachedCopy();
        renamedCopy.Name = newName;
        ValidationRules.ValidateUserAssetName(renamedCopy,
            assets);
        // There is exactly one replacement pair, mapping Assets.<segment>.<old name segment> to
        // the same prefix with the new name segment.
        var addressReplacements = ZipAddressReplacements(
            new SingleItemList<string>(
                string.Concat("Assets.", assetSegment,
                    ".",
                    TagAddressing.Segment(oldName))),
            new SingleItemList<string>(
                string.Concat("Assets.", assetSegment,
                    ".",
                    TagAddressing.Segment(newName))));
        // There are no tag rules and the string list is empty. Applying renames the asset to
        // newName, and rollback renames it back to the captured oldName.
        return new RenameOperation(oldName,
            newName,
            addressReplacements,
            Array.Empty<TagRenameRule>(),
            Array.Empty<string>(),
            token => this.userAssetService.RenameAsync(guid, newName, token),
            token => this.userAssetService.RenameAsync(guid, oldName, token));
    }
}
