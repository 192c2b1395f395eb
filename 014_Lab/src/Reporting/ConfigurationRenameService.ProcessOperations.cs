/*
 * Builds rename operations for four kinds of process configuration item: evaluations, metadata
 * fields, whole process models and units. Each builder fetches every model and picks the first one
 * holding the target, or throws a not-found error. It then loads that model again by id, captures
 * the old name, validates the new one and derives tag address rewrite rules. The result bundles
 * the old and new names, the rules, the affected unit ids, and two delegates bound to a per-call
 * context object: one applies the name and one saves the loaded model. No name changes while the
 * operation is built; the listed model is changed only when the apply delegate runs.
 */
namespace Reporting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;

internal sealed partial class ConfigurationRenameService : IConfigurationRenameService
{
    /// <summary>
    /// The context object carries the ids, the new name and the service, so its methods can serve
    /// as the FirstOrDefault predicate, the per-unit tag builders and the two delegates handed to
    /// CreateOperation.
    /// </summary>
    private async Task<RenameOperation> BuildEvaluationOperationAsync(Guid evaluationId, string newName,
        CancellationToken cancellationToken)
    {
        var context = new EvaluationRenameContext
        {
            EvaluationId = evaluationId,
            EvaluationName = newName,
            Service = this
        };

        // The first model whose evaluations contain the id wins; if none does, the not-found
        // exception is thrown before anything is loaded.
        IReadOnlyList<ProcessModel> models = await this.processService.GetModelsAsync(cancellationToken);
        context.Model = models.FirstOrDefault(context.HasEvaluation)
            ?? throw CreateNotFoundException(ConfigurationRenameKind.ProcessEvaluation);
        context.Evaluation = context.Model.FindEvaluation(context.EvaluationId);
        // Loading happens before validation, so a rejected name still costs this load.
        context.TargetModel = await this.LoadProcessModelAsync(context.Model.Id, cancellationToken);

        string oldName = context.Evaluation.Name;
        ValidationRules.ValidateEvaluationName(context.Model, context.EvaluationId, context.EvaluationName);

        // PassKey is derived from the current evaluation and FailKey from the new name's segment;
        // the per-unit builders use them as the old and new parts of each unit's tag.
        context.PassKey = ProcessTagAddresses.DefinitionKey(context.Evaluation);
        context.FailKey = TagAddressing.Segment(context.EvaluationName);

        // Rewrites are produced only when looking up the pass key in the model returns this very
        // evaluation instance; if the key resolves to another evaluation or to none, the list is
        // empty. Old and new tags are built per unit in the same order, so ZipAddressReplacements
        // pairs them by position.
        IReadOnlyList<TagRenameRule> replacements =
            !ReferenceEquals(ProcessTagAddresses.FindEvaluation(context.Model, context.PassKey), context.Evaluation)
                ? Array.Empty<TagRenameRule>()
                : ZipAddressReplacements(
                    [.. context.Model.Units.Select(context.BuildPassTag)],
                    [.. context.Model.Units.Select(context.BuildFailTag)]);

        // Evaluations report no affected units and no metadata stage, unlike the field builder.
        return CreateOperation(
            oldName,
            context.EvaluationName,
            replacements,
            Array.Empty<Guid>(),
            context.RenameEvaluationAsync,
            context.SaveEvaluationModelAsync,
            0,
            null,
            false);
    }

