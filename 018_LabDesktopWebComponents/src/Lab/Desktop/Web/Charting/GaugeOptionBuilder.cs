using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;

using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.DataDisplay;

namespace Lab.Desktop.Web.Charting;

/// <summary>
/// Builds the ECharts option for an instrument gauge: one arc whose filled part is the current value over a
/// track, ticks around the dial with their numbers written where the room allows, the value in its
/// centre, and an optional needle to the target, all read against the declared scale.
///
/// The track carries the declared bands' tones and the filled part the component's accent; the value's
/// readout carries its health. Built fresh on every refresh.
/// </summary>
public static class GaugeOptionBuilder
{
    /// <summary>How thick the track is before the component asked for anything, in CSS pixels.</summary>
    private const double TrackWidth = 14;

    /// <summary>The dial's own radius before the component asked for anything, in percent of half the plot's smaller side.</summary>
    private const double Radius = 80;

    /// <summary>How far a number sits inside the track's inner edge, in CSS pixels.</summary>
    private const double ScaleLabelDistance = 22;

    /// <summary>
    /// The value's size before the content scale when no size is stated, in CSS pixels; the fitting shrinks
    /// it to the room the dial leaves.
    /// </summary>
    private const double AutomaticValueSize = 18;

    /// <summary>The step the plot's side is sampled at while the dial is being fitted, in CSS pixels.</summary>
    private const double SideStep = 8;

    /// <summary>The largest side of a plot the fitting is done for.</summary>
    private const double LargestSide = 2048;

    /// <summary>How far the value keeps from the track, the scale's numbers and the ends of the dial, in CSS pixels.</summary>
    private const double ClearRoom = 3;

    /// <summary>How far round the dial the value's room is tested at each sample, in degrees.</summary>
    private const double ArcSample = 1;

    /// <summary>
    /// The smallest type size drawn; a value that does not fit at this size is shown marked instead.
    /// </summary>
    private const double TypeFloor = 11;

    /// <summary>
    /// The rate points become CSS pixels at: a stated size is given in points, while the option and every
    /// measured size are in pixels. One point is 4/3 CSS pixel.
    /// </summary>
    private const double PixelsPerPoint = 96.0 / 72.0;

    /// <summary>The truncation character an overflowing value ends with.</summary>
    private const string WordEllipsis = "…";

    /// <summary>
    /// The fitting last done for each gauge, keyed weakly on its view model so it goes when the view model
    /// does, and reused while the dial's declared properties stay the same.
    /// </summary>
    private static readonly ConditionalWeakTable<GaugeComponentViewModel, FitMemo> Remembered = new();

    /// <summary>The ECharts option as JSON, as the other charts' own builder produces.</summary>
    public static string BuildOptionJson(GaugeComponentViewModel gauge, bool dark)
    {
        return JsonSerializer.Serialize(Build(gauge, dark), EChartsOptionBuilder.OptionJson);
    }

