/*
 * Turns bridge span data and beam layouts into AutoCAD geometry for beams, wet joints, cantilever
 * measures and widened bridge edges, plus the numbers behind them. Control lines are sampled at
 * stations across each span. The widening methods compare each span side's edge-beam cantilever
 * with a minimum and collect edge lines, area rows and log text in caller-owned lists. The drawing
 * methods add entities through the caller's Transaction into the given model-space record.
 * DrawCalculatedBeamLines also writes layout results back into the BeamTableRow objects, and
 * DrawWetJointLines later reads the IsValid flag set there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace AutoBeam.Cad
{
    public static partial class BeamCadService
    {
        /// <summary>
        /// Negative cantilevers keep their sign only when NegativeCantileverWhenOutside is on;
        /// otherwise -0.4 becomes 0.4, while positive values pass unchanged either way.
        /// </summary>
        private static double FormatSignedCantilever(double value, BeamRunOptions options)
        {
            return value < 0.0 && !options.NegativeCantileverWhenOutside
                ? Math.Abs(value)
                : value;
        }

        /// <summary>
        /// The spans are laid end to end and centred on bridge.CenterStation, and rowIndex picks
        /// one of them. With spans 20, 30, 20 and centre 1000, the total is 70, so the first span
        /// starts at 965. Row 1 then gives 985 to 1015. A row index past either end is clamped, so
        /// row 5 gives the last span, 1015 to 1035. With no spans, a zero-length range at the
        /// centre is returned.
        /// </summary>
        private static (double Start, double End) GetSpanStationRange(BridgeInfo bridge, int rowIndex)
        {
            double[] spans = bridge.Spans.ToArray();
            if (spans.Length == 0)
            {
                return (bridge.CenterStation, bridge.CenterStation);
            }

            // Clamping means an out-of-range row silently reuses the first or last span instead of
            // throwing.
            int safeIndex = Math.Max(0, Math.Min(rowIndex, spans.Length - 1));
            double start = bridge.CenterStation - spans.Sum() / 2.0;
            for (int i = 0; i < safeIndex; i++)
            {
                start += spans[i];
            }

            return (start, start + spans[safeIndex]);
        }

        /// <summary>
        /// Places count control lines evenly from the span's start station to its end station, both
        /// ends included. A count of 3 samples start, middle and end. A count of 1 samples only the
        /// start, because the divisor is kept at least 1, and a count of 0 returns an empty list.
        /// </summary>
        private static IReadOnlyList<SpanControlLine> CreateSpanSampleControls(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            BeamTableRow row,
            int count,
            Transaction tr)
        {
            (double start, double end) = GetSpanStationRange(bridge, row.Index);
            var controls = new List<SpanControlLine>();
            for (int i = 0; i < count; i++)
            {
                // i / Math.Max(1, count - 1) runs from 0 to 1, so the last sample lands exactly on
                // the end station.
                double station = start + (end - start) * i / Math.Max(1, count - 1);
                controls.Add(CreateCadControlLine(alignment, bridge, leftEdges, rightEdges, station, i, 300.0, tr));
            }

            return controls;
        }

        /// <summary>
        /// Asks for one more station than there are divisions, so a division count of 4 gives 5
        /// control lines. A count of 0 or less is treated as 1 division, giving the two span ends.
        /// </summary>
        private static IReadOnlyList<SpanControlLine> CreateCantileverControls(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            BeamTableRow row,
            BeamRunOptions options,
            Transaction tr)
        {
            return CreateSpanSampleControls(
                alignment,
                bridge,
                leftEdges,
                rightEdges,
                row,
                Math.Max(1, options.CantileverDivisionCount) + 1,
                tr);
        }

        /// <summary>
        /// Returns the centreline offset of each joint between adjacent beams, measured across the
        /// row from its centre. Invalid rows and rows with fewer than two beams have no joints and
        /// give an empty list.
        /// </summary>
        private static IReadOnlyList<double> CreateWetJointOffsets(BeamTableRow row, BeamTableOptions options)
        {
            if (!row.IsValid || row.BeamCount <= 1)
            {
                return Array.Empty<double>();
            }

            var offsets = new List<double>();
            // Starts at the left edge of the total width, that is beam body plus all joints. With
            // body 6.0, joint 0.5 and 3 beams, start is -3.5.
            double start = -(row.BeamBodyWidth + row.WetJointWidth * (row.BeamCount - 1)) / 2.0;
            for (int joint = 0; joint < row.BeamCount - 1; joint++)
            {
                // The first joint sits after the edge beam, so it uses the edge beam's outer plus
                // inner half widths. Later joints sit after a middle beam, which spans twice its
                // half width.
                double orderWidth = joint == 0
                    ? options.EdgeBeamOuterHalfWidth + options.EdgeBeamInnerHalfWidth
                    : options.MiddleBeamHalfWidth * 2.0;
                start += orderWidth;
                // With edge halves 1.0 + 0.75 and start -3.5, the first joint starts at -1.75 and
                // its centre is -1.5. Start then moves past the joint to -1.25.
                offsets.Add(start + row.WetJointWidth / 2.0);
                start += row.WetJointWidth;
            }

            return offsets;
        }

        /// <summary>
        /// Checks the left and then the right side of every span with a usable layout, and returns
        /// the collected widened edge lines and area rows. Logs go into the caller's list.
        /// </summary>
        private static WideningOutput CreateWideningOutputs(
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            BeamLayoutPlan layoutPlan,
            IReadOnlyList<CantileverCorrectionInput> corrections,
            BeamRunOptions options,
            List<string> logs)
        {
            var lines = new List<WidenedBridgeEdgeLine>();
            var areas = new List<BridgeWideningAreaRow>();
            // Only the first correction for each span and side pair is kept. Later duplicates are
            // ignored instead of causing a key clash.
            Dictionary<(int SpanIndex, bool IsLeft), CantileverCorrectionInput> correctionMap = corrections
                .GroupBy(x => (x.SpanIndex, x.IsLeftSide))
                .ToDictionary(x => x.Key, x => x.First());

            for (int spanIndex = 0; spanIndex < layoutPlan.SpanLayouts.Count; spanIndex++)
            {
                BeamSpanLayout layout = layoutPlan.SpanLayouts[spanIndex];
                // Spans without a layout or without beams produce no area row and no line on
                // either side.
                if (layout == null || layout.BeamCount < 1)
                {
                    continue;
                }

                SpanControlPair controlsForSpan = GetSpanControlPair(layoutPlan, controls, spanIndex);
                SpanControlLine start = controlsForSpan.Start;
                SpanControlLine end = controlsForSpan.End;

                AddWideningSide(
                    bridge,
                    start,
                    end,
                    layout,
                    spanIndex,
                    BridgeEdgeSide.Left,
                    correctionMap,
                    options,
                    lines,
                    areas,
                    logs);

                AddWideningSide(
                    bridge,
                    start,
                    end,
                    layout,
                    spanIndex,
                    BridgeEdgeSide.Right,
                    correctionMap,
                    options,
                    lines,
                    areas,
                    logs);
            }

            // Also true when no area rows were made at all, so the "no side below the minimum
            // cantilever" message is logged in that case too.
            if (areas.All(x => x.StartWidenAmount <= 1e-9 && x.EndWidenAmount <= 1e-9))
            {
                logs.Add(string.Format(
                    "桥梁加宽边线：未发现小于控制最小悬臂 {0:F3}m 的孔侧。 ",
                    options.StandardBeamMinCantilever));
            }

            return new WideningOutput(lines, areas);
        }

        /// <summary>
        /// Works out the cantilever at both ends of one side of one span and the widening needed to
        /// reach the minimum. It always records an area row once a positive minimum applies, and it
        /// adds a widened edge line and a detail log only when some widening is needed.
        /// </summary>
        private static void AddWideningSide(
            BridgeInfo bridge,
            SpanControlLine start,
            SpanControlLine end,
            BeamSpanLayout layout,
            int spanIndex,
            BridgeEdgeSide side,
            IReadOnlyDictionary<(int SpanIndex, bool IsLeft), CantileverCorrectionInput> correctionMap,
            BeamRunOptions options,
            List<WidenedBridgeEdgeLine> lines,
            List<BridgeWideningAreaRow> areas,
            List<string> logs)
        {
            bool isLeft = side == BridgeEdgeSide.Left;
            correctionMap.TryGetValue((spanIndex, isLeft), out CantileverCorrectionInput correction);
            // A correction whose MinCantilever is null falls back to the standard minimum.
            // Negative minimums are clamped to 0.
            double configuredMin = Math.Max(0.0, correction?.MinCantilever ?? options.StandardBeamMinCantilever);
            // A zero minimum means nothing can be short, so the side gets no area row at all.
            if (configuredMin <= 1e-9)
            {
                return;
            }

            // The left side uses the outermost beam at the start of the offset list and the right
            // side uses the last one. This assumes both offset lists are non-empty, which the
            // BeamCount >= 1 check in the caller relies on.
            double startOffset = isLeft ? layout.StartOffsets.First() : layout.StartOffsets.Last();
            double endOffset = isLeft ? layout.EndOffsets.First() : layout.EndOffsets.Last();
            // The left offset is added and the right offset is subtracted. With LeftWidth 6.0 and
            // a first offset of -5.2, the left cantilever is 0.8. With a minimum of 1.0,
            // startWiden is 0.2.
            double startCantilever = isLeft
                ? start.LeftWidth + startOffset
                : start.RightWidth - startOffset;
            double endCantilever = isLeft
                ? end.LeftWidth + endOffset
                : end.RightWidth - endOffset;
            double startWiden = Math.Max(0.0, configuredMin - startCantilever);
            double endWiden = Math.Max(0.0, configuredMin - endCantilever);
            Point2 startBeamPoint = start.Center + start.Direction * BeamSpanLayoutCalculator.ToControlOffset(startOffset, start);
            Point2 endBeamPoint = end.Center + end.Direction * BeamSpanLayoutCalculator.ToControlOffset(endOffset, end);
            Point2? startEdge = isLeft ? start.LeftPoint : start.RightPoint;
            Point2? endEdge = isLeft ? end.LeftPoint : end.RightPoint;
            Vector2 startOutward = GetControlOutwardDirection(start, isLeft);
            Vector2 endOutward = GetControlOutwardDirection(end, isLeft);
            Point2 startTarget = WideningEndpointGeometry.Compute(startEdge, startBeamPoint, startOutward, startCantilever, startWiden);
            Point2 endTarget = WideningEndpointGeometry.Compute(endEdge, endBeamPoint, endOutward, endCantilever, endWiden);
            double spanLength = startBeamPoint.DistanceTo(endBeamPoint);
            // Both areas are trapezoids over the distance between the two beam points, and
            // negative cantilevers count as zero bridge area. Widening of 0.2 at the start and 0
            // at the end over 30 m gives 3.0 m².
            double bridgeArea = (Math.Max(0.0, startCantilever) + Math.Max(0.0, endCantilever)) / 2.0 * spanLength;
            double wideningArea = (startWiden + endWiden) / 2.0 * spanLength;
            string sideName = isLeft ? "左侧" : "右侧";
            // The note says whether the minimum came from the correction input or from the
            // standard setting. The no-widening suffix is appended so the area row still explains
            // itself.
            string source = correction?.MinCantilever.HasValue == true
                ? "按悬臂修正G列最小悬臂控制"
                : "按面板标准布梁最小悬臂控制";
            if (startWiden <= 1e-9 && endWiden <= 1e-9)
            {
                source += "，本侧无加宽";
            }
            areas.Add(new BridgeWideningAreaRow
            {
                SpanIndex = spanIndex,
                Side = side,
                StartCantilever = startCantilever,
                EndCantilever = endCantilever,
                TargetCantilever = configuredMin,
                StartWidenAmount = startWiden,
                EndWidenAmount = endWiden,
                SpanLength = spanLength,
                BridgeArea = bridgeArea,
                WideningArea = wideningArea,
                Note = source
            });

            if (startWiden <= 1e-9 && endWiden <= 1e-9)
            {
                return;
            }

            // The widened line runs through both target points. It is then re-cut where it crosses
            // each end's control line, so it ends exactly on the span lines. Where the lines are
            // parallel, the raw target is kept instead.
            Vector2 direction = (endTarget - startTarget).Normalize();
            Point2? intersectionOnStart = FindLineIntersection(startTarget, direction, start.Center, start.Direction);
            Point2? intersectionOnEnd = FindLineIntersection(startTarget, direction, end.Center, end.Direction);
            Point2 lineStart = intersectionOnStart ?? startTarget;
            Point2 lineEnd = intersectionOnEnd ?? endTarget;
            // A degenerate line is dropped, but its area row has already been recorded.
            if (lineStart.DistanceTo(lineEnd) <= 1e-6)
            {
                return;
            }

            lines.Add(new WidenedBridgeEdgeLine
            {
                SpanIndex = spanIndex,
                Side = side,
                Start = lineStart,
                End = lineEnd,
                StartWidenAmount = startWiden,
                EndWidenAmount = endWiden,
                StartSpanExtension = startWiden > 1e-9 && startEdge.HasValue && intersectionOnStart.HasValue ? startEdge : null,
                StartSpanTip = startWiden > 1e-9 && startEdge.HasValue && intersectionOnStart.HasValue ? intersectionOnStart : null,
                EndSpanExtension = endWiden > 1e-9 && endEdge.HasValue && intersectionOnEnd.HasValue ? endEdge : null,
                EndSpanTip = endWiden > 1e-9 && endEdge.HasValue && intersectionOnEnd.HasValue ? intersectionOnEnd : null
            });
            // The span number is shown 1-based in the log, while SpanIndex in the rows stays
            // 0-based.
            logs.Add(string.Format(
                "第{0}孔 {1} 悬臂不足：起点{2:F3}m、终点{3:F3}m，控制{4:F3}m，起点加宽{5:F3}m、终点加宽{6:F3}m，加宽线按当前边梁梁位平行偏移，与跨径线延伸线相交，加宽面积{7:F3}㎡。{8}",
                spanIndex + 1,
                sideName,
                startCantilever,
                endCantilever,
                configuredMin,
                startWiden,
                endWiden,
                wideningArea,
                source));
        }

        /// <summary>
        /// Intersects two infinite lines, each given by a point and a direction, and returns the
        /// point on line A. Nearly parallel lines return null. For a=(0,0) with direction (1,0),
        /// and b=(5,-1) with direction (0,1), the cross products give t=5, so the result is (5,0).
        /// </summary>
        private static Point2? FindLineIntersection(Point2 a, Vector2 dirA, Point2 b, Vector2 dirB)
        {
            Vector2 da = dirA.Normalize();
            Vector2 db = dirB.Normalize();
            double cross = da.Cross(db);
            if (Math.Abs(cross) < 1e-9)
            {
                return null;
            }

            double t = (b - a).Cross(db) / cross;
            return a + da * t;
        }

        /// <summary>
        /// WidthDirection is treated as pointing to the right side, so the left side's outward
        /// direction is its negation.
        /// </summary>
        private static Vector2 GetControlOutwardDirection(SpanControlLine control, bool isLeft)
        {
            Vector2 right = control.WidthDirection.Normalize();
            return isLeft ? right * -1.0 : right;
        }

        /// <summary>
        /// Draws each widened edge line and any start or end extension on the widened edge layer.
        /// It returns the number of line entities added, which is 1 to 3 per input line.
        /// </summary>
        private static int DrawWidenedBridgeEdgeLines(
            IReadOnlyList<WidenedBridgeEdgeLine> lines,
            BlockTableRecord model,
            Transaction tr,
            BeamRunOptions options)
        {
            int count = 0;
            foreach (WidenedBridgeEdgeLine line in lines)
            {
                DrawLine(line.Start, line.End, options.WidenedBridgeEdgeLayer, model, tr, 3);
                count++;
                if (line.StartSpanExtension.HasValue && line.StartSpanTip.HasValue)
                {
                    DrawLine(line.StartSpanExtension.Value, line.StartSpanTip.Value, options.WidenedBridgeEdgeLayer, model, tr, 3);
                    count++;
                }

                if (line.EndSpanExtension.HasValue && line.EndSpanTip.HasValue)
                {
                    DrawLine(line.EndSpanExtension.Value, line.EndSpanTip.Value, options.WidenedBridgeEdgeLayer, model, tr, 3);
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Writes layout results into each row and then draws every beam piece with a "span-piece"
        /// label on one side and an optional length label on the other. This mutates the rows that
        /// later steps read, including IsValid.
        /// </summary>
        private static void DrawCalculatedBeamLines(
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamLayoutPlan layoutPlan,
            BlockTableRecord model,
            Transaction tr,
            BeamRunOptions options)
        {
            foreach (BeamTableRow row in rows)
            {
                if (row.Index < 0)
                {
                    continue;
                }

                SpanControlPair controlsForSpan = GetSpanControlPair(layoutPlan, controls, row.Index);
                SpanControlLine start = controlsForSpan.Start;
                SpanControlLine end = controlsForSpan.End;
                BeamSpanLayout layout = row.Index < layoutPlan.SpanLayouts.Count
                    ? layoutPlan.SpanLayouts[row.Index]
                    : null;
                // A span without a layout is marked invalid, which later makes DrawWetJointLines
                // skip it. Its note comes from the plan's notes when one exists for that index,
                // and from a fixed wet-joint-limit message otherwise.
                if (layout == null)
                {
                    row.IsValid = false;
                    row.Note = row.Index < layoutPlan.Notes.Count ? layoutPlan.Notes[row.Index] : "湿接缝超限";
                    continue;
                }

                row.IsValid = true;
                row.BeamCount = layout.BeamCount;
                // The row's single wet joint width is the average of the two end values, and the
                // per-end values are stored separately.
                row.WetJointWidth = (layout.StartWetJoint + layout.EndWetJoint) / 2.0;
                row.StartWetJointWidth = layout.StartWetJoint;
                row.EndWetJointWidth = layout.EndWetJoint;
                row.LeftEdgeOuterWidth = layout.LeftOuterWidth;
                row.RightEdgeOuterWidth = layout.RightOuterWidth;
                row.LeftCantileverAdjusted = layout.LeftAdjustment;
                row.RightCantileverAdjusted = layout.RightAdjustment;
                row.CantileverAdjustedSide = layout.AdjustmentSide;
                row.AdjustmentNote = layout.AdjustmentNote;
                row.Note = CreateBeamRowNote(layout, string.Empty);
                foreach (BeamPieceLine piece in BeamSpanLayoutCalculator.CreatePieceLines(start, end, layout))
                {
                    Point2 pieceStart = piece.Start;
                    Point2 pieceEnd = piece.End;
                    DrawLine(pieceStart, pieceEnd, options.BeamOutputLayer, model, tr, null);
                    Point2 center = new Point2((pieceStart.X + pieceEnd.X) / 2.0, (pieceStart.Y + pieceEnd.Y) / 2.0);
                    Vector2 pieceDirection = (pieceEnd - pieceStart).Normalize();
                    double rotation = Math.Atan2(pieceDirection.Y, pieceDirection.X);
                    Vector2 offsetDirection = pieceDirection.Rotate(Math.PI / 2.0).Normalize();
                    // The label gap has a floor of 0.25, so a text height of 0.5 gives 0.25 rather
                    // than 0.175, and a height of 1.0 gives 0.35.
                    double labelGap = Math.Max(options.BeamTextHeight * 0.35, 0.25);
                    DrawText(
                        string.Format("{0}-{1}", row.Index + 1, piece.Index),
                        center + offsetDirection * labelGap,
                        options.BeamTextHeight,
                        options.BeamOutputLayer,
                        model,
                        tr,
                        rotation,
                        options);

                    if (options.DrawBeamLengthText)
                    {
                        // The length label mirrors the name label across the piece, on the
                        // opposite side of the line.
                        Point2 lengthPoint = center + offsetDirection * -labelGap;
                        DrawLabel(
                            "L=" + FormatCadLength(piece.Length),
                            lengthPoint,
                            options.BeamTextHeight,
                            options.BeamOutputLayer,
                            model,
                            tr,
                            rotation,
                            options);
                    }
                }
            }
        }

        /// <summary>
        /// Draws one line per joint between adjacent beams for every valid row. Each joint line
        /// runs midway between neighbouring beam offsets at both span ends. The controls are taken
        /// at index and index+1 directly, and the layout is rebuilt with
        /// BeamSpanLayoutCalculator.Create from the table options rather than read from a layout
        /// plan.
        /// </summary>
        private static void DrawWetJointLines(
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BlockTableRecord model,
            Transaction tr,
            BeamRunOptions options)
        {
            BeamTableOptions tableOptions = CreateBeamTableOptions(options);
            foreach (BeamTableRow row in rows.Where(x => x.IsValid))
            {
                // The span needs a control line after it, so the last control index cannot start a
                // span.
                if (row.Index < 0 || row.Index + 1 >= controls.Count)
                {
                    continue;
                }

                SpanControlLine start = controls[row.Index];
                SpanControlLine end = controls[row.Index + 1];
                BeamSpanLayout layout = BeamSpanLayoutCalculator.Create(start, end, tableOptions);
                if (layout == null)
                {
                    continue;
                }

                // n beams give n-1 joints. A joint offset averages the offsets of the beams on
                // either side of it.
                for (int joint = 0; joint < layout.BeamCount - 1; joint++)
                {
                    double startJointOffset = (layout.StartOffsets[joint] + layout.StartOffsets[joint + 1]) / 2.0;
                    double endJointOffset = (layout.EndOffsets[joint] + layout.EndOffsets[joint + 1]) / 2.0;
                    DrawLine(
                        start.Center + start.Direction * BeamSpanLayoutCalculator.ToControlOffset(startJointOffset, start),
                        end.Center + end.Direction * BeamSpanLayoutCalculator.ToControlOffset(endJointOffset, end),
                        options.WetJointLayer,
                        model,
                        tr,
                        null);
                }
            }
        }

        /// <summary>
        /// For each span with edge points on both control lines, draws cantilever measure lines
        /// from the first beam piece to the left edge and from the last piece to the right edge. It
        /// samples divisions+1 evenly spaced positions. The return value is the total number of
        /// measures actually drawn.
        /// </summary>
        private static int DrawCantileverControlLines(
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamLayoutPlan layoutPlan,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            IReadOnlyList<ObjectId> preferredEdges,
            BlockTableRecord model,
            Transaction tr,
            BeamRunOptions options)
        {
            int count = 0;
            foreach (BeamTableRow row in rows)
            {
                if (row.Index < 0)
                {
                    continue;
                }

                SpanControlPair controlsForSpan = GetSpanControlPair(layoutPlan, controls, row.Index);
                if (!controlsForSpan.Start.LeftPoint.HasValue
                    || !controlsForSpan.Start.RightPoint.HasValue
                    || !controlsForSpan.End.LeftPoint.HasValue
                    || !controlsForSpan.End.RightPoint.HasValue)
                {
                    continue;
                }

                SpanControlLine start = controlsForSpan.Start;
                SpanControlLine end = controlsForSpan.End;
                BeamSpanLayout layout = row.Index < layoutPlan.SpanLayouts.Count
                    ? layoutPlan.SpanLayouts[row.Index]
                    : null;
                IReadOnlyList<BeamPieceLine> pieces = layout != null
                    ? BeamSpanLayoutCalculator.CreatePieceLines(start, end, layout)
                    : Array.Empty<BeamPieceLine>();
                BeamPieceLine firstPiece = pieces.FirstOrDefault();
                BeamPieceLine lastPiece = pieces.LastOrDefault();
                // Both of these are null only when there are no pieces, either because there is no
                // layout or because the layout made none.
                if (firstPiece == null || lastPiece == null)
                {
                    continue;
                }

                int divisions = Math.Max(1, options.CantileverDivisionCount);
                // With 4 divisions, t takes 0, 0.25, 0.5, 0.75 and 1, and labels are numbered from
                // 1 to 5 on each side.
                for (int i = 0; i <= divisions; i++)
                {
                    double t = (double)i / divisions;
                    count += DrawCantileverMeasure(
                        firstPiece,
                        t,
                        start.LeftPoint,
                        end.LeftPoint,
                        start.RightPoint,
                        end.RightPoint,
                        leftEdges,
                        preferredEdges,
                        string.Format("左Xb{0}", i + 1),
                        model,
                        tr,
                        options);
                    // For the right side, the right edge points become the measured edge and the
                    // left points become the opposite edge, which is the reverse of the call
                    // above.
                    count += DrawCantileverMeasure(
                        lastPiece,
                        t,
                        start.RightPoint,
                        end.RightPoint,
                        start.LeftPoint,
                        end.LeftPoint,
                        rightEdges,
                        preferredEdges,
                        string.Format("右Xb{0}", i + 1),
                        model,
                        tr,
                        options);
                }
            }

            return count;
        }

        /// <summary>
        /// Measures from the point at fraction t along the beam piece to the road edge, then draws
        /// the measure line and an optional label at its midpoint, rotated along the outward
        /// direction. It returns 1 if it drew something, or 0 if the measured length is zero.
        /// </summary>
        private static int DrawCantileverMeasure(
            BeamPieceLine piece,
            double t,
            Point2? startEdgePoint,
            Point2? endEdgePoint,
            Point2? startOppositeEdgePoint,
            Point2? endOppositeEdgePoint,
            IReadOnlyList<ObjectId> edgeIds,
            IReadOnlyList<ObjectId> preferredEdgeIds,
            string label,
            BlockTableRecord model,
            Transaction tr,
            BeamRunOptions options)
        {
            Point2 beamPoint = Lerp(piece.Start, piece.End, t);
            // Without both edge points, the guide falls back to the beam point itself. Without the
            // opposite edge points, the opposite guide falls back to the edge guide, which makes
            // the between-edges test report inside.
            Point2 edgeGuide = startEdgePoint.HasValue && endEdgePoint.HasValue
                ? Lerp(startEdgePoint.Value, endEdgePoint.Value, t)
                : beamPoint;
            Point2 oppositeEdgeGuide = startOppositeEdgePoint.HasValue && endOppositeEdgePoint.HasValue
                ? Lerp(startOppositeEdgePoint.Value, endOppositeEdgePoint.Value, t)
                : edgeGuide;
            Vector2 outwardDirection = SelectOutwardNormal(piece, beamPoint, edgeGuide);
            double length = MeasureSignedCantileverLength(
                beamPoint,
                outwardDirection,
                edgeGuide,
                oppositeEdgeGuide,
                edgeIds,
                preferredEdgeIds,
                tr,
                options.NegativeCantileverWhenOutside,
                out Point2 measuredEdgePoint);
            if (Math.Abs(length) < 1e-9)
            {
                return 0;
            }

            DrawLine(beamPoint, measuredEdgePoint, options.CantileverControlLayer, model, tr, null);
            if (options.DrawCantileverLengthText)
            {
                Point2 labelPoint = new Point2((beamPoint.X + measuredEdgePoint.X) / 2.0, (beamPoint.Y + measuredEdgePoint.Y) / 2.0);
                DrawLabel(
                    label + "=" + FormatCadLength(length),
                    labelPoint,
                    options.BeamTextHeight,
                    options.CantileverControlLayer,
                    model,
                    tr,
                    Math.Atan2(outwardDirection.Y, outwardDirection.X),
                    options);
            }

            return 1;
        }

        /// <summary>
        /// Searches for the edge in a fixed order: preferred edges forward, side edges forward,
        /// side edges backward, and finally the interpolated guide point. The first hit wins. The
        /// length is the absolute projection onto the outward direction. It turns negative only
        /// when negativeWhenOutside is set and the beam point is not between the found edge and the
        /// opposite edge.
        /// </summary>
        private static double MeasureSignedCantileverLength(
            Point2 beamPoint,
            Vector2 outwardDirection,
            Point2 edgeGuide,
            Point2 oppositeEdgeGuide,
            IReadOnlyList<ObjectId> edgeIds,
            IReadOnlyList<ObjectId> preferredEdgeIds,
            Transaction tr,
            bool negativeWhenOutside,
            out Point2 measuredEdgePoint)
        {
            if (preferredEdgeIds.Count > 0)
            {
                Point2? preferredForward = FindCadIntersection(
                    beamPoint,
                    outwardDirection,
                    preferredEdgeIds,
                    80.0,
                    tr);
                if (preferredForward.HasValue)
                {
                    measuredEdgePoint = preferredForward.Value;
                    double measured = Math.Abs((preferredForward.Value - beamPoint).Dot(outwardDirection));
                    return negativeWhenOutside
                        && !IsPointBetweenRoadEdges(beamPoint, preferredForward.Value, oppositeEdgeGuide)
                        ? -measured
                        : measured;
                }
            }

            Point2? forward = FindCadIntersection(beamPoint, outwardDirection, edgeIds, 80.0, tr);
            if (forward.HasValue)
            {
                measuredEdgePoint = forward.Value;
                double measured = Math.Abs((forward.Value - beamPoint).Dot(outwardDirection));
                return negativeWhenOutside
                    && !IsPointBetweenRoadEdges(beamPoint, forward.Value, oppositeEdgeGuide)
                    ? -measured
                    : measured;
            }

            // A backward hit means the edge lies behind the beam along the outward direction. The
            // projection is still taken absolute, and the sign comes only from the between-edges
            // test.
            Point2? backward = FindCadIntersection(beamPoint, outwardDirection * -1.0, edgeIds, 80.0, tr);
            if (backward.HasValue)
            {
                measuredEdgePoint = backward.Value;
                double measured = Math.Abs((backward.Value - beamPoint).Dot(outwardDirection));
                return negativeWhenOutside
                    && !IsPointBetweenRoadEdges(beamPoint, backward.Value, oppositeEdgeGuide)
                    ? -measured
                    : measured;
            }

            // When no CAD curve is hit, the interpolated guide point stands in for the edge.
            measuredEdgePoint = edgeGuide;
            double guideLength = Math.Abs((edgeGuide - beamPoint).Dot(outwardDirection));
            return negativeWhenOutside
                && !IsPointBetweenRoadEdges(beamPoint, edgeGuide, oppositeEdgeGuide)
                    ? -guideLength
                    : guideLength;
        }

        /// <summary>
        /// Projects the point onto the segment from the edge to the opposite edge and reports
        /// whether it falls within it, with a small tolerance. With an edge at (0,0), an opposite
        /// edge at (10,0) and a point at (-1,0), the projection is -0.1, so the result is false.
        /// When the two edges coincide, the result is true.
        /// </summary>
        private static bool IsPointBetweenRoadEdges(Point2 point, Point2 edgePoint, Point2 oppositeEdgePoint)
        {
            Vector2 edgeToOpposite = oppositeEdgePoint - edgePoint;
            Vector2 edgeToPoint = point - edgePoint;
            double lengthSquared = edgeToOpposite.Dot(edgeToOpposite);
            if (lengthSquared < 1e-9)
            {
                return true;
            }

            double projection = edgeToPoint.Dot(edgeToOpposite) / lengthSquared;
            return projection >= -0.000001 && projection <= 1.000001;
        }

        /// <summary>
        /// Picks whichever perpendicular of the piece points more towards the edge guide. Ties,
        /// including a guide equal to the beam point, choose the left perpendicular.
        /// </summary>
        private static Vector2 SelectOutwardNormal(BeamPieceLine piece, Point2 beamPoint, Point2 edgeGuide)
        {
            Vector2 pieceDirection = (piece.End - piece.Start).Normalize();
            Vector2 left = pieceDirection.Rotate(Math.PI / 2.0).Normalize();
            Vector2 right = pieceDirection.Rotate(-Math.PI / 2.0).Normalize();
            Vector2 guide = edgeGuide - beamPoint;
            return guide.Dot(left) >= guide.Dot(right) ? left : right;
        }

        /// <summary>
        /// Rounds to three decimals with midpoints away from zero and formats with invariant
        /// culture, so 12.3 becomes "12.300" whatever the CAD locale.
        /// </summary>
        public static string FormatCadLength(double meters)
        {
            return Math.Round(meters, 3, MidpointRounding.AwayFromZero).ToString("F3", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies the subset of run settings that the export needs. The wet joint preference
        /// becomes text through FormatWetJointPreference.
        /// </summary>
        private static BeamExportOptions CreateBeamExportOptions(BeamRunOptions options)
        {
            return new BeamExportOptions
            {
                EdgeBeamOuterHalfWidth = options.EdgeBeamOuterHalfWidth,
                LeftEdgeBeamOuterWidth = options.LeftEdgeBeamOuterWidth,
                RightEdgeBeamOuterWidth = options.RightEdgeBeamOuterWidth,
                EdgeBeamInnerHalfWidth = options.EdgeBeamInnerHalfWidth,
                MiddleBeamHalfWidth = options.MiddleBeamHalfWidth,
                WetJointMin = options.WetJointMin,
                WetJointMax = options.WetJointMax,
                CantileverDivisionCount = options.CantileverDivisionCount,
                WetJointPreference = FormatWetJointPreference(options.WetJointPreference),
                WriteReviewColumnContent = options.WriteReviewColumnContent
            };
        }

        /// <summary>
        /// t is not clamped, so values outside 0 to 1 extrapolate past a or b.
        /// </summary>
        private static Point2 Lerp(Point2 a, Point2 b, double t)
        {
            return new Point2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        private static double LerpDouble(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        private static Vector2 Lerp(Vector2 a, Vector2 b, double t)
        {
            return new Vector2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        /// <summary>
        /// Copies the run settings that beam table layout needs. DrawWetJointLines uses this to
        /// rebuild each span's layout.
        /// </summary>
        private static BeamTableOptions CreateBeamTableOptions(BeamRunOptions options)
        {
            return new BeamTableOptions
            {
                EdgeBeamOuterHalfWidth = options.EdgeBeamOuterHalfWidth,
                LeftEdgeBeamOuterWidth = options.LeftEdgeBeamOuterWidth,
                RightEdgeBeamOuterWidth = options.RightEdgeBeamOuterWidth,
                EdgeBeamInnerHalfWidth = options.EdgeBeamInnerHalfWidth,
                MiddleBeamHalfWidth = options.MiddleBeamHalfWidth,
                WetJointMin = options.WetJointMin,
                WetJointMax = options.WetJointMax,
                StandardBeamMinCantilever = options.StandardBeamMinCantilever,
                EnableSpecialBeamLayout = options.EnableSpecialBeamLayout,
                SpecialBeamMinCantilever = options.SpecialBeamMinCantilever,
                NegativeCantileverWhenOutside = options.NegativeCantileverWhenOutside,
                WetJointPreference = options.WetJointPreference,
                EnableCantileverOptimization = options.EnableCantileverOptimization,
                CantileverMin = options.CantileverMin,
                CantileverMax = options.CantileverMax
            };
        }

        /// <summary>
        /// Yields evenly spaced beams across the bridge: one on the centre offset and as many on
        /// each side as fit inside the narrowest control width after the edge distance. Beams are
        /// numbered from 1, from left to right. With a narrowest left width of 7.0, an edge
        /// distance of 1.0 and spacing 2.0, three left beams sit at -6, -4 and -2. Because this is
        /// an iterator, none of this runs until the result is enumerated.
        /// </summary>
        private static IEnumerable<BeamLine> CreateBeamLines(IReadOnlyList<SpanControlLine> controls, BeamLayoutOptions options)
        {
            // Fewer than two controls, or any control missing an edge point, yields no beams at
            // all, not even the centre one.
            if (controls.Count < 2 || controls.Any(x => !x.LeftPoint.HasValue || !x.RightPoint.HasValue))
            {
                yield break;
            }

            double minLeftWidth = controls.Min(x => x.LeftWidth);
            double minRightWidth = controls.Min(x => x.RightWidth);
            // Negative room is clamped to zero beams, but the centre beam is still yielded.
            int leftCount = Math.Max(0, (int)Math.Floor((minLeftWidth - options.EdgeDistance) / options.BeamSpacing));
            int rightCount = Math.Max(0, (int)Math.Floor((minRightWidth - options.EdgeDistance) / options.BeamSpacing));

            int index = 1;
            for (int i = leftCount; i >= 1; i--)
            {
                yield return CreateBeam(index++, controls, -i * options.BeamSpacing);
            }

            yield return CreateBeam(index++, controls, 0.0);

            for (int i = 1; i <= rightCount; i++)
            {
                yield return CreateBeam(index++, controls, i * options.BeamSpacing);
            }
        }

        /// <summary>
        /// Only the first and last controls shape the beam. Each end is offset along that control's
        /// own direction, so intermediate controls have no effect.
        /// </summary>
        private static BeamLine CreateBeam(int index, IReadOnlyList<SpanControlLine> controls, double offset)
        {
            SpanControlLine first = controls.First();
            SpanControlLine last = controls.Last();
            Vector2 firstDirection = first.Direction;
            Vector2 lastDirection = last.Direction;
            return new BeamLine(index, first.Center + firstDirection * offset, last.Center + lastDirection * offset);
        }
    }
}
