/*
 * Seeds sixteen derived variables, each defined by an expression over simulated connector values
 * and filed under one of the DemoFolders groups passed in. The saves run one after another, each
 * awaited before the next, so an exception or a cancellation stops the sequence at that call and
 * the later variables are not attempted.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class SampleContent
{
    /// <summary>
    /// Ids 221 to 236 are fixed and consecutive; each variable is bound to its group by the
    /// DemoFolders member passed alongside it.
    /// </summary>
    private partial async Task SeedRuntimeAsync(DemoFolders group, CancellationToken cancellation)
    {
        // A positive result means the process runs above setpoint: a process value of 72 against a
        // setpoint of 70 gives 2.
        await this.SaveExpressionVariableAsync(221, "Deviation", group.Loop, ApplicationDataType.Real, "Connector.Simulated.DemoController.ProcessValue.ValueToReal() - Variables.Loop.Setpoint.ValueToReal()", "°C", "Process value minus setpoint.", cancellation);
        // The comparison is strict, so a flow of exactly 60 yields false.
        await this.SaveExpressionVariableAsync(222, "HighFlow", group.Loop, ApplicationDataType.Bool, "Connector.Simulated.DemoController.Flow.ValueToReal() > 60", null, "True while the flow exceeds 60 L/min.", cancellation);
        // An output of 35 leaves 65 of headroom.
        await this.SaveExpressionVariableAsync(223, "Headroom", group.Loop, ApplicationDataType.Real, "100 - Connector.Simulated.DemoController.Output.ValueToReal()", "%", "How much of the output range is still free.", cancellation);

        // This uses the same formula as Quality below: a reject rate of 3 gives 97.
        await this.SaveExpressionVariableAsync(224, "GoodShare", group.Line, ApplicationDataType.Real, "100 - Connector.Simulated.BottlingLine.RejectRate.ValueToReal()", "%", "The share of the fill that is not rejected.", cancellation);
        // Vibration above 4 wins over everything else, so a running line still reads 3. With
        // vibration 2, the conveyor running and the capper not ready, the result is 1. The
        // expression yields a number although the type is String.
        await this.SaveExpressionVariableAsync(225, "LineState", group.Line, ApplicationDataType.String, "Connector.Simulated.BottlingLine.Vibration.ValueToReal() > 4 ? 3 : (Connector.Simulated.BottlingLine.ConveyorRunning.ValueToBool() ? (Connector.Simulated.BottlingLine.CapperReady.ValueToBool() ? 2 : 1) : 0)", null, "0 stopped, 1 starting, 2 running, 3 fault.", cancellation);
        // The order of checks matches LineState, so a fault shows red even while the conveyor
        // runs.
        await this.SaveExpressionVariableAsync(226, "LineTone", group.Line, ApplicationDataType.Color, "Connector.Simulated.BottlingLine.Vibration.ValueToReal() > 4 ? Assets.Colors.Red : (Connector.Simulated.BottlingLine.ConveyorRunning.ValueToBool() ? Assets.Colors.Green : Assets.Colors.Amber)", null, "The line's state as a color, for the components that paint rather than write.", cancellation);
        await this.SaveExpressionVariableAsync(227, "LineMark", group.Line, ApplicationDataType.Image, "Connector.Simulated.BottlingLine.Vibration.ValueToReal() > 4 ? Assets.Icons.Warning : (Connector.Simulated.BottlingLine.ConveyorRunning.ValueToBool() ? Assets.Icons.Play : Assets.Icons.Stop)", null, "The line's state as a glyph. The value-to-icon rule lives here, not on the screen.", cancellation);

        // A fill rate of 270 gives 60 + 30 = 90. From 360 upward the result stays capped at 100.
        await this.SaveExpressionVariableAsync(228, "Availability", group.LineEffectiveness, ApplicationDataType.Real, "Math.min(100, 60 + Connector.Simulated.BottlingLine.FillRate.ValueToReal() / 9)", "%", "How much of the shift the line was released to run.", cancellation);
        // A fill rate of 180 gives 50, and 360 reaches the 100 cap.
        await this.SaveExpressionVariableAsync(229, "Performance", group.LineEffectiveness, ApplicationDataType.Real, "Math.min(100, Connector.Simulated.BottlingLine.FillRate.ValueToReal() / 3.6)", "%", "The rate achieved against the line's nominal.", cancellation);
        await this.SaveExpressionVariableAsync(230, "Quality", group.LineEffectiveness, ApplicationDataType.Real, "100 - Connector.Simulated.BottlingLine.RejectRate.ValueToReal()", "%", "The share of the output that passed.", cancellation);

        // The spread is the highest zone minus the lowest: zones at 200, 205 and 198 give 7.
        await this.SaveExpressionVariableAsync(231, "ZoneSpread", group.Furnace, ApplicationDataType.Real, "Math.max(Connector.Simulated.HeatTreat.ZoneA.ValueToReal(), Connector.Simulated.HeatTreat.ZoneB.ValueToReal(), Connector.Simulated.HeatTreat.ZoneC.ValueToReal()) - Math.min(Connector.Simulated.HeatTreat.ZoneA.ValueToReal(), Connector.Simulated.HeatTreat.ZoneB.ValueToReal(), Connector.Simulated.HeatTreat.ZoneC.ValueToReal())", "°C", "How far apart the furnace zones are running.", cancellation);
        // The value is clamped to 0..100. ZoneA at 210 gives 50, anything at or below 180 gives 0,
        // and 240 or above gives 100.
        await this.SaveExpressionVariableAsync(232, "HeaterDuty", group.Furnace, ApplicationDataType.Real, "Math.max(0, Math.min(100, (Connector.Simulated.HeatTreat.ZoneA.ValueToReal() - 180) / 0.6))", "%", "How hard the furnace is being driven.", cancellation);
        // The modulo wraps every hour, so 3725 seconds reads 125.
        await this.SaveExpressionVariableAsync(233, "CycleElapsed", group.Furnace, ApplicationDataType.Real, "Connector.Simulated.HeatTreat.CycleSeconds.ValueToReal() % 3600", "s", "Seconds into the current furnace cycle.", cancellation);

        // The factors 0.55, 0.30 and 0.15 sum to 1, so the three power variables add up to
        // ActivePower. An ActivePower of 200 splits into 110, 60 and 30.
        await this.SaveExpressionVariableAsync(234, "PowerProcess", group.Energy, ApplicationDataType.Real, "Connector.Simulated.Utilities.ActivePower.ValueToReal() * 0.55", "kW", "The share of the incoming power the process draws.", cancellation);
        await this.SaveExpressionVariableAsync(235, "PowerUtilities", group.Energy, ApplicationDataType.Real, "Connector.Simulated.Utilities.ActivePower.ValueToReal() * 0.30", "kW", "The share the utilities draw.", cancellation);
        await this.SaveExpressionVariableAsync(236, "PowerLighting", group.Energy, ApplicationDataType.Real, "Connector.Simulated.Utilities.ActivePower.ValueToReal() * 0.15", "kW", "The share lighting and offices draw.", cancellation);
    }
}
