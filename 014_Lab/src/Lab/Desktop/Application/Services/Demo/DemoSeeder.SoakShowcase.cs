/*
 * Builds one complete soak-test setup in memory, saves it, then drives a short live run against
 * it. The two variables are saved first. The model graph is then assembled from plain objects
 * whose ids come from RowIdFor numbers, except the templates, which reuse the Id of any stored
 * template with the same name. Templates, model and dashboard are saved before the run starts.
 * Failures during the run are only logged, so the saved setup and its ids are returned either way.
 */
namespace Lab.Desktop.Application.Services.Demo;

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;

public sealed partial class DemoSeeder
{
	/// <summary>
	/// Builds the soak-test showcase model — its channels, unit bindings, recipes, datalog, evaluation,
	/// occurrence, metadata fields, both label templates, the report template, a procedure wiring them
	/// together and the dashboard that watches it — saves it, and records a short sample run against it.
	/// </summary>
	private async Task<(DemoSeedIds, SampleRunReport?)> SeedSoakShowcaseAsync(CancellationToken cancellationToken)
	{
		// Memory variable that backs the Setpoint channel; its initial value is stored as the
		// string "60".
		var variable = new VariableDefinition
		{
			Id = FirstFixedId,
			Name = "Procedure setpoint",
			Kind = VariableKind.Memory,
			OutputType = ApplicationDataType.Real,
			InitialValue = "60",
			EngineeringUnit = "°C",
		};
		// Expression variable reading the simulated controller's process value. Its State() is
		// polled before the run starts.
		var temperatureVariable = new VariableDefinition
		{
			Id = SecondFixedId,
			Name = "Procedure temperature",
			Kind = VariableKind.Expression,
			OutputType = ApplicationDataType.Real,
			Expression = "Connector.Simulated.DemoController.ProcessValue.ValueToReal()",
			EngineeringUnit = "°C",
		};
		// Both variables are saved ahead of the model, whose channel bindings refer to them only
		// through the Id string in VariableKey.
		await variableService.SaveVariableAsync(variable, cancellationToken);
		await variableService.SaveVariableAsync(temperatureVariable, cancellationToken);

		var model = new ProcessModel
		{
			Id = RowIdFor(601),
			Name = "Temperature Test",
			Revision = "A",
			LabelStartPrinterQueue = "Demo label queue",
			LabelCompletionPrinterQueue = "Demo label queue",
			ReportCompletionPrinterQueue = "Demo report queue",
		};
		// Setpoint is write-only. Temperature leaves Role at its default, and Order 0 and 1 fix
		// the channel sequence.
		var setpoint = new ProcessChannel
		{
			Id = RowIdFor(605),
			ModelId = model.Id,
			Number = 1,
			Name = "Setpoint",
			Role = ChannelRole.WriteOnly,
			EngineeringUnit = "°C",
			Order = 0,
		};
		var temperature = new ProcessChannel
		{
			Id = RowIdFor(606),
			ModelId = model.Id,
			Number = 2,
			Name = "Temperature",
			EngineeringUnit = "°C",
			Order = 1,
		};
		model.Channels.Add(setpoint);
		model.Channels.Add(temperature);

		var unit = new Unit { Id = RowIdFor(602), ModelId = model.Id, Name = "Unit 1", Code = "U1" };
		// Each binding ties a channel to a variable for this unit. The key must be the variable Id
		// as text, matching the lookup by key during the run.
		unit.Bindings.Add(new ChannelBinding
		{
			Id = RowIdFor(603),
			ChannelId = setpoint.Id,
			UnitId = unit.Id,
			VariableKey = variable.Id.ToString(),
		});
		unit.Bindings.Add(new ChannelBinding
		{
			Id = RowIdFor(604),
			ChannelId = temperature.Id,
			UnitId = unit.Id,
			VariableKey = temperatureVariable.Id.ToString(),
		});
		model.Units.Add(unit);

		// This 60 °C recipe is the one the procedure points at. The one from BuildSoakRecipe is
		// only added to the model.
		var recipe = new Recipe { Id = RowIdFor(611), ModelId = model.Id, Name = "Soak at 60 °C" };
		recipe.Setpoints.Add(new RecipeSetpoint
		{
			Id = RowIdFor(613),
			RecipeId = recipe.Id,
			ChannelId = setpoint.Id,
			Value = "60",
		});
		model.Recipes.Add(recipe);
		model.Recipes.Add(BuildSoakRecipe(model, setpoint));

		// Logs the temperature channel only, every 500 ms.
		var datalog = new Datalog { Id = RowIdFor(631), ModelId = model.Id, Name = "Soak datalog", IntervalMs = 500 };
		datalog.Channels.Add(new DatalogChannel { Id = RowIdFor(632), DatalogId = datalog.Id, ChannelId = temperature.Id });
		model.Datalogs.Add(datalog);

		// One critical criterion checks temperature against a fixed band from 5 to 45 over a time
		// window.
		var evaluation = new EvaluationDefinition { Id = RowIdFor(641), ModelId = model.Id, Name = "Soak acceptance" };
		evaluation.Criteria.Add(new EvaluationCriterion
		{
			Id = RowIdFor(642),
			EvaluationId = evaluation.Id,
			Name = "Temperature envelope",
			ChannelId = temperature.Id,
			Anchor = EvaluationAnchorKind.TimeWindow,
			Mode = CriterionMode.Point,
			LimitKind = CriterionLimitKind.FixedBand,
			Min = 5,
			Max = 45,
			Severity = CriterionSeverity.Critical,
			Order = 0,
		});
		model.Evaluations.Add(evaluation);

		// The condition names the channel as Channels.Temperature, so it depends on the channel
		// keeping the Name "Temperature".
		var timingOccurrence = new OccurrenceDefinition
		{
			Id = RowIdFor(643),
			ModelId = model.Id,
			Name = "Temperature signal observed",
			Message = "The procedure received a valid positive temperature sample.",
			Condition = "Channels.Temperature > 0",
			Severity = OccurrenceSeverity.Info,
			ArmedMode = OccurrenceArmedMode.Always,
		};
		model.Occurrences.Add(timingOccurrence);

		// Both fields are required, and Batch is numeric. StartRunAsync later receives values for
		// both, keyed by these Name strings.
		var serialField = new MetadataField { Id = RowIdFor(651), ModelId = model.Id, Name = "Serial", Required = true, Order = 0 };
		var batchField = new MetadataField { Id = RowIdFor(652), ModelId = model.Id, Name = "Batch", Kind = MetadataFieldKind.Numeric, Required = true, Order = 1 };
		model.MetadataFields.Add(serialField);
		model.MetadataFields.Add(batchField);

		// Reuses the Id of a stored template named "Soak test report", or takes a fresh Guid when
		// there is none.
		var reportTemplateId = (await reportTemplateService.GetTemplatesAsync(cancellationToken))
			.FirstOrDefault(template => template.Name == "Soak test report")?.Id;
		var report = new ReportTemplate
		{
			Id = reportTemplateId ?? Guid.NewGuid(),
			Name = "Soak test report",
			Title = "Soak test report",
		};
		// Fetched once and searched by name for both label templates below.
		var labelTemplates_ = await labelService.GetTemplatesAsync(cancellationToken);
		// ZPL label printed at run start. ^CI28 selects UTF-8, and ^PW812^LL0406 gives 812 by 406
		// dots, which is 4×2 in at 203 dpi. Each {{NAME}} token is filled from a label mapping.
		var identificationLabel = new LabelTemplate
		{
			Id = FindTemplateId(labelTemplates_, "Unit identification · 4×2 in (ZPL)"),
			Name = "Unit identification · 4×2 in (ZPL)",
			SourceFileName = "unit-identification-4x2.zpl",
			Commands = JoinLinesToUtf8(
			[
				"^XA",
				"^CI28",
				"^PW812^LL0406",
				"^FO32,24^A0N,44,44^FD{{MODEL}} rev {{REVISION}}^FS",
				"^FO32,80^A0N,30,30^FD{{UNIT}} · {{PROCEDURE}}^FS",
				"^FO32,124^A0N,34,34^FDSerial {{SERIAL}}^FS",
				"^FO32,168^BY3^BCN,96,Y,N,N^FD{{SERIAL}}^FS",
				"^FO32,300^A0N,24,24^FDStarted {{STARTED}}^FS",
				"^FO32,332^A0N,20,20^FDRun {{RUN_ID}}^FS",
				"^XZ",
			]),
		};
		// Completion label. Its tokens VERDICT, SERIAL, BATCH, UNIT, STATE, FINISHED and DURATION
		// match the mapping names given to the confirmation command.
		var confirmationLabel = new LabelTemplate
		{
			Id = FindTemplateId(labelTemplates_, "Test result · 4×2 in (ZPL)"),
			Name = "Test result · 4×2 in (ZPL)",
			SourceFileName = "test-result-4x2.zpl",
			Commands = JoinLinesToUtf8(
			[
				"^XA",
				"^CI28",
				"^PW812^LL0406",
				"^FO32,24^A0N,56,56^FD{{VERDICT}}^FS",
				"^FO32,96^A0N,34,34^FDSerial {{SERIAL}}^FS",
				"^FO32,140^A0N,28,28^FDBatch {{BATCH}} · {{UNIT}}^FS",
				"^FO32,184^A0N,28,28^FDState {{STATE}}^FS",
				"^FO32,224^A0N,28,28^FDFinished {{FINISHED}}^FS",
				"^FO32,264^A0N,28,28^FDElapsed {{DURATION}} s^FS",
				"^XZ",
			]),
		};

		// Ties the recipe, datalog and evaluation into one instant-mode procedure, with output
		// counted per completed run.
		var procedure = new Procedure
		{
			Id = RowIdFor(661),
			ModelId = model.Id,
			Name = "Soak test",
			Code = "SOAK",
			Mode = ProcessMode.Instant,
			RecipeId = recipe.Id,
			DatalogId = datalog.Id,
			EvaluationId = evaluation.Id,
			ProductiveOutputMode = ProductiveOutputMode.PerCompletedRun,
			ProductiveOutputUnit = "assemblies",
			ReferenceOutputRate = 60,
		};
		// Join rows attach model-level metadata fields and the occurrence to this procedure.
		procedure.MetadataFields.Add(new ProcedureMetadataField { Id = RowIdFor(653), ProcedureId = procedure.Id, MetadataFieldId = serialField.Id });
		procedure.MetadataFields.Add(new ProcedureMetadataField { Id = RowIdFor(654), ProcedureId = procedure.Id, MetadataFieldId = batchField.Id });
		procedure.Occurrences.Add(new ProcedureOccurrence { Id = RowIdFor(644), ProcedureId = procedure.Id, OccurrenceId = timingOccurrence.Id });
		var identificationAction = new ProcessAction { Id = RowIdFor(671), ModelId = model.Id, Name = "Unit identification", Order = 0 };
		// Prints the identification label on Start. Its mappings come from BuildLabelMappings for
		// the serial field, the same call reused for the historical artifact after the run.
		var identificationCommand = new ProcessActionCommand
		{
			Id = RowIdFor(673),
			ActionId = identificationAction.Id,
			Order = 0,
			Trigger = ProcessActionTrigger.Start,
			LabelTemplateId = identificationLabel.Id,
		};
		AssignMappingIds(identificationCommand, 662, 668, BuildLabelMappings(serialField.Id));
		identificationAction.Commands.Add(identificationCommand);
		var reportAction = new ProcessAction { Id = RowIdFor(672), ModelId = model.Id, Name = "Soak test paperwork", Order = 1 };
		// VerdictFilter All lets the result label print for any verdict.
		var confirmationCommand = new ProcessActionCommand
		{
			Id = RowIdFor(674),
			ActionId = reportAction.Id,
			Order = 0,
			Trigger = ProcessActionTrigger.Completion,
			LabelTemplateId = confirmationLabel.Id,
			VerdictFilter = RunVerdictFilter.All,
		};
		AssignMappingIds(
			confirmationCommand,
			684,
			690,
			[
				BuildLabelMapping("VERDICT", LabelFieldSourceKind.RunVerdict, null, null),
				BuildLabelMapping("SERIAL", LabelFieldSourceKind.Metadata, serialField.Id, null),
				BuildLabelMapping("BATCH", LabelFieldSourceKind.Metadata, batchField.Id, 0),
				BuildLabelMapping("UNIT", LabelFieldSourceKind.UnitName, null, null),
				BuildLabelMapping("STATE", LabelFieldSourceKind.RunState, null, null),
				BuildLabelMapping("FINISHED", LabelFieldSourceKind.RunFinishedAt, null, null),
				BuildLabelMapping("DURATION", LabelFieldSourceKind.RunDuration, null, 1),
			]);
		reportAction.Commands.Add(confirmationCommand);
		// Order 1 places the report after the label within the same completion action. AutoPrint
		// is what WaitForAutoReportAsync waits on after the run stops.
		reportAction.Commands.Add(new ProcessActionCommand
		{
			Id = RowIdFor(675),
			ActionId = reportAction.Id,
			Order = 1,
			Kind = ProcessActionKind.Report,
			Trigger = ProcessActionTrigger.Completion,
			ReportTemplateId = report.Id,
			AutoPrint = true,
		});
		model.Actions.Add(identificationAction);
		model.Actions.Add(reportAction);
		procedure.Actions.Add(new ProcedureAction { Id = RowIdFor(676), ProcedureId = procedure.Id, ActionId = identificationAction.Id });
		procedure.Actions.Add(new ProcedureAction { Id = RowIdFor(677), ProcedureId = procedure.Id, ActionId = reportAction.Id });
		model.Procedures.Add(procedure);

		// The Operate view refers to the dashboard only by Id, so the dashboard is built first.
		var dashboard = BuildSoakDashboard(model, temperature);
		model.Views.Add(BuildOperateView(model.Id, dashboard.Id));

		// The report and label templates are saved before the model that refers to them by Id, and
		// the dashboard after it.
		await reportTemplateService.SaveTemplateAsync(report, cancellationToken);
		await labelService.SaveTemplateAsync(identificationLabel, cancellationToken);
		await labelService.SaveTemplateAsync(confirmationLabel, cancellationToken);
		await processService.SaveModelAsync(model, cancellationToken);
		await dashboardService.SaveDashboardAsync(dashboard, cancellationToken);
		// Stays null unless the run gets through the auto-report wait.
		SampleRunReport? artifacts = null;

		try
		{
			// Give the bridge a moment to publish a good temperature, so the showcase run records something.
			var deadline = DateTime.UtcNow.AddSeconds(5);
			// Polls every 200 ms for up to 5 s, about 25 checks. A variable that is not resolved
			// yet counts as not ready.
			while (logicRuntime.ResolveVariableByKey(temperatureVariable.Id.ToString())?.State() != true && DateTime.UtcNow < deadline)
			{
				await Task.Delay(200, cancellationToken);
			}
			// The run goes ahead even without a good reading; only a warning is logged.
			if (logicRuntime.ResolveVariableByKey(temperatureVariable.Id.ToString())?.State() != true)
			{
				AppLog.For(LogSource.App).Warning("Demo sample run starting without a good temperature reading; the recording may come out empty");
			}

			// Metadata is keyed by field Name with ordinal comparison. Batch is passed as the text
			// "24" even though the field is numeric.
			var run = await processService.StartRunAsync(
				procedure.Id,
				unit.Id,
				new Dictionary<string, string>(StringComparer.Ordinal)
				{
					[serialField.Name] = "SN-2026-0142",
					[batchField.Name] = "24",
				},
				null,
				cancellationToken);
			await processService.AddCommentAsync(run, "Fixture seated; soak running.", null, cancellationToken);

			// The detached sampling worker records a few samples a second; let it gather a handful
			// before the run is stopped.
			var collectUntil = DateTime.UtcNow.AddSeconds(8);
			// Polls every 250 ms until at least 4 acquisitions exist or 8 s pass, whichever comes
			// first.
			while ((await processService.GetAcquisitionsAsync(run, cancellationToken)).Count < 4 && DateTime.UtcNow < collectUntil)
			{
				await Task.Delay(250, cancellationToken);
			}

			// The run is stopped before waiting for its completion report, and only then is the
			// SampleRunReport built.
			await processService.StopRunAsync(run.Id, null, cancellationToken);
			await processService.WaitForAutoReportAsync(run.Id, cancellationToken);
			artifacts = new SampleRunReport(run, report);

			// Stores a duration of 64 s for the run, independent of how long it actually ran.
			await RecordDurationAsync(run.Id, TimeSpan.FromSeconds(64), cancellationToken);
			var samples = await processService.GetAcquisitionsAsync(run, cancellationToken);
			if (samples.Count == 0)
			{
				AppLog.For(LogSource.App).Warning("Demo sample run recorded zero samples");
			}
			await processService.AddCommentAsync(run, "Sample retained for the reference shelf.", null, cancellationToken);
			if (samples.Count > 0)
			{
				// Picks the middle sample for the annotation. With 5 samples, 5 / 2 is 2, so the
				// third sample's timestamp is used.
				var midRun = samples[samples.Count / 2];
				await processService.AddAnnotationAsync(run, midRun.Timestamp, "Mid-run check", cancellationToken);
			}

			// Regenerates the start label for the finished run using the same serial mapping as
			// the Start command.
			await labelService.GenerateHistoricalArtifactAsync(
				run,
				identificationLabel.Id,
				BuildLabelMappings(serialField.Id),
				cancellationToken);
		}
		catch (Exception exception)
		{
			// Every exception is caught here, including cancellation during the delays. A failure
			// after the auto-report wait still leaves artifacts set.
			AppLog.For(LogSource.App).Warning(exception, "Demo sample run could not record");
		}

		// Returns the seeded ids whether or not the sample run succeeded.
		return (BuildSeedIds(model, dashboard.Id), artifacts);
	}
}
