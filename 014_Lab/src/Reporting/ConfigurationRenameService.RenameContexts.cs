/*
 * Previews and applies renames of configuration objects and provides helpers for undoing them.
 * PreviewAsync builds a rename operation and adds up the references it would touch, while
 * RefileDeviceAsyncCore builds and applies a refile operation under the service's rename lock.
 * RollbackAsync runs one restore step and collects its failure instead of throwing. The nested
 * context classes hold the data for a single channel, metadata field, evaluation or criterion
 * rename. They derive per-unit tag addresses from that data and save the affected process model
 * through the owning service's processService.
 */
namespace Reporting;

internal sealed partial class ConfigurationRenameService
    : Lab.Desktop.Domain.Features.Configuration.Abstractions.IConfigurationRenameService
{
    /// <summary>
    /// Computes the operation and its impact without changing model or tags.
    /// </summary>
    /// <param name="kind">Configuration kind.</param>
    /// <param name="id">Object identifier.</param>
    /// <param name="newName">Candidate display name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Preview.</returns>
    public async System.Threading.Tasks.Task<Lab.Desktop.Domain.Features.Configuration.ConfigurationRenamePreview> PreviewAsync(
        Lab.Desktop.Domain.Features.Configuration.Primitives.ConfigurationRenameKind kind,
        System.Guid id,
        string newName,
        System.Threading.CancellationToken cancellationToken)
    {
        // The operation is only built here. Its replacement lists feed the two counting queries
        // below, and its flags decide the preview's result.
        var preliminary = await this.BuildRenameOperationAsync(kind, id, newName, cancellationToken);
        // When the label stays the same, the preview is zero references and no identity change,
        // and neither the project references nor the bindings are queried.
        if (!preliminary.LabelChanges)
        {
            return new Lab.Desktop.Domain.Features.Configuration.ConfigurationRenamePreview(
                0,
                false);
        }

        // Only the Count of the planned rewrite is used. The plan is computed from the address
        // replacements and is not applied in this method.
        var publishedReferences = await this.projectReferences.PlanRewriteAsync(
            preliminary.AddressReplacements,
            cancellationToken);
        // Visualization bindings are counted by tag key rather than by address, so they use the
        // operation's separate TagKeyReplacements list.
        var visualizationReferences = await BindingRenamePlan.CountAffectedAsync(
            this.processService,
            preliminary.TagKeyReplacements,
            cancellationToken);
        // The total adds the three independent counts. For example, 2 published references, 3
        // bindings and 1 internal reference give 6. The second argument passes the identity flag
        // through unchanged.
        return new Lab.Desktop.Domain.Features.Configuration.ConfigurationRenamePreview(
            publishedReferences.Count +
                visualizationReferences +
                preliminary.InternalReferenceCount,
            preliminary.IdentityChanges);
    }

    /// <summary>
    /// Builds the refile operation and applies it while holding the rename lock.
    /// </summary>
    /// <param name="id">Object identifier.</param>
    /// <param name="newName">New name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Number of updated references.</returns>
    private async System.Threading.Tasks.Task<int> RefileDeviceAsyncCore(
        System.Guid id,
        string newName,
        System.Threading.CancellationToken cancellationToken)
    {
        // The lock is acquired before the try block. If waiting is cancelled, WaitAsync throws
        // before the lock is held, and the finally block does not release a lock that was never
        // taken.
        await this.renameLock.WaitAsync(cancellationToken);
        try
        {
            // Building inside the lock means no other caller holding renameLock can change state
            // between this build and the apply below.
            var prepared = await this.BuildRefileOperationAsync(id, newName, cancellationToken);
            if (!prepared.LabelChanges)
            {
                // An unchanged label returns 0 without applying anything. The lock is still
                // released by the finally block.
                return 0;
            }

            return await this.ApplyOperationAsync(prepared, cancellationToken);
        }
        finally
        {
            // Runs on every exit path, including the early return and any exception from building
            // or applying.
            this.renameLock.Release();
        }
    }

    /// <summary>
    /// Runs a restore step and records its failure instead of throwing.
    /// </summary>
    /// <param name="restore">Restore step.</param>
    /// <param name="itemName">Restored item, used in the error message.</param>
    /// <param name="errors">Collected restore errors.</param>
    /// <returns>Completion.</returns>
    private static async System.Threading.Tasks.Task RollbackAsync(
        System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> restore,
        string itemName,
        System.Collections.Generic.ICollection<System.Exception> errors)
    {
        try
        {
            // CancellationToken.None is passed so that the restore step runs even when the
            // caller's token is already cancelled, which is commonly why a rollback is happening.
            await restore(System.Threading.CancellationToken.None);
        }
        catch (System.Exception exception)
        {
            // The original exception is kept as the inner exception, and the item name identifies
            // which restore failed. Callers can run several RollbackAsync steps and inspect all
            // collected errors afterwards.
            errors.Add(new System.InvalidOperationException("Could not restore " + itemName + ".", exception));
        }
    }

    private sealed partial class ChannelRenameClosure
    {
        internal async System.Threading.Tasks.Task SaveChannelRenameAsync(System.Threading.CancellationToken cancellationToken)
        {
            // The channel name and every occurrence condition are changed in memory before saving,
            // so the save below persists them together.
            this.Channel.Name = this.RewriteTarget;
            foreach (var pair in this.Occurrences)
            {
                pair.Occurrence.Condition = pair.Rewritten;
            }

            // With no rewritten occurrences, a plain model save is enough. Otherwise the save also
            // receives ReferenceMap so that the reference rewrite goes through the same call.
            if (this.Occurrences.Length == 0)
            {
                await this.Owner.processService.SaveModelAsync(this.Model, cancellationToken);
            }
            else
            {
                await this.Owner.processService.SaveModelReferenceRewriteAsync(
                    this.Model,
                    this.ReferenceMap,
                    cancellationToken);
            }
        }
    }

    /// <summary>
    /// Holds the state of one metadata field rename. RenameFieldAsync saves Model, and
    /// SaveProcessModelAsync saves TargetModel, which can be a different model instance.
    /// </summary>
    private sealed class MetadataFieldRenameContext
    {
        public System.Guid FieldId;
        public string ProcessKey;
        public string NextKey;
        public string AltNextKey;
        public Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel Model;
        public Lab.Desktop.Domain.Features.Process.Definitions.MetadataField Field;
        public string FieldName;
        public ConfigurationRenameService Service;
        public Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel TargetModel;

        internal bool HasMetadataField(Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model)
        {
            // The field is matched by FieldId, so the check works on any model passed in, not just
            // on Model.
            return model.FindMetadataField(this.FieldId) is not null;
        }

        internal string BuildNextKey(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            // Example: with ProcessKey "P1", a Segment result of "S" for the unit name, and
            // NextKey "K", the result is "Process.P1.S.Next.K". BuildAltNextKey differs only in
            // using AltNextKey.
            return $"Process.{this.ProcessKey}.{Lab.Desktop.Domain.Components.Communication.Configuration.TagAddressing.Segment(unit.Name)}.Next.{this.NextKey}";
        }

        internal string BuildAltNextKey(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            return $"Process.{this.ProcessKey}.{Lab.Desktop.Domain.Components.Communication.Configuration.TagAddressing.Segment(unit.Name)}.Next.{this.AltNextKey}";
        }

        internal System.Collections.Generic.IEnumerable<string> GetNextTags(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            // Tag keys are looked up against this.Model, not against a model derived from the
            // unit.
            return ConfigurationRenameService.GetTagKeys(this.Model, unit, this.NextKey);
        }

        internal System.Collections.Generic.IEnumerable<string> GetAltNextTags(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            return ConfigurationRenameService.GetTagKeys(this.Model, unit, this.AltNextKey);
        }

        internal async System.Threading.Tasks.Task RenameFieldAsync(System.Threading.CancellationToken cancellationToken)
        {
            // The name is assigned before the save so that the persisted model carries the new
            // name.
            this.Field.Name = this.FieldName;
            await this.Service.processService.SaveModelAsync(this.Model, cancellationToken);
        }

        internal System.Threading.Tasks.Task SaveProcessModelAsync(System.Threading.CancellationToken cancellationToken)
        {
            return this.Service.processService.SaveModelAsync(this.TargetModel, cancellationToken);
        }
    }

    /// <summary>
    /// Holds the state of one evaluation rename. Pass and fail addresses differ only in the key
    /// passed to EvaluationAddress.
    /// </summary>
    private sealed class EvaluationRenameContext
    {
        public System.Guid EvaluationId;
        public Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel Model;
        public string PassKey;
        public string FailKey;
        public Lab.Desktop.Domain.Features.Process.Definitions.EvaluationDefinition Evaluation;
        public string EvaluationName;
        public ConfigurationRenameService Service;
        public Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel TargetModel;

        internal bool HasEvaluation(Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model)
        {
            return model.FindEvaluation(this.EvaluationId) is not null;
        }

        internal string BuildPassTag(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            // The address is built from Model, the unit name's segment and PassKey. BuildFailTag
            // repeats this with FailKey.
            return global::Admission.ProcessTagAddresses.EvaluationAddress(
                this.Model,
                Lab.Desktop.Domain.Components.Communication.Configuration.TagAddressing.Segment(unit.Name),
                this.PassKey);
        }

        internal string BuildFailTag(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            return global::Admission.ProcessTagAddresses.EvaluationAddress(
                this.Model,
                Lab.Desktop.Domain.Components.Communication.Configuration.TagAddressing.Segment(unit.Name),
                this.FailKey);
        }

        internal async System.Threading.Tasks.Task RenameEvaluationAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Sets the new name and then saves Model. SaveEvaluationModelAsync saves TargetModel
            // instead.
            this.Evaluation.Name = this.EvaluationName;
            await this.Service.processService.SaveModelAsync(this.Model, cancellationToken);
        }

        internal System.Threading.Tasks.Task SaveEvaluationModelAsync(System.Threading.CancellationToken cancellationToken)
        {
            return this.Service.processService.SaveModelAsync(this.TargetModel, cancellationToken);
        }
    }

    /// <summary>
    /// Holds the state of one criterion rename. The matcher fields are filled on first use with
    /// ??=, so repeated Any calls reuse one delegate instead of creating a new one on each call.
    /// </summary>
    private sealed class CriterionRenameContext
    {
        public System.Guid CriterionId;
        public Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel Model;
        public string PrefixKey;
        public string PassKey;
        public string FailKey;
        public Lab.Desktop.Domain.Features.Process.Definitions.EvaluationCriterion Criterion;
        public string CriterionName;
        public ConfigurationRenameService Service;
        public Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel TargetModel;
        public System.Func<Lab.Desktop.Domain.Features.Process.Definitions.EvaluationCriterion, bool> CriterionMatcher;
        public System.Func<Lab.Desktop.Domain.Features.Process.Definitions.EvaluationDefinition, bool> DefinitionMatcher;
        public System.Func<Lab.Desktop.Domain.Features.Process.Definitions.EvaluationCriterion, bool> AltCriterionMatcher;

        internal bool ModelHasCriterion(Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel model)
        {
            // A model contains the criterion when any of its evaluations has a criterion whose Id
            // equals CriterionId. The check goes through DefinitionHasCriterion and then
            // MatchesCriterionId.
            return System.Linq.Enumerable.Any(
                model.Evaluations,
                this.DefinitionMatcher ??= this.DefinitionHasCriterion);
        }

        internal bool DefinitionHasCriterion(Lab.Desktop.Domain.Features.Process.Definitions.EvaluationDefinition definition)
        {
            return System.Linq.Enumerable.Any(
                definition.Criteria,
                this.CriterionMatcher ??= this.MatchesCriterionId);
        }

        /// <summary>
        /// MatchesCriterionId, MatchesCriterionIdAlt and MatchesCriterionIdThird all compare only
        /// the Id with CriterionId, so they give the same result for the same criterion.
        /// </summary>
        internal bool MatchesCriterionId(Lab.Desktop.Domain.Features.Process.Definitions.EvaluationCriterion criterion)
        {
            return criterion.Id == this.CriterionId;
        }

        internal bool DefinitionHasAltCriterion(Lab.Desktop.Domain.Features.Process.Definitions.EvaluationDefinition definition)
        {
            return System.Linq.Enumerable.Any(
                definition.Criteria,
                this.AltCriterionMatcher ??= this.MatchesCriterionIdAlt);
        }

        internal bool MatchesCriterionIdAlt(Lab.Desktop.Domain.Features.Process.Definitions.EvaluationCriterion criterion)
        {
            return criterion.Id == this.CriterionId;
        }

        internal bool MatchesCriterionIdThird(Lab.Desktop.Domain.Features.Process.Definitions.EvaluationCriterion criterion)
        {
            return criterion.Id == this.CriterionId;
        }

        internal string BuildCriterionPassTag(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            // Pass and fail addresses share Model and PrefixKey and differ only in the final key.
            return ConfigurationRenameService.BuildUnitAddress(this.Model, unit, this.PrefixKey, this.PassKey);
        }

        internal string BuildCriterionFailTag(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            return ConfigurationRenameService.BuildUnitAddress(this.Model, unit, this.PrefixKey, this.FailKey);
        }

        internal async System.Threading.Tasks.Task RenameCriterionAsync(System.Threading.CancellationToken cancellationToken)
        {
            // An empty name is stored as null rather than as an empty string. CriterionName must
            // not be null, because its Length is read here.
            this.Criterion.Name = this.CriterionName.Length > 0 ? this.CriterionName : null;
            await this.Service.processService.SaveModelAsync(this.Model, cancellationToken);
        }

        internal System.Threading.Tasks.Task SaveCriterionModelAsync(System.Threading.CancellationToken cancellationToken)
        {
            return this.Service.processService.SaveModelAsync(this.TargetModel, cancellationToken);
        }
    }

    /// <summary>
    /// Groups a model with its pass and fail tag keys so that UnitRenameContext can build both
    /// addresses from one shared object.
    /// </summary>
    private sealed class RenameScope
    {
        public Lab.Desktop.Domain.Features.Process.Definitions.ProcessModel Model;
        public string PassTag;
        public string FailTag;
    }

    /// <summary>
    /// PassTagSelector and FailTagSelector have the same signature as SelectPassTag and
    /// SelectFailTag.
    /// </summary>
    private sealed class UnitRenameContext
    {
        public string PrefixKey;
        public RenameScope Scope;
        public System.Func<Lab.Desktop.Domain.Features.Process.Definitions.Unit, string> PassTagSelector;
        public System.Func<Lab.Desktop.Domain.Features.Process.Definitions.Unit, string> FailTagSelector;

        internal string SelectPassTag(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            // Scope must be set before this is called, because both the model and the tag key are
            // read from it. SelectFailTag differs only in using FailTag.
            return ConfigurationRenameService.BuildUnitAddress(this.Scope.Model, unit, this.PrefixKey, this.Scope.PassTag);
        }

        internal string SelectFailTag(Lab.Desktop.Domain.Features.Process.Definitions.Unit unit)
        {
            return ConfigurationRenameService.BuildUnitAddress(this.Scope.Model, unit, this.PrefixKey, this.Scope.FailTag);
        }
    }
}