    /// <summary>
    /// The option to draw one gauge with, built from its own view model and the dashboard's color scheme.
    /// </summary>
    public static Dictionary<string, object?> Build(GaugeComponentViewModel gauge, bool dark)
    {
        ArgumentNullException.ThrowIfNull(gauge);

        string ink = dark ? "#a0a0a0" : "#6b6b6b";
        string neutral = dark ? "#3a3a3a" : "#dcdcdc";
        string text = dark ? "#f3f3f3" : "#1a1a1a";

        // A content scale that is not finite or not positive falls back to 1. Any other value is
        // held between 0.25 and 3, so every size tuned from it stays bounded.
        double knob = double.IsFinite(gauge.ContentScale) && gauge.ContentScale > 0 ? Math.Clamp(gauge.ContentScale, 0.25, 3) : 1;
        double track = Tuned(TrackWidth, knob, minimum: 4, maximum: 20);
        double radius = Tuned(Radius, knob, minimum: 20, maximum: 87);
        string share = Percent(radius);

        (double min, double max, bool reads) = Scale(gauge);
        int splits = Splits(gauge);
        // The defaults 225 and -45 give the usual 270 degree dial that opens at the bottom.
        double start = double.IsFinite(gauge.StartAngle) ? gauge.StartAngle : 225;
        double end = double.IsFinite(gauge.EndAngle) ? gauge.EndAngle : -45;
        // Counter-clockwise dials swap the two ends, so the same arc is swept from the other side.
        if (!gauge.Clockwise)
        {
            (start, end) = (end, start);
        }

        // No reading is drawn when the scale was replaced by the 0 to 100 fallback, when the value
        // is not good, or when it is not finite. The needle is then hidden as well.
        double? read = reads && gauge.IsGood && gauge.CurrentValue is double amount && double.IsFinite(amount)
            ? amount
            : null;
        string? color = gauge.AccentInk(dark);
        IReadOnlyList<ScaleBand> bands = gauge.DeclaredBands;
        bool needle = read is not null && gauge.Pointer != GaugePointer.None;
        bool progress = gauge.ShowProgress;

        string detail = gauge.DisplayOverflows
            ? "####"
            : gauge.IsGood && gauge.HasUnit
                ? gauge.DisplayValue + " " + gauge.EngineeringUnit
                : gauge.DisplayValue;
        // A dial that does not pass through straight down leaves the bottom open. The value then
        // sits low at 62% of the radius and the title at 86%. Otherwise the value sits at the
        // centre, lifted by 8% when a label is shown, and the title sits at 22%.
        bool reaches = !Covers(start, end, gauge.Clockwise, -90);
        bool named = gauge.ShowLabel && gauge.HasLabel;
        double noun = reaches ? 62 : named ? -8 : 0;
        string position = reaches ? "86%" : "22%";

        double labelDistance = Tuned(ScaleLabelDistance, knob, minimum: 6, maximum: 30);
        double labelSize = TypeSize(11, knob);

        string[]? labels = gauge.ShowScaleLabels ? Labels(gauge, min, max, splits) : null;

        bool fitted = gauge.ShowValue && !gauge.AnswersInWords;
        Dial dial = new(
            Share: radius,
            Track: track,
            Depth: gauge.ShowTicks ? 2 * track : track,
            LabelDistance: labelDistance,
            LabelSize: labelSize,
            Start: start,
            Extent: Extent(start, end, gauge.Clockwise),
            Clockwise: gauge.Clockwise,
            Splits: splits,
            LabelWidths: labels?.Select(TextAdvance.Em).ToArray(),
            Fitted: fitted,
            ValueShare: noun,
            Reserve: gauge.DisplayReserve,
            Stated: gauge.UsesStatedSize,
            StatedSize: gauge.StatedSizePoints * PixelsPerPoint,
            Knob: knob);
        (DialFit largest, List<(double Width, DialFit Tier)> tiers) = Fit(gauge, dial);

        Dictionary<string, object?> needleArea = new() { ["show"] = needle };
        if (gauge.Pointer == GaugePointer.Marker)
        {
            needleArea["icon"] = "rect";
            // The rectangle needle is kept no wider than the untuned track width.
            needleArea["width"] = Tuned(7, knob, minimum: 4, maximum: TrackWidth);
            needleArea["length"] = "16%";
            needleArea["offsetCenter"] = new object[] { 0, "-90%" };
        }

        if (color is not null)
        {
            needleArea["itemStyle"] = new Dictionary<string, object?> { ["color"] = color };
        }

        Dictionary<string, object?> progressArea = new()
        {
            ["show"] = progress,
            ["width"] = bands.Count > 0 ? track / 2 : track,
            ["roundCap"] = gauge.Pointer == GaugePointer.None,
        };

        if (color is not null)
        {
            progressArea["itemStyle"] = new Dictionary<string, object?> { ["color"] = color };
        }

        Dictionary<string, object?> detailArea = new()
        {
            ["show"] = gauge.ShowValue,
            ["formatter"] = fitted
                ? (largest.Marked && gauge.IsGood ? "####" : detail)
                : detail,
            ["color"] = SemanticToneInk.Hex(gauge.Tone, dark) ?? ink,
            ["fontSize"] = fitted
                ? largest.ValueSize
                : gauge.UsesStatedSize ? gauge.StatedSizePoints * PixelsPerPoint : TypeSize(AutomaticValueSize, knob),
            ["offsetCenter"] = new object[] { 0, Percent(noun) },
        };

        if (gauge.IsGood && gauge.AnswersInWords)
        {
            // The width is inversely proportional to the dial's share. For example, a radius of 80
            // gives "250%".
            detailArea["width"] = Percent(20000 / radius);
            detailArea["overflow"] = "truncate";
            detailArea["ellipsis"] = WordEllipsis;
        }

        Dictionary<string, object?> scaleLabels = new()
        {
            ["show"] = labels is not null && largest.LabelStep > 0,
            ["distance"] = labelDistance,
            ["color"] = ink,
            ["fontSize"] = labelSize,
        };

        // The formatter is set only when a step was found. With a step of zero the labels are
        // hidden by "show" above.
        if (labels is not null && largest.LabelStep > 0)
        {
            // Only the numbers that fit are written, by their division's index, so that of the labels that
            // would overlap each other the one naming its division is the one kept.
            scaleLabels["formatter"] = LabelLookup(Written(labels, largest.LabelStep, dial.FullTurn), min, max, splits);
        }

        List<object?> series = new()
        {
            new Dictionary<string, object?>
            {
                ["type"] = "gauge",
                ["min"] = min,
                ["max"] = max,
                ["startAngle"] = start,
                ["endAngle"] = end,
                ["clockwise"] = gauge.Clockwise,
                ["splitNumber"] = splits,
                ["radius"] = share,
                ["axisLine"] = new Dictionary<string, object?>
                {
                    ["lineStyle"] = new Dictionary<string, object?>
                    {
                        ["width"] = track,
                        ["color"] = TrackStops(bands, min, max, dark, neutral),
                    },
                },
                ["progress"] = progressArea,
                ["pointer"] = needleArea,
                ["splitLine"] = new Dictionary<string, object?>
                {
                    ["show"] = gauge.ShowTicks,
                    ["distance"] = 0,
                    ["length"] = track,
                    ["lineStyle"] = new Dictionary<string, object?> { ["color"] = ink, ["width"] = 2 },
                },
                ["axisTick"] = new Dictionary<string, object?>
                {
                    ["show"] = gauge.ShowTicks,
                    ["splitNumber"] = 5,
                    ["distance"] = 0,
                    ["length"] = track / 2,
                    ["lineStyle"] = new Dictionary<string, object?> { ["color"] = ink, ["width"] = 1 },
                },
                ["axisLabel"] = scaleLabels,
                ["anchor"] = new Dictionary<string, object?> { ["show"] = false },
                ["detail"] = detailArea,
                ["title"] = new Dictionary<string, object?>
                {
                    ["show"] = named,
                    ["color"] = ink,
                    ["fontSize"] = TypeSize(12, knob),
                    ["offsetCenter"] = new object[] { 0, position },
                },
                ["data"] = new object[] { new Dictionary<string, object?> { ["value"] = read, ["name"] = gauge.Label } },
            },
        };

        // A target outside the scale, not finite, or on a fallback scale draws no marker.
        if (Mark(gauge.TargetValue, min, max, reads) is double reference)
        {
            series.Add(ReferenceSeries(reference, min, max, start, end, gauge.Clockwise, text, share, knob));
        }

        Dictionary<string, object?> option = new()
        {
            ["animation"] = false,
            ["darkMode"] = dark,
            ["tooltip"] = new Dictionary<string, object?> { ["show"] = false },
            ["series"] = series,
        };

        // Tiers are empty when nothing depends on the plot's size, and the option then carries no
        // media at all.
        if (tiers.Count > 0)
        {
            // Each size the fitting found a different answer for gets its own media entry, so a resize is
            // answered by ECharts from the option without building it again.
            option["media"] = Media(tiers, largest, at =>
            {
                Dictionary<string, object?> entry = new() { ["type"] = "gauge" };
                if (labels is not null)
                {
                    Dictionary<string, object?> written = new() { ["show"] = at.LabelStep > 0 };
                    if (at.LabelStep > 0)
                    {
                        written["formatter"] = LabelLookup(Written(labels, at.LabelStep, dial.FullTurn), min, max, splits);
                    }

                    entry["axisLabel"] = written;
                }

                if (fitted)
                {
                    entry["detail"] = new Dictionary<string, object?>
                    {
                        ["fontSize"] = at.ValueSize,
                        ["formatter"] = at.Marked && gauge.IsGood ? "####" : detail,
                    };
                }

                return new Dictionary<string, object?> { ["series"] = new object[] { entry } };
            });
        }

        return option;
    }