    private async Task<RenameOperation> BuildMetadataFieldOperationAsync(Guid fieldId, string newName,
        CancellationToken cancellationToken)
    {
        var context = new MetadataFieldRenameContext
        {
            FieldId = fieldId,
            FieldName = newName,
            Service = this
        };

        IReadOnlyList<ProcessModel> models = await this.processService.GetModelsAsync(cancellationToken);
        context.Model = models.FirstOrDefault(context.HasMetadataField)
            ?? throw CreateNotFoundException(ConfigurationRenameKind.ProcessMetadata);
        context.Field = context.Model.FindMetadataField(context.FieldId);
        context.TargetModel = await this.LoadProcessModelAsync(context.Model.Id, cancellationToken);

        string oldName = context.Field.Name;
        ValidationRules.ValidateMetadataFieldName(context.Model, context.FieldId, context.FieldName);

        context.NextKey = TagAddressing.Segment(oldName);
        // A field whose old segment equals "Procedure", in any letter case, skips the sibling
        // check here and the per-unit next-key rewrites below.
        if (!string.Equals(context.NextKey, "Procedure", StringComparison.OrdinalIgnoreCase))
        {
            ValidationRules.ValidateSiblingName(
                context.FieldId,
                oldName,
                context.Model.MetadataFields.Select(field => (field.Id, field.Name)),
                "Metadata field");
        }

        // ProcessKey and AltNextKey feed the per-unit tag builders alongside NextKey.
        context.ProcessKey = TagAddressing.Segment(context.Model.Name);
        context.AltNextKey = TagAddressing.Segment(context.FieldName);

        IReadOnlyList<TagRenameRule> nextReplacements =
            !string.Equals(context.NextKey, "Procedure", StringComparison.OrdinalIgnoreCase)
                ? ZipAddressReplacements(
                    context.Model.Units.Select(context.BuildNextKey).ToArray(),
                    context.Model.Units.Select(context.BuildAltNextKey).ToArray())
                : Array.Empty<TagRenameRule>();

        // As with evaluations, procedure tag rewrites apply only when the old segment resolves
        // back to this same field instance. SelectMany lets each unit contribute several tags,
        // which are then paired by position.
        IReadOnlyList<TagRenameRule> procedureReplacements =
            !ReferenceEquals(ProcessTagAddresses.FindMetadataField(context.Model, context.NextKey), context.Field)
                ? Array.Empty<TagRenameRule>()
                : ZipAddressReplacements(
                    [.. context.Model.Units.SelectMany(context.GetNextTags)],
                    [.. context.Model.Units.SelectMany(context.GetAltNextTags)]);

        // Next-key rules come before procedure rules in the combined list.
        IReadOnlyList<TagRenameRule> replacements = [.. nextReplacements, .. procedureReplacements];

        // The stage lists every unit of the model, because metadata fields are held by the model
        // rather than by a single unit.
        var change = new MetadataRenameStage(
            context.Model.Units.Select(unit => unit.Id).ToArray(),
            oldName,
            context.FieldName);

        // All units of the model are reported as affected.
        return CreateOperation(
            oldName,
            context.FieldName,
            replacements,
            context.Model.Units.Select(unit => unit.Id).ToArray(),
            context.RenameFieldAsync,
            context.SaveProcessModelAsync,
            0,
            change,
            false);
    }

    private async Task<RenameOperation> BuildProcessModelOperationAsync(Guid modelId, string newName,
        CancellationToken cancellationToken)
    {
        var context = new ProcessModelRenameClosure
        {
            ModelId = modelId,
            NewName13 = newName,
            Owner = this
        };

        IReadOnlyList<ProcessModel> models = await this.processService.GetModelsAsync(cancellationToken);
        context.Model = models.FirstOrDefault(context.MatchesModelId)
            ?? throw CreateNotFoundException(ConfigurationRenameKind.ProcessModel);
        context.ModelToSave = await this.LoadProcessModelAsync(context.ModelId, cancellationToken);

        string oldName = context.Model.Name;
        // The new name is checked against every listed model, and the old name is then checked
        // against the (id, name) pairs of all models.
        ValidationRules.ValidateProcessModelName(context.ModelId, context.NewName13, models);

        string oldSegment = TagAddressing.Segment(oldName);
        ValidationRules.ValidateSiblingName(
            context.ModelId,
            oldName,
            models.Select(model => (model.Id, model.Name)),
            "Process model");

        // A single rule rewrites the model's address: if the old and new segments were Mixer and
        // Blender, Process.Mixer maps to Process.Blender.
        IReadOnlyList<TagRenameRule> replacements = ZipAddressReplacements(
            [$"Process.{oldSegment}"],
            [$"Process.{TagAddressing.Segment(context.NewName13)}"]);

        return CreateOperation(
            oldName,
            context.NewName13,
            replacements,
            context.Model.Units.Select(unit => unit.Id).ToArray(),
            context.SaveModelNameAsync,
            context.SaveModelAsync,
            0,
            null,
            false);
    }

