/*
 * Builds the sampled outline of one bridge side between two span control lines, draws it when
 * asked, and records its area as a row. It also runs the widened-edge pass, which picks a beam
 * layout plan, draws the widened edge lines and can export the workbook. The outline runs from the
 * start center along the centerline to the end center, across to the end edge point, back along
 * the edge curves to the start edge point, and then closes to the first point. Curve sampling
 * first looks for one curve that passes near both points; failing that, it chains connected curves
 * end to end. Every point list goes through AddDistinct, so no two consecutive points lie within
 * 1e-6 of each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AutoBeam.Cad
{
    public static partial class BeamCadService
    {
        /// <summary>
        /// Adds no row when the chosen side lacks an edge point on either control line, so that
        /// span has no entry for that side. The drawn outline and the area are computed from the
        /// same point list.
        /// </summary>
        private static void AddBridgeAreaBoundary(
            List<BridgeAreaRow> rows,
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> edgeIds,
            IReadOnlyList<ObjectId> centerCurves,
            SpanControlLine start,
            SpanControlLine end,
            int spanIndex,
            BridgeEdgeSide side,
            BlockTableRecord model,
            Transaction tr,
            BeamRunOptions options,
            bool drawBoundary)
        {
            // The side flag picks both the edge points and the row's widths, so each call
            // describes one side only.
            var isLeft = side == BridgeEdgeSide.Left;
            var startEdge = isLeft ? start.LeftPoint : start.RightPoint;
            var endEdge = isLeft ? end.LeftPoint : end.RightPoint;
            if (!startEdge.HasValue || !endEdge.HasValue)
            {
                return;
            }

            var boundaryPoints = CreateSampledBridgeAreaPoints(
                alignment,
                centerCurves,
                edgeIds,
                start,
                end,
                startEdge.Value,
                endEdge.Value,
                tr);
            if (drawBoundary)
            {
                DrawClosedPolyline(boundaryPoints, options.BridgeAreaBoundaryLayer, model, tr, 4);
            }

            // The area is in squared drawing units and uses only X and Y.
            var area = CalculatePolygonArea(boundaryPoints);
            rows.Add(new BridgeAreaRow
            {
                SpanIndex = spanIndex,
                Side = side,
                StartStation = start.Station,
                EndStation = end.Station,
                SpanLength = start.Center.DistanceTo(end.Center),
                StartWidth = isLeft ? start.LeftWidth : start.RightWidth,
                EndWidth = isLeft ? end.LeftWidth : end.RightWidth,
                Area = area,
                StartEdgePoint = startEdge,
                EndEdgePoint = endEdge,
            });
        }

        /// <summary>
        /// Walks forward along the centerline and then backward along the edge, from endEdge to
        /// startEdge, so the polygon does not cross itself. Sampling the edge from start to end
        /// instead would form a bowtie, and the shoelace terms would partly cancel. Samples are
        /// spaced by at most 1.0 drawing unit.
        /// </summary>
        private static IReadOnlyList<Point2> CreateSampledBridgeAreaPoints(
            Alignment alignment,
            IReadOnlyList<ObjectId> centerCurves,
            IReadOnlyList<ObjectId> edgeIds,
            SpanControlLine start,
            SpanControlLine end,
            Point2 startEdge,
            Point2 endEdge,
            Transaction tr)
        {
            var points = new List<Point2>();
            points.AddRange(SampleCenterline(
                alignment,
                centerCurves,
                start.Station,
                end.Station,
                start.Center,
                end.Center,
                tr,
                1.0));

            // The edge sampler begins at endEdge, so the duplicate it would add is dropped by
            // AddDistinct.
            AddDistinct(points, endEdge);

            foreach (var point in SampleCurveBetweenPoints(
                edgeIds,
                endEdge,
                startEdge,
                tr,
                1.0))
            {
                AddDistinct(points, point);
            }

            // Usually already the last edge sample; it is added here so the outline still reaches
            // startEdge when edge sampling falls short.
            AddDistinct(points, startEdge);
            return points;
        }

        /// <summary>
        /// Uses the drawn center curves when sampling them gives at least two points; otherwise it
        /// walks the alignment by station.
        /// </summary>
        private static IReadOnlyList<Point2> SampleCenterline(
            Alignment alignment,
            IReadOnlyList<ObjectId> centerCurves,
            double startStation,
            double endStation,
            Point2 startPoint,
            Point2 endPoint,
            Transaction tr,
            double step)
        {
            if (centerCurves.Count > 0)
            {
                var curvePoints = SampleCurveBetweenPoints(centerCurves, startPoint, endPoint, tr, step);
                if (curvePoints.Count > 1)
                {
                    return curvePoints;
                }
            }

            var points = new List<Point2>();
            // A reversed station range gives a length of 0, but segmentCount is still 1, so only
            // the start and end stations are located.
            var length = Math.Max(0, endStation - startStation);
            // For example, stations 100 to 102.5 with a step of 1.0 give ceil(2.5) = 3 segments,
            // located at 100, 100.833, 101.667 and 102.5.
            var segmentCount = Math.Max(1, (int)Math.Ceiling(length / step));
            for (var i = 0; i <= segmentCount; i++)
            {
                var station = startStation + (endStation - startStation) * i / segmentCount;
                var location = alignment.Locate(station);
                AddDistinct(points, location.Point);
            }

            if (points.Count == 0)
            {
                points.Add(startPoint);
            }

            // The result ends exactly on endPoint unless the last located point is within 1e-6 of
            // it. The start is not snapped to startPoint.
            AddDistinct(points, endPoint);
            return points;
        }

        /// <summary>
        /// Returns samples between the two points, with the first and last replaced by the exact
        /// requested points when a single curve matches.
        /// </summary>
        private static IReadOnlyList<Point2> SampleCurveBetweenPoints(
            IReadOnlyList<ObjectId> curveIds,
            Point2 startPoint,
            Point2 endPoint,
            Transaction tr,
            double step)
        {
            var curveMatch = FindCurveContainingPoints(curveIds, startPoint, endPoint, tr);
            if (curveMatch != null)
            {
                var curve = curveMatch.Value.Curve;
                var startDistance = curveMatch.Value.StartDistance;
                var endDistance = curveMatch.Value.EndDistance;
                var length = GetCurveLengthSafe(curve);
                var direct = Math.Abs(endDistance - startDistance);
                var closedWrap = false;
                // A curve whose Closed property throws is treated as open, which forces the direct
                // path.
                try { closedWrap = curve.Closed; } catch { }
                // On a closed curve of length 100 with the start at 10 and the end at 90, the
                // direct path is 80 and the wrap is 20, so the wrap is used. Open curves always
                // take the direct path.
                var useDirect = !closedWrap || direct <= length - direct;
                var span = useDirect ? direct : length - direct;
                var segmentCount = Math.Max(1, (int)Math.Ceiling(span / step));
                var points = new List<Point2>();
                for (var i = 0; i <= segmentCount; i++)
                {
                    double distance;
                    if (useDirect)
                    {
                        distance = startDistance + (endDistance - startDistance) * i / segmentCount;
                    }
                    else
                    {
                        // The wrap moves away from the end distance. With a start of 10 and an end
                        // of 90, the direction is -1 and the distances run 10, 9, … down to -10;
                        // the loops below turn the negative values into 99 … 90.
                        var direction = endDistance >= startDistance ? -1.0 : 1.0;
                        distance = startDistance + direction * span * i / segmentCount;
                    }

                    while (distance < 0) distance += length;
                    while (distance > length) distance -= length;

                    // Keeps the distance within the curve's length before it is passed to
                    // GetPointAtDist.
                    distance = Math.Max(0, Math.Min(length, distance));
                    var point = curve.GetPointAtDist(distance);
                    AddDistinct(points, new Point2(point.X, point.Y));
                }

                if (points.Count == 0)
                {
                    points.Add(startPoint);
                }

                // Snaps the ends to the requested points rather than their projections. If all
                // samples collapsed into one point, that point becomes endPoint and the list has a
                // single entry, which SampleCenterline treats as a failed match.
                points[0] = startPoint;
                points[points.Count - 1] = endPoint;
                return points;
            }

            // No single curve lies within tolerance of both points, so the edge is followed across
            // several connected curves.
            return SampleCurveChainBetweenPoints(curveIds, startPoint, endPoint, tr, step);
        }

        /// <summary>
        /// Falls back to the straight pair startPoint, endPoint when there is no usable curve,
        /// nearest curve or chain.
        /// </summary>
        private static IReadOnlyList<Point2> SampleCurveChainBetweenPoints(
            IReadOnlyList<ObjectId> curveIds,
            Point2 startPoint,
            Point2 endPoint,
            Transaction tr,
            double step)
        {
            // Rebuild the edge as an ordered chain of connected curves.
            var segments = new List<(Curve Curve, Point2 P0, Point2 P1, double Length)>();
            foreach (var id in curveIds)
            {
                // Objects that are not curves are skipped.
                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (curve == null)
                {
                    continue;
                }

                var p0 = new Point2(curve.StartPoint.X, curve.StartPoint.Y);
                var p1 = new Point2(curve.EndPoint.X, curve.EndPoint.Y);
                segments.Add((curve, p0, p1, GetCurveLengthSafe(curve)));
            }

            if (segments.Count == 0)
            {
                return new[] { startPoint, endPoint };
            }

            // Each point is assigned to the curve it lies closest to, measured without extending
            // the curves.
            var startIndex = FindNearestSegmentIndex(segments, startPoint);
            var endIndex = FindNearestSegmentIndex(segments, endPoint);
            if (startIndex < 0 || endIndex < 0)
            {
                return new[] { startPoint, endPoint };
            }

            // Curve ends up to 0.05 apart still count as connected.
            var chain = BuildSegmentChain(segments, startIndex, endIndex, 0.05);
            if (chain.Count == 0)
            {
                return new[] { startPoint, endPoint };
            }

            // The chain leaves the first curve at its drawn end: a first curve drawn towards startPoint is chained from endPoint instead, and the samples reversed.
            if (chain[chain.Count - 1] != endIndex && BuildSegmentChain(segments, endIndex, startIndex, 0.05).Last() == startIndex)
            {
                // The swapped call finds the same nearest curves in reverse, and the check above
                // already proved that its chain reaches its end, so the recursion is at most one
                // level deep. If neither direction connects, sampling continues with the partial
                // chain.
                return SampleCurveChainBetweenPoints(curveIds, endPoint, startPoint, tr, step).Reverse().ToArray();
            }

            var result = new List<Point2>();
            AddDistinct(result, startPoint);
            for (var chainPos = 0; chainPos < chain.Count; chainPos++)
            {
                var segment = segments[chain[chainPos]];
                var curve = segment.Curve;
                var length = segment.Length;
                // The direction is decided per curve by which end is nearer the last sample, so
                // curves drawn either way are walked from their connected end. The first curve
                // always counts as forward.
                var forward = chainPos == 0 || result[result.Count - 1].DistanceTo(segment.P0) <= result[result.Count - 1].DistanceTo(segment.P1);
                // The first curve starts at startPoint's projection, the last ends at endPoint's
                // projection, and curves in between are walked whole. In a single-curve chain both
                // rules apply, and a negative span walks the curve backwards.
                var fromDistance = chainPos == 0 ? GetDistanceOnCurve(curve, startPoint) : forward ? 0.0 : length;
                var toDistance = chainPos == chain.Count - 1 ? GetDistanceOnCurve(curve, endPoint) : forward ? length : 0.0;
                var span = toDistance - fromDistance;
                // For example, a 7.3-unit piece with a step of 1.0 gives 8 samples spaced 0.9125
                // apart.
                var stepCount = Math.Max(1, (int)Math.Ceiling(Math.Abs(span) / step));
                // Starts at i = 1 because the i = 0 point is the previous curve's end or
                // startPoint, which is already in the result.
                for (var i = 1; i <= stepCount; i++)
                {
                    var d = fromDistance + span * i / stepCount;
                    d = Math.Max(0, Math.Min(length, d));
                    var point = curve.GetPointAtDist(d);
                    AddDistinct(result, new Point2(point.X, point.Y));
                }
            }

            // If the chain stopped short of endPoint's curve, the last chained curve ends at
            // endPoint's projection onto it, and this adds a straight jump to endPoint.
            AddDistinct(result, endPoint);
            return result;
        }

        /// <summary>
        /// Measures perpendicular closeness to each curve, not distance to its ends. Ties keep the
        /// earlier curve because the comparison is strict.
        /// </summary>
        private static int FindNearestSegmentIndex(List<(Curve Curve, Point2 P0, Point2 P1, double Length)> segments, Point2 point)
        {
            var bestIndex = -1;
            var bestDistance = double.MaxValue;
            for (var i = 0; i < segments.Count; i++)
            {
                var closest = segments[i].Curve.GetClosestPointTo(new Point3d(point.X, point.Y, 0), false);
                var distance = point.DistanceTo(new Point2(closest.X, closest.Y));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// A greedy walk that leaves the start curve from its P1 end and, at each step, takes the
        /// unused curve whose nearer end is closest to the current open end, within tolerance. The
        /// list may stop before endIndex; callers tell by comparing its last entry with endIndex.
        /// </summary>
        private static IReadOnlyList<int> BuildSegmentChain(
            List<(Curve Curve, Point2 P0, Point2 P1, double Length)> segments,
            int startIndex,
            int endIndex,
            double tolerance)
        {
            if (startIndex == endIndex)
            {
                return new[] { startIndex };
            }

            var chain = new List<int>();
            var used = new HashSet<int>();
            chain.Add(startIndex);
            used.Add(startIndex);
            var currentIndex = startIndex;
            var currentEnd = segments[startIndex].P1;
            // The used set keeps each curve in the chain at most once, and the loop stops at the
            // break below when no unused neighbour connects.
            while (currentIndex != endIndex && chain.Count < segments.Count * 2)
            {
                var nextIndex = -1;
                var nextDistance = double.MaxValue;
                for (var i = 0; i < segments.Count; i++)
                {
                    if (used.Contains(i))
                    {
                        continue;
                    }

                    var candidate = segments[i];
                    var distance = Math.Min(candidate.P0.DistanceTo(currentEnd), candidate.P1.DistanceTo(currentEnd));
                    // A candidate may connect by either end, so neighbouring curves can be drawn
                    // in either direction.
                    if (distance < tolerance && distance < nextDistance)
                    {
                        nextDistance = distance;
                        nextIndex = i;
                    }
                }

                if (nextIndex < 0)
                {
                    break;
                }

                chain.Add(nextIndex);
                used.Add(nextIndex);
                currentIndex = nextIndex;
                // The next open end is the candidate's end farther from the joint: if its P0
                // touched, the walk continues from P1, otherwise from P0.
                currentEnd = segments[nextIndex].P0.DistanceTo(currentEnd) <= segments[nextIndex].P1.DistanceTo(currentEnd) ? segments[nextIndex].P1 : segments[nextIndex].P0;
                if (currentIndex == endIndex)
                {
                    break;
                }
            }

            return chain;
        }

        /// <summary>
        /// Returns 0, the curve's start, when the projection or parameter lookup throws, so that
        /// sample falls back to the curve's beginning.
        /// </summary>
        private static double GetDistanceOnCurve(Curve curve, Point2 point)
        {
            try
            {
                var p = curve.GetClosestPointTo(new Point3d(point.X, point.Y, 0), false);
                return curve.GetDistanceAtParameter(curve.GetParameterAtPoint(p));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Scores each curve by the sum of the distances from both points to their nearest points
        /// on it; the lowest score wins, and ties keep the earlier curve. A best score above 5.0
        /// drawing units counts as no match. Along-curve distances are measured at the projected
        /// points, not the inputs.
        /// </summary>
        private static (Curve Curve, double StartDistance, double EndDistance)? FindCurveContainingPoints(
            IReadOnlyList<ObjectId> curveIds,
            Point2 startPoint,
            Point2 endPoint,
            Transaction tr)
        {
            Curve best = null;
            var bestStart = 0.0;
            var bestEnd = 0.0;
            var bestError = double.MaxValue;
            foreach (var id in curveIds)
            {
                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (curve == null)
                {
                    continue;
                }

                try
                {
                    var startClosest = curve.GetClosestPointTo(new Point3d(startPoint.X, startPoint.Y, 0), false);
                    var endClosest = curve.GetClosestPointTo(new Point3d(endPoint.X, endPoint.Y, 0), false);
                    var error = startClosest.DistanceTo(new Point3d(startPoint.X, startPoint.Y, 0))
                                + endClosest.DistanceTo(new Point3d(endPoint.X, endPoint.Y, 0));
                    if (error >= bestError)
                    {
                        continue;
                    }

                    bestError = error;
                    best = curve;
                    bestStart = curve.GetDistanceAtParameter(curve.GetParameterAtPoint(startClosest));
                    bestEnd = curve.GetDistanceAtParameter(curve.GetParameterAtPoint(endClosest));
                }
                catch
                {
                    // Ignore invalid/zero-length edge curves.
                }
            }

            if (best == null || bestError > 5.0)
            {
                return null;
            }

            return (best, bestStart, bestEnd);
        }

        /// <summary>
        /// Compares only with the last point, so a point equal to an earlier, non-adjacent one is
        /// still added.
        /// </summary>
        private static void AddDistinct(List<Point2> points, Point2 point)
        {
            if (points.Count == 0 || points[points.Count - 1].DistanceTo(point) > 1e-6)
            {
                points.Add(point);
            }
        }

        /// <summary>
        /// Shoelace formula, with the last point wrapping to the first; a repeated closing point
        /// adds a zero term. The absolute value makes the result independent of winding direction.
        /// For example, (0,0), (2,0), (2,2), (0,2) sum to 0 + 4 + 4 + 0 = 8, giving an area of 4.
        /// An empty or single-point list gives 0.
        /// </summary>
        private static double CalculatePolygonArea(IReadOnlyList<Point2> points)
        {
            double sum = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }

            return Math.Abs(sum) / 2.0;
        }

        /// <summary>
        /// Picks a layout plan, builds the beam table rows, derives the widening lines and areas,
        /// draws the lines and, if enabled, exports everything. The plan chosen decides every later
        /// output.
        /// </summary>
        private static void RunDrawWidenedBridgeEdges(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            IReadOnlyList<ObjectId> spanLines,
            IReadOnlyList<ObjectId> centerCurves,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<SpanControlPair> spanControls,
            BlockTableRecord model,
            Transaction tr,
            BeamRunOptions options,
            List<string> logs)
        {
            var beamOptions = CreateBeamTableOptions(options);
            var wetJointOverrides = ReadWetJointOverrides(options, logs);
            // ToDictionary throws if two overrides share both a span index and a side.
            beamOptions.WetJointOverrides = wetJointOverrides.ToDictionary(
                x => (x.SpanIndex, x.IsStartSide));
            var cantileverCorrections = ReadCantileverCorrections(options, logs);
            BeamLayoutPlan plan;
            // When the correction workbook exists and has layout spans, its per-span beam layout
            // is used as the base plan.
            if (!string.IsNullOrWhiteSpace(options.CorrectionExcelPath)
                && File.Exists(options.CorrectionExcelPath))
            {
                var correctedSpans = BeamParameterWorkbookWriter.ReadBeamLayoutSpansWithDiagnostics(options.CorrectionExcelPath).Spans;
                if (correctedSpans.Count > 0)
                {
                    logs.Add("桥梁加宽边线：以修正Excel布梁sheet为底稿，来源 " + options.CorrectionExcelPath);
                    // The correction sheet already contains the per-span beam layout;
                    // use it directly instead of re-running automatic spacing.
                    plan = CreateCorrectedLayoutPlanFromWorkbook(
                        controls,
                        spanControls,
                        bridge,
                        correctedSpans,
                        beamOptions,
                        cantileverCorrections,
                        wetJointOverrides,
                        logs);
                }
                else
                {
                    // A correction file that exists but yields no spans falls back to the
                    // automatic plan, with the cantilever and wet joint inputs read above applied
                    // only to the spans they name.
                    logs.Add("桥梁加宽边线：未读取到修正Excel布梁sheet，改用当前图纸和面板参数自动布梁结果。");
                    plan = BeamSpanLayoutCalculator.CreatePlan(spanControls, bridge, beamOptions);
                    plan = ApplyCorrectionInputsToAutoLayout(controls, plan, beamOptions, cantileverCorrections, wetJointOverrides, logs);
                }
            }
            else
            {
                // Without a correction file the automatic plan is kept as it is, but the inputs
                // read above still feed the correction results and widening outputs below.
                logs.Add("桥梁加宽边线：按当前图纸和面板参数自动布梁后检查悬臂不足。");
                plan = BeamSpanLayoutCalculator.CreatePlan(spanControls, bridge, beamOptions);
            }
            // The correction results come from whichever plan was chosen, so they match the layout
            // that is drawn and exported.
            var autoCorrectionResults = CreateCorrectionResultsFromPlan(controls, plan, beamOptions, cantileverCorrections, wetJointOverrides, logs);
            LogBridgeUnits(logs, bridge);
            var rows = BuildBeamTableRows(
                alignment,
                bridge,
                leftEdges,
                rightEdges,
                spanLines,
                centerCurves,
                controls,
                options,
                beamOptions,
                tr,
                plan);
            // The widening lines and areas are stored on the plan before drawing, so the export
            // writes the same plan that was drawn.
            var widening = CreateWideningOutputs(bridge, controls, plan, cantileverCorrections, options, logs);
            plan.WidenedBridgeEdgeLines = widening.Lines;
            plan.WideningAreaRows = widening.Areas;

            var drawnLines = DrawWidenedBridgeEdgeLines(plan.WidenedBridgeEdgeLines, model, tr, options);
            logs.Add(string.Format("桥梁加宽边线输出：共{0}条，图层 {1}。 ", drawnLines, options.WidenedBridgeEdgeLayer));

            if (options.ExportExcel)
            {
                // The export names the correction workbook as its source when that file exists,
                // and the general Excel path otherwise.
                var correctionSourceForExport = !string.IsNullOrWhiteSpace(options.CorrectionExcelPath)
                    && File.Exists(options.CorrectionExcelPath)
                    ? options.CorrectionExcelPath
                    : options.ExcelPath;
                BeamParameterWorkbookWriter.Write(
                    options.ExportExcelPath,
                    bridge,
                    controls,
                    rows,
                    CreateBeamExportOptions(options),
                    plan,
                    correctionSourceForExport,
                    cantileverCorrections,
                    autoCorrectionResults);
                logs.Add("Excel布梁信息已输出，并包含桥梁加宽面积：" + options.ExportExcelPath);
            }
        }

        /// <summary>
        /// Rebuilds only the spans named by a cantilever adjustment or a wet joint override and
        /// keeps every other span from the automatic plan. A span whose rebuild fails also keeps
        /// its automatic layout.
        /// </summary>
        private static BeamLayoutPlan ApplyCorrectionInputsToAutoLayout(
            IReadOnlyList<SpanControlLine> controls,
            BeamLayoutPlan basePlan,
            BeamTableOptions options,
            IReadOnlyList<CantileverCorrectionInput> cantileverCorrections,
            IReadOnlyList<WetJointLimitOverride> wetJointOverrides,
            List<string> logs)
        {
            // ToArray copies, so the base plan's layout and note sequences are not changed in
            // place.
            var layouts = basePlan.SpanLayouts.ToArray();
            var notes = basePlan.Notes.ToArray();
            // Only the first correction for each span and side is kept; later duplicates are
            // ignored.
            var cantileverBySpan = cantileverCorrections
                .GroupBy(x => (x.SpanIndex, x.IsLeftSide))
                .ToDictionary(x => x.Key, x => x.First());

            // Wet joint overrides only add span indexes here; this method does not read their
            // values.
            var spanIndexes = new HashSet<int>(
                cantileverCorrections.Where(x => x.StartAdjustment.HasValue || x.EndAdjustment.HasValue).Select(x => x.SpanIndex)
                .Concat(wetJointOverrides.Select(x => x.SpanIndex)));

            var rebuiltCount = 0;
            foreach (var spanIndex in spanIndexes.OrderBy(x => x))
            {
                // Skips indexes outside the layouts and any span without a control line at
                // spanIndex + 1.
                if (spanIndex < 0 || spanIndex >= layouts.Length || spanIndex + 1 >= controls.Count)
                {
                    continue;
                }

                var layout = layouts[spanIndex];
                if (layout == null || layout.StartOffsets.Count == 0 || layout.EndOffsets.Count == 0)
                {
                    logs.Add(string.Format("按修正表重新布梁第{0}孔原自动布梁结果为空，无法局部应用修正。", spanIndex + 1));
                    continue;
                }

                CantileverCorrectionInput leftCorrection;
                // A side with no correction leaves its variable null, so its adjustments are
                // passed as null.
                cantileverBySpan.TryGetValue((spanIndex, true), out leftCorrection);
                CantileverCorrectionInput rightCorrection;
                cantileverBySpan.TryGetValue((spanIndex, false), out rightCorrection);

                var pair = GetSpanControlPair(basePlan, controls, spanIndex);
                // Each end's first and last beam offsets bound its side input.
                var start = CreateCorrectionSideInput(pair.Start, layout.StartOffsets.First(), layout.StartOffsets.Last(), leftCorrection?.StartAdjustment, rightCorrection?.StartAdjustment);
                var end = CreateCorrectionSideInput(pair.End, layout.EndOffsets.First(), layout.EndOffsets.Last(), leftCorrection?.EndAdjustment, rightCorrection?.EndAdjustment);
                string tableNote;
                var rebuilt = CreateCorrectedSpanLayout(
                    pair.Start,
                    pair.End,
                    start,
                    end,
                    options,
                    spanIndex,
                    false,
                    out tableNote);

                if (rebuilt == null)
                {
                    logs.Add(string.Format("按修正表重新布梁第{0}孔局部重算失败，已保留全桥自动布梁结果。 ", spanIndex + 1));
                    continue;
                }

                layouts[spanIndex] = rebuilt;
                notes[spanIndex] = tableNote;
                rebuiltCount++;
            }

            // The first count includes indexes skipped above as out of range or empty, so it can
            // be larger than the number of spans attempted.
            logs.Add(string.Format("按修正表重新布梁局部修正：全桥自动布梁为底稿，K/L或G/H涉及{0}孔，成功局部重排{1}孔；未涉及孔保持全桥自动布梁结果。 ", spanIndexes.Count, rebuiltCount));

            // Properties not set here, including the widening area rows, keep their defaults; the
            // caller assigns the widening outputs afterwards.
            return new BeamLayoutPlan
            {
                SpanLayouts = layouts,
                SpanStructureTypes = basePlan.SpanStructureTypes,
                Notes = notes,
                SpanControls = basePlan.SpanControls,
                WidenedBridgeEdgeLines = basePlan.WidenedBridgeEdgeLines,
            };
        }
    }
}
