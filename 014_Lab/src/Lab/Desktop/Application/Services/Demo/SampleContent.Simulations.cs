/*
 * Builds demo content for the partial SampleContent class. It makes SampleDefinition records that
 * pair a simulated device with logic, tutorial and dashboard delegates, and ProcessModel graphs
 * that link channels, units, datalogs, recipes, evaluations and procedures by Guid. Each device
 * builder adds tags whose address strings carry the simulated signal's parameters as a query. The
 * model builders bind each channel either to a scenario Guid or to a gateway key that names one of
 * those device tags. Child objects copy their parent's Id when they are created, so every parent
 * Id is set before its children are built.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Admission;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Reporting;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class SampleContent
{
    /// <summary>Builds the bottling line 2 process model: five channels bound to the simulated line, the lot datalog, the lot recipe, the acceptance criteria, the lot code metadata, the manual lot procedure and its view.</summary>
    private Task<ProcessModel> BuildBottlingProcessModel(CancellationToken cancellationToken)
    {
        // The recipe Id from BottlingLine2Tags also serves as the model Id, and every child below
        // copies it into ModelId.
        Guid modelId = SampleContent.BottlingLine2Tags.LotRecipeId;
        ProcessModel model = new()
        {
            Id = modelId,
            Name = "Bottling lot 350 ml",
            Revision = "C"
        };

        // All five channels share the leading 1, take ids from 511 to 515 and display orders from
        // 1 to 5. Only the lot target is WriteOnly; the other four are read back from the line.
        ProcessChannel channel = CreateChannel(1, 511, 1, "Line rate", "bottles/min", modelId, "#2F81F7", "Rate", ChannelRole.ReadOnly, ApplicationDataType.Real);
        ProcessChannel channel1 = CreateChannel(1, 512, 2, "Reject share", "%", modelId, "#F85149", "Share", ChannelRole.ReadOnly, ApplicationDataType.Real);
        ProcessChannel channel2 = CreateChannel(1, 513, 3, "Net weight", "g", modelId, "#F0883E", "Weight", ChannelRole.ReadOnly, ApplicationDataType.Real);
        ProcessChannel channel3 = CreateChannel(1, 514, 4, "Packed bottles", "bottles", modelId, "#3FB950", "Lot", ChannelRole.ReadOnly, ApplicationDataType.Integer);
        ProcessChannel channel4 = CreateChannel(1, 515, 5, "Lot target", "bottles", modelId, "#484F58", "Lot", ChannelRole.WriteOnly, ApplicationDataType.Integer);
        // The processChannel names alias the same objects as channel to channel4, so the criteria
        // below that use channel1.Id and channel2.Id point at the same channels as the bindings.
        ProcessChannel processChannel = channel;
        model.Channels.Add(processChannel);
        ProcessChannel processChannel1 = channel1;
        model.Channels.Add(processChannel1);
        ProcessChannel processChannel2 = channel2;
        model.Channels.Add(processChannel2);
        ProcessChannel processChannel3 = channel3;
        model.Channels.Add(processChannel3);
        ProcessChannel processChannel4 = channel4;
        model.Channels.Add(processChannel4);
        // The bindings below copy item.Id, so the unit's Id has to be set here in the initializer
        // before any binding is created.
        Unit item = new()
        {
            Id = SampleContent.BottlingLine2Tags.LotEvaluationId,
            ModelId = modelId,
            Name = "Line 2",
            Code = "L2"
        };

        // Each binding passes exactly one source: a scenario Guid from UnitIdFor in the fifth
        // argument or a gateway key in the sixth, with the other left null. ComputeSlotId(1, n)
        // uses the same n as the bound channel's display order.
        item.Bindings.Add(CreateChannelBinding(1, ComputeSlotId(1, 1), processChannel.Id, item.Id, SimulatedTags.ScenarioGuid(SampleContent.BottlingLine2Tags.UnitIdFor(314)), null));
        item.Bindings.Add(CreateChannelBinding(1, ComputeSlotId(1, 2), processChannel1.Id, item.Id, SimulatedTags.ScenarioGuid(SampleContent.BottlingLine2Tags.UnitIdFor(312)), null));
        // Net weight is the only channel here that is read through a gateway key, built from a
        // device name and a tag name instead of a scenario Guid.
        item.Bindings.Add(CreateChannelBinding(1, ComputeSlotId(1, 3), processChannel2.Id, item.Id, null, BuildGatewayKey("BottlingLine2", "CheckWeight")));
        item.Bindings.Add(CreateChannelBinding(1, ComputeSlotId(1, 4), processChannel3.Id, item.Id, SimulatedTags.ScenarioGuid(SampleContent.BottlingLine2Tags.UnitIdFor(315)), null));
        // The write-only lot target is bound like the read channels, to scenario unit 303, so the
        // recipe setpoint aimed at it has a destination on the line.
        item.Bindings.Add(CreateChannelBinding(1, ComputeSlotId(1, 5), processChannel4.Id, item.Id, SimulatedTags.ScenarioGuid(SampleContent.BottlingLine2Tags.UnitIdFor(303)), null));
        model.Units.Add(item);
        // The datalog samples every 500 ms and records four channels; the write-only lot target is
        // not among them.
        Datalog item1 = new()
        {
            Id = SimulatedTags.TagGuid(1, 531),
            ModelId = modelId,
            Name = "Lot datalog",
            IntervalMs = 500
        };
        // The last argument runs from 0 to 3 in the same order as the channels' display order.
        AddDatalogChannel(item1, 1, 532, processChannel.Id, 0);
        AddDatalogChannel(item1, 1, 533, processChannel1.Id, 1);
        AddDatalogChannel(item1, 1, 534, processChannel2.Id, 2);
        AddDatalogChannel(item1, 1, 535, processChannel3.Id, 3);
        model.Datalogs.Add(item1);
        // The recipe Id is set in the initializer because the setpoint below copies recipe.Id into
        // its RecipeId.
        Recipe recipe = new()
        {
            Id = SimulatedTags.TagGuid(1, 521),
            ModelId = modelId,
            Name = "Lot of 9600 bottles",
            Notes = "Nine thousand six hundred bottles of the 350 ml format, the standard lot the shift plans line 2 around."
        };

        // The only setpoint targets the write-only lot target channel. Its Value is the text
        // "9600", which matches the recipe name and the procedure's ProductiveOutputQuantity of
        // 9600.
        recipe.Setpoints.Add(new RecipeSetpoint
        {
            Id = SimulatedTags.TagGuid(1, 522),
            RecipeId = recipe.Id,
            ChannelId = processChannel4.Id,
            Value = "9600"
        });
        model.Recipes.Add(recipe);
        // The criteria receive this definition itself and the procedure later stores its Id, so it
        // is created before both.
        EvaluationDefinition evaluationDefinition = new()
        {
            Id = SimulatedTags.TagGuid(1, 541),
            ModelId = modelId,
            Name = "Lot acceptance"
        };
        // No lower bound: the reject share only warns above 5 %.
        evaluationDefinition.Criteria.Add(CreateCriterion(1, 542, evaluationDefinition, "Reject share under the shift limit", channel1.Id, 0, null, 5, CriterionMode.Window, CriterionSeverity.Minor, EvaluationAnchorKind.Run, 0, 0));
        // This criterion carries both bounds, 345 and 354, like the tensile load criterion.
        evaluationDefinition.Criteria.Add(CreateCriterion(1, 543, evaluationDefinition, "Net weight inside the 350 ml band", channel2.Id, 1, 345, 354, CriterionMode.Window, CriterionSeverity.Critical, EvaluationAnchorKind.Run, 0, 0));
        // The evaluation is added to the model before the procedure refers to it by EvaluationId.
        model.Evaluations.Add(evaluationDefinition);
        // The lot code field is marked Required, while the tensile Serial field leaves Required
        // unset.
        MetadataField metadataField = new()
        {
            Id = SimulatedTags.TagGuid(1, 527),
            ModelId = modelId,
            Name = "Lot code",
            Required = true,
            Order = 0
        };
        model.MetadataFields.Add(metadataField);
        // An Instant procedure that links the recipe, datalog and evaluation built above by their
        // Ids. FixedQuantityPerCompletion with a quantity of 9600 credits one full lot of bottles
        // per completion, matching the recipe's setpoint.
        Procedure procedure = new()
        {
            Id = SampleContent.BottlingLine2Tags.LotProcedureId,
            ModelId = modelId,
            Name = "Fill a lot",
            Code = "LOT",
            Mode = ProcessMode.Instant,
            RecipeId = recipe.Id,
            DatalogId = item1.Id,
            EvaluationId = evaluationDefinition.Id,
            ProductiveOutputMode = ProductiveOutputMode.FixedQuantityPerCompletion,
            ProductiveOutputQuantity = 9600d,
            ProductiveOutputUnit = "bottles",
            ReferenceOutputRate = 19800
        };
        // The procedure reaches the lot code field through this join record, which copies both the
        // procedure's Id and the field's Id.
        procedure.MetadataFields.Add(new ProcedureMetadataField
        {
            Id = SimulatedTags.TagGuid(1, 554),
            ProcedureId = procedure.Id,
            MetadataFieldId = metadataField.Id
        });
        model.Procedures.Add(procedure);
        // The card array sets which cards the lot view shows and in what order; unlike the tensile
        // view, it has no Occurrences card.
        model.Views.Add(CreateProcessView(1, 506, modelId, SampleContent.BottlingLine2Tags.LotViewId, new ProcessViewCardKind[] { ProcessViewCardKind.RunCommands, ProcessViewCardKind.Staging, ProcessViewCardKind.RunState, ProcessViewCardKind.ChannelChart, ProcessViewCardKind.Productivity }));
        // Nothing in the builder awaits, so the finished model is returned as an already completed
        // task.
        return Task.FromResult<ProcessModel>(model);
    }

    /// <summary>
    /// Sample 3 sets devices, logic, a tutorial and one dashboard, but no Model delegate.
    /// </summary>
    internal SampleDefinition CreateCompressedAirSimulation()
    {
        // The sample's screen is built from the SampleDashboards instance handed in.
        return new SampleDefinition
        {
            Number = 3,
            Name = "Compressed air 7 bar header",
            LogicFolder = "Air",
            Devices = new SingleItemList<Device>(SampleContent.BuildCompressedAirDevice()),
            Logic = new Func<Guid, CancellationToken, Task>(this.RunCompressedAirLogic),
            Tutorial = new Func<CancellationToken, Task>(this.RunCompressedAirTutorial),
            Screens = dashboards => [dashboards.BuildCompressedAirDashboard()]
        };
    }

    /// <summary>Builds the simulated compressed air plant: header pressure, dew point, three compressor loads and run hours, room temperature and the lead compressor trip step.</summary>
    private static Device BuildCompressedAirDevice()
    {
        // The device takes id 1 from CompressedAirTags.ResolveItemId, and its ten tags take ids
        // 101 to 110.
        Device device = SampleContent.CreateDevice("CompressedAir", SampleContent.CompressedAirTags.ResolveItemId(1), 1000, "Air");
        // The address string carries the signal's parameters as a query: here a sine between 6.8
        // and 7.4 with period 150 and phase 0.
        device.Tags.Add(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(101), "HeaderPressure", OpcUaDataType.Double, SimulatedSignalKind.Sine, "bar", "/HeaderPressure?min=6.8&max=7.4&period=150&phase=0", TagAccessType.ReadOnly));
        device.Tags.Add(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(102), "DewPoint", OpcUaDataType.Double, SimulatedSignalKind.Sine, "°C", "/DewPoint?min=-30&max=-18&period=260&phase=0", TagAccessType.ReadOnly));
        // WithLimits attaches 0 and 80 to this tag, and the upper value equals the sine's max of
        // 80; Unit3Load below gets the same treatment with 75.
        device.Tags.Add(SampleContent.WithLimits(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(103), "Unit1Load", OpcUaDataType.Double, SimulatedSignalKind.Sine, "%", "/Unit1Load?min=-50&max=80&period=200&phase=0", TagAccessType.ReadOnly), 0d, 80d));
        // The three compressor loads share period 200 and are shifted by phases 0, 120 and 240, so
        // their peaks fall at different points of the cycle. Unit2Load is the only load without
        // limits.
        device.Tags.Add(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(104), "Unit2Load", OpcUaDataType.Double, SimulatedSignalKind.Sine, "%", "/Unit2Load?min=84&max=100&period=200&phase=120", TagAccessType.ReadOnly));
        device.Tags.Add(SampleContent.WithLimits(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(105), "Unit3Load", OpcUaDataType.Double, SimulatedSignalKind.Sine, "%", "/Unit3Load?min=-50&max=75&period=200&phase=240", TagAccessType.ReadOnly), 0d, 75d));
        // Run hours are SetpointHold values seeded by default= in the address. Each unit gets its
        // own polling interval: 34000, 26000 and 30000 for units 1 to 3.
        device.Tags.Add(SampleContent.WithPollingInterval(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(106), "Unit1Hours", OpcUaDataType.Int64, SimulatedSignalKind.SetpointHold, "h", "/Unit1Hours?default=21205", TagAccessType.ReadOnly), 34000));
        device.Tags.Add(SampleContent.WithPollingInterval(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(107), "Unit2Hours", OpcUaDataType.Int64, SimulatedSignalKind.SetpointHold, "h", "/Unit2Hours?default=21480", TagAccessType.ReadOnly), 26000));
        device.Tags.Add(SampleContent.WithPollingInterval(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(108), "Unit3Hours", OpcUaDataType.Int64, SimulatedSignalKind.SetpointHold, "h", "/Unit3Hours?default=21360", TagAccessType.ReadOnly), 30000));
        device.Tags.Add(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(109), "RoomTemperature", OpcUaDataType.Double, SimulatedSignalKind.Sine, "°C", "/RoomTemperature?min=27&max=39&period=220&phase=0", TagAccessType.ReadOnly));
        // LeadTrip is this device's only writable tag. As a Pulse signal its address gives a
        // baseline of 0 and a hold of 35.
        device.Tags.Add(SampleContent.CreateTag(SampleContent.CompressedAirTags.ResolveItemId(110), "LeadTrip", OpcUaDataType.Double, SimulatedSignalKind.Pulse, string.Empty, "/LeadTrip?baseline=0&hold=35", TagAccessType.ReadAndWrite));
        return device;
    }

    /// <summary>
    /// Sample 7 is the only definition in this file that sets Model, wiring in
    /// BuildTensileProcessModel. It also yields two dashboards from the supplied SampleDashboards.
    /// </summary>
    internal SampleDefinition CreateTensileSimulation()
    {
        return new SampleDefinition
        {
            Number = 7,
            Name = "Tensile pull on steel 1020",
            LogicFolder = "Tensile",
            Devices = new SingleItemList<Device>(SampleContent.BuildTensileRigDevice()),
            Logic = new Func<Guid, CancellationToken, Task>(this.RunTensileLogic),
            Tutorial = new Func<CancellationToken, Task>(this.RunTensileTutorial),
            Model = new Func<CancellationToken, Task<ProcessModel>>(this.BuildTensileProcessModel),
            Screens = dashboards => [dashboards.BuildTensileDashboard(), dashboards.BuildPullChartDashboard()]
        };
    }

    /// <summary>Builds the simulated tensile rig: the pull demand step, the grip pressure and the frame temperature.</summary>
    private static Device BuildTensileRigDevice()
    {
        // The device takes id 1 from ElementIds.ResolveItemId, and its three tags take ids 101 to
        // 103.
        Device device = SampleContent.CreateDevice("TensileRig", SampleContent.ElementIds.ResolveItemId(1), 250, "Tensile");
        // PullDemand is a writable Boolean pulse that rests at false. The grip pressure tag below
        // is the one the process model reads through the gateway key "TensileRig"/"GripPressure".
        device.Tags.Add(SampleContent.CreateTag(SampleContent.ElementIds.ResolveItemId(101), "PullDemand", OpcUaDataType.Boolean, SimulatedSignalKind.Pulse, string.Empty, "/PullDemand?baseline=false&hold=26", TagAccessType.ReadAndWrite));
        device.Tags.Add(SampleContent.CreateTag(SampleContent.ElementIds.ResolveItemId(102), "GripPressure", OpcUaDataType.Double, SimulatedSignalKind.Sine, "bar", "/GripPressure?min=9.4&max=10.6&period=37", TagAccessType.ReadOnly));
        device.Tags.Add(SampleContent.CreateTag(SampleContent.ElementIds.ResolveItemId(103), "FrameTemperature", OpcUaDataType.Double, SimulatedSignalKind.Sine, "°C", "/FrameTemperature?min=21.5&max=23.5&period=190", TagAccessType.ReadOnly));
        return device;
    }

    /// <summary>Returns the load curve expression over the crosshead travel: a steep rise, a yield plateau, work hardening and the drop after necking.</summary>
    private static string BuildTensileLoadFormula()
    {
        // The crosshead expression is pasted in as text at every use, so it appears seven times in
        // the returned formula.
        string crosshead = SampleContent.ToRealExpression("Variables.Tensile.Crosshead");
        // The four pieces join without jumps: 1.6 × 20 = 32, then 32 + 1.8 × 1.7 = 35.06, then
        // 35.06 + 3.8 × 6 = 57.86. For example, a crosshead of 5 gives 35.06 + 1.6 × 6 = 44.66,
        // and 8 gives 57.86 − 0.8 × 14 = 46.66. Math.max keeps the last piece from going below 0.
        return $"{crosshead} < 1.6 ? {crosshead} * 20 "
            + $": ({crosshead} < 3.4 ? 32 + ({crosshead} - 1.6) * 1.7 "
            + $": ({crosshead} < 7.2 ? 35.06 + ({crosshead} - 3.4) * 6 "
            + $": Math.max(0, 57.86 - ({crosshead} - 7.2) * 14)))";
    }

    /// <summary>Builds the tensile pull process model: four channels bound to the rig, the pull datalog, the acceptance criteria, the serial metadata, the timed demonstration pull and the bench automation that starts it from the pull demand tag.</summary>
    private Task<ProcessModel> BuildTensileProcessModel(CancellationToken cancellationToken)
    {
        // PrimaryTensileId is the model Id that every child below copies into its ModelId.
        Guid modelId = SampleContent.ElementIds.PrimaryTensileId;
        ProcessModel model = new()
        {
            Id = modelId,
            Name = "Tensile pull on steel 1020",
            Revision = "A"
        };

        // The leading 7 in every id call matches this sample's Number of 7, while the offsets 511
        // to 514 repeat those used in the bottling model.
        ProcessChannel channel = CreateChannel(7, 511, 1, "Load", "kN", modelId, "#2F81F7", "Force", ChannelRole.ReadOnly, ApplicationDataType.Real);
        ProcessChannel channel1 = CreateChannel(7, 512, 2, "Extension", "mm", modelId, "#F0883E", "Machine", ChannelRole.ReadOnly, ApplicationDataType.Real);
        ProcessChannel channel2 = CreateChannel(7, 513, 3, "Stress", "MPa", modelId, "#8957E5", "Stress", ChannelRole.ReadOnly, ApplicationDataType.Real);
        ProcessChannel channel3 = CreateChannel(7, 514, 4, "Grip pressure", "bar", modelId, "#39C5CF", "Machine", ChannelRole.ReadOnly, ApplicationDataType.Real);
        ProcessChannel processChannel = channel;
        model.Channels.Add(processChannel);
        ProcessChannel processChannel1 = channel1;
        model.Channels.Add(processChannel1);
        ProcessChannel processChannel2 = channel2;
        model.Channels.Add(processChannel2);
        ProcessChannel processChannel3 = channel3;
        model.Channels.Add(processChannel3);
        // Bench 1 holds all four bindings and, at the end of the builder, the automation that
        // starts the pull.
        Unit item = new()
        {
            Id = SampleContent.ElementIds.SecondaryTensileId,
            ModelId = modelId,
            Name = "Bench 1",
            Code = "B1"
        };

        // Load, extension and stress come from scenario Guids 311 to 313. Grip pressure is read
        // through the gateway key that names the TensileRig device's GripPressure tag.
        item.Bindings.Add(CreateChannelBinding(7, ComputeSlotId(1, 1), processChannel.Id, item.Id, SimulatedTags.ScenarioGuid(SampleContent.ElementIds.ResolveItemId(311)), null));
        item.Bindings.Add(CreateChannelBinding(7, ComputeSlotId(1, 2), processChannel1.Id, item.Id, SimulatedTags.ScenarioGuid(SampleContent.ElementIds.ResolveItemId(312)), null));
        item.Bindings.Add(CreateChannelBinding(7, ComputeSlotId(1, 3), processChannel2.Id, item.Id, SimulatedTags.ScenarioGuid(SampleContent.ElementIds.ResolveItemId(313)), null));
        item.Bindings.Add(CreateChannelBinding(7, ComputeSlotId(1, 4), processChannel3.Id, item.Id, null, BuildGatewayKey("TensileRig", "GripPressure")));
        model.Units.Add(item);
        // Logs all four channels every 200 ms, a shorter interval than the 500 ms of the lot
        // datalog.
        Datalog item1 = new()
        {
            Id = SimulatedTags.TagGuid(7, 531),
            ModelId = modelId,
            Name = "Pull datalog",
            IntervalMs = 200
        };
        AddDatalogChannel(item1, 7, 532, processChannel.Id, 0);
        AddDatalogChannel(item1, 7, 533, processChannel1.Id, 1);
        AddDatalogChannel(item1, 7, 534, processChannel2.Id, 2);
        AddDatalogChannel(item1, 7, 535, processChannel3.Id, 3);
        model.Datalogs.Add(item1);
        EvaluationDefinition evaluationDefinition = new()
        {
            Id = SimulatedTags.TagGuid(7, 541),
            ModelId = modelId,
            Name = "Pull acceptance"
        };
        // The point at the run's end is checked against both bounds, so the final load must sit
        // between 25 and 45 kN. The end of the load curve falls to 0 once the crosshead passes
        // about 11.3 mm (57.86 / 14 + 7.2), so a pull that runs too long ends outside the band.
        evaluationDefinition.Criteria.Add(CreateCriterion(7, 542, evaluationDefinition, "Load at the end of the pull", processChannel.Id, 0, 25, 45, CriterionMode.Point, CriterionSeverity.Minor, EvaluationAnchorKind.Run, 0, 0));
        // Window mode with only an upper bound of 8.5, so extension readings above 8.5 fall
        // outside the window. This criterion is Critical, while the end-load check is Minor.
        evaluationDefinition.Criteria.Add(CreateCriterion(7, 543, evaluationDefinition, "Extensometer inside its travel", processChannel1.Id, 1, null, 8.5, CriterionMode.Window, CriterionSeverity.Critical, EvaluationAnchorKind.Run, 0, 0));
        model.Evaluations.Add(evaluationDefinition);
        // Unlike the lot code field, Serial does not set Required.
        MetadataField metadataField = new()
        {
            Id = SimulatedTags.TagGuid(7, 527),
            ModelId = modelId,
            Name = "Serial",
            Order = 0
        };
        model.MetadataFields.Add(metadataField);
        // A Temporal procedure that runs 25000 ms for a single cycle and uses no recipe.
        // PerCompletedRun with the unit "coupons" ties output to completed runs rather than to a
        // fixed quantity.
        Procedure procedure = new()
        {
            Id = SimulatedTags.TagGuid(7, 551),
            ModelId = modelId,
            Name = "Demonstration pull",
            Code = "PULL",
            Mode = ProcessMode.Temporal,
            DurationMs = 25000,
            CycleCount = 1,
            DatalogId = item1.Id,
            EvaluationId = evaluationDefinition.Id,
            ProductiveOutputMode = ProductiveOutputMode.PerCompletedRun,
            ProductiveOutputUnit = "coupons",
            ReferenceOutputRate = new double?(60)
        };
        // The join record copies the procedure's Id and the Serial field's Id, linking the field
        // to this procedure.
        procedure.MetadataFields.Add(new ProcedureMetadataField
        {
            Id = SimulatedTags.TagGuid(7, 554),
            ProcedureId = procedure.Id,
            MetadataFieldId = metadataField.Id
        });
        model.Procedures.Add(procedure);
        // Six cards, including Occurrences, which the bottling view does not show.
        model.Views.Add(CreateProcessView(7, 506, modelId, SampleContent.ElementIds.RigTertiaryId, new ProcessViewCardKind[] { ProcessViewCardKind.RunCommands, ProcessViewCardKind.Staging, ProcessViewCardKind.RunState, ProcessViewCardKind.ChannelChart, ProcessViewCardKind.Occurrences, ProcessViewCardKind.Productivity }));
        // The automation is obtained from the unit and configured on the returned object. Its Id
        // is assigned before the command source copies it, because Guid is a value type and a
        // later change would not reach AutomationId.
        UnitAutomation unitAutomation = item.EnsureAutomation();
        unitAutomation.Id = SimulatedTags.TagGuid(7, 552);
        unitAutomation.Enabled = true;
        // Fixed selection names the demonstration pull through FixedProcedureId, which needs
        // procedure.Id to be set already.
        unitAutomation.SelectionMode = UnitAutomationSelectionMode.Fixed;
        unitAutomation.FixedProcedureId = procedure.Id;
        // The single command source maps the Start command to the ElementIds.TensileItemId tag.
        unitAutomation.CommandSources.Add(new UnitAutomationCommandSource
        {
            Id = SimulatedTags.TagGuid(7, 553),
            AutomationId = unitAutomation.Id,
            Command = ProcessRunCommand.Start,
            TagId = SampleContent.ElementIds.TensileItemId
        });
        return Task.FromResult<ProcessModel>(model);
    }

    /// <summary>
    /// Sample 8 uses EvaluateSeedlingFormulaAsync as its tutorial and sets no Model delegate.
    /// </summary>
    internal SampleDefinition CreateSeedlingSimulation()
    {
        return new SampleDefinition
        {
            Number = 8,
            Name = "Seedling greenhouse bench 3",
            LogicFolder = "Nursery",
            Devices = new SingleItemList<Device>(SampleContent.BuildSeedlingDevice()),
            Logic = new Func<Guid, CancellationToken, Task>(this.RunSeedlingLogic),
            Tutorial = new Func<CancellationToken, Task>(this.EvaluateSeedlingFormulaAsync),
            Screens = dashboards => [dashboards.BuildNurseryDashboard()]
        };
    }

    /// <summary>Builds the simulated seedling bench: irradiance and vent motor steps, air temperature and humidity, three substrate row probes and the water used today.</summary>
    private static Device BuildSeedlingDevice()
    {
        // The device takes id 1 from PointIds.ResolveItemId, and its eight tags take ids 101 to
        // 108.
        Device device = SampleContent.CreateDevice("SeedlingBench", SampleContent.PointIds.ResolveItemId(1), 1000, "Nursery");
        // Irradiance is a writable pulse that rests at 120. BuildIrradianceFormula subtracts that
        // same 120, so at the baseline its correction is zero.
        device.Tags.Add(SampleContent.CreateTag(SampleContent.PointIds.ResolveItemId(101), "Irradiance", OpcUaDataType.Double, SimulatedSignalKind.Pulse, "W/m²", "/Irradiance?baseline=120&hold=48", TagAccessType.ReadAndWrite));
        device.Tags.Add(SampleContent.CreateTag(SampleContent.PointIds.ResolveItemId(102), "VentMotorRunning", OpcUaDataType.Boolean, SimulatedSignalKind.Pulse, string.Empty, "/VentMotorRunning?baseline=false&hold=12", TagAccessType.ReadAndWrite));
        device.Tags.Add(SampleContent.CreateTag(SampleContent.PointIds.ResolveItemId(103), "AirProbe", OpcUaDataType.Double, SimulatedSignalKind.Sine, "°C", "/AirProbe?min=19.4&max=21.8&period=210", TagAccessType.ReadOnly));
        device.Tags.Add(SampleContent.CreateTag(SampleContent.PointIds.ResolveItemId(104), "AirHumidity", OpcUaDataType.Double, SimulatedSignalKind.Sine, "%RH", "/AirHumidity?min=58&max=74&period=160", TagAccessType.ReadOnly));
        // The row probes share period 300 with phases 0, 140 and 250 and have bands of 34–42,
        // 30–38 and 39–47, so the three rows do not move in step.
        device.Tags.Add(SampleContent.CreateTag(SampleContent.PointIds.ResolveItemId(105), "Row1Probe", OpcUaDataType.Double, SimulatedSignalKind.Sine, "%", "/Row1Probe?min=34&max=42&period=300&phase=0", TagAccessType.ReadOnly));
        device.Tags.Add(SampleContent.CreateTag(SampleContent.PointIds.ResolveItemId(106), "Row2Probe", OpcUaDataType.Double, SimulatedSignalKind.Sine, "%", "/Row2Probe?min=30&max=38&period=300&phase=140", TagAccessType.ReadOnly));
        device.Tags.Add(SampleContent.CreateTag(SampleContent.PointIds.ResolveItemId(107), "Row3Probe", OpcUaDataType.Double, SimulatedSignalKind.Sine, "%", "/Row3Probe?min=39&max=47&period=300&phase=250", TagAccessType.ReadOnly));
        // WaterToday is a held value that starts at default 0 and is polled every 120000, the
        // longest polling interval in this file.
        device.Tags.Add(SampleContent.WithPollingInterval(SampleContent.CreateTag(SampleContent.PointIds.ResolveItemId(108), "WaterToday", OpcUaDataType.Int64, SimulatedSignalKind.SetpointHold, "L", "/WaterToday?default=0", TagAccessType.ReadOnly), 120000));
        return device;
    }

    /// <summary>
    /// Returns expression text that corrects the value at variablePath by the irradiance reading:
    /// value − (irradiance − 120) × 0.02. For example, an irradiance of 620 takes 10 off the value,
    /// 120 leaves it unchanged and 70 adds 1. The connector path names the Nursery folder, the
    /// SeedlingBench device and its Irradiance tag, as built in BuildSeedlingDevice.
    /// </summary>
    private static string BuildIrradianceFormula(string variablePath)
    {
        return SampleContent.ToRealExpression(variablePath) + " - (" + SampleContent.ToRealExpression("Connector.Simulated.Nursery.SeedlingBench.Irradiance") + " - 120) * 0.02";
    }
}
