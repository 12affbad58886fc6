/*
 * Lays out precast beams across the spans of a bridge. For each span it picks a beam count and a
 * lateral offset for every beam line at both end control lines, so that each wet joint stays
 * within that span's per-end bounds. The wet joint is the beam spacing minus the edge and middle
 * half-widths. CreatePlan first pairs control lines into spans and gives each span the structure
 * type of its unit. Continuous units then search for one beam count shared by every span, while
 * simply supported units are laid out span by span and aligned to the previous span where
 * possible. The shared layouts and notes arrays are filled in place in unit order, and widened
 * edge lines are derived only after every layout is final.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoBeam.Cad;

public static class BeamSpanLayoutCalculator
{
    public static BeamLayoutPlan CreatePlan(IReadOnlyList<SpanControlLine> controls, BridgeInfo bridge, BeamTableOptions options)
    {
        // The span count is limited by both inputs. For example, 5 control lines and 3 bridge
        // spans give min(4, 3) = 3 spans, and an empty control list gives 0 rather than a negative
        // count.
        var spanCount = Math.Min(Math.Max(0, controls.Count - 1), bridge.Spans.Count);
        // Consecutive control lines are paired, so control i is the end of span i-1 and also the
        // start of span i. This shared line is what later lets a span align to its neighbour's
        // offsets.
        return CreatePlan(Enumerable.Range(0, spanCount).Select(i => new SpanControlPair
        {
            SpanIndex = i,
            Start = controls[i],
            End = controls[i + 1]
        }).ToArray(), bridge, options);
    }

    public static BeamLayoutPlan CreatePlan(IReadOnlyList<SpanControlPair> spanControls, BridgeInfo bridge, BeamTableOptions options)
    {
        // Spans beyond either the supplied pairs or the bridge's span list are dropped, so every
        // later index stays inside both lists.
        var spanCount = Math.Min(spanControls.Count, bridge.Spans.Count);
        // Option validation runs before any layout work, so inconsistent cantilever limits throw
        // InvalidOperationException instead of producing a partial plan.
        ValidateCantileverOptions(options);
        var layouts = new BeamSpanLayout[spanCount];
        // Spans that no unit covers keep this simply supported default, an empty note and a null
        // layout.
        var spanTypes = Enumerable.Repeat(BridgeStructureType.SimplySupported, spanCount).ToArray();
        var notes = Enumerable.Repeat(string.Empty, spanCount).ToArray();
        // When the bridge defines no units, each span becomes its own one-span simply supported
        // unit with a 1-based UnitIndex. Every span is then still laid out.
        var units = bridge.Units.Count == 0
            ? Enumerable.Range(0, spanCount).Select(i => new BridgeUnitInfo
            {
                UnitIndex = i + 1,
                StartSpanIndex = i,
                SpanCount = 1,
                StructureType = BridgeStructureType.SimplySupported,
                RawStructureText = "默认简支"
            }).ToArray()
            : bridge.Units;
        foreach (var unit in units)
        {
            // The unit's range is clamped to the spans that exist here. A unit lying wholly
            // outside them gives startSpan > endSpan and is skipped.
            var startSpan = Math.Max(0, unit.StartSpanIndex);
            var endSpan = Math.Min(spanCount - 1, unit.EndSpanIndex);
            if (startSpan > endSpan)
            {
                continue;
            }

            // If units overlap, a later unit overwrites both the structure type and the layouts of
            // the spans it shares with an earlier one.
            for (var spanIndex = startSpan; spanIndex <= endSpan; spanIndex++)
            {
                spanTypes[spanIndex] = unit.StructureType;
            }

            // Only Continuous gets the shared-beam-count search. Every other structure type goes
            // through the per-span simply supported path.
            if (unit.StructureType == BridgeStructureType.Continuous)
            {
                ApplyContinuousUnit(spanControls, options, layouts, notes, startSpan, endSpan, unit.UnitIndex);
            }
            else
            {
                ApplySimplySupportedUnit(spanControls, options, layouts, notes, startSpan, endSpan, unit.UnitIndex);
            }
        }

        // SpanControls is trimmed to spanCount so that it lines up index for index with
        // SpanLayouts, which may contain nulls for spans that could not be laid out.
        return new BeamLayoutPlan
        {
            SpanLayouts = layouts,
            SpanStructureTypes = spanTypes,
            Notes = notes,
            SpanControls = spanControls.Take(spanCount).ToArray(),
            WidenedBridgeEdgeLines = CreateWidenedBridgeEdgeLines(spanControls, layouts, options)
        };
    }

    /// <summary>
    /// A span index of -1 makes wet joint checks and targets use the global WetJointMin and
    /// WetJointMax instead of the per-span, per-side bounds.
    /// </summary>
    public static BeamSpanLayout? Create(SpanControlLine start, SpanControlLine end, BeamTableOptions options)
    {
        return Create(start, end, options, -1);
    }

    /// <summary>
    /// Finds one span's layout. Without cantilever optimization, a wide-first candidate is tried
    /// and returned at once if found. Otherwise every beam count from 2 up to a bound is built as a
    /// candidate. Candidates are filtered by the wet joint bounds at both ends, and the best one is
    /// chosen according to WetJointPreference. Returns null when no beam count gives a valid
    /// layout.
    /// </summary>
    public static BeamSpanLayout? Create(SpanControlLine start, SpanControlLine end, BeamTableOptions options, int spanIndex)
    {
        ValidateCantileverOptions(options);
        // Negative widths from the options are treated as zero, so they can neither widen the deck
        // nor flip an offset's sign.
        var leftOuter = Math.Max(0, options.LeftOuterWidth);
        var rightOuter = Math.Max(0, options.RightOuterWidth);
        var edgeHalf = Math.Max(0, options.EdgeBeamInnerHalfWidth);
        var middleHalf = Math.Max(0, options.MiddleBeamHalfWidth);
        // The amount that turns centre-to-centre spacing into a wet joint. For example, edge half
        // 0.5 and middle half 0.5 give a deduction of 1.0, so a spacing of 2.4 leaves a joint of
        // 1.4.
        var jointDeduct = edgeHalf + middleHalf;
        // The beam direction runs from start centre to end centre, and beamNormal is that
        // direction turned by 90 degrees. The control lines' width directions are averaged to get
        // the layout normal used for skew projection.
        var direction = (end.Center - start.Center).Normalize();
        var normal = AverageNormal(start.WidthDirection, end.WidthDirection);
        var beamNormal = direction.Rotate(Math.PI / 2).Normalize();
        // Outer widths are given perpendicular to the beams but are laid off along the skewed
        // control line, so they grow by 1/|cos|. For example, 1.0 at 30 degrees of skew becomes
        // 1.0 / 0.866 ≈ 1.155.
        var leftProjected = ProjectPerpendicularDistance(leftOuter, beamNormal, normal);
        var rightProjected = ProjectPerpendicularDistance(rightOuter, beamNormal, normal);
        // Upper bound on the beam counts tried: the ceiling of the wider end's width plus 10. For
        // example, widths 12.3 and 11.8 give 23, and the bound is never below 2.
        var maxBeamCount = Math.Max(2, (int)Math.Ceiling(Math.Max(start.TotalWidth, end.TotalWidth)) + 10);
        // The wide-first path is only used without cantilever optimization and is passed false, so
        // its narrow end may not shrink below StandardBeamMinCantilever. When it finds nothing,
        // the general enumeration below still runs.
        if (!options.EnableCantileverOptimization)
        {
            var wideFirst = CreateWideFirstCandidate(start, end, options, maxBeamCount, leftOuter, rightOuter, leftProjected, rightProjected, jointDeduct, spanIndex, false);
            if (wideFirst is not null)
            {
                return wideFirst;
            }
        }

        var candidates = new List<BeamSpanLayout>();
        for (var beamCount = 2; beamCount <= maxBeamCount; beamCount++)
        {
            var candidate = options.EnableCantileverOptimization
                ? CreateCantileverOptimizedCandidate(start, end, options, beamCount, leftOuter, rightOuter, leftProjected, rightProjected, jointDeduct, spanIndex)
                : CreateCandidate(start, end, options, beamCount, leftOuter, rightOuter, leftProjected, rightProjected, jointDeduct, spanIndex);
            if (candidate is not null)
            {
                candidates.Add(candidate);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Check wet joint bounds per side.
        var validCandidates = candidates.Where(x =>
            IsWetJointValid(x.StartWetJoint, options, spanIndex, true) &&
            IsWetJointValid(x.EndWetJoint, options, spanIndex, false)).ToArray();
        // Candidates exist but none keeps both ends within their own wet joint bounds, so the span
        // is left without a standard layout. It may later be filled by special layout.
        if (validCandidates.Length == 0)
        {
            return null;
        }

        // Max and Min first prefer candidates without cantilever adjustment, then the least total
        // adjustment. Max then wants the largest smaller-end joint and the fewest beams; Min wants
        // the smallest larger-end joint and the most beams. The default ranks by closeness of the
        // mean joint to the span's target: for bounds 1.0–2.0 at the start and 1.2–1.8 at the end,
        // the target is 1.5.
        return options.WetJointPreference switch
        {
            WetJointPreference.Max => validCandidates
                .OrderBy(x => HasAdjustment(x))
                .ThenBy(x => x.LeftAdjustment + x.RightAdjustment)
                .ThenByDescending(x => Math.Min(x.StartWetJoint, x.EndWetJoint))
                .ThenBy(x => x.BeamCount)
                .First(),
            WetJointPreference.Min => validCandidates
                .OrderBy(x => HasAdjustment(x))
                .ThenBy(x => x.LeftAdjustment + x.RightAdjustment)
                .ThenBy(x => Math.Max(x.StartWetJoint, x.EndWetJoint))
                .ThenByDescending(x => x.BeamCount)
                .First(),
            _ => validCandidates
                .OrderBy(x => Math.Abs((x.StartWetJoint + x.EndWetJoint) / 2 - GetSpanWetJointTarget(options, spanIndex)))
                .ThenBy(x => HasAdjustment(x))
                .ThenBy(x => x.LeftAdjustment + x.RightAdjustment)
                .ThenBy(x => x.BeamCount)
                .First()
        };
    }

    /// <summary>
    /// Moves the two edge beam lines of an existing layout by user-supplied amounts and evenly
    /// redistributes the inner beams between them, changing the layout in place. When it returns
    /// false, the layout is left unchanged and only the note explains why. Wet joints that fall
    /// outside their bounds after correction are reported in the note but do not stop the
    /// correction.
    /// </summary>
    public static bool ApplyManualCantileverCorrection(
        SpanControlLine start,
        SpanControlLine end,
        BeamSpanLayout layout,
        BeamTableOptions options,
        CantileverCorrectionInput leftCorrection,
        CantileverCorrectionInput rightCorrection,
        out string note)
    {
        note = string.Empty;
        if (layout.BeamCount < 2 || layout.StartOffsets.Count < layout.BeamCount || layout.EndOffsets.Count < layout.BeamCount)
        {
            note = "梁片数不足，未应用悬臂修正";
            return false;
        }

        // The first and last offsets are the left and right edge beams, because offsets are
        // generated in ascending order from the left edge.
        var leftStart = layout.StartOffsets.First();
        var rightStart = layout.StartOffsets.Last();
        var leftEnd = layout.EndOffsets.First();
        var rightEnd = layout.EndOffsets.Last();
        // Only adjustments that were actually supplied are applied, and each end of each side is
        // independent. A positive value moves the edge beam toward the centre on either side,
        // because the left offset is increased and the right offset is decreased.
        if (leftCorrection.StartAdjustment is not null) leftStart = ApplySideAdjustment(leftStart, true, leftCorrection.StartAdjustment.Value);
        if (leftCorrection.EndAdjustment is not null) leftEnd = ApplySideAdjustment(leftEnd, true, leftCorrection.EndAdjustment.Value);
        if (rightCorrection.StartAdjustment is not null) rightStart = ApplySideAdjustment(rightStart, false, rightCorrection.StartAdjustment.Value);
        if (rightCorrection.EndAdjustment is not null) rightEnd = ApplySideAdjustment(rightEnd, false, rightCorrection.EndAdjustment.Value);

        // Inner beams are spread evenly between the corrected edges. For example, edges at -5 and
        // 5 with 4 beams and a left start adjustment of 0.3 give (5 - (-4.7)) / 3 ≈ 3.233.
        var startSpacing = (rightStart - leftStart) / (layout.BeamCount - 1);
        var endSpacing = (rightEnd - leftEnd) / (layout.BeamCount - 1);
        // A spacing at or below zero means the corrected edge beams met or crossed, so the
        // correction is refused.
        if (startSpacing <= 1e-9 || endSpacing <= 1e-9)
        {
            note = "修正后梁位线间距异常，未应用悬臂修正";
            return false;
        }

        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        var startWet = startSpacing - jointDeduct;
        var endWet = endSpacing - jointDeduct;
        layout.StartOffsets = CreateOffsetsFromEdges(leftStart, startSpacing, layout.BeamCount);
        layout.EndOffsets = CreateOffsetsFromEdges(leftEnd, endSpacing, layout.BeamCount);
        layout.StartSpacing = startSpacing;
        layout.EndSpacing = endSpacing;
        layout.StartWetJoint = startWet;
        layout.EndWetJoint = endWet;
        // The reported adjustment for each side is the larger absolute correction of its two ends,
        // and it replaces whatever value the automatic layout had stored.
        layout.LeftAdjustment = Math.Max(Math.Abs(leftCorrection.StartAdjustment ?? 0), Math.Abs(leftCorrection.EndAdjustment ?? 0));
        layout.RightAdjustment = Math.Max(Math.Abs(rightCorrection.StartAdjustment ?? 0), Math.Abs(rightCorrection.EndAdjustment ?? 0));
        var hasLeftAdjustment = layout.LeftAdjustment > 1e-9;
        var hasRightAdjustment = layout.RightAdjustment > 1e-9;
        // The side label is set to both, left or right according to which sides moved. If neither
        // side moved, the previous label is kept.
        layout.AdjustmentSide = hasLeftAdjustment && hasRightAdjustment ? "左右侧" : hasLeftAdjustment ? "左侧" : hasRightAdjustment ? "右侧" : layout.AdjustmentSide;
        // The note's bound checks use the span index from the left correction input for both ends.
        note = CreateManualCorrectionNote(startWet, endWet, options, leftCorrection.SpanIndex);
        // The correction note is appended to any existing adjustment note with a separator, so
        // earlier automatic explanations stay in place.
        layout.AdjustmentNote = string.IsNullOrWhiteSpace(layout.AdjustmentNote) ? note : layout.AdjustmentNote + "；" + note;
        return true;
    }

    /// <summary>
    /// Keeps the sign convention in one place: left offsets are negative, so adding moves them
    /// inward, and right offsets are positive, so subtracting moves them inward.
    /// </summary>
    private static double ApplySideAdjustment(double offset, bool isLeftSide, double adjustment)
    {
        return isLeftSide ? offset + adjustment : offset - adjustment;
    }

    /// <summary>
    /// Gives beamCount evenly spaced offsets starting at the left edge beam. This list ascends only
    /// while the spacing is positive.
    /// </summary>
    private static IReadOnlyList<double> CreateOffsetsFromEdges(double leftOffset, double spacing, int beamCount)
    {
        return Enumerable.Range(0, beamCount).Select(i => leftOffset + i * spacing).ToArray();
    }

    /// <summary>
    /// The note always starts with the correction statement and then adds one entry for each end
    /// whose joint is below its minimum or above its maximum, with a tolerance of 1e-9.
    /// </summary>
    private static string CreateManualCorrectionNote(double startWet, double endWet, BeamTableOptions options, int spanIndex)
    {
        var notes = new List<string> { "已按Excel悬臂修正K/L列调整梁位" };
        if (startWet < options.GetWetJointMin(spanIndex, true) - 1e-9) notes.Add("起点湿接缝小于最小值");
        if (startWet > options.GetWetJointMax(spanIndex, true) + 1e-9) notes.Add("起点湿接缝大于最大值");
        if (endWet < options.GetWetJointMin(spanIndex, false) - 1e-9) notes.Add("终点湿接缝小于最小值");
        if (endWet > options.GetWetJointMax(spanIndex, false) + 1e-9) notes.Add("终点湿接缝大于最大值");
        return string.Join("，", notes);
    }

    /// <summary>
    /// Beam pieces are numbered from 1. Each end point is the control centre moved along the
    /// control line's own direction by the offset converted with ToControlOffset.
    /// </summary>
    public static IReadOnlyList<BeamPieceLine> CreatePieceLines(SpanControlLine start, SpanControlLine end, BeamSpanLayout layout)
    {
        return Enumerable.Range(0, layout.BeamCount).Select(i => new BeamPieceLine(
            i + 1,
            start.Center + start.Direction * ToControlOffset(layout.StartOffsets[i], start),
            end.Center + end.Direction * ToControlOffset(layout.EndOffsets[i], end))).ToArray();
    }

    /// <summary>
    /// Offsets are measured along the width direction, but points are placed along the control
    /// line's direction, so the offset is divided by the absolute cosine between them. For example,
    /// with a cosine of 0.8, an offset of 4 becomes 5. When the two directions are perpendicular,
    /// the value is returned unchanged to avoid dividing by zero.
    /// </summary>
    public static double ToControlOffset(double verticalOffset, SpanControlLine control)
    {
        var alignment = Math.Abs(control.Direction.Normalize().Dot(control.WidthDirection.Normalize()));
        return alignment < 1e-9 ? verticalOffset : verticalOffset / alignment;
    }

    /// <summary>
    /// Lays out each span of a simply supported unit on its own. It then tries to copy or stretch
    /// the previous span's end offsets onto this span's start, so the beam lines meet at the shared
    /// control line. Spans left null can afterwards be filled by the special layout pass.
    /// </summary>
    private static void ApplySimplySupportedUnit(
        IReadOnlyList<SpanControlPair> spanControls,
        BeamTableOptions options,
        BeamSpanLayout[] layouts,
        string[] notes,
        int startSpan,
        int endSpan,
        int unitIndex)
    {
        for (var spanIndex = startSpan; spanIndex <= endSpan; spanIndex++)
        {
            var layout = Create(spanControls[spanIndex].Start, spanControls[spanIndex].End, options, spanIndex);
            // Alignment is only tried for the second and later spans of the unit, and only when
            // the previous span has a standard layout. Special layouts are never used as anchors.
            // Roadbed overruns are not allowed, and the start-side wet joint bounds apply.
            if (layout is not null && spanIndex > startSpan && layouts[spanIndex - 1] is not null && !layouts[spanIndex - 1].IsSpecialLayout)
            {
                // Try to align with previous span
                if (TryAlignLayoutSide(spanControls[spanIndex].Start, layout, true, layouts[spanIndex - 1].EndOffsets, options, spanIndex, true, false))
                {
                    // When the beam counts differ, the alignment kept the previous span's edge
                    // beams and re-spaced the inner beams, and the note says so.
                    notes[spanIndex] = layouts[spanIndex - 1].BeamCount == layout.BeamCount
                        ? $"第{unitIndex}联简支，已与前孔梁位线对齐"
                        : $"第{unitIndex}联简支，梁片数不同，已复核湿接缝后对齐边梁";
                }
                else
                {
                    // A failed alignment keeps the span's own layout, because the alignment only
                    // writes to the layout once every check has passed.
                    notes[spanIndex] = $"第{unitIndex}联简支，前孔梁片数或梁位不匹配，保留本孔独立布梁";
                }
            }
            else if (layout is not null)
            {
                notes[spanIndex] = $"第{unitIndex}联简支";
            }
            // Null layouts are stored as well. These gaps are exactly what
            // ApplySpecialSimplySupportedRuns looks for.
            layouts[spanIndex] = layout;
        }

        // The special pass runs only after every span in the unit has had its standard attempt, so
        // runs of failed spans can use finished neighbours as seeds.
        if (options.EnableSpecialBeamLayout)
        {
            ApplySpecialSimplySupportedRuns(spanControls, options, layouts, notes, startSpan, endSpan);
        }
    }

    /// <summary>
    /// Scans the unit for maximal runs of consecutive spans without a layout and hands each run to
    /// ApplySpecialRun. For example, layouts [A, null, null, B, null] give the runs 1–2 and 4–4.
    /// </summary>
    private static void ApplySpecialSimplySupportedRuns(
        IReadOnlyList<SpanControlPair> spanControls,
        BeamTableOptions options,
        BeamSpanLayout[] layouts,
        string[] notes,
        int startSpan,
        int endSpan)
    {
        var spanIndex = startSpan;
        while (spanIndex <= endSpan)
        {
            if (layouts[spanIndex] is not null)
            {
                spanIndex++;
                continue;
            }

            var runStart = spanIndex;
            while (spanIndex <= endSpan && layouts[spanIndex] is null)
            {
                spanIndex++;
            }

            var runEnd = spanIndex - 1;
            ApplySpecialRun(spanControls, options, layouts, notes, startSpan, endSpan, runStart, runEnd);
        }
    }

    /// <summary>
    /// Fills one run of null spans with special layouts. If a neighbour inside the same unit has a
    /// layout, offsets are carried outward from that neighbour one span at a time. Otherwise the
    /// widest span in the run is seeded on its own and offsets are carried outward from it in both
    /// directions.
    /// </summary>
    private static void ApplySpecialRun(
        IReadOnlyList<SpanControlPair> spanControls,
        BeamTableOptions options,
        BeamSpanLayout[] layouts,
        string[] notes,
        int unitStart,
        int unitEnd,
        int runStart,
        int runEnd)
    {
        // A neighbour counts only if it lies inside the same unit and has a layout, so runs never
        // take offsets from another unit.
        var leftNeighbor = runStart > unitStart && layouts[runStart - 1] is not null;
        var rightNeighbor = runEnd < unitEnd && layouts[runEnd + 1] is not null;
        if (leftNeighbor || rightNeighbor)
        {
            // The right neighbour is used when it is the only neighbour, or when its wider end is
            // at least as wide as the wider end of the run's first span. Offsets then move right
            // to left, taking the next span's start offsets.
            if (rightNeighbor && (!leftNeighbor || Math.Max(spanControls[runEnd + 1].Start.TotalWidth, spanControls[runEnd + 1].End.TotalWidth) >= Math.Max(spanControls[runStart].Start.TotalWidth, spanControls[runStart].End.TotalWidth)))
            {
                for (var spanIndex = runEnd; spanIndex >= runStart; spanIndex--)
                {
                    // Propagation stops at the first span that could not be laid out, because the
                    // next span along has no offsets to copy.
                    if (layouts[spanIndex + 1] is null)
                    {
                        break;
                    }

                    var adjacentOffsets = layouts[spanIndex + 1].StartOffsets;
                    var adjacentControl = spanControls[spanIndex + 1].Start;
                    layouts[spanIndex] = CreateSpecialLayoutFromAdjacent(spanControls[spanIndex].Start, spanControls[spanIndex].End, adjacentControl, adjacentOffsets, true, options, spanIndex);
                    if (layouts[spanIndex] is not null)
                    {
                        notes[spanIndex] = layouts[spanIndex]!.AdjustmentNote;
                    }
                }

                return;
            }

            // Left-neighbour propagation runs left to right and takes the previous span's end
            // offsets. The guard stops at the first span that fails.
            for (var spanIndex = runStart; spanIndex <= runEnd; spanIndex++)
            {
                if (layouts[spanIndex - 1] is null)
                {
                    break;
                }

                var adjacentOffsets = layouts[spanIndex - 1].EndOffsets;
                var adjacentControl = spanControls[spanIndex - 1].End;
                layouts[spanIndex] = CreateSpecialLayoutFromAdjacent(spanControls[spanIndex].Start, spanControls[spanIndex].End, adjacentControl, adjacentOffsets, false, options, spanIndex);
                if (layouts[spanIndex] is not null)
                {
                    notes[spanIndex] = layouts[spanIndex]!.AdjustmentNote;
                }
            }

            return;
        }

        // With no usable neighbour, the span whose wider end is widest seeds the run. Because the
        // LINQ ordering is stable, the earliest of any tied spans is chosen.
        var widestIndex = Enumerable.Range(runStart, runEnd - runStart + 1)
            .OrderByDescending(i => Math.Max(spanControls[i].Start.TotalWidth, spanControls[i].End.TotalWidth))
            .First();
        layouts[widestIndex] = CreateSpecialSeedLayout(spanControls[widestIndex].Start, spanControls[widestIndex].End, options, widestIndex);
        if (layouts[widestIndex] is not null)
        {
            notes[widestIndex] = layouts[widestIndex]!.AdjustmentNote;
        }

        // Spans before the seed are filled right to left, and each uses the start offsets of the
        // span after it.
        for (var spanIndex = widestIndex - 1; spanIndex >= runStart; spanIndex--)
        {
            if (layouts[spanIndex + 1] is null)
            {
                break;
            }

            layouts[spanIndex] = CreateSpecialLayoutFromAdjacent(
                spanControls[spanIndex].Start,
                spanControls[spanIndex].End,
                spanControls[spanIndex + 1].Start,
                layouts[spanIndex + 1].StartOffsets,
                true,
                options,
                spanIndex);
            if (layouts[spanIndex] is not null)
            {
                notes[spanIndex] = layouts[spanIndex]!.AdjustmentNote;
            }
        }

        // Spans after the seed are filled left to right, and each uses the end offsets of the span
        // before it.
        for (var spanIndex = widestIndex + 1; spanIndex <= runEnd; spanIndex++)
        {
            if (layouts[spanIndex - 1] is null)
            {
                break;
            }

            layouts[spanIndex] = CreateSpecialLayoutFromAdjacent(
                spanControls[spanIndex].Start,
                spanControls[spanIndex].End,
                spanControls[spanIndex - 1].End,
                layouts[spanIndex - 1].EndOffsets,
                false,
                options,
                spanIndex);
            if (layouts[spanIndex] is not null)
            {
                notes[spanIndex] = layouts[spanIndex]!.AdjustmentNote;
            }
        }
    }

    /// <summary>
    /// Gives every span of a continuous unit the same beam count. Each count from 2 up to the
    /// widest control's width plus 10 is tried across all the unit's control lines together, and
    /// one of the valid candidates is picked. When no count fits, only notes are written and the
    /// unit's layouts stay as they were.
    /// </summary>
    private static void ApplyContinuousUnit(
        IReadOnlyList<SpanControlPair> spanControls,
        BeamTableOptions options,
        BeamSpanLayout[] layouts,
        string[] notes,
        int startSpan,
        int endSpan,
        int unitIndex)
    {
        // Flattens the unit into two control lines per span, start then end.
        // GetContinuousControlSide relies on this order.
        var controls = spanControls.Skip(startSpan).Take(endSpan - startSpan + 1)
            .SelectMany(x => new[] { x.Start, x.End })
            .ToArray();
        var maxBeamCount = Math.Max(2, (int)Math.Ceiling(controls.Max(x => x.TotalWidth)) + 10);
        var candidates = new List<BeamSpanLayout[]>();
        for (var beamCount = 2; beamCount <= maxBeamCount; beamCount++)
        {
            var continuous = options.EnableCantileverOptimization
                ? CreateCantileverOptimizedContinuousCandidate(spanControls, options, startSpan, endSpan, beamCount)
                : CreateContinuousCandidate(spanControls, options, startSpan, endSpan, beamCount);
            if (continuous is null)
            {
                continue;
            }

            candidates.Add(continuous);
        }

        if (candidates.Count == 0)
        {
            for (var spanIndex = startSpan; spanIndex <= endSpan; spanIndex++)
            {
                notes[spanIndex] = $"第{unitIndex}联连续，湿接缝超限待复核";
            }

            return;
        }

        // The chosen candidate is indexed locally from 0, so span startSpan + k takes element k.
        var best = SelectContinuousCandidate(candidates, options, startSpan);
        for (var spanIndex = startSpan; spanIndex <= endSpan; spanIndex++)
        {
            layouts[spanIndex] = best[spanIndex - startSpan];
            notes[spanIndex] = string.IsNullOrWhiteSpace(layouts[spanIndex].AdjustmentNote)
                ? $"第{unitIndex}联连续，统一{layouts[spanIndex].BeamCount}片"
                : $"第{unitIndex}联连续，统一{layouts[spanIndex].BeamCount}片，{layouts[spanIndex].AdjustmentNote}";
        }
    }

    /// <summary>
    /// Builds one candidate for a continuous unit at a given beam count. A single beam direction
    /// from the first to the last control centre sets the projected cantilevers, and these are
    /// shared by every control line in the unit. If any joint is short, both cantilevers are
    /// reduced equally. Returns null if any control's joint is out of range.
    /// </summary>
    private static BeamSpanLayout[]? CreateContinuousCandidate(
        IReadOnlyList<SpanControlPair> spanControls,
        BeamTableOptions options,
        int startSpan,
        int endSpan,
        int beamCount)
    {
        var controls = spanControls.Skip(startSpan).Take(endSpan - startSpan + 1)
            .SelectMany(x => new[] { x.Start, x.End })
            .ToArray();
        var leftOuter = Math.Max(0, options.LeftOuterWidth);
        var rightOuter = Math.Max(0, options.RightOuterWidth);
        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        var direction = (controls.Last().Center - controls.First().Center).Normalize();
        var normal = AverageNormal(controls.First().WidthDirection, controls.Last().WidthDirection);
        var beamNormal = direction.Rotate(Math.PI / 2).Normalize();
        var leftProjected = ProjectPerpendicularDistance(leftOuter, beamNormal, normal);
        var rightProjected = ProjectPerpendicularDistance(rightOuter, beamNormal, normal);
        var rawJoints = new List<double>();
        for (var i = 0; i < controls.Length; i++)
        {
            // A raw joint above the maximum rejects this count at once. Shrinking the cantilevers
            // only makes the available width, and so the joints, larger.
            var joint = (controls[i].TotalWidth - leftProjected - rightProjected) / (beamCount - 1) - jointDeduct;
            var side = GetContinuousControlSide(startSpan, i);
            if (joint > options.GetWetJointMax(side.SpanIndex, side.IsStartSide) + 1e-9)
            {
                return null;
            }

            rawJoints.Add(joint);
        }

        // The shortage is the largest total width deficit over all control lines. For example, a
        // minimum of 1.0, a raw joint of 0.8 and 5 beams give 0.2 × 4 = 0.8. That is taken as 0.4
        // from each cantilever.
        var shortage = 0.0;
        for (var i = 0; i < rawJoints.Count; i++)
        {
            var side = GetContinuousControlSide(startSpan, i);
            var min = options.GetWetJointMin(side.SpanIndex, side.IsStartSide);
            if (rawJoints[i] < min - 1e-9)
            {
                shortage = Math.Max(shortage, (min - rawJoints[i]) * (beamCount - 1));
            }
        }

        var leftReduction = shortage / 2.0;
        var rightReduction = shortage / 2.0;
        // The cut on each side must fit within that side's projected cantilever, or the edge beam
        // would move past the deck edge.
        if (leftReduction > leftProjected + 1e-9 || rightReduction > rightProjected + 1e-9)
        {
            return null;
        }

        var projectedLeft = leftProjected - leftReduction;
        var projectedRight = rightProjected - rightReduction;
        // The unprojected outer widths shrink in proportion to the projected ones. A zero
        // projected width gives 0 instead of dividing by zero.
        var outerLeft = leftOuter * (leftProjected < 1e-9 ? 0 : projectedLeft / leftProjected);
        var outerRight = rightOuter * (rightProjected < 1e-9 ? 0 : projectedRight / rightProjected);
        var offsets = new List<IReadOnlyList<double>>();
        var joints = new List<double>();
        for (var i = 0; i < controls.Length; i++)
        {
            // Joints are recomputed with the shared reduced cantilevers and checked against both
            // bounds. Widening to fix one control can push another above its maximum.
            var spacing = (controls[i].TotalWidth - projectedLeft - projectedRight) / (beamCount - 1);
            var joint = spacing - jointDeduct;
            var side = GetContinuousControlSide(startSpan, i);
            if (!IsWetJointValid(joint, options, side.SpanIndex, side.IsStartSide))
            {
                return null;
            }

            joints.Add(joint);
            offsets.Add(CreateOffsets(controls[i].LeftWidth, projectedLeft, spacing, beamCount));
        }

        var result = new BeamSpanLayout[endSpan - startSpan + 1];
        for (var localIndex = 0; localIndex < result.Length; localIndex++)
        {
            // Span k's start and end controls sit at positions 2k and 2k + 1 of the flattened
            // list.
            var startControlIndex = localIndex * 2;
            var endControlIndex = startControlIndex + 1;
            result[localIndex] = new BeamSpanLayout
            {
                BeamCount = beamCount,
                StartSpacing = joints[startControlIndex] + jointDeduct,
                EndSpacing = joints[endControlIndex] + jointDeduct,
                StartWetJoint = joints[startControlIndex],
                EndWetJoint = joints[endControlIndex],
                LeftOuterWidth = outerLeft,
                RightOuterWidth = outerRight,
                LeftOuterWidthProjected = projectedLeft,
                RightOuterWidthProjected = projectedRight,
                LeftAdjustment = Math.Max(0, leftOuter - outerLeft),
                RightAdjustment = Math.Max(0, rightOuter - outerRight),
                AdjustmentSide = shortage > 1e-9 ? "左右侧" : string.Empty,
                AdjustmentNote = shortage > 1e-9 ? "连续联左右悬臂同时缩小以满足最小湿接缝" : string.Empty,
                StartOffsets = offsets[startControlIndex],
                EndOffsets = offsets[endControlIndex]
            };
        }

        return result;
    }

    /// <summary>
    /// Variant used with cantilever optimization. Both projected cantilevers are only capped at
    /// CantileverMax and are never reduced to fix a short joint. Any out-of-range joint at any
    /// control rejects the beam count.
    /// </summary>
    private static BeamSpanLayout[]? CreateCantileverOptimizedContinuousCandidate(
        IReadOnlyList<SpanControlPair> spanControls,
        BeamTableOptions options,
        int startSpan,
        int endSpan,
        int beamCount)
    {
        var controls = spanControls.Skip(startSpan).Take(endSpan - startSpan + 1)
            .SelectMany(x => new[] { x.Start, x.End })
            .ToArray();
        var leftOuter = Math.Max(0, options.LeftOuterWidth);
        var rightOuter = Math.Max(0, options.RightOuterWidth);
        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        var direction = (controls.Last().Center - controls.First().Center).Normalize();
        var normal = AverageNormal(controls.First().WidthDirection, controls.Last().WidthDirection);
        var beamNormal = direction.Rotate(Math.PI / 2).Normalize();
        var leftProjected = ProjectPerpendicularDistance(leftOuter, beamNormal, normal);
        var rightProjected = ProjectPerpendicularDistance(rightOuter, beamNormal, normal);
        var projectedLeft = ClampCantilever(leftProjected, options);
        var projectedRight = ClampCantilever(rightProjected, options);
        var outerLeft = leftOuter * (leftProjected < 1e-9 ? 0 : projectedLeft / leftProjected);
        var outerRight = rightOuter * (rightProjected < 1e-9 ? 0 : projectedRight / rightProjected);
        var offsets = new List<IReadOnlyList<double>>();
        var joints = new List<double>();
        for (var i = 0; i < controls.Length; i++)
        {
            var spacing = (controls[i].TotalWidth - projectedLeft - projectedRight) / (beamCount - 1);
            var joint = spacing - jointDeduct;
            var side = GetContinuousControlSide(startSpan, i);
            if (!IsWetJointValid(joint, options, side.SpanIndex, side.IsStartSide))
            {
                return null;
            }

            joints.Add(joint);
            offsets.Add(CreateOffsets(controls[i].LeftWidth, projectedLeft, spacing, beamCount));
        }

        // The same note and adjustment values are given to every span of the candidate, because
        // the cantilevers are shared across the unit.
        var note = CreateCantileverOptimizationNote(leftProjected, rightProjected, projectedLeft, projectedRight, options);
        var result = new BeamSpanLayout[endSpan - startSpan + 1];
        for (var localIndex = 0; localIndex < result.Length; localIndex++)
        {
            var startControlIndex = localIndex * 2;
            var endControlIndex = startControlIndex + 1;
            result[localIndex] = new BeamSpanLayout
            {
                BeamCount = beamCount,
                StartSpacing = joints[startControlIndex] + jointDeduct,
                EndSpacing = joints[endControlIndex] + jointDeduct,
                StartWetJoint = joints[startControlIndex],
                EndWetJoint = joints[endControlIndex],
                LeftOuterWidth = outerLeft,
                RightOuterWidth = outerRight,
                LeftOuterWidthProjected = projectedLeft,
                RightOuterWidthProjected = projectedRight,
                LeftAdjustment = Math.Abs(leftOuter - outerLeft),
                RightAdjustment = Math.Abs(rightOuter - outerRight),
                AdjustmentSide = string.IsNullOrWhiteSpace(note) ? string.Empty : "左右侧",
                AdjustmentNote = note,
                StartOffsets = offsets[startControlIndex],
                EndOffsets = offsets[endControlIndex]
            };
        }

        return result;
    }

    /// <summary>
    /// Ranks whole-unit candidates the same way Create ranks single spans, using unit-wide totals.
    /// Max compares the smallest joint anywhere in the unit, Min compares the largest, and the
    /// default compares the mean of all span mid-joints with the averaged bounds of the unit's
    /// spans.
    /// </summary>
    private static BeamSpanLayout[] SelectContinuousCandidate(IReadOnlyList<BeamSpanLayout[]> candidates, BeamTableOptions options, int startSpan)
    {
        return options.WetJointPreference switch
        {
            WetJointPreference.Max => candidates
                .OrderBy(x => x.Any(HasAdjustment))
                .ThenBy(x => x.Sum(y => y.LeftAdjustment + y.RightAdjustment))
                .ThenByDescending(x => x.Min(y => Math.Min(y.StartWetJoint, y.EndWetJoint)))
                .ThenBy(x => x.First().BeamCount)
                .First(),
            WetJointPreference.Min => candidates
                .OrderBy(x => x.Any(HasAdjustment))
                .ThenBy(x => x.Sum(y => y.LeftAdjustment + y.RightAdjustment))
                .ThenBy(x => x.Max(y => Math.Max(y.StartWetJoint, y.EndWetJoint)))
                .ThenByDescending(x => x.First().BeamCount)
                .First(),
            _ => candidates
                .OrderBy(x => Math.Abs(x.Average(y => (y.StartWetJoint + y.EndWetJoint) / 2) - GetContinuousWetJointTarget(options, startSpan, x)))
                .ThenBy(x => x.Any(HasAdjustment))
                .ThenBy(x => x.Sum(y => y.LeftAdjustment + y.RightAdjustment))
                .ThenBy(x => x.First().BeamCount)
                .First()
        };
    }

    /// <summary>
    /// Builds a special layout from one span alone. The wider end picks the smallest beam count
    /// whose joint fits with the standard unprojected outer widths. The narrower end uses the same
    /// count, and if its joint would fall below the minimum, the beams are centred at the minimum
    /// joint instead. The layout is rejected if either edge beam lies wholly off the roadbed.
    /// </summary>
    private static BeamSpanLayout? CreateSpecialSeedLayout(
        SpanControlLine start,
        SpanControlLine end,
        BeamTableOptions options,
        int spanIndex)
    {
        var wideIsStart = start.TotalWidth >= end.TotalWidth;
        var wide = wideIsStart ? start : end;
        var narrow = wideIsStart ? end : start;
        // SelectSpecialBeamCount returns 0 when no count fits, which is caught here.
        var beamCount = SelectSpecialBeamCount(wide, options, spanIndex, wideIsStart);
        if (beamCount <= 1)
        {
            return null;
        }

        var wideOffsets = CreateSpecialOffsetsAtStandardCantilever(wide, beamCount, options, out _, out var wideWet, out var wideOutside);
        if (wideOffsets is null)
        {
            return null;
        }

        // If the narrow end cannot even hold the standard cantilevers, it falls back to beams
        // centred at the minimum joint.
        var narrowOffsets = CreateSpecialOffsetsAtStandardCantilever(narrow, beamCount, options, out _, out var narrowWet, out var narrowOutside)
            ?? CreateSpecialOffsetsByWetJoint(narrow, beamCount, options.GetWetJointMin(spanIndex, !wideIsStart), options, out _, out narrowWet, out narrowOutside);
        var note = "特殊布梁，较宽侧按标准悬臂控制，较窄侧悬臂一致";
        // Centring at the minimum joint cuts both narrow-side cantilevers by the same amount. The
        // note records that the narrow side was reduced.
        if (narrowWet < options.GetWetJointMin(spanIndex, !wideIsStart) - 1e-9)
        {
            narrowOffsets = CreateSpecialOffsetsByWetJoint(narrow, beamCount, options.GetWetJointMin(spanIndex, !wideIsStart), options, out _, out narrowWet, out narrowOutside);
            note = "特殊布梁，较宽侧按标准悬臂控制，较窄侧缩小悬臂满足最小湿接缝";
        }

        if (wideOutside || narrowOutside)
        {
            note += "，梁位线宽出路基";
        }

        var startOffsets = wideIsStart ? wideOffsets : narrowOffsets;
        var endOffsets = wideIsStart ? narrowOffsets : wideOffsets;
        var startWet = wideIsStart ? wideWet : narrowWet;
        var endWet = wideIsStart ? narrowWet : wideWet;
        // Partial overhang is allowed and only recorded in the note. Only an edge beam lying
        // wholly past the roadbed edge, at either end, rejects the seed.
        if (IsWholeEdgeBeamOutsideRoadbed(start, startOffsets, options) || IsWholeEdgeBeamOutsideRoadbed(end, endOffsets, options))
        {
            return null;
        }

        return CreateSpecialLayout(beamCount, startOffsets, endOffsets, startWet, endWet, wideIsStart ? wideOutside : narrowOutside, wideIsStart ? narrowOutside : wideOutside, note, options);
    }

    /// <summary>
    /// Tries an independent seed layout first. If that fails, the neighbour's offsets are copied to
    /// both ends of this span, so the beam lines run parallel. If the copied wet joint on the far
    /// end is out of range, that end is instead centred at the maximum joint.
    /// </summary>
    private static BeamSpanLayout? CreateSpecialLayoutFromAdjacent(
        SpanControlLine start,
        SpanControlLine end,
        SpanControlLine adjacentControl,
        IReadOnlyList<double> adjacentOffsets,
        bool adjacentIsEnd,
        BeamTableOptions options,
        int spanIndex)
    {
        var seed = CreateSpecialSeedLayout(start, end, options, spanIndex);
        if (seed is not null)
        {
            return seed;
        }

        // The beam count is taken from the neighbour's offsets, so the special run keeps the
        // neighbour's count.
        var beamCount = adjacentOffsets.Count;
        if (beamCount <= 1)
        {
            return null;
        }

        // adjacentIsEnd means the neighbour's offsets belong on this span's end. The opposite
        // control is then this span's start, which is checked with start-side bounds.
        var adjacentSide = adjacentIsEnd ? end : start;
        var current = adjacentIsEnd ? start : end;
        var adjacentWet = CalculateWetJointFromOffsets(adjacentOffsets, options);
        var adjacentOutside = IsOutsideRoadbed(adjacentSide, adjacentOffsets);
        var currentOffsets = adjacentOffsets;
        var currentWet = CalculateWetJointFromOffsets(currentOffsets, options);
        var currentOutside = IsOutsideRoadbed(current, currentOffsets);
        var note = "特殊布梁，对面梁位线对齐";
        // Whichever way the copied joint is out of range, the far end is recentred at the maximum
        // joint for that side.
        if (!IsWetJointValid(currentWet, options, spanIndex, adjacentIsEnd))
        {
            var max = options.GetWetJointMax(spanIndex, adjacentIsEnd);
            currentOffsets = CreateSpecialOffsetsByWetJoint(current, beamCount, max, options, out _, out currentWet, out currentOutside);
            note = "特殊布梁，湿接缝按最大值控制";
        }

        if (adjacentOutside || currentOutside)
        {
            note += "，梁位线宽出路基";
        }

        var startOffsets = adjacentIsEnd ? currentOffsets : adjacentOffsets;
        var endOffsets = adjacentIsEnd ? adjacentOffsets : currentOffsets;
        var startWet = adjacentIsEnd ? currentWet : adjacentWet;
        var endWet = adjacentIsEnd ? adjacentWet : currentWet;
        if (IsWholeEdgeBeamOutsideRoadbed(start, startOffsets, options) || IsWholeEdgeBeamOutsideRoadbed(end, endOffsets, options))
        {
            return null;
        }

        return CreateSpecialLayout(
            beamCount,
            startOffsets,
            endOffsets,
            startWet,
            endWet,
            adjacentIsEnd ? currentOutside : adjacentOutside,
            adjacentIsEnd ? adjacentOutside : currentOutside,
            note,
            options);
    }

    /// <summary>
    /// Returns the smallest beam count whose wide-end joint fits, using the standard outer widths.
    /// The search goes up to the width's ceiling plus 20, and 0 means no count fits.
    /// </summary>
    private static int SelectSpecialBeamCount(SpanControlLine wide, BeamTableOptions options, int spanIndex, bool wideIsStart)
    {
        var maxBeamCount = Math.Max(2, (int)Math.Ceiling(wide.TotalWidth) + 20);
        for (var count = 2; count <= maxBeamCount; count++)
        {
            var offsets = CreateSpecialOffsetsAtStandardCantilever(wide, count, options, out _, out var wet, out _);
            if (offsets is not null && IsWetJointValid(wet, options, spanIndex, wideIsStart))
            {
                return count;
            }
        }

        return 0;
    }

    /// <summary>
    /// Special layouts record zero outer widths and no adjustment amounts, and are flagged
    /// IsSpecialLayout. Because of the flag, simply supported alignment never treats them as
    /// anchors.
    /// </summary>
    private static BeamSpanLayout? CreateSpecialLayout(
        int beamCount,
        IReadOnlyList<double> startOffsets,
        IReadOnlyList<double> endOffsets,
        double startWet,
        double endWet,
        bool startOutside,
        bool endOutside,
        string note,
        BeamTableOptions options)
    {
        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        return new BeamSpanLayout
        {
            BeamCount = beamCount,
            StartSpacing = startWet + jointDeduct,
            EndSpacing = endWet + jointDeduct,
            StartWetJoint = startWet,
            EndWetJoint = endWet,
            LeftOuterWidth = 0,
            RightOuterWidth = 0,
            LeftOuterWidthProjected = 0,
            RightOuterWidthProjected = 0,
            AdjustmentSide = "左右侧",
            AdjustmentNote = note,
            IsSpecialLayout = true,
            StartOutsideRoadbed = startOutside,
            EndOutsideRoadbed = endOutside,
            StartOffsets = startOffsets,
            EndOffsets = endOffsets
        };
    }

    /// <summary>
    /// Places beams between the option outer widths without skew projection. It returns null when
    /// the width is too small for both cantilevers or when fewer than 2 beams are asked for, and
    /// the outside flag is always false here.
    /// </summary>
    private static IReadOnlyList<double> CreateSpecialOffsetsAtStandardCantilever(
        SpanControlLine control,
        int beamCount,
        BeamTableOptions options,
        out double spacing,
        out double wetJoint,
        out bool outside)
    {
        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        var left = Math.Max(0, options.LeftOuterWidth);
        var right = Math.Max(0, options.RightOuterWidth);
        var available = control.TotalWidth - left - right;
        if (available < -1e-9 || beamCount <= 1)
        {
            spacing = 0;
            wetJoint = 0;
            outside = false;
            return null;
        }

        spacing = available / (beamCount - 1);
        wetJoint = spacing - jointDeduct;
        outside = false;
        return CreateOffsets(control.LeftWidth, left, spacing, beamCount);
    }

    private static IReadOnlyList<double> CreateSpecialOffsetsAtRoadbed(
        SpanControlLine control,
        int beamCount,
        BeamTableOptions options,
        out double spacing,
        out double wetJoint,
        out bool outside)
    {
        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        var available = control.TotalWidth;
        spacing = available / (beamCount - 1);
        wetJoint = spacing - jointDeduct;
        outside = false;
        return CreateOffsets(control.LeftWidth, 0, spacing, beamCount);
    }

    /// <summary>
    /// Fixes the spacing at the deduction plus the target joint and centres the beams, splitting
    /// what is left equally. For example, a width of 12, a target of 1.5, a deduction of 1 and 5
    /// beams give spacing 2.5, a span of 10 and cantilevers of 1. A negative cantilever marks the
    /// beams as outside the roadbed.
    /// </summary>
    private static IReadOnlyList<double> CreateSpecialOffsetsByWetJoint(
        SpanControlLine control,
        int beamCount,
        double wetJointTarget,
        BeamTableOptions options,
        out double spacing,
        out double wetJoint,
        out bool outside)
    {
        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        spacing = jointDeduct + wetJointTarget;
        wetJoint = wetJointTarget;
        var left = (control.TotalWidth - spacing * (beamCount - 1)) / 2;
        outside = left < -1e-9;
        return CreateOffsets(control.LeftWidth, left, spacing, beamCount);
    }

    private static bool SetLayoutSideByWetJoint(
        SpanControlLine control,
        BeamSpanLayout layout,
        bool alignStartSide,
        double wetJointTarget,
        BeamTableOptions options,
        bool allowOutsideRoadbed)
    {
        if (layout.BeamCount < 2)
        {
            return false;
        }

        var offsets = CreateSpecialOffsetsByWetJoint(control, layout.BeamCount, wetJointTarget, options, out var spacing, out var wetJoint, out var outside);
        if (!allowOutsideRoadbed && outside)
        {
            return false;
        }

        if (alignStartSide)
        {
            layout.StartOffsets = offsets;
            layout.StartWetJoint = wetJoint;
            layout.StartSpacing = spacing;
            layout.StartOutsideRoadbed = outside;
        }
        else
        {
            layout.EndOffsets = offsets;
            layout.EndWetJoint = wetJoint;
            layout.EndSpacing = spacing;
            layout.EndOutsideRoadbed = outside;
        }

        return true;
    }

    private static bool TryMatchAdjacentCantilever(
        SpanControlLine control,
        SpanControlLine anchorControl,
        BeamSpanLayout layout,
        bool alignStartSide,
        IReadOnlyList<double> anchorOffsets,
        BeamTableOptions options,
        int spanIndex,
        bool isStartSide,
        bool allowOutsideRoadbed)
    {
        if (layout.BeamCount < 2 || anchorOffsets.Count < 2)
        {
            return false;
        }

        var anchorLeft = anchorControl.LeftWidth + anchorOffsets.First();
        var anchorRight = anchorControl.RightWidth - anchorOffsets.Last();
        var available = control.TotalWidth - anchorLeft - anchorRight;
        if (available <= 1e-9)
        {
            return false;
        }

        var spacing = available / (layout.BeamCount - 1);
        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        var wetJoint = spacing - jointDeduct;
        if (!IsWetJointValid(wetJoint, options, spanIndex, isStartSide))
        {
            return false;
        }

        var offsets = CreateOffsets(control.LeftWidth, anchorLeft, spacing, layout.BeamCount);
        if (!allowOutsideRoadbed && IsOutsideRoadbed(control, offsets))
        {
            return false;
        }

        if (alignStartSide)
        {
            layout.StartOffsets = offsets;
            layout.StartWetJoint = wetJoint;
            layout.StartSpacing = spacing;
            layout.StartOutsideRoadbed = IsOutsideRoadbed(control, offsets);
        }
        else
        {
            layout.EndOffsets = offsets;
            layout.EndWetJoint = wetJoint;
            layout.EndSpacing = spacing;
            layout.EndOutsideRoadbed = IsOutsideRoadbed(control, offsets);
        }

        return true;
    }

    /// <summary>
    /// Makes one end of a layout match anchor offsets at the same control line. With equal beam
    /// counts the offsets are copied. Otherwise the anchor's edge beams are kept and the inner
    /// beams are re-spaced: for example, -5 to 5 with 5 beams gives spacing 2.5. The layout changes
    /// only after the roadbed and wet joint checks pass.
    /// </summary>
    private static bool TryAlignLayoutSide(
        SpanControlLine control,
        BeamSpanLayout layout,
        bool alignStartSide,
        IReadOnlyList<double> anchorOffsets,
        BeamTableOptions options,
        int spanIndex,
        bool isStartSide,
        bool allowOutsideRoadbed)
    {
        if (layout.BeamCount < 2 || anchorOffsets.Count < 2)
        {
            return false;
        }

        IReadOnlyList<double> offsets;
        if (anchorOffsets.Count == layout.BeamCount)
        {
            offsets = anchorOffsets.ToArray();
        }
        else
        {
            var spacing = (anchorOffsets.Last() - anchorOffsets.First()) / (layout.BeamCount - 1);
            if (spacing <= 1e-9)
            {
                return false;
            }

            offsets = CreateOffsetsFromEdges(anchorOffsets.First(), spacing, layout.BeamCount);
        }

        if (!allowOutsideRoadbed && IsOutsideRoadbed(control, offsets))
        {
            return false;
        }

        var wetJoint = CalculateWetJointFromOffsets(offsets, options);
        if (!IsWetJointValid(wetJoint, options, spanIndex, isStartSide))
        {
            return false;
        }

        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        if (alignStartSide)
        {
            layout.StartOffsets = offsets;
            layout.StartWetJoint = wetJoint;
            layout.StartSpacing = wetJoint + jointDeduct;
            layout.StartOutsideRoadbed = IsOutsideRoadbed(control, offsets);
        }
        else
        {
            layout.EndOffsets = offsets;
            layout.EndWetJoint = wetJoint;
            layout.EndSpacing = wetJoint + jointDeduct;
            layout.EndOutsideRoadbed = IsOutsideRoadbed(control, offsets);
        }

        return true;
    }

    /// <summary>
    /// Derives a joint from the average spacing between the edge beams. Fewer than two offsets give
    /// 0.
    /// </summary>
    private static double CalculateWetJointFromOffsets(IReadOnlyList<double> offsets, BeamTableOptions options)
    {
        if (offsets.Count < 2)
        {
            return 0;
        }

        var spacing = (offsets.Last() - offsets.First()) / (offsets.Count - 1);
        var jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
        return spacing - jointDeduct;
    }

    /// <summary>
    /// Uses the first and last offsets as the extremes, which holds for the ascending lists that
    /// CreateOffsets builds. The roadbed spans from -LeftWidth to RightWidth, with a tolerance of
    /// 1e-9.
    /// </summary>
    private static bool IsOutsideRoadbed(SpanControlLine control, IReadOnlyList<double> offsets)
    {
        if (offsets.Count == 0)
        {
            return false;
        }

        return offsets.First() < -control.LeftWidth - 1e-9 || offsets.Last() > control.RightWidth + 1e-9;
    }

    /// <summary>
    /// True only when an edge beam line sits beyond the roadbed edge by more than
    /// EdgeBeamInnerHalfWidth. For example, with a left width of 6 and a half-width of 0.5, an
    /// offset of -6.4 passes, but -6.6 fails because -6.1 is past -6.
    /// </summary>
    private static bool IsWholeEdgeBeamOutsideRoadbed(SpanControlLine control, IReadOnlyList<double> offsets, BeamTableOptions options)
    {
        if (offsets.Count == 0)
        {
            return false;
        }

        var edgeHalf = Math.Max(0, options.EdgeBeamInnerHalfWidth);
        var leftEdgeBeamLeft = offsets.First() + edgeHalf;
        var rightEdgeBeamRight = offsets.Last() - edgeHalf;
        return leftEdgeBeamLeft < -control.LeftWidth - 1e-9 || rightEdgeBeamRight > control.RightWidth + 1e-9;
    }

    /// <summary>
    /// A bound touching the value within 1e-9 still counts as valid, so rounding in the spacing
    /// division does not reject exact fits.
    /// </summary>
    private static bool IsWetJointValid(double wetJoint, BeamTableOptions options, int spanIndex = -1, bool isStartSide = true)
    {
        var min = spanIndex >= 0 ? options.GetWetJointMin(spanIndex, isStartSide) : options.WetJointMin;
        var max = spanIndex >= 0 ? options.GetWetJointMax(spanIndex, isStartSide) : options.WetJointMax;
        return wetJoint >= min - 1e-9 && wetJoint <= max + 1e-9;
    }

    /// <summary>
    /// Maps a position in the flattened control list back to a span and an end. For example,
    /// startSpan 3 and position 5 give span 5, end side.
    /// </summary>
    private static (int SpanIndex, bool IsStartSide) GetContinuousControlSide(int startSpan, int controlOffset)
    {
        return (startSpan + controlOffset / 2, controlOffset % 2 == 0);
    }

    /// <summary>
    /// The per-span target is the mean of the four start and end bounds. The global bounds are used
    /// for a span index below zero.
    /// </summary>
    private static double GetSpanWetJointTarget(BeamTableOptions options, int spanIndex)
    {
        return spanIndex < 0
            ? (options.WetJointMin + options.WetJointMax) / 2.0
            : new[] { options.GetWetJointMin(spanIndex, true), options.GetWetJointMax(spanIndex, true), options.GetWetJointMin(spanIndex, false), options.GetWetJointMax(spanIndex, false) }.Average();
    }

    /// <summary>
    /// Averages the four bounds of every span in the unit, so longer units weigh each span equally.
    /// </summary>
    private static double GetContinuousWetJointTarget(BeamTableOptions options, int startSpan, IReadOnlyList<BeamSpanLayout> layouts)
    {
        if (layouts.Count == 0)
        {
            return (options.WetJointMin + options.WetJointMax) / 2.0;
        }

        var sum = 0.0;
        var count = 0;
        for (var i = 0; i < layouts.Count; i++)
        {
            var spanIndex = startSpan + i;
            sum += options.GetWetJointMin(spanIndex, true) + options.GetWetJointMax(spanIndex, true);
            sum += options.GetWetJointMin(spanIndex, false) + options.GetWetJointMax(spanIndex, false);
            count += 4;
        }

        return count == 0 ? (options.WetJointMin + options.WetJointMax) / 2.0 : sum / count;
    }

    /// <summary>
    /// A zero alignment, meaning perpendicular normals, returns the distance unchanged instead of
    /// dividing by zero.
    /// </summary>
    public static double ProjectPerpendicularDistance(double perpendicularDistance, Vector2 beamNormal, Vector2 layoutNormal)
    {
        var alignment = Math.Abs(beamNormal.Normalize().Dot(layoutNormal.Normalize()));
        return alignment < 1e-9 ? perpendicularDistance : perpendicularDistance / alignment;
    }

    /// <summary>
    /// Returns the fewest beams for which the wider end, with standard projected cantilevers, gives
    /// a valid joint and the narrower end can be fitted. The narrower end keeps the same
    /// cantilevers or is spread at the minimum joint. The first count that works is returned,
    /// without ranking.
    /// </summary>
    private static BeamSpanLayout? CreateWideFirstCandidate(
        SpanControlLine start,
        SpanControlLine end,
        BeamTableOptions options,
        int maxBeamCount,
        double leftOuter,
        double rightOuter,
        double leftProjected,
        double rightProjected,
        double jointDeduct,
        int spanIndex,
        bool allowBelowStandardCantilever)
    {
        var startIsWide = start.TotalWidth >= end.TotalWidth;
        var wide = startIsWide ? start : end;
        var narrow = startIsWide ? end : start;
        var wideSide = startIsWide;
        var narrowSide = !startIsWide;
        for (var beamCount = 2; beamCount <= maxBeamCount; beamCount++)
        {
            // The wide end's available width does not depend on the beam count, so if it is
            // negative no count can work and the search ends at once.
            var wideAvailable = wide.TotalWidth - leftProjected - rightProjected;
            if (wideAvailable < -1e-9)
            {
                return null;
            }

            var wideSpacing = wideAvailable / (beamCount - 1);
            var wideWet = wideSpacing - jointDeduct;
            if (!IsWetJointValid(wideWet, options, spanIndex, wideSide))
            {
                continue;
            }

            var narrowOffsets = CreateNarrowSideOffsets(narrow, beamCount, leftProjected, rightProjected, jointDeduct, options, spanIndex, narrowSide, allowBelowStandardCantilever, out var narrowSpacing, out var narrowWet, out var narrowLeft, out var narrowRight);
            if (narrowOffsets is null)
            {
                continue;
            }

            var wideOffsets = CreateOffsets(wide.LeftWidth, leftProjected, wideSpacing, beamCount);
            var startOffsets = startIsWide ? wideOffsets : narrowOffsets;
            var endOffsets = startIsWide ? narrowOffsets : wideOffsets;
            var startWet = startIsWide ? wideWet : narrowWet;
            var endWet = startIsWide ? narrowWet : wideWet;
            // Reported outer widths shrink only when the narrow end needed smaller cantilevers.
            // The ratio uses the smaller of the standard and the narrow cantilever.
            var outerLeft = leftOuter * (leftProjected < 1e-9 ? 0 : Math.Min(leftProjected, narrowLeft) / leftProjected);
            var outerRight = rightOuter * (rightProjected < 1e-9 ? 0 : Math.Min(rightProjected, narrowRight) / rightProjected);
            var adjustmentNote = narrowLeft < leftProjected - 1e-9 || narrowRight < rightProjected - 1e-9
                ? "较宽侧按标准悬臂定梁片数，较窄侧缩小悬臂满足最小湿接缝"
                : "较宽侧按标准悬臂定梁片数，较窄侧悬臂一致";
            // Only the narrow end can carry reduced cantilevers. The wide end's offsets always
            // start at the standard left cantilever.
            return new BeamSpanLayout
            {
                BeamCount = beamCount,
                StartSpacing = startIsWide ? wideSpacing : narrowSpacing,
                EndSpacing = startIsWide ? narrowSpacing : wideSpacing,
                StartWetJoint = startWet,
                EndWetJoint = endWet,
                LeftOuterWidth = outerLeft,
                RightOuterWidth = outerRight,
                LeftOuterWidthProjected = Math.Min(leftProjected, narrowLeft),
                RightOuterWidthProjected = Math.Min(rightProjected, narrowRight),
                LeftAdjustment = Math.Max(0, leftProjected - narrowLeft),
                RightAdjustment = Math.Max(0, rightProjected - narrowRight),
                AdjustmentSide = string.IsNullOrWhiteSpace(adjustmentNote) ? string.Empty : "左右侧",
                AdjustmentNote = adjustmentNote,
                StartOffsets = startOffsets,
                EndOffsets = endOffsets,
                StartOutsideRoadbed = IsOutsideRoadbed(start, startOffsets),
                EndOutsideRoadbed = IsOutsideRoadbed(end, endOffsets)
            };
        }

        return null;
    }

    /// <summary>
    /// Tries the standard projected cantilevers first. If the joint would be below the minimum, the
    /// spacing is set to the minimum and the leftover width is split in proportion to the projected
    /// cantilevers. For example, width 9.5, 4 beams, a minimum of 1.5 and a deduction of 1 give
    /// spacing 2.5, leaving 2.0, which becomes 0.8 and 1.2 for projected widths of 1.0 and 1.5.
    /// </summary>
    private static IReadOnlyList<double>? CreateNarrowSideOffsets(
        SpanControlLine control,
        int beamCount,
        double leftProjected,
        double rightProjected,
        double jointDeduct,
        BeamTableOptions options,
        int spanIndex,
        bool isStartSide,
        bool allowBelowStandardCantilever,
        out double spacing,
        out double wetJoint,
        out double leftCantilever,
        out double rightCantilever)
    {
        leftCantilever = leftProjected;
        rightCantilever = rightProjected;
        var available = control.TotalWidth - leftCantilever - rightCantilever;
        if (available < -1e-9 || beamCount <= 1)
        {
            spacing = 0;
            wetJoint = 0;
            return null;
        }

        spacing = available / (beamCount - 1);
        wetJoint = spacing - jointDeduct;
        var minWetJoint = options.GetWetJointMin(spanIndex, isStartSide);
        if (wetJoint < minWetJoint - 1e-9)
        {
            spacing = jointDeduct + minWetJoint;
            wetJoint = minWetJoint;
            var adjustedAvailable = control.TotalWidth - spacing * (beamCount - 1);
            var totalProjected = Math.Max(0, leftProjected) + Math.Max(0, rightProjected);
            // With both projected cantilevers at zero, the leftover width is split equally.
            if (totalProjected < 1e-9)
            {
                leftCantilever = adjustedAvailable / 2.0;
                rightCantilever = adjustedAvailable / 2.0;
            }
            else
            {
                leftCantilever = adjustedAvailable * Math.Max(0, leftProjected) / totalProjected;
                rightCantilever = adjustedAvailable * Math.Max(0, rightProjected) / totalProjected;
            }

            // Unless explicitly allowed, a reduced cantilever below StandardBeamMinCantilever on
            // either side rejects this beam count.
            if (!allowBelowStandardCantilever)
            {
                var standardMin = Math.Max(0, options.StandardBeamMinCantilever);
                if (leftCantilever < standardMin - 1e-9 || rightCantilever < standardMin - 1e-9)
                {
                    return null;
                }
            }
        }

        // This final check also catches joints above the maximum, which the minimum-only branch
        // above does not test.
        if (!IsWetJointValid(wetJoint, options, spanIndex, isStartSide))
        {
            return null;
        }

        return CreateOffsets(control.LeftWidth, leftCantilever, spacing, beamCount);
    }

    /// <summary>
    /// Builds a standard candidate with the same projected cantilevers at both ends. If either
    /// joint is above its maximum, the count is rejected. If exactly one end is short, both
    /// cantilevers are reduced by the same amount and both ends are recomputed.
    /// </summary>
    private static BeamSpanLayout? CreateCandidate(
        SpanControlLine start,
        SpanControlLine end,
        BeamTableOptions options,
        int beamCount,
        double leftOuter,
        double rightOuter,
        double leftProjected,
        double rightProjected,
        double jointDeduct,
        int spanIndex)
    {
        var startAvailable = start.TotalWidth - leftProjected - rightProjected;
        var endAvailable = end.TotalWidth - leftProjected - rightProjected;
        if (startAvailable < -1e-9 || endAvailable < -1e-9)
        {
            return null;
        }

        var startSpacing = beamCount == 1 ? 0 : startAvailable / (beamCount - 1);
        var endSpacing = beamCount == 1 ? 0 : endAvailable / (beamCount - 1);
        var startWet = startSpacing - jointDeduct;
        var endWet = endSpacing - jointDeduct;
        var leftCantilever = leftProjected;
        var rightCantilever = rightProjected;
        var outerLeft = leftOuter;
        var outerRight = rightOuter;
        var adjustmentSide = string.Empty;
        var adjustmentNote = string.Empty;

        // Get per-side wet joint bounds
        var minWetStart = spanIndex >= 0 ? options.GetWetJointMin(spanIndex, true) : options.WetJointMin;
        var maxWetStart = spanIndex >= 0 ? options.GetWetJointMax(spanIndex, true) : options.WetJointMax;
        var minWetEnd = spanIndex >= 0 ? options.GetWetJointMin(spanIndex, false) : options.WetJointMin;
        var maxWetEnd = spanIndex >= 0 ? options.GetWetJointMax(spanIndex, false) : options.WetJointMax;

        if (startWet > maxWetStart + 1e-9 || endWet > maxWetEnd + 1e-9)
        {
            return null;
        }

        var shortageStart = startWet < minWetStart - 1e-9;
        var shortageEnd = endWet < minWetEnd - 1e-9;
        if (shortageStart && shortageEnd)
        {
            return null; // Can't fix both sides simultaneously
        }

        if (shortageStart || shortageEnd)
        {
            // Each side gives half of the total width deficit. For example, a start minimum of 1.2
            // with a joint of 1.0 and 4 beams gives 0.2 × 3 / 2 = 0.3 from each cantilever.
            var reduction = ((shortageStart ? minWetStart - startWet : 0) + (shortageEnd ? minWetEnd - endWet : 0)) * (beamCount - 1) / 2;
            if (reduction <= leftProjected + 1e-9 && reduction <= rightProjected + 1e-9)
            {
                leftCantilever = Math.Max(0, leftProjected - reduction);
                rightCantilever = Math.Max(0, rightProjected - reduction);
                outerLeft = leftOuter * (leftProjected < 1e-9 ? 0 : leftCantilever / leftProjected);
                outerRight = rightOuter * (rightProjected < 1e-9 ? 0 : rightCantilever / rightProjected);
                adjustmentSide = "左右侧";
                adjustmentNote = "左右悬臂同时缩小以满足最小湿接缝";
            }
            else
            {
                return null;
            }
            startAvailable = start.TotalWidth - leftCantilever - rightCantilever;
            endAvailable = end.TotalWidth - leftCantilever - rightCantilever;
            startSpacing = startAvailable / (beamCount - 1);
            endSpacing = endAvailable / (beamCount - 1);
            startWet = startSpacing - jointDeduct;
            endWet = endSpacing - jointDeduct;
        }

        // Recomputing after the reduction widens both ends, so the end that was in range may now
        // exceed its maximum. Both ends are therefore checked again.
        if (!IsWetJointValid(startWet, options, spanIndex, true) || !IsWetJointValid(endWet, options, spanIndex, false))
        {
            return null;
        }

        // Both ends start from the same left cantilever, so the left edge beam keeps one
        // cantilever along the span while the spacing follows each end's width.
        var startOffsets = CreateOffsets(start.LeftWidth, leftCantilever, startSpacing, beamCount);
        var endOffsets = CreateOffsets(end.LeftWidth, leftCantilever, endSpacing, beamCount);
        return new BeamSpanLayout
        {
            BeamCount = beamCount,
            StartSpacing = startSpacing,
            EndSpacing = endSpacing,
            StartWetJoint = startWet,
            EndWetJoint = endWet,
            LeftOuterWidth = outerLeft,
            RightOuterWidth = outerRight,
            LeftOuterWidthProjected = leftCantilever,
            RightOuterWidthProjected = rightCantilever,
            LeftAdjustment = Math.Max(0, leftOuter - outerLeft),
            RightAdjustment = Math.Max(0, rightOuter - outerRight),
            AdjustmentSide = adjustmentSide,
            AdjustmentNote = adjustmentNote,
            StartOffsets = startOffsets,
            EndOffsets = endOffsets
        };
    }

    /// <summary>
    /// Candidate used with cantilever optimization. Cantilevers are only capped at CantileverMax
    /// and are never reduced. Cantilevers below CantileverMin are left as they are, and
    /// CreateWidenedBridgeEdgeLines later widens the edge for them.
    /// </summary>
    private static BeamSpanLayout? CreateCantileverOptimizedCandidate(
        SpanControlLine start,
        SpanControlLine end,
        BeamTableOptions options,
        int beamCount,
        double leftOuter,
        double rightOuter,
        double leftProjected,
        double rightProjected,
        double jointDeduct,
        int spanIndex)
    {
        var leftCantilever = ClampCantilever(leftProjected, options);
        var rightCantilever = ClampCantilever(rightProjected, options);
        var startAvailable = start.TotalWidth - leftCantilever - rightCantilever;
        var endAvailable = end.TotalWidth - leftCantilever - rightCantilever;
        if (startAvailable < -1e-9 || endAvailable < -1e-9)
        {
            return null;
        }

        var startSpacing = startAvailable / (beamCount - 1);
        var endSpacing = endAvailable / (beamCount - 1);
        var startWet = startSpacing - jointDeduct;
        var endWet = endSpacing - jointDeduct;
        if (!IsWetJointValid(startWet, options, spanIndex, true) || !IsWetJointValid(endWet, options, spanIndex, false))
        {
            return null;
        }

        var outerLeft = leftOuter * (leftProjected < 1e-9 ? 0 : leftCantilever / leftProjected);
        var outerRight = rightOuter * (rightProjected < 1e-9 ? 0 : rightCantilever / rightProjected);
        var adjustmentNote = CreateCantileverOptimizationNote(leftProjected, rightProjected, leftCantilever, rightCantilever, options);
        return new BeamSpanLayout
        {
            BeamCount = beamCount,
            StartSpacing = startSpacing,
            EndSpacing = endSpacing,
            StartWetJoint = startWet,
            EndWetJoint = endWet,
            LeftOuterWidth = outerLeft,
            RightOuterWidth = outerRight,
            LeftOuterWidthProjected = leftCantilever,
            RightOuterWidthProjected = rightCantilever,
            LeftAdjustment = Math.Abs(leftOuter - outerLeft),
            RightAdjustment = Math.Abs(rightOuter - outerRight),
            AdjustmentSide = string.IsNullOrWhiteSpace(adjustmentNote) ? string.Empty : "左右侧",
            AdjustmentNote = adjustmentNote,
            StartOffsets = CreateOffsets(start.LeftWidth, leftCantilever, startSpacing, beamCount),
            EndOffsets = CreateOffsets(end.LeftWidth, leftCantilever, endSpacing, beamCount)
        };
    }

    /// <summary>
    /// Only the upper limit is applied here. Values below CantileverMin pass through unchanged.
    /// </summary>
    private static double ClampCantilever(double value, BeamTableOptions options)
    {
        return value > options.CantileverMax ? options.CantileverMax : value;
    }

    /// <summary>
    /// Adds one entry when either original cantilever exceeds the maximum and one when either falls
    /// below the minimum. Each check uses a tolerance of 1e-9, and an empty string means nothing
    /// was noted.
    /// </summary>
    private static string CreateCantileverOptimizationNote(
        double leftOriginal,
        double rightOriginal,
        double leftAdjusted,
        double rightAdjusted,
        BeamTableOptions options)
    {
        var notes = new List<string>();
        if (leftOriginal > options.CantileverMax + 1e-9 || rightOriginal > options.CantileverMax + 1e-9)
        {
            notes.Add("边梁外移控制最大悬臂");
        }

        if (leftOriginal < options.CantileverMin - 1e-9 || rightOriginal < options.CantileverMin - 1e-9)
        {
            notes.Add("悬臂不足处需绘制加宽桥梁边线");
        }

        return notes.Count == 0 ? string.Empty : "悬臂优化：" + string.Join("，", notes);
    }

    /// <summary>
    /// Limits are checked only when optimization is on, since other paths never read them. Negative
    /// limits, or a minimum above the maximum, throw.
    /// </summary>
    private static void ValidateCantileverOptions(BeamTableOptions options)
    {
        if (!options.EnableCantileverOptimization)
        {
            return;
        }

        if (options.CantileverMin < -1e-9 || options.CantileverMax < -1e-9)
        {
            throw new InvalidOperationException("悬臂最大值和最小值不能为负数。");
        }

        if (options.CantileverMin > options.CantileverMax + 1e-9)
        {
            throw new InvalidOperationException("悬臂最小值不能大于最大值。");
        }
    }

    /// <summary>
    /// Only with cantilever optimization, each span with offsets may get a widened edge line on its
    /// left and on its right. Spans whose layout is null or has no offsets are skipped.
    /// </summary>
    private static IReadOnlyList<WidenedBridgeEdgeLine> CreateWidenedBridgeEdgeLines(
        IReadOnlyList<SpanControlPair> spanControls,
        IReadOnlyList<BeamSpanLayout?> layouts,
        BeamTableOptions options)
    {
        if (!options.EnableCantileverOptimization)
        {
            return Array.Empty<WidenedBridgeEdgeLine>();
        }

        var lines = new List<WidenedBridgeEdgeLine>();
        for (var spanIndex = 0; spanIndex < layouts.Count; spanIndex++)
        {
            var layout = layouts[spanIndex];
            if (layout is null || spanIndex >= spanControls.Count || layout.StartOffsets.Count == 0 || layout.EndOffsets.Count == 0)
            {
                continue;
            }

            var pair = spanControls[spanIndex];
            var leftStartOffset = layout.StartOffsets.First();
            var leftEndOffset = layout.EndOffsets.First();
            var rightStartOffset = layout.StartOffsets.Last();
            var rightEndOffset = layout.EndOffsets.Last();
            AddWidenedLine(lines, spanIndex, BridgeEdgeSide.Left, pair.Start, pair.End, leftStartOffset, leftEndOffset, options.CantileverMin, options);
            AddWidenedLine(lines, spanIndex, BridgeEdgeSide.Right, pair.Start, pair.End, rightStartOffset, rightEndOffset, options.CantileverMin, options);
        }

        return lines;
    }

    /// <summary>
    /// Adds a widened edge line where the actual cantilever at either end is below CantileverMin.
    /// The cantilever is measured from the edge beam to the roadbed edge: for example, a left width
    /// of 6 and an offset of -5.2 give 0.8, so with a minimum of 1.0 that end is widened by 0.2. A
    /// side that needs no widening at either end adds nothing.
    /// </summary>
    private static void AddWidenedLine(
        List<WidenedBridgeEdgeLine> lines,
        int spanIndex,
        BridgeEdgeSide side,
        SpanControlLine start,
        SpanControlLine end,
        double startBeamOffset,
        double endBeamOffset,
        double targetCantilever,
        BeamTableOptions options)
    {
        var startOriginalCantilever = side == BridgeEdgeSide.Left
            ? start.LeftWidth + startBeamOffset
            : start.RightWidth - startBeamOffset;
        var endOriginalCantilever = side == BridgeEdgeSide.Left
            ? end.LeftWidth + endBeamOffset
            : end.RightWidth - endBeamOffset;
        var startAmount = Math.Max(0, options.CantileverMin - startOriginalCantilever);
        var endAmount = Math.Max(0, options.CantileverMin - endOriginalCantilever);
        if (startAmount <= 1e-9 && endAmount <= 1e-9)
        {
            return;
        }

        var startBeamPoint = start.Center + start.Direction * ToControlOffset(startBeamOffset, start);
        var endBeamPoint = end.Center + end.Direction * ToControlOffset(endBeamOffset, end);
        var startEdgePoint = side == BridgeEdgeSide.Left ? start.LeftPoint : start.RightPoint;
        var endEdgePoint = side == BridgeEdgeSide.Left ? end.LeftPoint : end.RightPoint;
        // When an edge point is missing or coincides with the beam point, outward falls back to
        // the control direction, reversed for the left side.
        var startFallback = side == BridgeEdgeSide.Left ? start.Direction * -1.0 : start.Direction;
        var endFallback = side == BridgeEdgeSide.Left ? end.Direction * -1.0 : end.Direction;

        var startOutward = SelectOutwardDirection(startBeamPoint, startEdgePoint, startFallback);
        var endOutward = SelectOutwardDirection(endBeamPoint, endEdgePoint, endFallback);
        var startPoint = WideningEndpointGeometry.Compute(startEdgePoint, startBeamPoint, startOutward, startOriginalCantilever, startAmount);
        var endPoint = WideningEndpointGeometry.Compute(endEdgePoint, endBeamPoint, endOutward, endOriginalCantilever, endAmount);
        lines.Add(new WidenedBridgeEdgeLine
        {
            SpanIndex = spanIndex,
            Side = side,
            Start = startPoint,
            End = endPoint,
            StartWidenAmount = startAmount,
            EndWidenAmount = endAmount
        });
    }

    /// <summary>
    /// Prefers the direction from the beam point to the actual edge point and uses the fallback
    /// only when there is no edge point or the two points coincide within 1e-9.
    /// </summary>
    private static Vector2 SelectOutwardDirection(Point2 beamPoint, Point2? edgePoint, Vector2 fallback)
    {
        if (edgePoint is not null)
        {
            var candidate = edgePoint.Value - beamPoint;
            if (candidate.Length > 1e-9)
            {
                return candidate.Normalize();
            }
        }

        return fallback.Normalize();
    }

    /// <summary>
    /// Any side moved by more than 1e-9 counts as adjusted. The ranking in Create and
    /// SelectContinuousCandidate uses this to prefer untouched layouts.
    /// </summary>
    private static bool HasAdjustment(BeamSpanLayout layout)
    {
        return layout.LeftAdjustment > 1e-9 || layout.RightAdjustment > 1e-9;
    }

    /// <summary>
    /// Adds the two unit vectors and normalises the sum. When they point in nearly opposite
    /// directions the sum vanishes, and the first vector is used instead.
    /// </summary>
    private static Vector2 AverageNormal(Vector2 a, Vector2 b)
    {
        var normalized = new Vector2(a.Normalize().X + b.Normalize().X, a.Normalize().Y + b.Normalize().Y);
        return normalized.Length < 1e-9 ? a.Normalize() : normalized.Normalize();
    }

    /// <summary>
    /// Offsets run from the control centre, with the left roadbed edge at -leftWidth. For example,
    /// a left width of 6, a cantilever of 1, spacing 10/3 and 4 beams give -5, -1.667, 1.667 and 5.
    /// </summary>
    private static IReadOnlyList<double> CreateOffsets(double leftWidth, double leftCantilever, double spacing, int beamCount)
    {
        return Enumerable.Range(0, beamCount).Select(i => -leftWidth + leftCantilever + i * spacing).ToArray();
    }
}