    /// <summary>
    /// Tiers arrive ordered from the largest width down, so of the entries that match a small plot,
    /// the narrowest comes last.
    /// </summary>
    private static List<object> Media(
        IReadOnlyList<(double Width, DialFit Tier)> tiers,
        DialFit largest,
        Func<DialFit, Dictionary<string, object?>> tier)
    {
        // The plot's smaller side decides, so both its width and its height are given the tier's option.
        // The last entry without a query is what a plot larger than any of them gets.
        List<object> media = new(tiers.Count * 2 + 1);
        foreach ((double width, DialFit fit) in tiers)
        {
            Dictionary<string, object?> match = tier(fit);
            media.Add(new Dictionary<string, object?> { ["query"] = new Dictionary<string, object?> { ["maxWidth"] = width }, ["option"] = match });
            media.Add(new Dictionary<string, object?> { ["query"] = new Dictionary<string, object?> { ["maxHeight"] = width }, ["option"] = match });
        }

        media.Add(new Dictionary<string, object?> { ["option"] = tier(largest) });
        return media;
    }

    /// <summary>
    /// How the labels and the value fit this gauge by the plot's size: the fitting remembered for the view
    /// model while its dial is unchanged, otherwise a fresh one that is then remembered.
    /// </summary>
    private static (DialFit Largest, List<(double Width, DialFit Tier)> Tiers) Fit(
        GaugeComponentViewModel gauge, Dial dial)
    {
        string declared = Declared(dial);
        // The memo is reused only when every measured property formats to the same string. Any
        // change in the dial forces a fresh fitting.
        if (Remembered.TryGetValue(gauge, out FitMemo? memory) && memory.Declared == declared)
        {
            return (memory.Largest, memory.Tiers);
        }

        (DialFit largest, List<(double Width, DialFit Tier)> tiers) = Fit(dial);
        Remembered.AddOrUpdate(gauge, new FitMemo(declared, largest, tiers));
        return (largest, tiers);
    }

