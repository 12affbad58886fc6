/*
 * Rebuilds a bridge's beam layout from a correction workbook and then re-solves only those spans
 * that carry manual cantilever or wet-joint input. CreateCorrectedLayoutPlanFromWorkbook first
 * turns each span sheet's left and right edge-beam points into lateral offsets with
 * CalculateVerticalOffset and keeps that span as read. It then re-solves a span through
 * CreateCorrectedSpanLayout, which searches beam counts by way of TryCreateCorrectionSideOffsets,
 * TryCalculateWetJoint and ReduceCantileversForWetJoint. ReadCantileverCorrections and
 * ReadWetJointOverrides supply the inputs and log them, and CreateCorrectionResultsFromPlan turns
 * the finished plan into two result rows for each corrected span.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AutoBeam.Cad
{
    public static partial class BeamCadService
    {
        /// <summary>
        /// Builds one layout per span from the workbook sheets, replacing a span's layout only when
        /// a re-solve succeeds. A span that is skipped keeps a null layout and the default note.
        /// The wetJointOverrides list only decides which spans get re-solved; the limits used
        /// during solving come from options.
        /// </summary>
        private static BeamLayoutPlan CreateCorrectedLayoutPlanFromWorkbook(
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<SpanControlPair> spanControls,
            BridgeInfo bridge,
            IReadOnlyList<WorkbookBeamLayoutSpan> workbookSpans,
            BeamTableOptions options,
            IReadOnlyList<CantileverCorrectionInput> cantileverCorrections,
            IReadOnlyList<WetJointLimitOverride> wetJointOverrides,
            List<string> logs)
        {
            // The span count is the number of control-line gaps, clipped to the bridge's span
            // list. For example, 6 control lines and 4 bridge spans give min(5, 4) = 4 spans. With
            // no control lines it stays at 0 instead of going negative.
            int spanCount = Math.Min(Math.Max(0, controls.Count - 1), bridge.Spans.Count);
            var layouts = new BeamSpanLayout[spanCount];
            var notes = Enumerable.Repeat("按修正Excel边梁坐标重新计算梁片数", spanCount).ToArray();
            var spanStructureTypes = Enumerable.Repeat(BridgeStructureType.SimplySupported, spanCount).ToArray();
            // Every span defaults to simply supported, and each unit then overwrites its own span
            // range. The range is clamped to the array, so a unit that reaches past spanCount
            // cannot index out of bounds. Where units overlap, the later one wins.
            foreach (var unit in bridge.Units)
            {
                for (int spanIndex = Math.Max(0, unit.StartSpanIndex);
                     spanIndex <= Math.Min(spanCount - 1, unit.EndSpanIndex);
                     spanIndex++)
                {
                    spanStructureTypes[spanIndex] = unit.StructureType;
                }
            }

            // Duplicate rows for the same span and side collapse to the first one read, so any
            // later duplicates are ignored.
            var correctionMap = cantileverCorrections
                .GroupBy(x => (x.SpanIndex, x.IsLeftSide))
                .ToDictionary(x => x.Key, x => x.First());
            // Sheets whose span index is out of range are dropped before grouping. If several
            // sheets share an index, the first one wins.
            var sheetMap = workbookSpans
                .Where(x => x.SpanIndex >= 0 && x.SpanIndex < spanCount)
                .GroupBy(x => x.SpanIndex)
                .ToDictionary(x => x.Key, x => x.First());

            for (int spanIndex = 0; spanIndex < spanCount; spanIndex++)
            {
                if (!sheetMap.TryGetValue(spanIndex, out var sheet) || spanIndex + 1 >= controls.Count)
                {
                    logs.Add($"修正布梁第{spanIndex + 1}孔未读取到布梁sheet左右边梁坐标，已跳过。");
                    continue;
                }

                // Uses the supplied control pair when the index is covered. Otherwise it asks
                // GetSpanControlPair for one, using a throwaway plan that holds only the supplied
                // pairs.
                var spanControl = spanIndex >= 0 && spanIndex < spanControls.Count
                    ? spanControls[spanIndex]
                    : GetSpanControlPair(new BeamLayoutPlan { SpanControls = spanControls }, controls, spanIndex);
                // Each edge-beam point becomes a signed lateral offset measured from that end's
                // control centre. Left and right are compared below, so the left beam must lie at
                // the smaller offset.
                double startLeft = CalculateVerticalOffset(spanControl.Start, sheet.StartLeftBeam);
                double startRight = CalculateVerticalOffset(spanControl.Start, sheet.StartRightBeam);
                double endLeft = CalculateVerticalOffset(spanControl.End, sheet.EndLeftBeam);
                double endRight = CalculateVerticalOffset(spanControl.End, sheet.EndRightBeam);
                // A sheet needs at least two beams and a positive width at both ends. That
                // guarantees a non-zero divisor in CreateLayoutFromWorkbookSpan.
                if (sheet.BeamCount < 2 || startRight <= startLeft || endRight <= endLeft)
                {
                    logs.Add($"布梁sheet第{spanIndex + 1}孔左右边梁位置异常，已跳过。");
                    continue;
                }

                // The Excel layout is stored before any correction is attempted, so a failed
                // re-solve still leaves the workbook positions in the plan.
                var baseLayout = CreateLayoutFromWorkbookSpan(sheet, startLeft, startRight, endLeft, endRight);
                layouts[spanIndex] = baseLayout;
                notes[spanIndex] = "按Excel布梁sheet保留原梁位";

                // A correction row counts only if it has a start (K) or end (L) value. A row that
                // exists but holds neither value does not trigger a re-solve on its own.
                bool hasCorrection =
                    (correctionMap.TryGetValue((spanIndex, true), out var leftCorrection) && (leftCorrection.StartAdjustment.HasValue || leftCorrection.EndAdjustment.HasValue)) ||
                    (correctionMap.TryGetValue((spanIndex, false), out var rightCorrection) && (rightCorrection.StartAdjustment.HasValue || rightCorrection.EndAdjustment.HasValue));
                bool hasWetOverride = wetJointOverrides.Any(x => x.SpanIndex == spanIndex);
                if (!hasCorrection && !hasWetOverride)
                {
                    continue;
                }

                // Both sides are looked up again without short-circuiting, because the check above
                // may have stopped before the right-side lookup ran. A missing side yields null,
                // and its adjustments become "no correction".
                correctionMap.TryGetValue((spanIndex, true), out var leftSideCorrection);
                correctionMap.TryGetValue((spanIndex, false), out var rightSideCorrection);
                var startInput = CreateCorrectionSideInput(spanControl.Start, startLeft, startRight, leftSideCorrection?.StartAdjustment, rightSideCorrection?.StartAdjustment);
                var endInput = CreateCorrectionSideInput(spanControl.End, endLeft, endRight, leftSideCorrection?.EndAdjustment, rightSideCorrection?.EndAdjustment);
                BeamSpanLayout corrected = CreateCorrectedSpanLayout(
                    spanControl.Start,
                    spanControl.End,
                    startInput,
                    endInput,
                    options,
                    spanIndex,
                    allowBelowStandardCantilever: false,
                    out var correctionNote);
                // The second attempt is made only for simply supported spans with special layouts
                // enabled. A layout it returns is flagged IsSpecialLayout.
                if (corrected == null && options.EnableSpecialBeamLayout && spanStructureTypes[spanIndex] == BridgeStructureType.SimplySupported)
                {
                    corrected = CreateCorrectedSpanLayout(
                        spanControl.Start,
                        spanControl.End,
                        startInput,
                        endInput,
                        options,
                        spanIndex,
                        allowBelowStandardCantilever: true,
                        out correctionNote);
                    if (corrected != null)
                    {
                        corrected.IsSpecialLayout = true;
                    }
                }
                if (corrected == null)
                {
                    logs.Add($"修正布梁第{spanIndex + 1}孔局部重算失败，已保留Excel原梁位；请检查悬臂修正K/L或湿接缝修正G/H。 ");
                    continue;
                }

                layouts[spanIndex] = corrected;
                notes[spanIndex] = correctionNote;
            }

            // This counts every span holding any layout, whether taken from Excel or re-solved, so
            // it can be larger than the number of corrected spans.
            int changedCount = layouts.Count(x => x != null);
            // A span counts as having input if it has any correction row, even one without values,
            // or any wet-joint override.
            int inputCount = Enumerable.Range(0, spanCount).Count(i =>
                correctionMap.ContainsKey((i, true)) || correctionMap.ContainsKey((i, false)) || wetJointOverrides.Any(x => x.SpanIndex == i));
            logs.Add($"修正布梁局部重算：保留Excel原梁位{changedCount}孔，其中有修正输入{inputCount}孔；未填写K/L或G/H的孔不重新布梁。 ");
            return new BeamLayoutPlan
            {
                SpanLayouts = layouts,
                SpanStructureTypes = spanStructureTypes,
                Notes = notes,
                SpanControls = spanControls.Take(spanCount).ToArray(),
                WidenedBridgeEdgeLines = Array.Empty<WidenedBridgeEdgeLine>()
            };
        }

        /// <summary>
        /// Spacing at each end is the edge-to-edge width divided by the number of gaps. For
        /// example, edges at -6 and 6 with 5 beams give 12 / 4 = 3. The caller guarantees at least
        /// two beams. Outer widths stay 0 because no cantilever is solved on this path.
        /// </summary>
        private static BeamSpanLayout CreateLayoutFromWorkbookSpan(
            WorkbookBeamLayoutSpan span,
            double startLeft,
            double startRight,
            double endLeft,
            double endRight)
        {
            double startSpacing = (startRight - startLeft) / (span.BeamCount - 1);
            double endSpacing = (endRight - endLeft) / (span.BeamCount - 1);
            return new BeamSpanLayout
            {
                BeamCount = span.BeamCount,
                StartSpacing = startSpacing,
                EndSpacing = endSpacing,
                StartWetJoint = span.StartWetJoint,
                EndWetJoint = span.EndWetJoint,
                LeftOuterWidth = 0,
                RightOuterWidth = 0,
                LeftOuterWidthProjected = 0,
                RightOuterWidthProjected = 0,
                IsSpecialLayout = true,
                StartOffsets = InterpolateOffsets(startLeft, startRight, span.BeamCount),
                EndOffsets = InterpolateOffsets(endLeft, endRight, span.BeamCount),
                AdjustmentNote = "按Excel布梁sheet保留原梁位",
            };
        }

        /// <summary>
        /// Converts edge-beam offsets into cantilever widths measured from the roadbed edges, which
        /// sit at -LeftWidth and +RightWidth. For example, LeftWidth 6.5, left offset -5 and K 0.2
        /// give 6.5 - 5 + 0.2 = 1.7. A right offset of 5 with RightWidth 6.5 gives 1.5. Both widths
        /// are floored at 0. A side counts as corrected whenever its adjustment is present, even if
        /// it is zero.
        /// </summary>
        private static CorrectionSideInput CreateCorrectionSideInput(
            SpanControlLine control,
            double leftOffset,
            double rightOffset,
            double? leftAdjustment,
            double? rightAdjustment)
        {
            return new CorrectionSideInput
            {
                LeftCantilever = Math.Max(0, control.LeftWidth + leftOffset + (leftAdjustment ?? 0)),
                RightCantilever = Math.Max(0, control.RightWidth - rightOffset + (rightAdjustment ?? 0)),
                HasLeftCorrection = leftAdjustment.HasValue,
                HasRightCorrection = rightAdjustment.HasValue,
            };
        }

        /// <summary>
        /// Tries beam counts from 2 upward and returns the first one whose wet joints fall inside
        /// the limits at both ends, which is the fewest beams that fit. If none fits, it returns
        /// the candidate with the smallest total limit violation, or null when no count could be
        /// laid out at both ends.
        /// </summary>
        private static BeamSpanLayout CreateCorrectedSpanLayout(
            SpanControlLine start,
            SpanControlLine end,
            CorrectionSideInput startInput,
            CorrectionSideInput endInput,
            BeamTableOptions options,
            int spanIndex,
            bool allowBelowStandardCantilever,
            out string note)
        {
            note = string.Empty;
            // A wet joint is the beam spacing minus this amount, which is the half-width of an
            // edge beam's inner side plus the half-width of a middle beam.
            double jointDeduct = Math.Max(0, options.EdgeBeamInnerHalfWidth) + Math.Max(0, options.MiddleBeamHalfWidth);
            // The search upper bound grows with deck width. For example, the widest end at 12.3
            // gives ceil(12.3) + 10 = 23 beams, and it never drops below 2.
            int maxBeamCount = Math.Max(2, (int)Math.Ceiling(Math.Max(start.TotalWidth, end.TotalWidth)) + 10);
            // The wider end is solved first. Its resulting cantilevers then become the targets for
            // any side of the narrower end that has no manual correction. When the widths are
            // equal, the start end counts as wider.
            bool startIsWider = start.TotalWidth >= end.TotalWidth;
            var widerControl = startIsWider ? start : end;
            var narrowerControl = startIsWider ? end : start;
            var widerInput = startIsWider ? startInput : endInput;
            var narrowerInput = startIsWider ? endInput : startInput;
            bool widerIsStart = startIsWider;
            bool narrowerIsStart = !startIsWider;
            // The cantilever floor passed to the reduction is 0 here, so reducing a cantilever
            // only fails when it would turn negative. Standard minimums are reported only in the
            // note.
            double minCantilever = 0;

            BeamSpanLayout best = null;
            string bestNote = string.Empty;
            double bestPenalty = double.MaxValue;
            for (int beamCount = 2; beamCount <= maxBeamCount; beamCount++)
            {
                if (!TryCreateCorrectionSideOffsets(
                        widerControl,
                        beamCount,
                        widerInput.LeftCantilever,
                        widerInput.RightCantilever,
                        widerInput.HasLeftCorrection,
                        widerInput.HasRightCorrection,
                        jointDeduct,
                        options,
                        spanIndex,
                        widerIsStart,
                        minCantilever,
                        out var widerOffsets,
                        out double widerSpacing,
                        out double widerWetJoint,
                        out double widerLeft,
                        out double widerRight,
                        out bool widerAdjusted))
                {
                    continue;
                }

                // A manually corrected side keeps its own value. An uncorrected side copies the
                // wider end's solved cantilever, so both ends line up with the same edge
                // clearance.
                double narrowerLeftTarget = narrowerInput.HasLeftCorrection
                    ? narrowerInput.LeftCantilever
                    : widerLeft;
                double narrowerRightTarget = narrowerInput.HasRightCorrection
                    ? narrowerInput.RightCantilever
                    : widerRight;
                if (!TryCreateCorrectionSideOffsets(
                        narrowerControl,
                        beamCount,
                        narrowerLeftTarget,
                        narrowerRightTarget,
                        narrowerInput.HasLeftCorrection,
                        narrowerInput.HasRightCorrection,
                        jointDeduct,
                        options,
                        spanIndex,
                        narrowerIsStart,
                        minCantilever,
                        out var narrowerOffsets,
                        out double narrowerSpacing,
                        out double narrowerWetJoint,
                        out double narrowerLeft,
                        out double narrowerRight,
                        out bool narrowerAdjusted))
                {
                    continue;
                }

                // The wider/narrower results are mapped back to start and end before the layout is
                // assembled.
                var startOffsets = startIsWider ? widerOffsets : narrowerOffsets;
                var endOffsets = startIsWider ? narrowerOffsets : widerOffsets;
                double startSpacing = startIsWider ? widerSpacing : narrowerSpacing;
                double endSpacing = startIsWider ? narrowerSpacing : widerSpacing;
                double startWetJoint = startIsWider ? widerWetJoint : narrowerWetJoint;
                double endWetJoint = startIsWider ? narrowerWetJoint : widerWetJoint;
                double startLeft = startIsWider ? widerLeft : narrowerLeft;
                double startRight = startIsWider ? widerRight : narrowerRight;
                double endLeft = startIsWider ? narrowerLeft : widerLeft;
                double endRight = startIsWider ? narrowerRight : widerRight;
                bool hasCorrectionInput = startInput.HasLeftCorrection || startInput.HasRightCorrection || endInput.HasLeftCorrection || endInput.HasRightCorrection;
                bool adjusted = widerAdjusted || narrowerAdjusted;
                string candidateNote = adjusted
                    ? "修正布梁局部重算：按人工修正反算悬臂或梁片数，超限仅备注"
                    : "修正布梁局部重算：按人工修正重新排梁，超限仅备注";
                if (hasCorrectionInput)
                {
                    candidateNote += "，已计入悬臂修正K/L";
                }
                // This checks the override dictionary in options, keyed by span and end, which may
                // differ from the list the caller used to decide whether to re-solve.
                if (options.WetJointOverrides.ContainsKey((spanIndex, true)) || options.WetJointOverrides.ContainsKey((spanIndex, false)))
                {
                    candidateNote += "，已计入湿接缝修正G/H";
                }
                candidateNote = AppendCorrectionLimitNotes(candidateNote, startWetJoint, endWetJoint, startLeft, startRight, endLeft, endRight, options, spanIndex);
                var candidate = new BeamSpanLayout
                {
                    BeamCount = beamCount,
                    StartSpacing = startSpacing,
                    EndSpacing = endSpacing,
                    StartWetJoint = startWetJoint,
                    EndWetJoint = endWetJoint,
                    LeftOuterWidth = Math.Max(startLeft, endLeft),
                    RightOuterWidth = Math.Max(startRight, endRight),
                    LeftOuterWidthProjected = Math.Max(startLeft, endLeft),
                    RightOuterWidthProjected = Math.Max(startRight, endRight),
                    LeftAdjustment = Math.Max(0, Math.Abs(startInput.LeftCantilever - startLeft) + Math.Abs(endInput.LeftCantilever - endLeft)),
                    RightAdjustment = Math.Max(0, Math.Abs(startInput.RightCantilever - startRight) + Math.Abs(endInput.RightCantilever - endRight)),
                    AdjustmentSide = adjusted || hasCorrectionInput ? "左右侧" : string.Empty,
                    AdjustmentNote = candidateNote,
                    StartOffsets = startOffsets,
                    EndOffsets = endOffsets,
                    StartOutsideRoadbed = IsOffsetsOutsideRoadbed(start, startOffsets),
                    EndOutsideRoadbed = IsOffsetsOutsideRoadbed(end, endOffsets),
                };
                // The penalty adds up how far each end's wet joint lies outside its own limits.
                // For example, a start joint of 0.35 with minimum 0.40, plus an in-range end,
                // gives 0.05.
                double penalty =
                    WetJointViolation(startWetJoint, options.GetWetJointMin(spanIndex, true), options.GetWetJointMax(spanIndex, true)) +
                    WetJointViolation(endWetJoint, options.GetWetJointMin(spanIndex, false), options.GetWetJointMax(spanIndex, false));

                // A near-zero penalty means both ends fit, and the search stops at this beam
                // count.
                if (penalty <= 1e-9)
                {
                    note = candidateNote;
                    return candidate;
                }

                // Uses a strict comparison, so among equal penalties the smaller beam count is
                // kept.
                if (penalty < bestPenalty)
                {
                    bestPenalty = penalty;
                    best = candidate;
                    bestNote = candidateNote;
                }
            }

            note = bestNote;
            return best;
        }

        /// <summary>
        /// Returns the distance from value to the closed range [min, max], which is 0 anywhere
        /// inside it including the bounds. For example, 0.9 against [0.4, 0.8] gives 0.1.
        /// </summary>
        private static double WetJointViolation(double value, double min, double max)
        {
            if (value < min)
            {
                return min - value;
            }
            if (value > max)
            {
                return value - max;
            }
            return 0;
        }

        /// <summary>
        /// Appends a message for each wet joint and cantilever outside its limit to the note, which
        /// is then kept with the layout rather than rejected. Values are printed to three decimals.
        /// The added items are joined with a Chinese comma, after a full-width semicolon.
        /// </summary>
        private static string AppendCorrectionLimitNotes(
            string note,
            double startWet,
            double endWet,
            double startLeft,
            double startRight,
            double endLeft,
            double endRight,
            BeamTableOptions options,
            int spanIndex)
        {
            var notes = new List<string>();
            double startWetMin = options.GetWetJointMin(spanIndex, true);
            double startWetMax = options.GetWetJointMax(spanIndex, true);
            double endWetMin = options.GetWetJointMin(spanIndex, false);
            double endWetMax = options.GetWetJointMax(spanIndex, false);
            if (startWet < startWetMin - 1e-9)
            {
                notes.Add($"起点湿接缝{startWet:F3}小于最小{startWetMin:F3}");
            }
            if (startWet > startWetMax + 1e-9)
            {
                notes.Add($"起点湿接缝{startWet:F3}大于最大{startWetMax:F3}");
            }
            if (endWet < endWetMin - 1e-9)
            {
                notes.Add($"终点湿接缝{endWet:F3}小于最小{endWetMin:F3}");
            }
            if (endWet > endWetMax + 1e-9)
            {
                notes.Add($"终点湿接缝{endWet:F3}大于最大{endWetMax:F3}");
            }
            // Cantilevers are checked against the standard-beam minimum, floored at 0, even though
            // the solver itself allowed anything down to 0.
            double minCantilever = Math.Max(0, options.StandardBeamMinCantilever);
            if (startLeft < minCantilever - 1e-9)
            {
                notes.Add($"起点左悬臂{startLeft:F3}小于最小{minCantilever:F3}");
            }
            if (startRight < minCantilever - 1e-9)
            {
                notes.Add($"起点右悬臂{startRight:F3}小于最小{minCantilever:F3}");
            }
            if (endLeft < minCantilever - 1e-9)
            {
                notes.Add($"终点左悬臂{endLeft:F3}小于最小{minCantilever:F3}");
            }
            if (endRight < minCantilever - 1e-9)
            {
                notes.Add($"终点右悬臂{endRight:F3}小于最小{minCantilever:F3}");
            }

            return notes.Count == 0 ? note : note + "；" + string.Join("，", notes);
        }

        /// <summary>
        /// Lays out one end of the span. Edge cantilevers fix the outer beams, and the remaining
        /// width is shared evenly among the gaps. If the wet joint comes out below the minimum, the
        /// code shrinks the cantilevers that are free to move and solves again. A joint above the
        /// maximum is not adjusted here and shows up only in the penalty.
        /// </summary>
        private static bool TryCreateCorrectionSideOffsets(
            SpanControlLine control,
            int beamCount,
            double leftCantilever,
            double rightCantilever,
            bool leftFixed,
            bool rightFixed,
            double jointDeduct,
            BeamTableOptions options,
            int spanIndex,
            bool isStartSide,
            double minCantilever,
            out IReadOnlyList<double> offsets,
            out double spacing,
            out double wetJoint,
            out double actualLeft,
            out double actualRight,
            out bool adjusted)
        {
            actualLeft = Math.Max(0, leftCantilever);
            actualRight = Math.Max(0, rightCantilever);
            adjusted = false;
            offsets = Array.Empty<double>();
            spacing = 0;
            wetJoint = 0;
            if (beamCount <= 1)
            {
                return false;
            }
            if (!TryCalculateWetJoint(control, beamCount, actualLeft, actualRight, jointDeduct, out spacing, out wetJoint))
            {
                return false;
            }

            double minWetJoint = options.GetWetJointMin(spanIndex, isStartSide);
            if (wetJoint < minWetJoint - 1e-9)
            {
                // This finds the cantilever total that gives exactly the minimum joint. For
                // example, a total width of 12, a deduct of 1.2, a minimum of 0.4 and 5 beams
                // require a spacing of 1.6. That leaves 12 - 1.6 × 4 = 5.6 for both cantilevers.
                double requiredSpacing = jointDeduct + minWetJoint;
                double targetTotalCantilever = control.TotalWidth - requiredSpacing * (beamCount - 1);
                // When reduction is impossible, the original spacing and undersized joint are
                // kept, and the candidate goes on to be scored by its penalty.
                if (targetTotalCantilever >= -1e-9 &&
                    ReduceCantileversForWetJoint(targetTotalCantilever, leftFixed, rightFixed, minCantilever, ref actualLeft, ref actualRight))
                {
                    adjusted = true;
                    if (!TryCalculateWetJoint(control, beamCount, actualLeft, actualRight, jointDeduct, out spacing, out wetJoint))
                    {
                        return false;
                    }
                }
            }

            // The first beam sits one cantilever in from the left roadbed edge, and the rest
            // follow at equal spacing. For example, LeftWidth 6, cantilever 1.5 and spacing 2.25
            // give -4.5, -2.25, 0, 2.25, 4.5.
            double leftOffset = -control.LeftWidth + actualLeft;
            double sideSpacing = spacing;
            offsets = Enumerable.Range(0, beamCount).Select(i => leftOffset + sideSpacing * i).ToArray();
            return true;
        }

        /// <summary>
        /// The width left between the two edge beams is divided into beamCount - 1 equal gaps. For
        /// example, 12 - 1.5 - 1.5 = 9 over 4 gaps gives a spacing of 2.25, and with a deduct of
        /// 1.2 the wet joint is 1.05. A zero spacing fails even though the out values are already
        /// set.
        /// </summary>
        private static bool TryCalculateWetJoint(
            SpanControlLine control,
            int beamCount,
            double leftCantilever,
            double rightCantilever,
            double jointDeduct,
            out double spacing,
            out double wetJoint)
        {
            spacing = 0;
            wetJoint = 0;
            double edgeOccupiedWidth = control.TotalWidth - leftCantilever - rightCantilever;
            if (edgeOccupiedWidth < -1e-9 || beamCount <= 1)
            {
                return false;
            }
            spacing = edgeOccupiedWidth / (beamCount - 1);
            wetJoint = spacing - jointDeduct;
            return spacing > 1e-9;
        }

        /// <summary>
        /// Adjusts the free cantilevers so that together they equal the target total. When both
        /// sides are fixed, nothing moves, and the call succeeds only if their sum already matches
        /// within 1e-6. When one side is fixed, the other takes the remainder. When neither is
        /// fixed, both scale proportionally, and the result must stay at or above minCantilever.
        /// </summary>
        private static bool ReduceCantileversForWetJoint(
            double targetTotalCantilever,
            bool leftFixed,
            bool rightFixed,
            double minCantilever,
            ref double leftCantilever,
            ref double rightCantilever)
        {
            targetTotalCantilever = Math.Max(0, targetTotalCantilever);
            if (leftFixed && rightFixed)
            {
                return Math.Abs(leftCantilever + rightCantilever - targetTotalCantilever) < 1e-6;
            }
            if (leftFixed)
            {
                double right = targetTotalCantilever - leftCantilever;
                if (right < minCantilever - 1e-9)
                {
                    return false;
                }
                rightCantilever = right;
                return true;
            }
            if (rightFixed)
            {
                double left = targetTotalCantilever - rightCantilever;
                if (left < minCantilever - 1e-9)
                {
                    return false;
                }
                leftCantilever = left;
                return true;
            }

            // Proportional split: for example, 2 and 1 scaled to a total of 2.4 become 1.6 and
            // 0.8. When both are zero, the target is split in half. Both values are written before
            // the minimum check, so a false result can still leave them changed.
            double currentTotal = Math.Max(0, leftCantilever) + Math.Max(0, rightCantilever);
            if (currentTotal < 1e-9)
            {
                leftCantilever = targetTotalCantilever / 2;
                rightCantilever = targetTotalCantilever / 2;
            }
            else
            {
                leftCantilever = targetTotalCantilever * Math.Max(0, leftCantilever) / currentTotal;
                rightCantilever = targetTotalCantilever * Math.Max(0, rightCantilever) / currentTotal;
            }
            return leftCantilever >= minCantilever - 1e-9 && rightCantilever >= minCantilever - 1e-9;
        }

        /// <summary>
        /// Checks only the first and last offsets, which assumes they are in ascending order as the
        /// layouts here produce. An empty list is never outside the roadbed.
        /// </summary>
        private static bool IsOffsetsOutsideRoadbed(SpanControlLine control, IReadOnlyList<double> offsets)
        {
            return offsets.Count > 0 &&
                (offsets.First() < -control.LeftWidth - 1e-9 || offsets.Last() > control.RightWidth + 1e-9);
        }

        /// <summary>
        /// Projects the point's displacement from the control centre onto the unit direction. It
        /// then scales that by the absolute cosine between the direction and the width direction.
        /// For example, a projection of 4 at 60 degrees gives 4 × 0.5 = 2. If the two directions
        /// are perpendicular, the cosine is near zero and the raw projection is returned.
        /// </summary>
        private static double CalculateVerticalOffset(SpanControlLine control, Point2 point)
        {
            Vector2 delta = point - control.Center;
            double along = delta.Dot(control.Direction.Normalize());
            double widthRatio = Math.Abs(control.Direction.Normalize().Dot(control.WidthDirection.Normalize()));
            return widthRatio < 1e-9 ? along : along * widthRatio;
        }
        /// <summary>
        /// The correction workbook is read for the three correction actions, and the export
        /// workbook for every other action. A missing path returns an empty list without a log
        /// entry. An empty read is logged only when recalculating corrected beams.
        /// </summary>
        private static IReadOnlyList<WetJointLimitOverride> ReadWetJointOverrides(
            BeamRunOptions options,
            List<string> logs)
        {
            string workbookPath = options.Action == BeamAction.CorrectBeams
                || options.Action == BeamAction.RecalculateCorrectedBeams
                || options.Action == BeamAction.ExportCorrectedExcel
                ? options.CorrectionExcelPath
                : options.ExportExcelPath;
            if (string.IsNullOrWhiteSpace(workbookPath) || !File.Exists(workbookPath))
            {
                return Array.Empty<WetJointLimitOverride>();
            }

            var values = BeamParameterWorkbookWriter.ReadWetJointLimitOverrides(workbookPath);
            if (values.Count == 0)
            {
                if (options.Action == BeamAction.RecalculateCorrectedBeams)
                {
                    logs.Add("未读取到湿接缝修正G/H有效行，本次全部按面板湿接缝范围控制。");
                }
                return values;
            }
            logs.Add($"已读取湿接缝修正G/H：{values.Count}处，来源 {workbookPath}");
            foreach (var value in values.Take(20))
            {
                // A missing minimum or maximum is shown as the panel value, meaning the panel
                // range still applies to that bound. Numbers use the invariant culture with three
                // decimals.
                logs.Add($"第{value.SpanIndex + 1}孔 {(value.IsStartSide ? "小桩号侧" : "大桩号侧")} 最小={(value.Min.HasValue ? value.Min.Value.ToString("F3", CultureInfo.InvariantCulture) : "面板")} 最大={(value.Max.HasValue ? value.Max.Value.ToString("F3", CultureInfo.InvariantCulture) : "面板")}");
            }
            // Only the first 20 entries are logged individually, and any remainder is summarised
            // by count.
            if (values.Count > 20)
            {
                logs.Add($"湿接缝修正G/H日志仅显示前20处，其余{values.Count - 20}处已读取。");
            }
            return values;
        }

        /// <summary>
        /// The workbook path is chosen the same way as for wet-joint overrides. Unlike that reader,
        /// this one logs both a missing file and an empty read. K is the start adjustment and L the
        /// end adjustment for each side's edge beam.
        /// </summary>
        private static IReadOnlyList<CantileverCorrectionInput> ReadCantileverCorrections(
            BeamRunOptions options,
            List<string> logs)
        {
            string workbookPath = options.Action == BeamAction.CorrectBeams
                || options.Action == BeamAction.RecalculateCorrectedBeams
                || options.Action == BeamAction.ExportCorrectedExcel
                ? options.CorrectionExcelPath
                : options.ExportExcelPath;
            if (string.IsNullOrWhiteSpace(workbookPath) || !File.Exists(workbookPath))
            {
                logs.Add("未读取Excel悬臂修正：Excel路径为空或文件不存在。");
                return Array.Empty<CantileverCorrectionInput>();
            }
            var values = BeamParameterWorkbookWriter.ReadCantileverCorrections(workbookPath);
            if (values.Count > 0)
            {
                logs.Add($"已读取Excel悬臂修正K/L：{values.Count}行，来源 {workbookPath}");
                foreach (var value in values.Take(20))
                {
                    logs.Add($"第{value.SpanIndex + 1}孔 {(value.IsLeftSide ? "左边梁" : "右边梁")} K={(value.StartAdjustment.HasValue ? value.StartAdjustment.Value.ToString("F3", CultureInfo.InvariantCulture) : "空")} L={(value.EndAdjustment.HasValue ? value.EndAdjustment.Value.ToString("F3", CultureInfo.InvariantCulture) : "空")}");
                }
                if (values.Count > 20)
                {
                    logs.Add($"悬臂修正K/L日志仅显示前20行，其余{values.Count - 20}行已读取。");
                }
            }
            else
            {
                logs.Add($"未读取到Excel悬臂修正K/L有效行，来源 {workbookPath}");
            }
            return values;
        }

        /// <summary>
        /// Produces result rows only for spans named in the correction or override lists. Each span
        /// index appears once and in ascending order. A span is skipped if it is out of range or
        /// has no layout. Each span yields a left row then a right row, and a side without input
        /// gets an empty correction so both rows always exist. Both rows carry the layout's note.
        /// </summary>
        private static IReadOnlyList<CantileverCorrectionResult> CreateCorrectionResultsFromPlan(
            IReadOnlyList<SpanControlLine> controls,
            BeamLayoutPlan layoutPlan,
            BeamTableOptions tableOptions,
            IReadOnlyList<CantileverCorrectionInput> corrections,
            IReadOnlyList<WetJointLimitOverride> wetJointOverrides,
            List<string> logs)
        {
            var modifiedSpanIndexes = new HashSet<int>(
                corrections.Select(x => x.SpanIndex)
                    .Concat(wetJointOverrides.Select(x => x.SpanIndex)));
            var results = new List<CantileverCorrectionResult>();
            foreach (int spanIndex in modifiedSpanIndexes.OrderBy(x => x))
            {
                if (spanIndex < 0 || spanIndex >= layoutPlan.SpanLayouts.Count)
                {
                    continue;
                }
                var layout = layoutPlan.SpanLayouts[spanIndex];
                if (layout == null)
                {
                    continue;
                }
                var left = corrections.FirstOrDefault(x => x.SpanIndex == spanIndex && x.IsLeftSide) ??
                    new CantileverCorrectionInput { SpanIndex = spanIndex, IsLeftSide = true };
                var right = corrections.FirstOrDefault(x => x.SpanIndex == spanIndex && !x.IsLeftSide) ??
                    new CantileverCorrectionInput { SpanIndex = spanIndex, IsLeftSide = false };
                results.Add(CreateCantileverCorrectionResult(controls, layoutPlan, layout, tableOptions, left, layout.AdjustmentNote));
                results.Add(CreateCantileverCorrectionResult(controls, layoutPlan, layout, tableOptions, right, layout.AdjustmentNote));
            }
            logs.Add($"修正布梁重算结果生成：{results.Count}行，可写入悬臂修正Q~U；只对悬臂修正K/L或湿接缝修正G/H涉及孔生成结果。 ");
            return results;
        }
    }
}
