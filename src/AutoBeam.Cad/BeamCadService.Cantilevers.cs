/*
 * Shapes and reports the beam layout of each bridge span around the outermost beams' cantilevers.
 * A plan's span layouts are changed in place: first by moving the outer beams when sampled CAD
 * cantilevers exceed the configured maximum, then by manual Excel corrections. Those same layouts
 * are then read back to build table rows with notes, wet-joint widths and cantilever lists. Each
 * method finds a span's two end control lines through GetSpanControlPair, so the plan's own
 * control pairs win over the shared control list. Measured cantilevers come from sampling the
 * first and last beam piece lines at evenly spaced fractions along the span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace AutoBeam.Cad
{
    public static partial class BeamCadService
    {
        /// <summary>
        /// 应用Excel人工修正的悬臂值
        /// </summary>
        private static IReadOnlyList<CantileverCorrectionResult> ApplyExcelCantileverCorrections(IReadOnlyList<SpanControlLine> controls, BeamLayoutPlan layoutPlan, BeamTableOptions tableOptions, IReadOnlyList<CantileverCorrectionInput> corrections, List<string> logs)
        {
            // With no corrections the method returns at once and writes no log lines. The
            // non-empty path always logs at least the result count.
            if (corrections.Count == 0) return Array.Empty<CantileverCorrectionResult>();

            var results = new List<CantileverCorrectionResult>();
            // 统计实际应用了修正的孔数
            int applied = 0;
            
            // 按跨度索引分组处理
            foreach (var group in corrections.GroupBy(x => x.SpanIndex))
            {
                int index = group.Key;
                
                // 边界检查
                if (index < 0 || index >= layoutPlan.SpanLayouts.Count || index + 1 >= controls.Count) continue;
                
                var layout = layoutPlan.SpanLayouts[index];
                // Spans the plan could not lay out have a null layout and are skipped.
                if (layout == null) continue;

                // 获取左右两侧的修正指令
                var leftCorrection = group.FirstOrDefault(x => x.IsLeftSide) ?? new CantileverCorrectionInput { SpanIndex = index, IsLeftSide = true };
                var rightCorrection = group.FirstOrDefault(x => !x.IsLeftSide) ?? new CantileverCorrectionInput { SpanIndex = index, IsLeftSide = false };

                // 获取孔两端的控制线
                var controlPair = GetSpanControlPair(layoutPlan, controls, index);
                var start = controlPair.Start;
                var end = controlPair.End;

                // 调用核心计算逻辑
                if (!BeamSpanLayoutCalculator.ApplyManualCantileverCorrection(
                    start,
                    end,
                    layout,
                    tableOptions,
                    leftCorrection,
                    rightCorrection,
                    out var failureReason))
                {
                    // 记录失败日志但不中断程序
                    logs.Add($"第{index + 1}孔Excel悬臂修正未应用：{failureReason}");
                    // A rejected span adds no rows and is not counted in applied.
                    continue;
                }
                
                applied++;
                // Left row first, then right. The out reason from the successful call is carried
                // as each row's note.
                results.Add(CreateCantileverCorrectionResult(controls, layoutPlan, layout, tableOptions, leftCorrection, failureReason));
                results.Add(CreateCantileverCorrectionResult(controls, layoutPlan, layout, tableOptions, rightCorrection, failureReason));
            }
            
            if (applied > 0)
            {
                logs.Add($"已应用Excel悬臂修正：{applied}孔，CAD梁位线和Excel将按修正后结果输出。");
            }
            
            // Logged even when no span was applied, in which case it reports zero rows.
            logs.Add($"Excel悬臂修正结果生成：{results.Count}行，可用于写回Q~V。");
            return results;
        }
        /// <summary>
        /// 创建悬臂修正结果
        /// </summary>
        private static CantileverCorrectionResult CreateCantileverCorrectionResult(IReadOnlyList<SpanControlLine> controls, BeamLayoutPlan layoutPlan, BeamSpanLayout layout, BeamTableOptions options, CantileverCorrectionInput correction, string note)
        {
            // Re-derives the span's control pair and reads the layout as it now stands, so the row
            // shows the resulting offsets rather than the requested adjustments. First and Last
            // require non-empty offset lists.
            var controlPair = GetSpanControlPair(layoutPlan, controls, correction.SpanIndex);
            var start = controlPair.Start;
            var end = controlPair.End;

            // 计算实际悬臂值
            var leftStart = start.LeftWidth + layout.StartOffsets.First();
            // Left cantilever is the left width plus the first offset, and right is the right
            // width minus the last offset, at each end. For example, RightWidth 6.2 with a last
            // offset of 5.0 gives 1.2.
            var leftEnd = end.LeftWidth + layout.EndOffsets.First();
            var rightStart = start.RightWidth - layout.StartOffsets.Last();
            var rightEnd = end.RightWidth - layout.EndOffsets.Last();
            
            // 确定使用哪条控制线的间距和湿接缝值
            var spacing = correction.StartAdjustment.HasValue && !correction.EndAdjustment.HasValue ? layout.StartSpacing :
                correction.StartAdjustment.HasValue || !correction.EndAdjustment.HasValue ? (layout.StartSpacing + layout.EndSpacing) / 2.0 :
                layout.EndSpacing;
            // Which end is reported follows the input, here and for the spacing above. Only a
            // start adjustment gives the start value, and only an end adjustment gives the end
            // value. Both or neither give the average of the two ends, or for cantilevers below
            // the larger of them. For example, spacings 2.5 and 2.7 with both set give 2.6.
            var wetJoint = correction.StartAdjustment.HasValue && !correction.EndAdjustment.HasValue ? layout.StartWetJoint :
                correction.StartAdjustment.HasValue || !correction.EndAdjustment.HasValue ? (layout.StartWetJoint + layout.EndWetJoint) / 2.0 :
                layout.EndWetJoint;
                
            // Flags the row if either end's wet joint lies outside that end's own limits for the
            // span, with a 1E-9 tolerance, whichever side this row describes.
            var outLimit = layout.StartWetJoint < options.GetWetJointMin(correction.SpanIndex, true) - 1E-9 || layout.StartWetJoint > options.GetWetJointMax(correction.SpanIndex, true) + 1E-9 ||
                layout.EndWetJoint < options.GetWetJointMin(correction.SpanIndex, false) - 1E-9 || layout.EndWetJoint > options.GetWetJointMax(correction.SpanIndex, false) + 1E-9;
                
            // The side this row does not describe gets a zero cantilever, so a left row and a
            // right row together carry both values.
            return new CantileverCorrectionResult
            {
                SpanIndex = correction.SpanIndex,
                IsLeftSide = correction.IsLeftSide,
                StartAdjustment = correction.StartAdjustment,
                EndAdjustment = correction.EndAdjustment,
                LeftCantilever = correction.IsLeftSide ? (
                    correction.StartAdjustment.HasValue && !correction.EndAdjustment.HasValue ? leftStart :
                    correction.StartAdjustment.HasValue || !correction.EndAdjustment.HasValue ? Math.Max(leftStart, leftEnd) :
                    leftEnd
                ) : 0,
                RightCantilever = correction.IsLeftSide ? 0 : (
                    correction.StartAdjustment.HasValue && !correction.EndAdjustment.HasValue ? rightStart :
                    correction.StartAdjustment.HasValue || !correction.EndAdjustment.HasValue ? Math.Max(rightStart, rightEnd) :
                    rightEnd
                ),
                BeamSpacing = spacing,
                WetJoint = wetJoint,
                IsOutOfLimit = outLimit,
                Note = note,
            };
        }

        /// <summary>
        /// 根据实测悬臂自动微调梁片位置
        /// </summary>
        private static int OptimizeLayoutsByMeasuredCantilevers(IReadOnlyList<SpanControlLine> controls, BeamLayoutPlan layoutPlan, IReadOnlyList<ObjectId> leftEdges, IReadOnlyList<ObjectId> rightEdges, Transaction tr, BeamRunOptions options)
        {
            // With optimization disabled the layouts stay as planned and zero spans are reported.
            if (!options.EnableCantileverOptimization) return 0;
            
            int optimized = 0;
            for (int index = 0; index < layoutPlan.SpanLayouts.Count; index++)
            {
                var layout = layoutPlan.SpanLayouts[index];
                // A shift spreads the beams evenly between the two outer offsets, which needs at
                // least two beams.
                if (layout == null || layout.BeamCount < 2) continue;
                
                var controlPair = GetSpanControlPair(layoutPlan, controls, index);
                var start = controlPair.Start;
                var end = controlPair.End;
                // All four edge intersections are needed to interpolate edge points along the
                // span.
                if (!start.LeftPoint.HasValue || !start.RightPoint.HasValue || !end.LeftPoint.HasValue || !end.RightPoint.HasValue) continue;
                
                // 最多优化两轮
                for (int round = 0; round < 2; round++)
                {
                    // Up to two rounds are run. The second re-measures after the first shift,
                    // because spreading the beams moves the pieces and can leave some excess.
                    // Pieces are rebuilt each round from the updated layout.
                    var pieces = BeamSpanLayoutCalculator.CreatePieceLines(start, end, layout);
                    var first = pieces.FirstOrDefault();
                    var last = pieces.LastOrDefault();
                    // No pieces means nothing to measure, so the round loop ends.
                    if (first == null || last == null) break;
                    
                    // 计算左右侧最大悬臂
                    var leftMax = MeasureSideMaximumCantilever(first, start.LeftPoint, end.LeftPoint, start.RightPoint, end.RightPoint, leftEdges, tr, options);
                    // The first piece is measured against the left edges and the last against the
                    // right edges, each with the opposite side's points as reference.
                    var rightMax = MeasureSideMaximumCantilever(last, start.RightPoint, end.RightPoint, start.LeftPoint, end.LeftPoint, rightEdges, tr, options);
                    
                    // 计算超出上限的部分
                    var leftExcess = Math.Max(0.0, leftMax - options.CantileverMax);
                    // Only the excess over CantileverMax counts. For example, a left maximum of
                    // 2.15 against a limit of 2.0 gives 0.15, and values under the limit give 0.
                    // CantileverMin is not checked here.
                    var rightExcess = Math.Max(0.0, rightMax - options.CantileverMax);
                    // A 1E-6 tolerance keeps tiny differences from triggering a shift.
                    if (leftExcess <= 1E-6 && rightExcess <= 1E-6) break;
                    
                    // 平移梁片解决超出问题
                    ApplyMeasuredCantileverShift(layout, leftExcess, rightExcess, options);
                    // Counted once per span, even when the second round shifts it again.
                    if (round == 0) optimized++;
                }
            }
            return optimized;
        }

        /// <summary>
        /// 测量单侧最大实际悬臂
        /// </summary>
        private static double MeasureSideMaximumCantilever(BeamPieceLine piece, Point2? startEdgePoint, Point2? endEdgePoint, Point2? startOppositeEdgePoint, Point2? endOppositeEdgePoint, IReadOnlyList<ObjectId> edgeIds, Transaction tr, BeamRunOptions options)
        {
            // Starts at zero, so negative samples never pull the result below 0.
            double maximum = 0.0;
            // 沿梁片等分采样
            int samples = Math.Max(1, options.CantileverDivisionCount);
            // Takes samples+1 points from t=0 to t=1 inclusive. For example, 4 divisions sample at
            // 0, 0.25, 0.5, 0.75 and 1. A division count below 1 is raised to 1, which gives just
            // the two ends.
            for (int i = 0; i <= samples; i++)
            {
                double t = (double)i / samples;
                double value = MeasureCantileverValue(piece, t, startEdgePoint, endEdgePoint, startOppositeEdgePoint, endOppositeEdgePoint, edgeIds, tr, options);
                maximum = Math.Max(maximum, value);
            }
            return maximum;
        }

        /// <summary>
        /// 平移梁片解决悬臂超限
        /// </summary>
        private static void ApplyMeasuredCantileverShift(BeamSpanLayout layout, double leftExcess, double rightExcess, BeamRunOptions options)
        {
            // Lowering the left offsets and raising the right ones reduces the calculated
            // cantilevers by exactly the excess. Those cantilevers are LeftWidth plus the first
            // offset and RightWidth minus the last offset.
            double startLeft = layout.StartOffsets.First() - leftExcess;
            double endLeft = layout.EndOffsets.First() - leftExcess;
            double startRight = layout.StartOffsets.Last() + rightExcess;
            double endRight = layout.EndOffsets.Last() + rightExcess;
            
            // 重新均匀分布梁片
            layout.StartOffsets = InterpolateOffsets(startLeft, startRight, layout.BeamCount);
            // Inner beams are respaced evenly between the new outer offsets at each end, so any
            // earlier uneven spacing is lost. BeamCount must be at least 2 to avoid dividing by
            // zero below.
            layout.EndOffsets = InterpolateOffsets(endLeft, endRight, layout.BeamCount);
            // For example, outer offsets of −5.0 and 5.0 with 5 beams give a spacing of 2.5.
            layout.StartSpacing = (startRight - startLeft) / (layout.BeamCount - 1);
            layout.EndSpacing = (endRight - endLeft) / (layout.BeamCount - 1);
            
            // 重新计算湿接缝
            double fixedOffset = Math.Max(0.0, options.EdgeBeamInnerHalfWidth) + Math.Max(0.0, options.MiddleBeamHalfWidth);
            // The wet joint is the spacing minus the two beam half widths, each clamped to
            // non-negative. For example, a spacing of 2.5 with half widths 0.9 and 0.9 gives 0.7.
            layout.StartWetJoint = layout.StartSpacing - fixedOffset;
            layout.EndWetJoint = layout.EndSpacing - fixedOffset;
            
            // 记录调整信息
            layout.LeftAdjustment += leftExcess;
            // Adjustments accumulate, so two rounds add both shifts.
            layout.RightAdjustment += rightExcess;
            // Falls to the right-side label whenever the left excess is within tolerance. The only
            // caller shifts only when at least one side exceeds.
            layout.AdjustmentSide = leftExcess > 1E-6 && rightExcess > 1E-6 ? "左右侧" : leftExcess > 1E-6 ? "左侧" : "右侧";
            // Appends to any existing note with a full-width semicolon, so each round adds its own
            // entry.
            layout.AdjustmentNote = string.IsNullOrWhiteSpace(layout.AdjustmentNote) 
                ? $"悬臂优化：按CAD实测悬臂二次外移，左{leftExcess:F3}m，右{rightExcess:F3}m" 
                : $"{layout.AdjustmentNote}；悬臂优化：按CAD实测悬臂二次外移，左{leftExcess:F3}m，右{rightExcess:F3}m";
        }
        /// <summary>
        /// 均匀插值计算梁片偏移量
        /// </summary>
        private static IReadOnlyList<double> InterpolateOffsets(double first, double last, int count)
        {
            // Zero or one beam yields just the first offset.
            if (count <= 1) return new[] { first };
            double spacing = (last - first) / (count - 1);
            // For example, −5, 5 and a count of 5 give −5, −2.5, 0, 2.5 and 5.
            return Enumerable.Range(0, count).Select(i => first + spacing * i).ToArray();
        }

        /// <summary>
        /// 构建梁片布置表行
        /// </summary>
        private static IReadOnlyList<BeamTableRow> BuildBeamTableRows(Alignment alignment, BridgeInfo bridge, IReadOnlyList<ObjectId> leftEdges, IReadOnlyList<ObjectId> rightEdges, IReadOnlyList<ObjectId> spanLines, IReadOnlyList<ObjectId> centerCurves, IReadOnlyList<SpanControlLine> controls, BeamRunOptions options, BeamTableOptions tableOptions, Transaction tr, BeamLayoutPlan layoutPlan)
        {
            // 确定孔数
            var count = layoutPlan.SpanControls.Count > 0 ? layoutPlan.SpanControls.Count : Math.Min(Math.Max(0, controls.Count - 1), bridge.Spans.Count);
            // The row count is the plan's span pair count if it has any. Otherwise it is one less
            // than the control count, never negative, capped by the bridge's span count.
            var rows = Enumerable.Range(0, count).Select(i =>
            {
                // 选择宽度更大的控制线
                var control = layoutPlan.SpanControls.Count > i ? WiderControl(layoutPlan.SpanControls[i].Start, layoutPlan.SpanControls[i].End) : controls[Math.Min(i, controls.Count - 1)];
                // The wider end control seeds the row, so width values come from the wider end.
                // Its station is replaced below by the bridge-table station.
                var row = BeamTableCalculator.CreateRow(control, tableOptions);
                row.Index = i;
                row.Station = control.Station;
                return row;
            }).ToList();
            
            // 从桥梁表获取精确桩号
            var stations = CreateStationsFromBridgeTable(bridge).ToArray();
            // Bridge-table stations override the control stations, and indexes past the last
            // station reuse the last one.
            for (int index = 0; index < rows.Count; index++)
            {
                // 处理桩号边界情况
                double station = stations[Math.Max(0, Math.Min(index, stations.Length - 1))];
                // When the next station equals this one, as happens once indexes are clamped at
                // the end of the list, the previous station is used instead. For example, stations
                // 100, 130 and 160 with three rows give row 2 the value 130.
                if (Math.Abs(stations[Math.Max(0, Math.Min(index + 1, stations.Length - 1))] - station) < 1E-9 && index > 0)
                {
                    station = stations[index - 1];
                }
                rows[index].Station = station;
                
                var layout = index < layoutPlan.SpanLayouts.Count ? layoutPlan.SpanLayouts[index] : null;
                // A null layout marks a span the plan could not lay out.
                if (layout == null)
                {
                    rows[index].IsValid = false;
                    // This note is replaced below by the failure note, which folds the plan note
                    // in.
                    rows[index].Note = index < layoutPlan.Notes.Count ? layoutPlan.Notes[index] : "湿接缝超限待复核";
                }
                else
                {
                    rows[index].IsValid = true;
                    rows[index].BeamCount = layout.BeamCount;
                    // The average wet joint is the mean of the two ends.
                    rows[index].WetJointWidth = (layout.StartWetJoint + layout.EndWetJoint) / 2.0;
                    rows[index].StartWetJointWidth = layout.StartWetJoint;
                    rows[index].EndWetJointWidth = layout.EndWetJoint;
                    rows[index].LeftEdgeOuterWidth = layout.LeftOuterWidth;
                    rows[index].RightEdgeOuterWidth = layout.RightOuterWidth;
                    rows[index].LeftCantileverAdjusted = layout.LeftAdjustment;
                    rows[index].RightCantileverAdjusted = layout.RightAdjustment;
                    rows[index].CantileverAdjustedSide = layout.AdjustmentSide;
                    rows[index].AdjustmentNote = layout.AdjustmentNote;
                    // The plan note is used only when the layout has no adjustment note.
                    rows[index].Note = CreateBeamRowNote(layout, index < layoutPlan.Notes.Count ? layoutPlan.Notes[index] : string.Empty);
                }
                
                // Runs for every invalid row, including those marked just above.
                if (!rows[index].IsValid)
                {
                    var pair = GetSpanControlPair(layoutPlan, controls, index);
                    rows[index].Note = CreateBeamFailureNote(pair.Start, pair.End, tableOptions, index, index < layoutPlan.Notes.Count ? layoutPlan.Notes[index] : string.Empty);
                }
                
                // 计算悬臂
                var calculated = CalculateCantilevers(controls, layoutPlan, index, rows[index], options);
                // Measured values are computed whenever possible and preferred. The calculated
                // start/end pair is the fallback when measurement returns nothing, for example
                // when an edge intersection is missing. Measured lists hold division count+1
                // values, while calculated ones hold two.
                var measured = MeasureCantilevers(controls, layoutPlan, index, rows[index], leftEdges, rightEdges, tr, options);
                rows[index].LeftCantilevers = measured.Item1.Count > 0 ? measured.Item1 : calculated.Item1;
                rows[index].RightCantilevers = measured.Item2.Count > 0 ? measured.Item2 : calculated.Item2;
            }
            return rows;
        }
        /// <summary>
        /// 选择宽度更大的控制线
        /// </summary>
        private static SpanControlLine WiderControl(SpanControlLine a, SpanControlLine b) => a.TotalWidth >= b.TotalWidth ? a : b;
        // 未布梁原因生成方法
        private static string CreateBeamFailureNote(SpanControlLine start, SpanControlLine end, BeamTableOptions options, int spanIndex, string fallbackNote)
        {
            // Collects every reason that applies. Duplicates are removed before joining with a
            // full-width semicolon, and the generic text is used only when no reason applies.
            var reasons = new List<string>();
            if (!start.LeftPoint.HasValue || !start.RightPoint.HasValue || !end.LeftPoint.HasValue || !end.RightPoint.HasValue)
            {
                var missing = new List<string>();
                if (!start.LeftPoint.HasValue) missing.Add("起点左边线");
                if (!start.RightPoint.HasValue) missing.Add("起点右边线");
                if (!end.LeftPoint.HasValue) missing.Add("终点左边线");
                if (!end.RightPoint.HasValue) missing.Add("终点右边线");
                reasons.Add("未布梁：" + string.Join("、", missing) + "缺交点");
            }
            // The width check is independent of the intersection check, so both reasons can
            // appear.
            if (start.TotalWidth <= 0.0 || end.TotalWidth <= 0.0) reasons.Add($"未布梁：孔端总宽异常，起点{start.TotalWidth:F3}m，终点{end.TotalWidth:F3}m");
            string wetReason = CreateWetJointFailureReason(start, end, options, spanIndex);
            if (!string.IsNullOrWhiteSpace(wetReason)) reasons.Add(wetReason);
            if (!string.IsNullOrWhiteSpace(fallbackNote)) reasons.Add(fallbackNote);
            return reasons.Count > 0 ? string.Join("；", reasons.Distinct()) : "未布梁：无可行梁片数，湿接缝或悬臂控制不满足";
        }
        private static string CreateWetJointFailureReason(SpanControlLine start, SpanControlLine end, BeamTableOptions options, int spanIndex)
        {
            // Non-positive widths are already reported by the caller, so no wet-joint reason is
            // built.
            if (start.TotalWidth <= 0.0 || end.TotalWidth <= 0.0) return string.Empty;
            double leftOuterWidth = Math.Max(0.0, options.LeftOuterWidth);
            double rightOuterWidth = Math.Max(0.0, options.RightOuterWidth);
            double fixedOffset = Math.Max(0.0, options.EdgeBeamInnerHalfWidth) + Math.Max(0.0, options.MiddleBeamHalfWidth);
            // The axis runs from the start centre to the end centre, and the edge normal is that
            // axis turned a quarter turn counter-clockwise.
            var axis = (end.Center - start.Center).Normalize();
            var layoutNormal = AverageNormal(start.WidthDirection, end.WidthDirection);
            var edgeNormal = axis.Rotate(Math.PI / 2.0).Normalize();
            // Outer widths are taken square to the span axis but subtracted along the control
            // lines, so they are stretched by the skew through ProjectPerpendicularDistance.
            double leftInLayoutWidth = ProjectPerpendicularDistance(leftOuterWidth, edgeNormal, layoutNormal);
            double rightInLayoutWidth = ProjectPerpendicularDistance(rightOuterWidth, edgeNormal, layoutNormal);
            double startUsefulWidth = start.TotalWidth - leftInLayoutWidth - rightInLayoutWidth;
            double endUsefulWidth = end.TotalWidth - leftInLayoutWidth - rightInLayoutWidth;
            // A negative net width at either end ends the search with its own message.
            if (startUsefulWidth < -1E-9 || endUsefulWidth < -1E-9)
                return $"未布梁：扣除左右边梁悬臂后净宽为负，起点{startUsefulWidth:F3}m，终点{endUsefulWidth:F3}m";
            double wetMin = options.GetWetJointMin(spanIndex, true);
            double wetMax = options.GetWetJointMax(spanIndex, true);
            double endWetMin = options.GetWetJointMin(spanIndex, false);
            double endWetMax = options.GetWetJointMax(spanIndex, false);
            // Tries counts from 2 up to the ceiling of the larger width plus 10. For example, 12.3
            // m gives counts 2 to 23.
            int maxCount = Math.Max(2, (int)Math.Ceiling(Math.Max(start.TotalWidth, end.TotalWidth)) + 10);
            var candidates = new List<(int Count, double StartWet, double EndWet, double Distance)>();
            for (int count = 2; count <= maxCount; count++)
            {
                // Each gap is the net width over count−1 minus the fixed beam half widths. For
                // example, a net width of 10.0 m, 5 beams and a fixed 1.8 give 0.7.
                double startWet = startUsefulWidth / (count - 1) - fixedOffset;
                double endWet = endUsefulWidth / (count - 1) - fixedOffset;
                // The distance is how far both ends fall outside their limits combined, and zero
                // means both ends fit.
                double distance = DistanceToRange(startWet, wetMin, wetMax) + DistanceToRange(endWet, endWetMin, endWetMax);
                candidates.Add((count, startWet, endWet, distance));
            }
            // The best candidate has the smallest distance, then the smallest difference between
            // its start and end gaps.
            var best = candidates.OrderBy(x => x.Distance).ThenBy(x => Math.Abs(x.StartWet - x.EndWet)).FirstOrDefault();
            if (best.Count <= 0) return string.Empty;
            // The limits are printed once when both ends share them.
            bool sameLimit = Math.Abs(wetMin - endWetMin) < 1E-9 && Math.Abs(wetMax - endWetMax) < 1E-9;
            string limitText = sameLimit ? $"要求{wetMin:F3}~{wetMax:F3}m" : $"要求起点{wetMin:F3}~{wetMax:F3}m、终点{endWetMin:F3}~{endWetMax:F3}m";
            return $"未布梁：湿接缝无可行梁片数，最接近{best.Count}片，起点缝{best.StartWet:F3}m，终点缝{best.EndWet:F3}m，{limitText}";
        }
        /// <summary>
        /// Returns zero inside [min, max], otherwise the gap to the nearer bound. For example, 0.4
        /// with a min of 0.6 gives 0.2.
        /// </summary>
        private static double DistanceToRange(double value, double min, double max) => value < min ? min - value : value > max ? value - max : 0.0;
        /// <summary>
        /// Bisects two directions by summing their unit vectors. Opposite directions sum to nearly
        /// zero and fall back to the first direction.
        /// </summary>
        private static Vector2 AverageNormal(Vector2 a, Vector2 b)
        {
            var sum = new Vector2(a.Normalize().X + b.Normalize().X, a.Normalize().Y + b.Normalize().Y);
            return sum.Length < 1E-9 ? a.Normalize() : sum.Normalize();
        }
        /// <summary>
        /// Turns a distance measured along beamNormal into a length along layoutNormal by dividing
        /// by the absolute cosine between them. For example, 1.0 at 60° gives 2.0.
        /// Near-perpendicular normals return the distance unchanged.
        /// </summary>
        private static double ProjectPerpendicularDistance(double perpendicularDistance, Vector2 beamNormal, Vector2 layoutNormal)
        {
            double projection = Math.Abs(beamNormal.Normalize().Dot(layoutNormal.Normalize()));
            return projection < 1E-9 ? perpendicularDistance : perpendicularDistance / projection;
        }
        /// <summary>
        /// Plan pairs win when the index is in range. Otherwise adjacent controls are used with
        /// both indexes clamped, so the last index pairs a control with itself.
        /// </summary>
        private static SpanControlPair GetSpanControlPair(BeamLayoutPlan layoutPlan, IReadOnlyList<SpanControlLine> controls, int rowIndex)
        {
            if (rowIndex >= 0 && rowIndex < layoutPlan.SpanControls.Count) return layoutPlan.SpanControls[rowIndex];
            int safeRow = Math.Max(0, Math.Min(rowIndex, controls.Count - 1));
            int safeNext = Math.Max(0, Math.Min(rowIndex + 1, controls.Count - 1));
            return new SpanControlPair { SpanIndex = rowIndex, Start = controls[safeRow], End = controls[safeNext] };
        }
        /// <summary>
        /// 创建梁片表行备注
        /// </summary>
        private static string CreateBeamRowNote(BeamSpanLayout layout, string fallbackNote)
        {
            // The gap text always leads. The adjustment note is preferred over the fallback, and
            // at most one of them is added.
            string wetNote = $"起点缝{layout.StartWetJoint:F3} 终点缝{layout.EndWetJoint:F3}";
            if (!string.IsNullOrWhiteSpace(layout.AdjustmentNote)) return wetNote + " " + layout.AdjustmentNote;
            if (!string.IsNullOrWhiteSpace(fallbackNote)) return wetNote + " " + fallbackNote;
            return wetNote;
        }
        private static (IReadOnlyList<double>, IReadOnlyList<double>) CalculateCantilevers(IReadOnlyList<SpanControlLine> controls, BeamLayoutPlan layoutPlan, int rowIndex, BeamTableRow row, BeamRunOptions options)
        {
            var left = new List<double>();
            var right = new List<double>();
            // Invalid rows get two empty lists, which BuildBeamTableRows then passes over in
            // favour of nothing else, leaving the row without cantilevers.
            if (!row.IsValid || rowIndex < 0) return (left, right);
            var layout = rowIndex < layoutPlan.SpanLayouts.Count ? layoutPlan.SpanLayouts[rowIndex] : null;
            if (layout == null || layout.StartOffsets.Count == 0 || layout.EndOffsets.Count == 0) return (left, right);
            var controlPair = GetSpanControlPair(layoutPlan, controls, rowIndex);
            var startControl = controlPair.Start;
            var endControl = controlPair.End;
            // Uses the same formulas as CreateCantileverCorrectionResult: left from the first
            // offset, right from the last, start then end. Values pass through
            // FormatSignedCantilever.
            left.Add(FormatSignedCantilever(startControl.LeftWidth + layout.StartOffsets.First(), options));
            left.Add(FormatSignedCantilever(endControl.LeftWidth + layout.EndOffsets.First(), options));
            right.Add(FormatSignedCantilever(startControl.RightWidth - layout.StartOffsets.Last(), options));
            right.Add(FormatSignedCantilever(endControl.RightWidth - layout.EndOffsets.Last(), options));
            return (left, right);
        }
        private static (IReadOnlyList<double> LeftCantilevers, IReadOnlyList<double> RightCantilevers) MeasureCantilevers(IReadOnlyList<SpanControlLine> controls, BeamLayoutPlan layoutPlan, int rowIndex, BeamTableRow row, IReadOnlyList<ObjectId> leftEdges, IReadOnlyList<ObjectId> rightEdges, Transaction tr, BeamRunOptions options)
        {
            var left = new List<double>();
            var right = new List<double>();
            if (!row.IsValid || rowIndex < 0) return (left, right);
            var controlPair = GetSpanControlPair(layoutPlan, controls, rowIndex);
            var startControl = controlPair.Start;
            var endControl = controlPair.End;
            // Without all four edge intersections the measurement is abandoned, and the caller
            // falls back to calculated values.
            if (!startControl.LeftPoint.HasValue || !startControl.RightPoint.HasValue || !endControl.LeftPoint.HasValue || !endControl.RightPoint.HasValue) return (left, right);
            var layout = rowIndex < layoutPlan.SpanLayouts.Count ? layoutPlan.SpanLayouts[rowIndex] : null;
            var pieces = layout != null ? BeamSpanLayoutCalculator.CreatePieceLines(startControl, endControl, layout) : Array.Empty<BeamPieceLine>();
            var firstPiece = pieces.FirstOrDefault();
            var lastPiece = pieces.LastOrDefault();
            if (firstPiece == null || lastPiece == null) return (left, right);
            // Both sides are sampled at the same fractions, so their list positions line up.
            int divisions = Math.Max(1, options.CantileverDivisionCount);
            for (int index = 0; index <= divisions; index++)
            {
                double t = (double)index / divisions;
                left.Add(MeasureCantileverValue(firstPiece, t, startControl.LeftPoint, endControl.LeftPoint, startControl.RightPoint, endControl.RightPoint, leftEdges, tr, options));
                right.Add(MeasureCantileverValue(lastPiece, t, startControl.RightPoint, endControl.RightPoint, startControl.LeftPoint, endControl.LeftPoint, rightEdges, tr, options));
            }
            return (left, right);
        }
        private static double MeasureCantileverValue(BeamPieceLine piece, double t, Point2? startEdgePoint, Point2? endEdgePoint, Point2? startOppositeEdgePoint, Point2? endOppositeEdgePoint, IReadOnlyList<ObjectId> edgeIds, Transaction tr, BeamRunOptions options)
        {
            // Piece, edge and opposite-edge points are interpolated at the same fraction. A
            // missing edge falls back to the piece point, and a missing opposite edge falls back
            // to the edge point.
            var pieceMid = Lerp(piece.Start, piece.End, t);
            var edgeMid = startEdgePoint.HasValue && endEdgePoint.HasValue ? Lerp(startEdgePoint.Value, endEdgePoint.Value, t) : pieceMid;
            var oppositeEdgeMid = startOppositeEdgePoint.HasValue && endOppositeEdgePoint.HasValue ? Lerp(startOppositeEdgePoint.Value, endOppositeEdgePoint.Value, t) : edgeMid;
            var outwardNormal = SelectOutwardNormal(piece, pieceMid, edgeMid);
            // No secondary edge ids are passed, and the sign rule comes from
            // NegativeCantileverWhenOutside.
            return MeasureSignedCantileverLength(pieceMid, outwardNormal, edgeMid, oppositeEdgeMid, edgeIds, Array.Empty<ObjectId>(), tr, options.NegativeCantileverWhenOutside, out _);
        }
    }
}