    /// <summary>
    /// Every property of the dial that the fitting measures against, as one invariant string, so two dials
    /// compare equal only when the fitting would give them the same answer.
    /// </summary>
    private static string Declared(Dial dial)
    {
        // Label widths use round-trip formatting so two widths that differ in any bit never
        // collide in the key.
        return FormattableString.Invariant(
            $"{dial.Share}|{dial.Track}|{dial.Depth}|{dial.LabelDistance}|{dial.LabelSize}|{dial.Start}|{dial.Extent}|{dial.Clockwise}|{dial.Splits}|{dial.Fitted}|{dial.ValueShare}|{dial.Reserve}|{dial.Stated}|{dial.StatedSize}|{dial.Knob}|") +
            (dial.LabelWidths is null
                ? "-"
                : string.Join(',', dial.LabelWidths.Select(width => width.ToString("R", CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// Measures the dial at every sampled side up to <see cref="LargestSide"/> and returns the answer at the
    /// largest, with one tier per size whose answer differs from the next larger one's.
    /// </summary>
    private static (DialFit Largest, List<(double Width, DialFit Tier)> Tiers) Fit(Dial dial)
    {
        if (dial.LabelWidths is null && !dial.Fitted)
        {
            // Nothing this can say changes with the size, so one answer serves every plot.
            return (Measure(dial, LargestSide), new List<(double Width, DialFit Tier)>());
        }

        List<(double Width, DialFit Tier)> tiers = new();
        DialFit at = Measure(dial, SideStep);
        // Sides run from 16 to 2048 in steps of 8, which is 255 measurements beyond the first one
        // at 8.
        for (double side = SideStep * 2; side <= LargestSide; side += SideStep)
        {
            DialFit measured = Measure(dial, side);
            // The tighter answer is chosen so that no size inside the step is ever promised more
            // room than it has.
            if (at.Marked == measured.Marked)
            {
                // Within a step whose marking does not change, the tighter of its two ends covers it.
                tiers.Add((side, Tighter(at, measured)));
            }
            else
            {
                // Where the marking changes, every pixel of the step is measured on its own.
                for (double size = side - SideStep + 1; size <= side; size++)
                {
                    // The exact pixel where the marking flips gets its own tier, so the "####"
                    // does not appear a step early or late.
                    tiers.Add((size, size == side ? measured : Measure(dial, size)));
                }
            }

            at = measured;
        }

        // From the largest size down, only a tier that differs from the one above it is kept.
        List<(double Width, DialFit Tier)> placed = new();
        // Walking down from the largest answer, a tier equal to the one above adds nothing,
        // because the larger entry already gives it.
        DialFit above = at;
        for (int index = tiers.Count - 1; index >= 0; index--)
        {
            // DialFit is a record struct, so this compares the step, the size and the marking by
            // value.
            if (tiers[index].Tier != above)
            {
                placed.Add(tiers[index]);
            }

            above = tiers[index].Tier;
        }

        return (at, placed);
    }

    /// <summary>
    /// The tighter of two answers: the larger label step (none when either has none), the smaller value size,
    /// and marked when either is.
    /// </summary>
    private static DialFit Tighter(DialFit a, DialFit b) => new(
        LabelStep: a.LabelStep == 0 || b.LabelStep == 0 ? 0 : Math.Max(a.LabelStep, b.LabelStep),
        ValueSize: Math.Min(a.ValueSize, b.ValueSize),
        Marked: a.Marked || b.Marked);

    /// <summary>
    /// What a square plot of this side fits: the label step (<see cref="LabelStep"/>), and, when the value is
    /// fitted, the size it is drawn at and whether it has to be marked because it does not fit the room the
    /// dial and the written labels leave.
    /// </summary>
    private static DialFit Measure(Dial dial, double side)
    {
        // The dial's pixel radius is its share of half the side. For example, a share of 80 and a
        // side of 200 give 80 pixels.
        double radius = dial.Share / 100d * side / 2d;
        int step = LabelStep(dial, radius);
        if (!dial.Fitted)
        {
            return new DialFit(step, 0, false);
        }

        // Only the labels actually written at this step can crowd the value.
        IReadOnlyList<Box> boxes = step > 0 ? LabelBoxes(dial, radius, step) : Array.Empty<Box>();
        bool Answers(double size) => size * dial.Reserve <= Room(dial, radius, boxes, size);

        // A stated size is never shrunk, even when it has to be marked.
        if (dial.Stated)
        {
            // A size the component stated is the size that is shown; the value is marked when it does not
            // fit at that size.
            return new DialFit(step, Math.Round(dial.StatedSize, 2), !Answers(dial.StatedSize));
        }

        // A content scale at or below 1 is fitted at the base size of 18 and then scaled down. A
        // larger content scale raises the cap instead. For example, a content scale of 0.5 fitting
        // at 18 gives 9, which the floor lifts to 11.
        double size = dial.Knob <= 1
            ? Widest(Answers, AutomaticValueSize) * dial.Knob
            : Widest(Answers, AutomaticValueSize * dial.Knob);
        // The value is marked only when even the floor size of 11 leaves no room.
        return new DialFit(step, Math.Round(Math.Max(TypeFloor, size), 2), !Answers(TypeFloor));
    }

    /// <summary>
    /// The largest size up to <paramref name="cap"/> that fits, trying the cap and then whole sizes below it
    /// down to one; zero when none fits.
    /// </summary>
    private static double Widest(Func<double, bool> fits, double cap)
    {
        // A fractional cap is tried first, then whole sizes below it. For example, a cap of 17.5
        // tries 17.5, then 17, then 16, and so on.
        for (double size = cap; size >= 1; size = Math.Ceiling(size) - 1)
        {
            if (fits(size))
            {
                return size;
            }
        }

        return 0;
    }

    /// <summary>
    /// The smallest divisor of the division count whose written numbers keep apart, or zero when no step
    /// does or no numbers are shown.
    /// </summary>
    private static int LabelStep(Dial dial, double radius)
    {
        // With no room inside the track and the label distance, no number can be placed at all.
        if (dial.LabelWidths is null || radius - dial.Track - dial.LabelDistance <= 0)
        {
            return 0;
        }

        // Only divisors of the division count are tried, so the written numbers are evenly spaced
        // and the last division is numbered.
        for (int step = 1; step <= dial.Splits; step++)
        {
            if (dial.Splits % step != 0)
            {
                continue;
            }

            IReadOnlyList<Box> boxes = LabelBoxes(dial, radius, step);
            if (Apart(boxes))
            {
                return step;
            }
        }

        return 0;
    }

    /// <summary>Whether no two neighbouring written numbers (nor the last and the first of more than two) come within <see cref="ClearRoom"/> of each other.</summary>
    private static bool Apart(IReadOnlyList<Box> boxes)
    {
        for (int index = 1; index < boxes.Count; index++)
        {
            if (Touch(boxes[index - 1], boxes[index]))
            {
                return false;
            }
        }

        // Two boxes are tested once above. The wrap-around pair is tested only for three or more,
        // where the last can curl back onto the first.
        return boxes.Count <= 2 || !Touch(boxes[^1], boxes[0]);
    }

    private static bool Touch(Box a, Box b)
    {
        return a.Left < b.Right + ClearRoom && b.Left < a.Right + ClearRoom
            && a.Top < b.Bottom + ClearRoom && b.Top < a.Bottom + ClearRoom;
    }

    /// <summary>
    /// Each written number's box, anchored on the labels' radius along its own division's direction and
    /// aligned towards the dial's centre, with each number's own width.
    /// </summary>
    private static List<Box> LabelBoxes(Dial dial, double radius, int step)
    {
        List<Box> boxes = new();
        double distance = radius - dial.Track - dial.LabelDistance;
        foreach (int division in Numbered(dial.Splits, step, dial.FullTurn))
        {
            (double cos, double sin) = Direction(dial, (double)division / dial.Splits);
            double anchorX = cos * distance;
            double anchorY = sin * distance;
            // Label widths are in ems, so they are multiplied by the type size to give pixels.
            double width = dial.LabelWidths![division] * dial.LabelSize;
            double height = dial.LabelSize;
            // Numbers on the left are left-aligned at their anchor and numbers on the right are
            // right-aligned, so each extends toward the centre. Near the top and bottom, the
            // vertical alignment does the same.
            double left = cos < -0.4 ? anchorX : cos > 0.4 ? anchorX - width : anchorX - width / 2;
            double top = sin < -0.8 ? anchorY : sin > 0.8 ? anchorY - height : anchorY - height / 2;
            boxes.Add(new Box(left, top, left + width, top + height));
        }

        return boxes;
    }

    /// <summary>The divisions a label is written for: every step-th one from zero, leaving out the last on a full turn where it sits on the first.</summary>
    private static IEnumerable<int> Numbered(int splits, int step, bool fullTurn)
    {
        for (int division = 0; division <= splits; division += step)
        {
            // On a whole turn the last division coincides with the first, so it is not written
            // twice.
            if (division == splits && fullTurn && splits > 0)
            {
                yield break;
            }

            yield return division;
        }
    }

    /// <summary>
    /// The labels with only the numbered divisions' text kept and every other one empty.
    /// </summary>
    private static string[] Written(IReadOnlyList<string> labels, int step, bool fullTurn)
    {
        string[] written = new string[labels.Count];
        Array.Fill(written, string.Empty);
        // The labels hold one entry more than there are divisions, so Count-1 is the division
        // count.
        foreach (int division in Numbered(labels.Count - 1, step, fullTurn))
        {
            written[division] = labels[division];
        }

        return written;
    }

    /// <summary>
    /// How wide the value may be at this size, in CSS pixels: twice the least horizontal distance from the
    /// centre to the plot's edge, to the inner edge of the arc where it crosses the value's band, and to the
    /// written numbers that share its band, each kept <see cref="ClearRoom"/> away.
    /// </summary>
    private static double Room(Dial dial, double radius, IReadOnlyList<Box> labels, double size)
    {
        // The value's band is centred at its offset from the dial's centre and padded by the clear
        // room above and below.
        double half = dial.ValueShare / 100d * radius;
        double top = half - size / 2 - ClearRoom;
        double bottom = half + size / 2 + ClearRoom;
        // 100 * radius / Share is half the plot's side, so this starts from the plot's edge.
        double width = 100d * radius / dial.Share - ClearRoom;

        // Sampling is one degree apart. For example, a 270 degree dial is tested at 271
        // directions.
        int samples = Math.Max(1, (int)Math.Ceiling(dial.Extent / ArcSample));
        double innerEdge = Math.Max(0, radius - dial.Depth);
        for (int sample = 0; sample <= samples; sample++)
        {
            (double cos, double sin) = Direction(dial, (double)sample / samples);
            double nearest = innerEdge;
            double farthest = radius;
            // A horizontal direction crosses the band only when the band straddles the centre
            // line.
            if (Math.Abs(sin) < 1e-9)
            {
                if (top > 0 || bottom < 0)
                {
                    continue;
                }
            }
            else
            {
                // These are the distances along the ray where it meets the band's top and bottom.
                // The arc's part inside the band is where they overlap the ring from the inner
                // edge to the radius.
                double beyond = top / sin;
                double into = bottom / sin;
                nearest = Math.Max(nearest, Math.Min(beyond, into));
                farthest = Math.Min(farthest, Math.Max(beyond, into));
                if (nearest > farthest)
                {
                    continue;
                }
            }

            // The nearest point of the ring within the band sets how far the value may reach
            // sideways.
            width = Math.Min(width, nearest * Math.Abs(cos) - ClearRoom);
        }

        foreach (Box box in labels)
        {
            if (box.Top >= bottom || box.Bottom <= top)
            {
                continue;
            }

            // A number straddling the vertical centre line leaves no room, so the value can only
            // be marked.
            width = box.Left < 0 && box.Right > 0
                ? 0
                : Math.Min(width, Math.Min(Math.Abs(box.Left), Math.Abs(box.Right)) - ClearRoom);
        }

        return 2 * Math.Max(0, width);
    }

    /// <summary>The unit vector towards the point <paramref name="along"/> (0 at the start, 1 at the end) of the way round the dial, in the screen's own coordinates (y downward).</summary>
    private static (double Cos, double Sin) Direction(Dial dial, double along)
    {
        // Angles run counter-clockwise from three o'clock. Sin is negated because screen y grows
        // downward.
        double angle = (dial.Start + (dial.Clockwise ? -1 : 1) * along * dial.Extent) * (Math.PI / 180);
        return (Math.Cos(angle), -Math.Sin(angle));
    }

    /// <summary>
    /// The sweep in degrees from the start to the end in the dial's direction, a whole turn at most; a
    /// sweep that wraps back onto its start counts as a whole turn.
    /// </summary>
    private static double Extent(double start, double end, bool clockwise)
    {
        double sweep = clockwise ? start - end : end - start;
        if (sweep >= 360)
        {
            return 360;
        }

        if (sweep >= 0)
        {
            return sweep;
        }

        // A negative sweep wraps around. For example, going clockwise from -45 to 225 gives a
        // sweep of -270, which wraps to 90.
        double wrapped = -sweep % 360d;
        return wrapped == 0 ? 360 : 360 - wrapped;
    }

    /// <summary>
    /// Each division's number in the scale's own display format, or none when the scale labels are hidden.
    /// </summary>
    public static IReadOnlyList<string> ScaleLabels(GaugeComponentViewModel gauge)
    {
        ArgumentNullException.ThrowIfNull(gauge);

        if (!gauge.ShowScaleLabels)
        {
            return Array.Empty<string>();
        }

        (double min, double max, _) = Scale(gauge);
        return Labels(gauge, min, max, Splits(gauge));
    }

    private static (double Min, double Max, bool Reads) Scale(GaugeComponentViewModel gauge)
    {
        double min = double.IsFinite(gauge.Min) ? gauge.Min : 0;
        double max = double.IsFinite(gauge.Max) ? gauge.Max : 100;
        // This also catches a span so wide that max - min overflows to infinity.
        if (!(max > min) || !double.IsFinite(max - min))
        {
            // An inverted or degenerate span is not a scale the plot can read.
            return (0, 100, false);
        }

        return (min, max, true);
    }

    /// <summary>The number of sections the arc is drawn in, which is the number of lines round the dial when the ticks are shown.</summary>
    private static int Splits(GaugeComponentViewModel gauge) => Math.Clamp(gauge.SplitCount, 1, 50);

    /// <summary>Each of the sections' number in the scale's own display format, at the divisions' values.</summary>
    private static string[] Labels(GaugeComponentViewModel gauge, double min, double max, int splits)
    {
        string[] labels = new string[splits + 1];
        for (int division = 0; division <= splits; division++)
        {
            // Division i sits at min + i / splits of the span. For example, with 0 to 100 over 10
            // divisions, division 3 is 30.
            labels[division] = gauge.ScaleText((double)division / splits * (max - min) + min);
        }

        return labels;
    }

    /// <summary>
    /// A function evaluated in the browser that names the label written at a given value: the text of the
    /// division nearest to it, or empty when it lies outside the divisions.
    /// </summary>
    private static RawJs LabelLookup(IReadOnlyList<string> labels, double min, double max, int splits)
    {
        string list = JsonSerializer.Serialize(labels);
        string low = min.ToString("R", CultureInfo.InvariantCulture);
        string span = (max - min).ToString("R", CultureInfo.InvariantCulture);
        string divisions = splits.ToString(CultureInfo.InvariantCulture);
        return new RawJs(
            $"function(v){{var t={list};var i=Math.round((v-({low}))/({span})*{divisions});return i>=0&&i<t.length?t[i]:'';}}");
    }

    private static double? Mark(double? target, double min, double max, bool spans)
    {
        return spans && target is double goal && double.IsFinite(goal) && goal >= min && goal <= max ? goal : null;
    }

    /// <summary>The target's own invisible series: declares one more value on the scale, whose pointer is drawn in the text color.</summary>
    private static Dictionary<string, object?> ReferenceSeries(
        double reference, double min, double max, double start, double end, bool clockwise, string ink, string radius, double knob)
    {
        return new Dictionary<string, object?>
        {
            ["type"] = "gauge",
            ["min"] = min,
            ["max"] = max,
            ["startAngle"] = start,
            ["endAngle"] = end,
            ["clockwise"] = clockwise,
            ["radius"] = radius,
            ["silent"] = true,
            ["z"] = 6,
            ["axisLine"] = new Dictionary<string, object?> { ["show"] = false },
            ["splitLine"] = new Dictionary<string, object?> { ["show"] = false },
            ["axisTick"] = new Dictionary<string, object?> { ["show"] = false },
            ["axisLabel"] = new Dictionary<string, object?> { ["show"] = false },
            ["anchor"] = new Dictionary<string, object?> { ["show"] = false },
            ["progress"] = new Dictionary<string, object?> { ["show"] = false },
            ["detail"] = new Dictionary<string, object?> { ["show"] = false },
            ["title"] = new Dictionary<string, object?> { ["show"] = false },
            ["pointer"] = new Dictionary<string, object?>
            {
                ["icon"] = "rect",
                ["width"] = Tuned(3, knob, minimum: 2, maximum: 6),
                ["length"] = "14%",
                ["offsetCenter"] = new object[] { 0, "-100%" },
                ["itemStyle"] = new Dictionary<string, object?> { ["color"] = ink },
            },
            ["data"] = new object[] { new Dictionary<string, object?> { ["value"] = reference } },
        };
    }

    /// <summary>
    /// The track drawn in bands: a stop at each band's upper bound as a share of the scale, in its tone, in
    /// order. A band whose bound is not past the previous stop is skipped, and the rest of the track up to
    /// the scale's end gets the neutral color.
    /// </summary>
    private static List<object?> TrackStops(IReadOnlyList<ScaleBand> bands, double min, double max, bool dark, string neutral)
    {
        List<object?> stops = new();
        double end = 0;
        foreach (ScaleBand band in bands)
        {
            // Each bound becomes a share of the scale. Bounds that are not finite are skipped, and
            // the rest are clamped to 0 through 1.
            double share = (band.UpperBound - min) / (max - min);
            if (!double.IsFinite(share))
            {
                continue;
            }

            share = Math.Clamp(share, 0, 1);
            // Stops must rise, so a band not past the previous stop is dropped.
            if (share <= end)
            {
                continue;
            }

            stops.Add(new object?[] { share, SemanticToneInk.Hex(band.Tone, dark) ?? neutral });
            end = share;
            if (end >= 1)
            {
                break;
            }
        }

        if (end < 1)
        {
            // Any part of the track beyond the last band's bound is drawn neutral.
            stops.Add(new object?[] { 1.0, neutral });
        }

        return stops;
    }

    /// <summary>A size scaled by the component's content scale and kept between the given bounds.</summary>
    private static double Tuned(double neutral, double knob, double minimum, double maximum) => Math.Clamp(neutral * knob, minimum, maximum);

    /// <summary>A type size scaled by the component's content scale, never below <see cref="TypeFloor"/>.</summary>
    private static double TypeSize(double neutral, double knob) => Math.Max(TypeFloor, neutral * knob);

    private static string Percent(double share) => FormattableString.Invariant($"{share:0.##}%");

    private static bool Covers(double start, double end, bool clockwise, double angle)
    {
        double sweep = clockwise ? start - end : end - start;
        // A sweep of zero or less wraps by a whole turn, so equal ends count as a full circle.
        if (sweep <= 0)
        {
            sweep += 360;
        }

        // The angle's distance from the start is normalised into 0 through 360 even when it is
        // negative, then compared with the sweep.
        return ((clockwise ? start - angle : angle - start) % 360d + 360d) % 360d <= sweep;
    }

    /// <summary>A gauge's remembered fitting, with the declared dial it was done for.</summary>
    private sealed record FitMemo(string Declared, DialFit Largest, List<(double Width, DialFit Tier)> Tiers);

    /// <summary>
    /// Every fact the dial's plot is fitted from, in CSS pixels, degrees and ems of the labels.
    /// </summary>
    private sealed record Dial(
        double Share,
        double Track,
        double Depth,
        double LabelDistance,
        double LabelSize,
        double Start,
        double Extent,
        bool Clockwise,
        int Splits,
        double[]? LabelWidths,
        bool Fitted,
        double ValueShare,
        double Reserve,
        bool Stated,
        double StatedSize,
        double Knob)
    {
        /// <summary>Whether the dial sweeps a whole turn, so its last division sits on its first.</summary>
        public bool FullTurn => Extent >= 360;
    }

    /// <summary>A written number's rectangle in the dial's own pixels, the origin at the dial's center.</summary>
    private readonly record struct Box(double Left, double Top, double Right, double Bottom);

    /// <summary>
    /// What the dial says at one size of the plot: its label step (zero where no step fits or no labels are
    /// written), the value's size (zero where the value is not fitted), and whether the value is shown marked
    /// because it does not fit.
    /// </summary>
    private readonly record struct DialFit(int LabelStep, double ValueSize, bool Marked);
}
