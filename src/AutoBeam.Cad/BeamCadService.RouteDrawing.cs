/*
 * Builds a station-referenced route from CAD centerline curves and a bridge span table, then draws
 * route geometry, station ticks and labels, span lines, width control lines, beam lines and a beam
 * layout table into the given block record under the caller's transaction. CreateCadRouteContext
 * picks the longest centerline and fixes a station offset so that one sample point on it lands on
 * a bridge-table station. LocateOnCadRoute and DrawCadRoute map stations to curve distances
 * through that offset. CreateAlignmentFromCadRoute turns the same curve into a sampled Alignment,
 * with decreasing stations when ShouldReverseCadRouteDirection votes for reversal. Arc drawing
 * falls back to plain polylines when the arc geometry is degenerate.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AutoBeam.Cad
{
    public static partial class BeamCadService
    {
        /// <summary>
        /// Returns null when there is no centerline; otherwise the context pairs the route curve
        /// with the offset that turns distance along the curve into station.
        /// </summary>
        private static CadRouteContext CreateCadRouteContext(IReadOnlyList<ObjectId> centerCurves, IReadOnlyList<ObjectId> spanLines, BridgeInfo bridge, Transaction tr)
        {
            if (centerCurves.Count == 0) return null;

            // The longest centerline curve is taken as the route, so short fragments lying next to
            // it are ignored.
            var curve = centerCurves
                .Select(id => (Curve)tr.GetObject(id, OpenMode.ForRead))
                .OrderByDescending(GetCurveLengthSafe)
                .First();
            // Without span lines, the curve midpoint is treated as the bridge center station.
            var routeMid = GetCurveMidPoint(curve);
            var sampleStation = bridge.CenterStation;
            if (spanLines.Count > 0)
            {
                // The span lines are ordered against a two-sample alignment that starts at
                // routeMid and heads along +X.
                var sortedSpans = SortSpanLinesByCenterline(spanLines, centerCurves, new Alignment(new[]
                {
                    new AlignmentSample(0, routeMid),
                    new AlignmentSample(1, new Point2(routeMid.X + 1, routeMid.Y))
                }, null), tr);
                // Picks the middle boundary of the bridge table, clamped to the span lines found:
                // 4 spans give index 2, but with only 2 sorted lines the index becomes 1.
                var spanIndex = Math.Min(sortedSpans.Count - 1, Math.Max(0, bridge.Spans.Count / 2));
                // The bridge table yields Spans.Count + 1 boundary stations, so this index
                // addresses the boundary that the chosen span line stands for.
                sampleStation = CreateStationsFromBridgeTable(bridge)[spanIndex];
                var sampleSpan = (Curve)tr.GetObject(sortedSpans[spanIndex], OpenMode.ForRead);
                // Prefers the point where the centerline meets the span line and falls back to the
                // span line's midpoint.
                routeMid = FindCenterOnSpanLine(sampleSpan, centerCurves, tr) ?? GetCurveMidPoint(sampleSpan);
            }

            // Projects the sample point onto the route curve without extending it, so a point
            // beyond an end maps to that end.
            var param = curve.GetParameterAtPoint(curve.GetClosestPointTo(new Point3d(routeMid.X, routeMid.Y, 0), false));
            var currentDistance = curve.GetDistanceAtParameter(param);
            // Offset is station minus curve distance: sample station 1250 at distance 300 gives
            // offset 950, so the curve start sits at station 950.
            var stationOffset = sampleStation - currentDistance;
            return new CadRouteContext(curve, stationOffset);
        }

        /// <summary>
        /// Samples the route curve into an Alignment whose stations increase along the curve, or
        /// decrease when reverseDirection is set.
        /// </summary>
        private static Alignment CreateAlignmentFromCadRoute(CadRouteContext context, BridgeInfo bridge, bool reverseDirection)
        {
            // Lengths below 1 are raised to 1, so even a tiny or failed-length curve yields
            // samples.
            var length = Math.Max(GetCurveLengthSafe(context.Curve), 1.0);
            // Reversal mirrors the start station about the bridge center: center 1000 and offset
            // 950 give 1050, with stations falling along the curve.
            var stationAtCurveStart = reverseDirection
                ? 2.0 * bridge.CenterStation - context.StationOffset
                : context.StationOffset;
            // Step is length/200 clamped to [1, 5]: a 200-unit curve gives step 1, 600 gives 3,
            // and 2000 or more gives 5.
            var sampleStep = Math.Max(1.0, Math.Min(5.0, length / 200.0));
            var samples = new List<AlignmentSample>();
            // The 1e-6 tolerance keeps the endpoint sample when the length is an exact multiple of
            // the step despite floating-point drift.
            for (var distance = 0.0; distance <= length + 1e-6; distance += sampleStep)
            {
                var clampedDistance = Math.Min(distance, length);
                samples.Add(CreateCadAlignmentSample(context.Curve, clampedDistance, stationAtCurveStart, reverseDirection));
            }
            // Station expected at the curve end, used to detect a missing final sample.
            var end = reverseDirection ? stationAtCurveStart - length : stationAtCurveStart + length;
            // Appends an exact end sample when stepping stopped short: length 10.5 with step 1
            // ends the loop at 10, so a sample at 10.5 is added.
            if (samples.Count == 0 || Math.Abs(samples[samples.Count - 1].Station - end) > 1e-6)
            {
                samples.Add(CreateCadAlignmentSample(context.Curve, length, stationAtCurveStart, reverseDirection));
            }
            return new Alignment(samples, null);
        }

        /// <summary>
        /// The point comes from the distance clamped to the curve, while the station uses the
        /// unclamped distance passed in.
        /// </summary>
        private static AlignmentSample CreateCadAlignmentSample(Curve curve, double distance, double stationAtCurveStart, bool reverseDirection)
        {
            var length = Math.Max(GetCurveLengthSafe(curve), 1.0);
            var clampedDistance = Math.Max(0.0, Math.Min(length, distance));
            var point = curve.GetPointAtDist(clampedDistance);
            return new AlignmentSample(
                reverseDirection ? stationAtCurveStart - distance : stationAtCurveStart + distance,
                new Point2(point.X, point.Y));
        }

        /// <summary>
        /// Votes over the first seven sorted span lines on whether left and right edges sit on the
        /// expected sides of the route; true only when more votes favour reversal than oppose it.
        /// </summary>
        private static bool ShouldReverseCadRouteDirection(CadRouteContext context, IReadOnlyList<ObjectId> spanLines, IReadOnlyList<ObjectId> centerCurves, IReadOnlyList<ObjectId> leftEdges, IReadOnlyList<ObjectId> rightEdges, Transaction tr)
        {
            // Span lines are ordered against a fixed two-sample alignment along +X from the
            // origin, independent of the route curve.
            var sortedSpans = SortSpanLinesByCenterline(spanLines, centerCurves, new Alignment(new[]
            {
                new AlignmentSample(0, new Point2(0, 0)),
                new AlignmentSample(1, new Point2(1, 0))
            }, null), tr);
            // score is the net vote and count the number of span lines that produced a usable
            // vote.
            var score = 0;
            var count = 0;
            foreach (var spanId in sortedSpans.Take(7))
            {
                // Entities that are not curves are skipped without voting.
                if (!(tr.GetObject(spanId, OpenMode.ForRead) is Curve spanCurve)) continue;
                var mid = FindCenterOnSpanLine(spanCurve, centerCurves, tr) ?? GetCurveMidPoint(spanCurve);
                var distanceOnCenter = GetDistanceOnCurve(context.Curve, mid);
                var tangent = GetCadCurveTangentAtDistance(context.Curve, distanceOnCenter);
                if (tangent == null) continue;
                // The normal is the unit tangent rotated by -π/2, and both edge offsets are
                // measured along it.
                var leftNormal = tangent.Value.Rotate(-Math.PI / 2.0).Normalize();
                var left = FindNearestProjectedPointOnEdges(mid, leftNormal, tangent.Value, leftEdges, tr);
                var right = FindNearestProjectedPointOnEdges(mid, leftNormal, tangent.Value, rightEdges, tr);
                // A span line casts no vote unless both an edge on the left set and one on the
                // right set are found.
                if (left == null || right == null) continue;

                var leftDelta = (left.Value - mid).Dot(leftNormal);
                var rightDelta = (right.Value - mid).Dot(leftNormal);
                // A left edge further along this normal than the right edge is a vote to reverse;
                // equal offsets count against reversal.
                if (leftDelta > rightDelta) score++; else score--;
                count++;
            }
            // With no usable votes or a tie, the route keeps its curve direction.
            return count > 0 && score > 0;
        }

        /// <summary>
        /// Returns the unit tangent at a clamped distance, or null when the derivative is near zero
        /// or any curve call throws.
        /// </summary>
        private static Vector2? GetCadCurveTangentAtDistance(Curve curve, double distance)
        {
            try
            {
                // The 1e-6 floor keeps the clamp range valid for a zero-length curve.
                var length = Math.Max(GetCurveLengthSafe(curve), 1e-6);
                var clampedDistance = Math.Max(0.0, Math.Min(length, distance));
                var param = curve.GetParameterAtDistance(clampedDistance);
                var tangent = curve.GetFirstDerivative(param);
                var vector = new Vector2(tangent.X, tangent.Y);
                return vector.Length <= 1e-9 ? null : vector.Normalize();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Length is the distance between the end and start parameters; if the curve API throws,
        /// the straight chord between the endpoints is used instead.
        /// </summary>
        private static double GetCurveLengthSafe(Curve curve)
        {
            try
            {
                return curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
            }
            catch
            {
                return curve.StartPoint.DistanceTo(curve.EndPoint);
            }
        }

        /// <summary>
        /// Maps a station to a point and unit tangent on the route; stations before or after the
        /// curve clamp to its ends, yet the returned station stays the requested one.
        /// </summary>
        private static AlignmentPoint LocateOnCadRoute(CadRouteContext context, double station)
        {
            var distanceOnCenter = Math.Max(0.0, Math.Min(GetCurveLengthSafe(context.Curve), station - context.StationOffset));
            var point = context.Curve.GetPointAtDist(distanceOnCenter);
            var param = context.Curve.GetParameterAtDistance(distanceOnCenter);
            // The tangent follows the curve's own direction from its first derivative.
            var tangent = context.Curve.GetFirstDerivative(param).GetNormal();
            var t = new Vector2(tangent.X, tangent.Y).Normalize();
            return new AlignmentPoint(station, new Point2(point.X, point.Y), t);
        }

        /// <summary>
        /// Draws the route as a copy of the source curve, then station ticks and labels at every
        /// multiple of interval along it.
        /// </summary>
        private static void DrawCadRoute(CadRouteContext context, BlockTableRecord model, Transaction tr, double interval, BeamRunOptions options)
        {
            if (options.DrawRouteAlignment)
            {
                // A clone is appended so the source centerline entity is left untouched.
                var copy = (Entity)context.Curve.Clone();
                copy.Layer = options.RouteOutputLayer;
                Append(model, tr, copy);
            }

            // A zero or negative interval means ticks and labels are skipped, and also avoids an
            // endless loop.
            if (interval <= 1e-9) return;
            // First tick is the first interval multiple at or after the curve start: offset 953
            // with interval 20 gives 960.
            var firstTick = Math.Ceiling(context.StationOffset / interval) * interval;
            var end = context.StationOffset + GetCurveLengthSafe(context.Curve);
            for (var station = firstTick; station <= end + 1e-6; station += interval)
            {
                var point = LocateOnCadRoute(context, station);
                // Ticks are 8 units long and centred on the route; labels sit 5.5 units along the
                // normal, 2.5 high, rotated to the normal's angle.
                var normal = point.Tangent.Rotate(Math.PI / 2).Normalize();
                var p1 = point.Point + normal * 4.0;
                var p2 = point.Point - normal * 4.0;
                if (options.DrawStationTicks)
                {
                    DrawLine(p1, p2, options.StationOutputLayer, model, tr);
                }
                if (options.DrawStationText)
                {
                    DrawText(FormatStation(station), point.Point + normal * 5.5, 2.5, options.StationOutputLayer, model, tr, Math.Atan2(normal.Y, normal.X));
                }
            }
        }

        /// <summary>
        /// Same tick and label layout as DrawCadRoute, but positions come from the Alignment and
        /// the route is drawn as a polyline.
        /// </summary>
        private static void DrawAlignment(Alignment alignment, BlockTableRecord model, Transaction tr, double interval, BeamRunOptions options)
        {
            if (options.DrawRouteAlignment)
            {
                DrawAlignmentAsPolyline(alignment, model, tr, options.RouteOutputLayer);
            }
            if (interval <= 1e-9) return;

            // Ticks run from the first interval multiple at or after StartStation up to
            // EndStation.
            var firstTick = Math.Ceiling(alignment.StartStation / interval) * interval;
            for (var station = firstTick; station <= alignment.EndStation + 1e-6; station += interval)
            {
                var point = alignment.Locate(station);
                var normal = point.Tangent.Rotate(Math.PI / 2).Normalize();
                const double halfLength = 4.0;
                var p1 = point.Point + normal * halfLength;
                var p2 = point.Point - normal * halfLength;
                if (options.DrawStationTicks)
                {
                    DrawLine(p1, p2, options.StationOutputLayer, model, tr);
                }
                if (options.DrawStationText)
                {
                    DrawText(FormatStation(station), point.Point + normal * 5.5, 2.5, options.StationOutputLayer, model, tr, Math.Atan2(normal.Y, normal.X));
                }
            }
        }

        /// <summary>
        /// Joins all segments into one polyline, with arcs expressed as bulges and other segments
        /// as their endpoints or sample points.
        /// </summary>
        private static void DrawAlignmentAsPolyline(Alignment alignment, BlockTableRecord model, Transaction tr, string layer)
        {
            var polyline = new Polyline();
            var vertexCount = 0;
            Point2? lastPoint = null;

            // Points within 1e-6 of the previous vertex are merged; a non-zero bulge is then moved
            // onto that existing vertex so an arc starting at a shared point still curves.
            void AddVertex(Point2 point, double bulge)
            {
                if (lastPoint.HasValue && lastPoint.Value.DistanceTo(point) < 1e-6)
                {
                    if (bulge != 0.0) polyline.SetBulgeAt(vertexCount - 1, bulge);
                    return;
                }

                polyline.AddVertexAt(vertexCount, new Point2d(point.X, point.Y), bulge, 0, 0);
                vertexCount++;
                lastPoint = point;
            }

            foreach (var segment in alignment.Segments)
            {
                if (segment.Type == AlignmentSegmentType.CircularArc)
                {
                    var radius = Math.Abs(segment.Radius);
                    // Swept angle is arc length over radius, signed by Sign and negated; radius
                    // 100, length 50 and Sign 1 give -0.5 rad.
                    var deltaHeading = radius > 1e-9 ? -(segment.Sign * (segment.EndStation - segment.StartStation) / radius) : 0.0;
                    // AutoCAD bulge is tan(angle/4), so -0.5 rad gives about -0.1257, a clockwise
                    // arc to the next vertex.
                    AddVertex(segment.StartPoint, Math.Tan(deltaHeading / 4.0));
                    AddVertex(segment.EndPoint, 0.0);
                    continue;
                }

                // Lines, and other segments with fewer than two sample points, are drawn as
                // straight chords.
                if (segment.Type == AlignmentSegmentType.Line || segment.Points.Count < 2)
                {
                    AddVertex(segment.StartPoint, 0.0);
                    AddVertex(segment.EndPoint, 0.0);
                    continue;
                }

                foreach (var point in segment.Points)
                {
                    AddVertex(point, 0.0);
                }
            }

            // With fewer than two distinct vertices the polyline is not appended.
            if (vertexCount < 2) return;
            polyline.Layer = layer;
            Append(model, tr, polyline);
        }

        /// <summary>
        /// Draws one segment as its own entity: a line, an arc, or a polyline through its sample
        /// points for any other type.
        /// </summary>
        private static void DrawAlignmentSegment(AlignmentSegment segment, BlockTableRecord model, Transaction tr, string layer)
        {
            switch (segment.Type)
            {
                case AlignmentSegmentType.Line:
                    DrawLine(segment.StartPoint, segment.EndPoint, layer, model, tr);
                    break;
                case AlignmentSegmentType.CircularArc:
                    DrawCircularArc(segment, layer, model, tr);
                    break;
                default:
                    DrawPolyline(segment.Points.Count >= 2 ? segment.Points : new[] { segment.StartPoint, segment.EndPoint }, layer, model, tr);
                    break;
            }
        }

        /// <summary>
        /// Draws a circular segment as an AutoCAD Arc, through three sample points when available,
        /// else from its endpoints, radius and start heading.
        /// </summary>
        private static void DrawCircularArc(AlignmentSegment segment, string layer, BlockTableRecord model, Transaction tr)
        {
            // With three or more samples the first, middle and last points fix the circle, and
            // Radius is not used.
            if (segment.Points.Count >= 3)
            {
                DrawArcByThreePoints(segment.Points[0], segment.Points[segment.Points.Count / 2], segment.Points[segment.Points.Count - 1], layer, model, tr, segment.Points);
                return;
            }

            var radius = Math.Abs(segment.Radius);
            var chord = segment.EndPoint - segment.StartPoint;
            var chordLength = chord.Length;
            // A zero radius, a zero chord, or a chord longer than the diameter cannot form this
            // arc, so the segment is drawn as a polyline.
            if (radius < 1e-9 || chordLength < 1e-9 || chordLength > radius * 2.0)
            {
                DrawPolyline(segment.Points.Count >= 2 ? segment.Points : new[] { segment.StartPoint, segment.EndPoint }, layer, model, tr);
                return;
            }

            var middle = new Point2((segment.StartPoint.X + segment.EndPoint.X) / 2.0, (segment.StartPoint.Y + segment.EndPoint.Y) / 2.0);
            var chordDir = chord.Normalize();
            var centerDir = chordDir.Rotate(Math.PI / 2.0);
            // Center distance from the chord midpoint is sqrt(r² - c²/4): radius 100 and chord 120
            // give 80.
            var offset = Math.Sqrt(Math.Max(0.0, radius * radius - chordLength * chordLength / 4.0));

            // Heading is measured from +Y toward +X, so its direction vector is (sin h, cos h).
            var expectedStartTangent = new Vector2(Math.Sin(segment.StartHeading), Math.Cos(segment.StartHeading)).Normalize();
            var candidateCenterA = middle + centerDir * offset;
            var candidateCenterB = middle - centerDir * offset;

            // AutoCAD Arc is always counter-clockwise from its start angle.
            // Choose the center, and therefore endpoint order, whose tangent matches the alignment direction.
            var scoreA = ScoreArcCenter(candidateCenterA, segment.StartPoint, expectedStartTangent);
            var scoreB = ScoreArcCenter(candidateCenterB, segment.StartPoint, expectedStartTangent);
            // Ties go to candidate A.
            var center = scoreA.Score >= scoreB.Score ? candidateCenterA : candidateCenterB;
            // When travel around the chosen center is clockwise, start and end angles are swapped
            // so AutoCAD's counter-clockwise sweep covers the same arc.
            var startIsAcadStart = scoreA.Score >= scoreB.Score ? scoreA.IsCcw : scoreB.IsCcw;

            var startAngle = Math.Atan2(segment.StartPoint.Y - center.Y, segment.StartPoint.X - center.X);
            var endAngle = Math.Atan2(segment.EndPoint.Y - center.Y, segment.EndPoint.X - center.X);
            var arc = startIsAcadStart
                ? new Arc(new Point3d(center.X, center.Y, 0.0), radius, startAngle, endAngle) { Layer = layer }
                : new Arc(new Point3d(center.X, center.Y, 0.0), radius, endAngle, startAngle) { Layer = layer };
            Append(model, tr, arc);
        }

        /// <summary>
        /// Fits a circle through three points and draws the arc that passes through the middle
        /// point.
        /// </summary>
        private static void DrawArcByThreePoints(Point2 start, Point2 middle, Point2 end, string layer, BlockTableRecord model, Transaction tr, IReadOnlyList<Point2> fallbackPoints)
        {
            var a = middle - start;
            var b = end - start;
            // Twice the cross product of the two chords; near zero means the points are collinear
            // and the fallback points are drawn as a polyline.
            var denominator = 2.0 * (a.X * b.Y - a.Y * b.X);
            if (Math.Abs(denominator) < 1e-9)
            {
                DrawPolyline(fallbackPoints, layer, model, tr);
                return;
            }

            var aLength2 = a.X * a.X + a.Y * a.Y;
            var bLength2 = b.X * b.X + b.Y * b.Y;
            // Circumcenter relative to start, from the standard perpendicular-bisector solution.
            var center = new Point2(
                start.X + (b.Y * aLength2 - a.Y * bLength2) / denominator,
                start.Y + (a.X * bLength2 - b.X * aLength2) / denominator);
            var radius = center.DistanceTo(start);
            var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
            var middleAngle = Math.Atan2(middle.Y - center.Y, middle.X - center.X);
            var endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
            // If the middle angle lies on the counter-clockwise sweep from start to end, that
            // order is kept; otherwise the angles are swapped.
            var arc = AngleOnCcwSweep(startAngle, endAngle, middleAngle)
                ? new Arc(new Point3d(center.X, center.Y, 0.0), radius, startAngle, endAngle) { Layer = layer }
                : new Arc(new Point3d(center.X, center.Y, 0.0), radius, endAngle, startAngle) { Layer = layer };
            Append(model, tr, arc);
        }

        /// <summary>
        /// Both angles are taken relative to startAngle in [0, 2π): start 350°, end 10° and test 0°
        /// give sweep 20° and test 10°, so true.
        /// </summary>
        private static bool AngleOnCcwSweep(double startAngle, double endAngle, double testAngle)
        {
            var sweep = NormalizeCadAngle(endAngle - startAngle);
            var test = NormalizeCadAngle(testAngle - startAngle);
            return test <= sweep + 1e-9;
        }

        /// <summary>
        /// Wraps an angle into [0, 2π) by repeated whole turns.
        /// </summary>
        private static double NormalizeCadAngle(double angle)
        {
            while (angle < 0.0) angle += Math.PI * 2.0;
            while (angle >= Math.PI * 2.0) angle -= Math.PI * 2.0;
            return angle;
        }

        /// <summary>
        /// Returns whichever of the clockwise or counter-clockwise tangents at start aligns better
        /// with the expected tangent, with its dot product as the score; ties favour
        /// counter-clockwise.
        /// </summary>
        private static (double Score, bool IsCcw) ScoreArcCenter(Point2 center, Point2 start, Vector2 expectedTangent)
        {
            var radial = (start - center).Normalize();
            var ccwTangent = new Vector2(-radial.Y, radial.X);
            var cwTangent = new Vector2(radial.Y, -radial.X);
            var ccwScore = ccwTangent.Dot(expectedTangent);
            var cwScore = cwTangent.Dot(expectedTangent);
            return ccwScore >= cwScore ? (ccwScore, true) : (cwScore, false);
        }

        private static void DrawPolyline(IReadOnlyList<Point2> points, string layer, BlockTableRecord model, Transaction tr)
        {
            var polyline = new Polyline();
            for (var i = 0; i < points.Count; i++)
            {
                polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
            }
            polyline.Layer = layer;
            Append(model, tr, polyline);
        }

        /// <summary>
        /// Same as DrawPolyline but closed, with an optional AutoCAD color index overriding the
        /// layer color.
        /// </summary>
        private static void DrawClosedPolyline(IReadOnlyList<Point2> points, string layer, BlockTableRecord model, Transaction tr, short? colorIndex = null)
        {
            var polyline = new Polyline();
            for (var i = 0; i < points.Count; i++)
            {
                polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
            }
            polyline.Closed = true;
            polyline.Layer = layer;
            if (colorIndex.HasValue)
            {
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex.Value);
            }
            Append(model, tr, polyline);
        }

        /// <summary>
        /// Places a span line at each bridge-table boundary station, turned from the route tangent
        /// by the skew angle and centred on the route.
        /// </summary>
        private static void DrawTableSpanLines(CadRouteContext routeContext, Alignment alignment, BridgeInfo bridge, BlockTableRecord model, Transaction tr, BeamRunOptions options)
        {
            foreach (var station in CreateStationsFromBridgeTable(bridge).ToArray())
            {
                // The CAD route is used when present; otherwise stations are located on the
                // alignment.
                var point = routeContext != null ? LocateOnCadRoute(routeContext, station) : alignment.Locate(station);
                // Skew in degrees is converted to radians and applied as a negative rotation of
                // the tangent.
                var direction = point.Tangent.Rotate(-bridge.SkewAngleDegrees * Math.PI / 180.0).Normalize();
                // Line length is GeneratedSpanLength, at least 1, split evenly on both sides of
                // the route point.
                var halfLength = Math.Max(options.GeneratedSpanLength, 1) / 2.0;
                var p1 = point.Point - direction * halfLength;
                var p2 = point.Point + direction * halfLength;
                if (options.DrawGeneratedSpanLines)
                {
                    DrawLine(p1, p2, options.SpanOutputLayer, model, tr);
                }
            }
        }

        /// <summary>
        /// Boundary stations are centred on the bridge: spans 30, 40, 30 with center 1000 give 950,
        /// 980, 1020, 1050, one more than the span count.
        /// </summary>
        private static IReadOnlyList<double> CreateStationsFromBridgeTable(BridgeInfo bridge)
        {
            var spans = bridge.Spans;
            var station = bridge.CenterStation - spans.Sum() / 2.0;
            var stations = new List<double> { station };
            foreach (var span in spans)
            {
                station += span;
                stations.Add(station);
            }

            return stations;
        }

        /// <summary>
        /// Lists the enabled outputs (route, station ticks, station text, span lines) joined with
        /// an enumeration comma, or a "nothing selected" message.
        /// </summary>
        private static string FormatGeneratedRouteItems(BeamRunOptions options)
        {
            var items = new List<string>();
            if (options.DrawRouteAlignment) items.Add("路线");
            if (options.DrawStationTicks) items.Add("桩号短线");
            if (options.DrawStationText) items.Add("桩号文字");
            if (options.DrawGeneratedSpanLines) items.Add("跨径线");
            return items.Count == 0 ? "未勾选任何输出项" : string.Join("、", items);
        }

        /// <summary>
        /// Formats as K{km}+{meters}: 12345.6789 rounds to 12345.679 and prints K12+345.679.
        /// </summary>
        private static string FormatStation(double station)
        {
            station = Math.Round(station, 3, MidpointRounding.AwayFromZero);
            // Floor keeps meters non-negative for negative stations: -12.5 becomes K-1+987.500.
            var km = (int)Math.Floor(station / 1000.0);
            var meter = station - km * 1000.0;
            return $"K{km}+{meter:000.000}";
        }

        /// <summary>
        /// Three decimals in the current culture, or "--" for a missing value.
        /// </summary>
        private static string Fmt(double? value) => value.HasValue ? value.Value.ToString("F3") : "--";

        /// <summary>
        /// For each control line draws the width line, the pier number and a text with index,
        /// station, normal width and summed skew width, each behind its own option.
        /// </summary>
        private static void DrawControlLines(IReadOnlyList<SpanControlLine> lines, BlockTableRecord model, Transaction tr, BeamRunOptions options)
        {
            foreach (var line in lines)
            {
                // Pier label anchor is the left edge point, or half the display length from the
                // center toward -Direction when there is no left point.
                var leftLabelPoint = line.LeftPoint ?? line.Center + line.Direction * (-options.WidthSpanDisplayLength / 2.0);
                if (options.DrawWidthSpanLines)
                {
                    // Display length is at least 1 and centred on the control line's center.
                    var halfLength = Math.Max(options.WidthSpanDisplayLength, 1) / 2.0;
                    DrawLine(line.Center - line.Direction * halfLength, line.Center + line.Direction * halfLength, options.WidthControlLineLayer, model, tr);
                }
                if (options.DrawPierNumbers)
                {
                    // The pier number sits 4 units beyond the left anchor along -Direction.
                    DrawPierNumber(line.Index, leftLabelPoint - line.Direction * 4.0, options.PierNumberCircleLayer, options.PierNumberTextLayer, model, tr);
                }
                if (options.DrawWidthText)
                {
                    // Skew width is the sum of the left and right parts computed from the center
                    // along Direction.
                    var leftWidth = BeamWidthResultFormatter.CalculateSkewWidth(line.Center, line.LeftPoint, line.Direction);
                    var rightWidth = BeamWidthResultFormatter.CalculateSkewWidth(line.Center, line.RightPoint, line.Direction);
                    DrawText(
                        $"{line.Index} {FormatStation(line.Station)} 正宽={line.TotalWidth:F2} 斜宽={(leftWidth + rightWidth):F2}",
                        line.Center,
                        2.5,
                        options.WidthAnnotationLayer,
                        model,
                        tr,
                        Math.Atan2(line.Direction.Y, line.Direction.X));
                }
            }
        }

        /// <summary>
        /// Each beam is drawn as a line with an "L{index}" label at its midpoint, on the same
        /// layer.
        /// </summary>
        private static void DrawBeamLines(IReadOnlyList<BeamLine> beams, BlockTableRecord model, Transaction tr, string layer)
        {
            foreach (var beam in beams)
            {
                DrawLine(beam.Start, beam.End, layer, model, tr);
                var mid = new Point2((beam.Start.X + beam.End.X) / 2.0, (beam.Start.Y + beam.End.Y) / 2.0);
                DrawText($"L{beam.Index}", mid, 2.0, layer, model, tr);
            }
        }

        /// <summary>
        /// Writes the beam layout table as text lines starting 40 right and 80 above the first
        /// control line center, or the origin when there are no control lines.
        /// </summary>
        private static void DrawBeamLayoutTable(BridgeInfo bridge, IReadOnlyList<BeamTableRow> rows, IReadOnlyList<SpanControlLine> controls, BlockTableRecord model, Transaction tr, BeamRunOptions options)
        {
            // No rows means no table at all, header included.
            if (rows.Count == 0) return;
            var origin = controls.Count > 0 ? controls[0].Center : new Point2(0, 0);
            var start = new Point2(origin.X + 40.0, origin.Y + 80.0);

            var y = start.Y;
            // Header lines step down by 5, 4 and 5 units; each row then steps down another 3.5.
            DrawText("自动布梁表", new Point2(start.X, y), 3.0, options.BeamTableOutputLayer, model, tr);
            y -= 5.0;
            DrawText($"桥名：{bridge.Name}  跨径：{bridge.SpanText}  湿接缝策略：{FormatWetJointPreference(options.WetJointPreference)}", new Point2(start.X, y), 2.2, options.BeamTableOutputLayer, model, tr);
            y -= 4.0;
            DrawText($"左边梁外侧宽={options.LeftEdgeBeamOuterWidth:F3}  右边梁外侧宽={options.RightEdgeBeamOuterWidth:F3}  边梁内侧半宽={options.EdgeBeamInnerHalfWidth:F3}  中梁半宽={options.MiddleBeamHalfWidth:F3}  湿接缝={options.WetJointMin:F3}~{options.WetJointMax:F3}", new Point2(start.X, y), 2.2, options.BeamTableOutputLayer, model, tr);
            y -= 5.0;
            DrawText("序号  桩号        总宽    梁片数  湿接缝  左外悬臂Xb1~Xb11                 右外悬臂Xb1~Xb11                 备注", new Point2(start.X, y), 2.0, options.BeamTableOutputLayer, model, tr);
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                y -= 3.5;
                // Cantilever lists use the invariant culture so decimals always print with a dot
                // and stay distinct from the comma separator.
                var left = string.Join(",", row.LeftCantilevers.Select(x => x.ToString("F2", CultureInfo.InvariantCulture)));
                var right = string.Join(",", row.RightCantilevers.Select(x => x.ToString("F2", CultureInfo.InvariantCulture)));
                // Invalid rows show "--" for beam count and wet joint width.
                var count = row.IsValid ? row.BeamCount.ToString(CultureInfo.InvariantCulture) : "--";
                var wet = row.IsValid ? row.WetJointWidth.ToString("F3", CultureInfo.InvariantCulture) : "--";
                // Columns are aligned by padding widths; cantilever lists are left-aligned in
                // 35-character fields.
                DrawText(
                    $"{row.Index,2}  {FormatStation(row.Station),10}  {row.TotalWidth,6:F3}  {count,5}  {wet,6}  {left,-35}  {right,-35}  {row.Note}",
                    new Point2(start.X, y),
                    1.8,
                    options.BeamTableOutputLayer,
                    model,
                    tr);
            }
        }

        /// <summary>
        /// Maps Max to "as large as possible", Min to "as small as possible", and any other value
        /// to "close to the middle".
        /// </summary>
        private static string FormatWetJointPreference(WetJointPreference preference)
        {
            switch (preference)
            {
                case WetJointPreference.Max: return "尽量大";
                case WetJointPreference.Min: return "尽量小";
                default: return "接近中值";
            }
        }
    }
}