    private async Task<RenameOperation> BuildUnitOperationAsync(Guid unitId, string newName,
        CancellationToken cancellationToken)
    {
        var context = new UnitRenameClosure
        {
            UnitId = unitId,
            NewName = newName,
            Owner = this
        };

        IReadOnlyList<ProcessModel> models = await this.processService.GetModelsAsync(cancellationToken);
        // The first model whose FindUnit returns the unit is taken.
        context.Model = models.FirstOrDefault(context.ContainsUnit)
            ?? throw CreateNotFoundException(ConfigurationRenameKind.ProcessUnit);
        context.Unit = context.Model.FindUnit(context.UnitId);
        context.ModelToSave = await this.LoadProcessModelAsync(context.Model.Id, cancellationToken);

        string oldName = context.Unit.Name;
        ValidationRules.ValidateUnitName(context.Model, context.UnitId, context.NewName);
        ValidationRules.ValidateSiblingName(
            context.UnitId,
            oldName,
            context.Model.Units.Select(unit => (unit.Id, unit.Name)),
            "Unit");

        string processSegment = TagAddressing.Segment(context.Model.Name);
        // Unit addresses nest under the model segment: with model segment Line and unit names
        // Pump1 and Pump2, the rule maps Process.Line.Pump1 to Process.Line.Pump2.
        IReadOnlyList<TagRenameRule> replacements = ZipAddressReplacements(
            [$"Process.{processSegment}.{TagAddressing.Segment(oldName)}"],
            [$"Process.{processSegment}.{TagAddressing.Segment(context.NewName)}"]);

        // Only the renamed unit is reported as affected.
        return CreateOperation(
            oldName,
            context.NewName,
            replacements,
            [context.UnitId],
            context.SaveUnitNameAsync,
            context.SaveUnitModelAsync,
            0,
            null,
            false);
    }

    /// <summary>The model a rename targets, as listed and as freshly loaded for the restore.</summary>
    private sealed class ProcessModelRenameClosure
    {
        /// <summary>
        /// The fields start as placeholders and are filled by the builder before the delegates are
        /// handed out; Owner gives the delegates access to the service's process service.
        /// </summary>
        public Guid ModelId;
        public string NewName13 = string.Empty;
        public ConfigurationRenameService Owner = null!;
        public ProcessModel Model = null!;
        public ProcessModel ModelToSave = null!;

        internal bool MatchesModelId(ProcessModel model) => model.Id == ModelId;

        /// <summary>
        /// Renames the model instance taken from the listed models, not ModelToSave, and then
        /// persists it; this runs only when the operation invokes the delegate.
        /// </summary>
        internal async Task SaveModelNameAsync(CancellationToken cancellationToken)
        {
            Model.Name = NewName13;
            await Owner.processService.SaveModelAsync(Model, cancellationToken);
        }

        /// <summary>
        /// Persists the model as it was loaded at build time, without the new name unless the load
        /// returned the same instance that the apply step changes.
        /// </summary>
        internal Task SaveModelAsync(CancellationToken cancellationToken) =>
            Owner.processService.SaveModelAsync(ModelToSave, cancellationToken);
    }

    /// <summary>The unit a rename targets and its model, as listed and as freshly loaded for the restore.</summary>
    private sealed class UnitRenameClosure
    {
        public Guid UnitId;
        public string NewName = string.Empty;
        public ConfigurationRenameService Owner = null!;
        public ProcessModel Model = null!;
        public Unit Unit = null!;
        public ProcessModel ModelToSave = null!;

        /// <summary>
        /// Serves as the FirstOrDefault predicate over all models.
        /// </summary>
        internal bool ContainsUnit(ProcessModel model) => model.FindUnit(UnitId) is not null;

        internal async Task SaveUnitNameAsync(CancellationToken cancellationToken)
        {
            // The unit is changed in place inside the listed model, which is then saved whole.
            Unit.Name = NewName;
            await Owner.processService.SaveModelAsync(Model, cancellationToken);
        }

        internal Task SaveUnitModelAsync(CancellationToken cancellationToken) =>
            Owner.processService.SaveModelAsync(ModelToSave, cancellationToken);
    }
}
