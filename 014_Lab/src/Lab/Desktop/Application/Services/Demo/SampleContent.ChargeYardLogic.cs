/*
 * Saves the demo charge yard's logic for one asset and adds a tutorial action that drives it. Two
 * real constants hold the contract limit and the per-socket rating, expression variables are
 * derived from the simulated connector's bay points, and two alarms watch site demand and the
 * fault point. Expressions are assembled as strings and refer to the constants by their
 * "Variables.ChargeYard.<name>" path, so a saved name and every path that points to it must change
 * together. The tutorial writes to the same connector points that the logic reads.
 */
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class SampleContent
{
    /// <summary>
    /// Each item gets its id from ChargeYardTags.ResolveItemId with its own number: 301–302 for the
    /// constants, 311–322 for the expressions and 471–472 for the alarms.
    /// </summary>
    private async Task RunChargeYardLogic(Guid assetId, CancellationToken cancellationToken)
    {
        // Prefix for the simulated connector's points; for example, App + ".Bay1Plugged" gives
        // "Connector.Simulated.ChargeYard.ChargeYard.Bay1Plugged".
        const string App = "Connector.Simulated.ChargeYard.ChargeYard";

        // The value is passed as the text "60" and typed as Real. Headroom and the demand alarm
        // read it back as Variables.ChargeYard.YardLimit, so renaming "YardLimit" here breaks
        // both.
        await SaveConstantVariableAsync(ChargeYardTags.ResolveItemId(301), "YardLimit", assetId, ApplicationDataType.Real, "60", "kW",
            "The demand this car park is contracted for: what the four bays divide between them.", cancellationToken);
        await SaveConstantVariableAsync(ChargeYardTags.ResolveItemId(302), "BayRating", assetId, ApplicationDataType.Real, "22", "kW",
            "What one socket may deliver at full allocation, whatever the contract leaves free.", cancellationToken);

        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(311), "YardBaysDelivering", assetId,
            ApplicationDataType.Integer, BuildPluggedBaysSum(), "bays", "How many sockets have a car on them and are not faulted.", cancellationToken);
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(312), "YardAllocation", assetId,
            ApplicationDataType.Real, BuildBayRatingFormula(), "kW", "What each delivering bay is allowed right now: the contract split between them, capped at one socket's rating.", cancellationToken);

        // Each bay pairs its own Plugged point with its bay number. The four calls differ only in
        // that number and the item id.
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(313), "YardBay1Power", assetId, ApplicationDataType.Real, BuildBayPowerExpression(App + ".Bay1Plugged", 1), "kW", "What bay 1 is delivering.", cancellationToken);
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(314), "YardBay2Power", assetId, ApplicationDataType.Real, BuildBayPowerExpression(App + ".Bay2Plugged", 2), "kW", "What bay 2 is delivering.", cancellationToken);
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(315), "YardBay3Power", assetId, ApplicationDataType.Real, BuildBayPowerExpression(App + ".Bay3Plugged", 3), "kW", "What bay 3 is delivering.", cancellationToken);
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(316), "YardBay4Power", assetId, ApplicationDataType.Real, BuildBayPowerExpression(App + ".Bay4Plugged", 4), "kW", "What bay 4 is delivering.", cancellationToken);
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(317), "YardDemand", assetId, ApplicationDataType.Real, BuildYardPowerExpression(), "kW", "What the whole site is taking off the supply.", cancellationToken);
        // The site demand expression is wrapped in parentheses so that the whole of it is
        // subtracted. If it were a sum "a + b", leaving them out would give "limit - a + b".
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(318), "YardHeadroom",
            assetId, ApplicationDataType.Real, $"{ToRealExpression("Variables.ChargeYard.YardLimit")} - ({BuildYardPowerExpression()})", "kW", "What is left of the contract before the next car has to wait.", cancellationToken);

        // The state is Integer and has no unit, so null is passed where the power variables pass
        // "kW".
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(319), "YardBay1State", assetId, ApplicationDataType.Integer, BuildBayStateExpression(App + ".Bay1Plugged", 1), null, "Bay 1: 0 free, 1 charging, 2 faulted.", cancellationToken);
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(320), "YardBay2State", assetId, ApplicationDataType.Integer, BuildBayStateExpression(App + ".Bay2Plugged", 2), null, "Bay 2: 0 free, 1 charging, 2 faulted.", cancellationToken);
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(321), "YardBay3State", assetId, ApplicationDataType.Integer, BuildBayStateExpression(App + ".Bay3Plugged", 3), null, "Bay 3: 0 free, 1 charging, 2 faulted.", cancellationToken);
        await SaveExpressionVariableAsync(ChargeYardTags.ResolveItemId(322), "YardBay4State", assetId, ApplicationDataType.Integer, BuildBayStateExpression(App + ".Bay4Plugged", 4), null, "Bay 4: 0 free, 1 charging, 2 faulted.", cancellationToken);

        // With YardLimit at 60, the condition holds once demand reaches 60 * 0.95 = 57 kW. That is
        // a little before the contract is fully used.
        await SaveAlarmAsync(ChargeYardTags.ResolveItemId(471), "Site demand at the limit", "ChargeYard",
            $"({BuildYardPowerExpression()}) >= {ToRealExpression("Variables.ChargeYard.YardLimit")} * 0.95", AlarmPriority.Medium, "The car park is drawing its whole contract: the next car to arrive lowers everybody.", false, 2000, cancellationToken);
        // The condition holds for any FaultedBay value above zero, so 0 means no bay is faulted.
        await SaveAlarmAsync(ChargeYardTags.ResolveItemId(472), "Bay in fault", "ChargeYard",
            $"{ToIntegerExpression(App + ".FaultedBay")} > 0", AlarmPriority.High, "A bay has dropped out of its session and is delivering nothing.", false, 0, cancellationToken);
    }

    /// <summary>
    /// The script plugs bays 2 and 3 and sets FaultedBay to 4. Bays 2 and 3 feed the per-bay
    /// expressions above, and because 4 &gt; 0 the "Bay in fault" condition holds.
    /// </summary>
    private async Task RunChargeYardTutorial(CancellationToken cancellationToken)
    {
        await CreateActionAsync(ChargeYardTags.ChargeYardRootId,
            "Two cars arrive together", "ChargeYard", "Connector.Simulated.ChargeYard.ChargeYard.Bay2Plugged.Write(true); Connector.Simulated.ChargeYard.ChargeYard.Bay3Plugged.Write(true); Connector.Simulated.ChargeYard.ChargeYard.FaultedBay.Write(4);",
            "Plugs a car into bays 2 and 3 for fifty seconds. The contract does not move, so the management steps every bay down to share it, and bay 4 refuses the reduced profile and drops out for twenty-two seconds before it takes it. Both points let go on their own.", cancellationToken);
    }
}
