/*
 * Turns drawn span lines, centerline curves and left/right edge curves into ordered span control
 * lines for a bridge beam layout, and runs the beam correction and bridge-area export on top of
 * them. Span lines are ordered along a reference centerline or by station on the alignment. Each
 * line gets a center point, a station, a cross direction and left/right edge points, and its
 * widths are the projections of those edge points onto a width direction. Consecutive controls are
 * paired into spans, and where the edges on one side split at a pier each side of the pier gets
 * its own control. A second path places controls at stations taken from the span table and casts
 * them across at the skew angle. Every entity lookup here reads through the caller's transaction,
 * so these calls need that transaction to be open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AutoBeam.Cad
{
    public static partial class BeamCadService
    {
        /// <summary>
        /// Orders span lines by arc distance along one reference center curve. The point measured
        /// for each line is where it crosses any center curve nearest its chord midpoint, or the
        /// midpoint itself when there is no crossing. The result is ascending along the reference
        /// curve's own direction, which may run against the stations; CreateSpanLineControls
        /// corrects that afterwards.
        /// </summary>
        private static IReadOnlyList<ObjectId> SortSpanLinesByCenterline(
            IReadOnlyList<ObjectId> spanLines,
            IReadOnlyList<ObjectId> centerCurves,
            Alignment alignment,
            Transaction tr)
        {
            // With no center curves there is no reference curve, and First() below would throw on
            // an empty sequence, so the lines are ordered by alignment station instead.
            if (centerCurves.Count == 0)
            {
                return SortSpanLines(spanLines, alignment, tr);
            }

            // The longest center curve, as ranked by GetCurveLengthSafe, becomes the single
            // measure for every span line, so all sort keys share one origin and direction.
            var refCurve = centerCurves
                .Select(id => (Curve)tr.GetObject(id, OpenMode.ForRead))
                .OrderByDescending(GetCurveLengthSafe)
                .First();

            return spanLines
                .OrderBy(id =>
                {
                    var spanLine = (Curve)tr.GetObject(id, OpenMode.ForRead);
                    // The crossing can lie on a center curve other than refCurve; its distance is
                    // still measured on refCurve.
                    var center = FindCenterOnSpanLine(spanLine, centerCurves, tr) ?? GetCurveMidPoint(spanLine);
                    return GetDistanceOnCurve(refCurve, center);
                })
                .ToArray();
        }

        /// <summary>
        /// Sorts span lines by station. The key is the interpolated station of the point where the
        /// line's chord crosses the alignment samples, or of the chord midpoint when no crossing is
        /// found within reach.
        /// </summary>
        private static IReadOnlyList<ObjectId> SortSpanLines(
            IReadOnlyList<ObjectId> spanLines,
            Alignment alignment,
            Transaction tr)
        {
            return spanLines
                .OrderBy(id =>
                {
                    var spanLine = (Curve)tr.GetObject(id, OpenMode.ForRead);
                    return GetStationOnAlignment(alignment, FindRouteOnSpanLine(spanLine, alignment) ?? GetCurveMidPoint(spanLine));
                })
                .ToArray();
        }

        /// <summary>
        /// Builds the shared control per span line and passes them to CreateBeamLines. The
        /// span-line curve half of each tuple is dropped here.
        /// </summary>
        private static BridgeLayoutResult CalculateLayoutFromCadSpanLines(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> spanLines,
            IReadOnlyList<ObjectId> centerCurves,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            BeamLayoutOptions options,
            Transaction tr)
        {
            var controls = CreateSpanLineControls(alignment, spanLines, centerCurves, leftEdges, rightEdges, tr)
                .Select(x => x.Control)
                .ToList();
            var beams = CreateBeamLines(controls, options).ToList();
            return new BridgeLayoutResult { ControlLines = controls, BeamLines = beams };
        }

        /// <summary>
        /// Builds per-span start/end controls from drawn span lines. Each line yields a small-side
        /// and a large-side variant, and span i runs from the large side of line i to the small
        /// side of line i+1. For example, four lines give three pairs: (0 large, 1 small), (1
        /// large, 2 small), (2 large, 3 small). With fewer than two lines the Math.Max keeps the
        /// range at zero, so the result is empty.
        /// </summary>
        private static IReadOnlyList<SpanControlPair> CreateSpanControlPairsFromCadSpanLines(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> spanLines,
            IReadOnlyList<ObjectId> centerCurves,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            Transaction tr,
            List<string> logs)
        {
            var lines = CreateSpanLineControls(alignment, spanLines, centerCurves, leftEdges, rightEdges, tr);
            // A bridge with n spans expects n+1 span lines; for example, 3 spans need 4. A
            // mismatch is only logged, and pairing continues with whatever lines were read.
            logs.Add(lines.Count == bridge.Spans.Count + 1
                ? string.Format("已读取跨径线{0}条，与桥梁表{1}孔一致。", lines.Count, bridge.Spans.Count)
                : string.Format("已读取跨径线{0}条，桥梁表为{1}孔（应有{2}条跨径线），请核对跨径线图层。", lines.Count, bridge.Spans.Count, bridge.Spans.Count + 1));

            // The side controls need the original curve as well as its control, which is why
            // CreateSpanLineControls returns both.
            var sides = lines
                .Select(x => CreateSpanSideControls(x.SpanLine, x.Control, leftEdges, rightEdges, tr))
                .ToArray();
            return Enumerable.Range(0, Math.Max(0, sides.Length - 1))
                .Select(i => new SpanControlPair
                {
                    SpanIndex = i,
                    Start = sides[i].LargeSide,
                    End = sides[i + 1].SmallSide
                })
                .ToArray();
        }

        /// <summary>
        /// Pairs adjacent shared controls, so the same control ends one span and starts the next.
        /// The count is capped by both controls minus one and the bridge span count. For example, 5
        /// controls and 3 spans give 3 pairs and ignore the last control; a single control gives
        /// none.
        /// </summary>
        private static IReadOnlyList<SpanControlPair> CreateSpanControlPairsFromSharedControls(IReadOnlyList<SpanControlLine> controls, BridgeInfo bridge)
        {
            var spanCount = Math.Min(Math.Max(0, controls.Count - 1), bridge.Spans.Count);
            return Enumerable.Range(0, spanCount)
                .Select(i => new SpanControlPair { SpanIndex = i, Start = controls[i], End = controls[i + 1] })
                .ToArray();
        }

        /// <summary>
        /// Sorts the span lines, builds a control for each, makes the list ascending in station,
        /// then numbers the controls. Numbering happens after the possible reversal so that Index
        /// always follows station order.
        /// </summary>
        private static IReadOnlyList<(Curve SpanLine, SpanControlLine Control)> CreateSpanLineControls(
            Alignment alignment,
            IReadOnlyList<ObjectId> spanLines,
            IReadOnlyList<ObjectId> centerCurves,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            Transaction tr)
        {
            var lines = SortSpanLinesByCenterline(spanLines, centerCurves, alignment, tr)
                .Select(id => (Curve)tr.GetObject(id, OpenMode.ForRead))
                .Select(spanLine => (SpanLine: spanLine, Control: CreateSpanLineControl(alignment, spanLine, centerCurves, leftEdges, rightEdges, tr)))
                .ToList();
            // Only the first and last stations are compared. The order in between comes from the
            // sort, and reversing the whole list keeps it consistent.
            if (lines.Count > 1 && lines[0].Control.Station > lines[lines.Count - 1].Control.Station)
            {
                lines.Reverse();
            }

            for (var i = 0; i < lines.Count; i++)
            {
                // Index is written onto each control object in place, and later copies made by
                // CreateSideControl carry it over.
                lines[i].Control.Index = i;
            }

            return lines;
        }

        /// <summary>
        /// Finds the center in priority order: the center-curve crossing nearest the chord
        /// midpoint, then the crossing with the alignment samples, then the midpoint. The station
        /// comes from the alignment. The tangent comes from the nearest center curve, or from the
        /// alignment when there are no center curves. The cross direction follows the span line's
        /// chord, turned so it points into the half that ProjectWidth counts as positive right
        /// width.
        /// </summary>
        private static SpanControlLine CreateSpanLineControl(
            Alignment alignment,
            Curve spanLine,
            IReadOnlyList<ObjectId> centerCurves,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            Transaction tr)
        {
            var center = FindCenterOnSpanLine(spanLine, centerCurves, tr)
                ?? FindRouteOnSpanLine(spanLine, alignment)
                ?? GetCurveMidPoint(spanLine);
            var station = GetStationOnAlignment(alignment, center);
            var routeTangent = alignment.Locate(station).Tangent.Normalize();
            var tangent = GetRouteDirectionAtPoint(center, centerCurves, tr) ?? routeTangent;
            // A curve's derivative follows its parameter direction, which can run against the
            // stations. Flipping it to agree with the alignment tangent keeps the width
            // direction's sides the same for every span line.
            if (tangent.Dot(routeTangent) < 0.0)
            {
                tangent = tangent * -1.0;
            }

            var widthDirection = tangent.Rotate(-Math.PI / 2.0).Normalize();
            // GetCurveDirection points from the chord end nearer the center toward the farther
            // end. The check below then overrides that so the direction always has a non-negative
            // component along the width direction.
            var direction = GetCurveDirection(spanLine, center);
            if (direction.Dot(widthDirection) < 0.0)
            {
                direction = direction * -1.0;
            }

            // Left is the side at or behind the center along the direction. The first search runs
            // along the span line itself, extended, and ranks hits by straight distance. The
            // fallback uses a straight probe through the center and ranks hits by axial distance;
            // when both miss, the point stays null and its width becomes 0.
            var leftPoint = FindNearestPointOnCurveIntersection(spanLine, center, leftEdges, tr, false, direction)
                ?? FindNearestIntersectionOnAxis(center, direction, leftEdges, tr, false);
            var rightPoint = FindNearestPointOnCurveIntersection(spanLine, center, rightEdges, tr, true, direction)
                ?? FindNearestIntersectionOnAxis(center, direction, rightEdges, tr, true);
            return new SpanControlLine
            {
                Station = station,
                Center = center,
                Direction = direction,
                WidthDirection = widthDirection,
                LeftPoint = leftPoint,
                RightPoint = rightPoint,
                LeftWidth = ProjectWidth(center, leftPoint, widthDirection, isLeft: true),
                RightWidth = ProjectWidth(center, rightPoint, widthDirection, isLeft: false)
            };
        }

        /// <summary>
        /// Makes two copies of the control, one for each side of the pier. SmallSide keeps the
        /// edges that run toward negative stationNormal, and LargeSide keeps those running toward
        /// positive stationNormal. CreateSpanControlPairsFromCadSpanLines uses SmallSide to end the
        /// previous span and LargeSide to start the next.
        /// </summary>
        private static SpanSideControls CreateSpanSideControls(
            Curve spanLine,
            SpanControlLine control,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            Transaction tr)
        {
            // Candidates are collected along the whole probe, and the projection sign filter
            // inside keeps each list on its own side of the center.
            var left = FindSideIntersectionCandidates(control, leftEdges, tr, isLeft: true);
            var right = FindSideIntersectionCandidates(control, rightEdges, tr, isLeft: false);
            return new SpanSideControls
            {
                SmallSide = CreateSideControl(control, PickSideCandidate(left, smallSide: true), PickSideCandidate(right, smallSide: true)),
                LargeSide = CreateSideControl(control, PickSideCandidate(left, smallSide: false), PickSideCandidate(right, smallSide: false))
            };
        }

        // 同一侧有多条边线与跨径线相交时，取延伸进该孔的边线；止于本墩的边线只属于一侧，优先于贯通边线。
        private static SideIntersectionCandidate? PickSideCandidate(IReadOnlyList<SideIntersectionCandidate> candidates, bool smallSide)
        {
            // Among edges that extend into the requested span, ties are broken by the smallest
            // absolute projection, that is, the crossing closest to the center along the axis. If
            // nothing qualifies the result is null, and CreateSideControl falls back to the shared
            // control's point for that side.
            return candidates
                .Where(x => smallSide ? x.ContinuesSmall : x.ContinuesLarge)
                .OrderBy(x => x.IsTwoWayContinuous ? 1 : 0)
                .ThenBy(x => Math.Abs(x.Projection))
                .FirstOrDefault();
        }

        /// <summary>
        /// Copies the shared control and replaces only the edge points that have a candidate, then
        /// recomputes both widths against the unchanged center and width direction. Index and
        /// Station are copied, so both side variants of one pier report the same station.
        /// </summary>
        private static SpanControlLine CreateSideControl(SpanControlLine control, SideIntersectionCandidate? left, SideIntersectionCandidate? right)
        {
            var leftPoint = left?.Point ?? control.LeftPoint;
            var rightPoint = right?.Point ?? control.RightPoint;
            return new SpanControlLine
            {
                Index = control.Index,
                Station = control.Station,
                Center = control.Center,
                Direction = control.Direction,
                WidthDirection = control.WidthDirection,
                LeftPoint = leftPoint,
                RightPoint = rightPoint,
                LeftWidth = ProjectWidth(control.Center, leftPoint, control.WidthDirection, isLeft: true),
                RightWidth = ProjectWidth(control.Center, rightPoint, control.WidthDirection, isLeft: false)
            };
        }

        private static IReadOnlyList<SideIntersectionCandidate> FindSideIntersectionCandidates(
            SpanControlLine control,
            IReadOnlyList<ObjectId> edgeIds,
            Transaction tr,
            bool isLeft)
        {
            var axis = control.Direction.Normalize();
            var stationNormal = axis.Rotate(Math.PI / 2.0);
            // Intersect.ExtendThis extends the probe, so the ±300 endpoints only set the line.
            // Crossings farther out along the same axis are still found, but the edge itself is
            // not extended.
            using var probe = new Line(
                new Point3d(control.Center.X - axis.X * 300.0, control.Center.Y - axis.Y * 300.0, 0.0),
                new Point3d(control.Center.X + axis.X * 300.0, control.Center.Y + axis.Y * 300.0, 0.0));
            var candidates = new List<SideIntersectionCandidate>();
            foreach (var id in edgeIds)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Curve edge)
                {
                    continue;
                }

                var intersections = new Point3dCollection();
                probe.IntersectWith(edge, Intersect.ExtendThis, intersections, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d p in intersections)
                {
                    var point = new Point2(p.X, p.Y);
                    var projection = (point - control.Center).Dot(axis);
                    // Left keeps projections at or below 1e-6 and right keeps those at or above
                    // -1e-6. A crossing exactly at the center therefore counts for both sides.
                    if (isLeft ? projection > 1.0e-6 : projection < -1.0e-6)
                    {
                        continue;
                    }

                    // Samples the edge 0.5 units before and after the crossing along its length,
                    // clamped to the ends. The sign of each offset along stationNormal tells which
                    // side of the span line the edge runs toward. For example, if an edge ends at
                    // the crossing, its after-point equals the crossing (offset 0), and its
                    // before-point gives, say, -0.4. Only ContinuesSmall is set. An edge passing
                    // straight through sets both flags.
                    var distance = GetDistanceOnCurve(edge, point);
                    var length = GetCurveLengthSafe(edge);
                    var before = edge.GetPointAtDist(Math.Max(0.0, distance - 0.5));
                    var after = edge.GetPointAtDist(Math.Min(length, distance + 0.5));
                    var sideBefore = (new Point2(before.X, before.Y) - point).Dot(stationNormal);
                    var sideAfter = (new Point2(after.X, after.Y) - point).Dot(stationNormal);
                    candidates.Add(new SideIntersectionCandidate
                    {
                        Point = point,
                        Projection = projection,
                        ContinuesSmall = sideBefore < -1.0e-6 || sideAfter < -1.0e-6,
                        ContinuesLarge = sideBefore > 1.0e-6 || sideAfter > 1.0e-6
                    });
                }
            }

            return candidates;
        }

        /// <summary>
        /// Tests the segment from the chord midpoint ±300 units along the chord against each
        /// consecutive pair of alignment samples, and keeps the crossing nearest the midpoint. With
        /// fewer than two samples the loop does not run and the result is null.
        /// </summary>
        private static Point2? FindRouteOnSpanLine(Curve spanLine, Alignment alignment)
        {
            var midPoint = GetCurveMidPoint(spanLine);
            var axis = (new Point2(spanLine.EndPoint.X, spanLine.EndPoint.Y) - new Point2(spanLine.StartPoint.X, spanLine.StartPoint.Y)).Normalize();
            var a = midPoint + axis * -300.0;
            var b = midPoint + axis * 300.0;
            Point2? result = null;
            var best = double.MaxValue;
            for (var i = 0; i < alignment.Samples.Count - 1; i++)
            {
                if (BridgeLayoutCalculator.TrySegmentIntersection(a, b, alignment.Samples[i].Point, alignment.Samples[i + 1].Point, out var point)
                    && point.DistanceTo(midPoint) < best)
                {
                    best = point.DistanceTo(midPoint);
                    result = point;
                }
            }

            return result;
        }

        /// <summary>
        /// Projects the point onto each sample segment with t clamped to [0,1], keeps the nearest
        /// foot, and interpolates the station linearly. For example, with samples at (0,0) station
        /// 100 and (20,0) station 120, the point (5,3) gives t = 0.25 and station 105. Zero-length
        /// segments use t = 0. With fewer than two samples the result is StartStation.
        /// </summary>
        private static double GetStationOnAlignment(Alignment alignment, Point2 point)
        {
            var station = alignment.StartStation;
            var best = double.MaxValue;
            for (var i = 0; i < alignment.Samples.Count - 1; i++)
            {
                var a = alignment.Samples[i];
                var b = alignment.Samples[i + 1];
                var ab = b.Point - a.Point;
                var lengthSquared = ab.Dot(ab);
                // The 1e-12 guard avoids dividing by zero when two consecutive samples coincide.
                var t = lengthSquared < 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0, (point - a.Point).Dot(ab) / lengthSquared));
                var distance = (a.Point + ab * t).DistanceTo(point);
                if (distance < best)
                {
                    best = distance;
                    station = a.Station + (b.Station - a.Station) * t;
                }
            }

            return station;
        }

        private static Point2? FindCenterOnSpanLine(Curve spanLine, IReadOnlyList<ObjectId> centerCurves, Transaction tr)
        {
            var midPoint = GetCurveMidPoint(spanLine);
            return FindNearestAnyIntersection(spanLine, midPoint, centerCurves, tr);
        }

        /// <summary>
        /// This is the midpoint of the chord between the endpoints, not of the arc length, so for a
        /// bent span line it can lie off the curve. Z is dropped.
        /// </summary>
        private static Point2 GetCurveMidPoint(Curve curve)
        {
            var s = curve.StartPoint;
            var e = curve.EndPoint;
            return new Point2((s.X + e.X) / 2.0, (s.Y + e.Y) / 2.0);
        }

        private static Vector2 GetCurveDirection(Curve curve, Point2 center)
        {
            var a = new Point2(curve.StartPoint.X, curve.StartPoint.Y);
            var b = new Point2(curve.EndPoint.X, curve.EndPoint.Y);
            var direction = (b - a).Normalize();

            var distA = a.DistanceTo(center);
            var distB = b.DistanceTo(center);
            if (distB < distA)
            {
                return direction * -1.0;
            }

            return direction;
        }

        /// <summary>
        /// Intersects the extended probe curve with each listed curve. It keeps crossings on the
        /// requested side of origin along the axis, with a 1e-6 tolerance so a point at origin
        /// passes either way, and returns the one with the smallest straight-line distance to
        /// origin. Entities that are not curves are skipped, and the result is null when nothing
        /// qualifies.
        /// </summary>
        private static Point2? FindNearestPointOnCurveIntersection(
            Curve probe,
            Point2 origin,
            IReadOnlyList<ObjectId> curveIds,
            Transaction tr,
            bool preferPositive,
            Vector2 axis)
        {
            Point2? result = null;
            var best = double.MaxValue;

            foreach (var id in curveIds)
            {
                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (curve is null)
                {
                    continue;
                }

                var intersections = new Point3dCollection();
                probe.IntersectWith(curve, Intersect.ExtendThis, intersections, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d p in intersections)
                {
                    var point = new Point2(p.X, p.Y);
                    var delta = point - origin;
                    var signed = delta.Dot(axis);
                    if (preferPositive && signed < -1.0e-6)
                    {
                        continue;
                    }
                    if (!preferPositive && signed > 1.0e-6)
                    {
                        continue;
                    }

                    var distance = point.DistanceTo(origin);
                    if (distance < best)
                    {
                        best = distance;
                        result = point;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Picks the center curve whose closest point, without extension, is nearest the given
        /// point. It then returns the normalized XY part of that curve's first derivative at the
        /// foot. The direction follows the curve's parameter direction, which is why the caller
        /// aligns it with the alignment tangent. With no readable curves the result is null.
        /// </summary>
        private static Vector2? GetRouteDirectionAtPoint(Point2 point, IReadOnlyList<ObjectId> centerCurves, Transaction tr)
        {
            Curve? selected = null;
            Point3d foot = Point3d.Origin;
            var best = double.MaxValue;
            foreach (var id in centerCurves)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Curve curve)
                {
                    continue;
                }

                var candidateFoot = curve.GetClosestPointTo(new Point3d(point.X, point.Y, 0.0), false);
                var distance = candidateFoot.DistanceTo(new Point3d(point.X, point.Y, 0.0));
                if (distance < best)
                {
                    best = distance;
                    selected = curve;
                    foot = candidateFoot;
                }
            }

            if (selected is null)
            {
                return null;
            }

            var parameter = selected.GetParameterAtPoint(foot);
            var first = selected.GetFirstDerivative(parameter).GetNormal();
            return new Vector2(first.X, first.Y).Normalize();
        }

        /// <summary>
        /// Same search as FindNearestPointOnCurveIntersection, but without a side filter: the
        /// crossing closest to origin wins wherever it lies.
        /// </summary>
        private static Point2? FindNearestAnyIntersection(
            Curve probe,
            Point2 origin,
            IReadOnlyList<ObjectId> curveIds,
            Transaction tr)
        {
            Point2? result = null;
            var best = double.MaxValue;

            foreach (var id in curveIds)
            {
                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (curve is null)
                {
                    continue;
                }

                var intersections = new Point3dCollection();
                probe.IntersectWith(curve, Intersect.ExtendThis, intersections, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d p in intersections)
                {
                    var point = new Point2(p.X, p.Y);
                    var distance = point.DistanceTo(origin);
                    if (distance < best)
                    {
                        best = distance;
                        result = point;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a straight probe through origin along the axis and extends it. It keeps crossings
        /// on the requested side, with the same 1e-6 tolerance, and ranks them by absolute distance
        /// along the axis rather than by straight-line distance.
        /// </summary>
        private static Point2? FindNearestIntersectionOnAxis(
            Point2 origin,
            Vector2 axis,
            IReadOnlyList<ObjectId> curveIds,
            Transaction tr,
            bool preferPositive)
        {
            using var probe = new Line(
                new Point3d(origin.X - axis.X * 300.0, origin.Y - axis.Y * 300.0, 0.0),
                new Point3d(origin.X + axis.X * 300.0, origin.Y + axis.Y * 300.0, 0.0));

            Point2? result = null;
            var best = double.MaxValue;

            foreach (var id in curveIds)
            {
                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (curve is null)
                {
                    continue;
                }

                var intersections = new Point3dCollection();
                probe.IntersectWith(curve, Intersect.ExtendThis, intersections, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d p in intersections)
                {
                    var point = new Point2(p.X, p.Y);
                    var delta = point - origin;
                    var signed = delta.Dot(axis);

                    if (preferPositive && signed < -1.0e-6)
                    {
                        continue;
                    }

                    if (!preferPositive && signed > 1.0e-6)
                    {
                        continue;
                    }

                    var distance = Math.Abs(signed);
                    if (distance < best)
                    {
                        best = distance;
                        result = point;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A fallback edge search. It takes each curve's closest point to origin, discards any that
        /// lie more than 3 units away along the station axis, and keeps the one with the smallest
        /// offset along the width axis. A curve whose GetClosestPointTo throws is skipped rather
        /// than failing the whole lookup.
        /// </summary>
        private static Point2? FindNearestProjectedPointOnEdges(
            Point2 origin,
            Vector2 widthAxis,
            Vector2 stationAxis,
            IReadOnlyList<ObjectId> curveIds,
            Transaction tr)
        {
            Point2? result = null;
            var best = double.MaxValue;
            var normalizedStationAxis = stationAxis.Normalize();
            var normalizedWidthAxis = widthAxis.Normalize();

            foreach (var id in curveIds)
            {
                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (curve is null)
                {
                    continue;
                }

                Point3d closest;
                try
                {
                    closest = curve.GetClosestPointTo(new Point3d(origin.X, origin.Y, 0.0), false);
                }
                catch
                {
                    continue;
                }

                var point = new Point2(closest.X, closest.Y);
                var delta = point - origin;
                var stationOffset = Math.Abs(delta.Dot(normalizedStationAxis));
                if (stationOffset > 3.0)
                {
                    continue;
                }

                var widthOffset = Math.Abs(delta.Dot(normalizedWidthAxis));
                if (widthOffset < best)
                {
                    best = widthOffset;
                    result = point;
                }
            }

            return result;
        }

        /// <summary>
        /// Places controls at stations derived from the span table, centered on the bridge center
        /// station. For example, spans 20, 30 and 20 (total 70) at center 1000 give stations 965,
        /// 985, 1015 and 1035. n spans always yield n+1 controls. An empty span list throws before
        /// any geometry is touched.
        /// </summary>
        private static BridgeLayoutResult CalculateLayoutWithCadCurves(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            BeamLayoutOptions options,
            Transaction tr)
        {
            var spans = bridge.Spans.ToArray();
            if (spans.Length == 0)
            {
                throw new InvalidOperationException("桥梁跨径为空。             ");
            }

            var total = spans.Sum();
            var firstStation = bridge.CenterStation - total / 2.0;
            var stations = new List<double> { firstStation };
            var station = firstStation;
            foreach (var span in spans)
            {
                station += span;
                stations.Add(station);
            }

            var controls = stations
                .Select((controlStation, index) => CreateCadControlLine(
                    alignment,
                    bridge,
                    leftEdges,
                    rightEdges,
                    controlStation,
                    index,
                    options.DrawExtend,
                    tr))
                .ToList();

            var beams = CreateBeamLines(controls, options).ToList();
            return new BridgeLayoutResult { ControlLines = controls, BeamLines = beams };
        }

        /// <summary>
        /// Builds a control at a given station. The cross direction is the alignment tangent
        /// rotated by the skew angle, converted from degrees, and edge hits are found with finite
        /// probes of length extend. The width direction ignores the skew, so widths are measured
        /// square to the route.
        /// </summary>
        private static SpanControlLine CreateCadControlLine(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            double station,
            int index,
            double extend,
            Transaction tr)
        {
            var point = alignment.Locate(station);
            var angle = bridge.SkewAngleDegrees * Math.PI / 180.0;
            var direction = point.Tangent.Rotate(-angle).Normalize();

            // Checks both orientations only when both edge sets exist. The direction is flipped
            // only if the current orientation fails to find right ahead and left behind while the
            // opposite orientation finds both; in every other case it is kept.
            if (rightEdges.Count > 0 && leftEdges.Count > 0)
            {
                var rightAtPlus = FindCadIntersection(point.Point, direction, rightEdges, extend, tr);
                var leftAtMinus = FindCadIntersection(point.Point, direction * -1.0, leftEdges, extend, tr);
                var rightAtMinus = FindCadIntersection(point.Point, direction * -1.0, rightEdges, extend, tr);
                var leftAtPlus = FindCadIntersection(point.Point, direction, leftEdges, extend, tr);

                if (!(rightAtPlus is not null && leftAtMinus is not null)
                    && rightAtMinus is not null && leftAtPlus is not null)
                {
                    direction = direction * -1.0;
                }
            }

            var leftDirection = direction * -1.0;
            var widthDirection = point.Tangent.Rotate(-Math.PI / 2.0).Normalize();

            // Each side is searched on its expected half first and then on the other half. The
            // projected-point search below runs only when both probes miss.
            var leftPoint = FindCadIntersection(point.Point, leftDirection, leftEdges, extend, tr)
                ?? FindCadIntersection(point.Point, direction, leftEdges, extend, tr);
            var rightPoint = FindCadIntersection(point.Point, direction, rightEdges, extend, tr)
                ?? FindCadIntersection(point.Point, leftDirection, rightEdges, extend, tr);
            leftPoint ??= FindNearestProjectedPointOnEdges(point.Point, direction, point.Tangent, leftEdges, tr);
            rightPoint ??= FindNearestProjectedPointOnEdges(point.Point, direction, point.Tangent, rightEdges, tr);

            return new SpanControlLine
            {
                Index = index,
                Station = station,
                Center = point.Point,
                Direction = direction,
                WidthDirection = widthDirection,
                LeftPoint = leftPoint,
                RightPoint = rightPoint,
                LeftWidth = ProjectWidth(point.Point, leftPoint, widthDirection, isLeft: true),
                RightWidth = ProjectWidth(point.Point, rightPoint, widthDirection, isLeft: false)
            };
        }

        /// <summary>
        /// Signed projection of the edge point onto the width direction, negated for the left so
        /// that points on their expected sides give positive widths. For example, with width
        /// direction (1,0) and center (0,0), a left point (-6,0.5) gives 6 and a right point
        /// (5.5,0) gives 5.5. A missing point gives 0.
        /// </summary>
        private static double ProjectWidth(Point2 center, Point2? edgePoint, Vector2 widthDirection, bool isLeft)
        {
            if (edgePoint is null)
            {
                return 0.0;
            }

            var signed = (edgePoint.Value - center).Dot(widthDirection.Normalize());
            return isLeft ? -signed : signed;
        }

        private static Point2? FindCadIntersection(
            Point2 origin,
            Vector2 direction,
            IReadOnlyList<ObjectId> curveIds,
            double extend,
            Transaction tr)
        {
            // The probe starts at origin and is not extended. With Intersect.OnBothOperands,
            // crossings beyond extend, or outside the edge's own extent, are not returned.
            using var probe = new Line(
                new Point3d(origin.X, origin.Y, 0.0),
                new Point3d(origin.X + direction.X * extend, origin.Y + direction.Y * extend, 0.0));

            Point2? result = null;
            var best = double.MaxValue;

            foreach (var id in curveIds)
            {
                var curve = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (curve is null)
                {
                    continue;
                }

                var pts = new Point3dCollection();
                probe.IntersectWith(curve, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero);
                foreach (Point3d p in pts)
                {
                    var point = new Point2(p.X, p.Y);
                    // Crossings more than 1e-6 behind origin along the direction are discarded, so
                    // a point exactly at origin is still accepted.
                    if ((point - origin).Dot(direction) < -1.0e-6)
                    {
                        continue;
                    }

                    var distance = point.DistanceTo(origin);
                    if (distance < best)
                    {
                        best = distance;
                        result = point;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the correction flow against an existing correction workbook. It reads wet-joint
        /// overrides and cantilever corrections, then builds the layout plan one of two ways. The
        /// full-recalculation action replans every span and applies the corrections. The other
        /// actions rebuild the plan from the workbook's beam layout sheet. It then builds table
        /// rows, draws for the two drawing actions, and logs each row. Finally it either writes the
        /// corrected-export workbook and returns, or writes the normal export when that option is
        /// on.
        /// </summary>
        private static void RunCorrectBeams(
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
            // The path must be set and the file must exist before anything is read; otherwise the
            // method throws.
            if (string.IsNullOrWhiteSpace(options.CorrectionExcelPath) || !File.Exists(options.CorrectionExcelPath))
            {
                throw new InvalidOperationException("修正布梁前请先选择包含布梁、悬臂修正sheet的Excel文件。");
            }

            logs.Add("修正Excel路径：" + options.CorrectionExcelPath);
            var tableOptions = CreateBeamTableOptions(options);
            var wetJointOverrides = ReadWetJointOverrides(options, logs);
            // ToDictionary throws if two overrides share the same (SpanIndex, IsStartSide) key, so
            // duplicate rows in the correction sheet stop the run.
            tableOptions.WetJointOverrides = wetJointOverrides.ToDictionary(item => (item.SpanIndex, item.IsStartSide));
            var correctionInputs = ReadCantileverCorrections(options, logs);
            BeamLayoutPlan layoutPlan;
            IReadOnlyList<CantileverCorrectionResult> correctionResults;

            if (options.Action == BeamAction.RecalculateCorrectedBeams)
            {
                logs.Add(string.Format(
                    "按修正表重新布梁：全桥重新执行自动布梁，湿接缝默认范围={0:F3}~{1:F3}，策略={2}，特殊布梁={3}。",
                    options.WetJointMin,
                    options.WetJointMax,
                    FormatWetJointPreference(options.WetJointPreference),
                    options.EnableSpecialBeamLayout ? "启用" : "关闭"));
                logs.Add("本次不使用导入Excel的“布梁”sheet作为梁位基准；湿接缝修正G/H作为局部例外。 ");
                layoutPlan = BeamSpanLayoutCalculator.CreatePlan(spanControls, bridge, tableOptions);
                layoutPlan = ApplyCorrectionInputsToAutoLayout(controls, layoutPlan, tableOptions, correctionInputs, wetJointOverrides, logs);
                correctionResults = CreateCorrectionResultsFromPlan(controls, layoutPlan, tableOptions, correctionInputs, wetJointOverrides, logs);
            }
            else
            {
                // Diagnostic messages from reading the sheet are logged before any decision, so
                // the reason is in the log even when the run stops below.
                var workbookBeamLayout = BeamParameterWorkbookWriter.ReadBeamLayoutSpansWithDiagnostics(options.CorrectionExcelPath);
                foreach (var message in workbookBeamLayout.Messages)
                {
                    logs.Add(message);
                }

                var workbookBeamSpans = workbookBeamLayout.Spans;
                logs.Add(workbookBeamSpans.Count > 0
                    ? string.Format("已读取“布梁”sheet：扫描{0}行，得到{1}孔；本次只取原左右边梁坐标作为修正基准，梁片数将按悬臂修正和湿接缝修正重新计算。", workbookBeamLayout.DataRowCount, workbookBeamSpans.Count)
                    : "未从“布梁”sheet读取到有效梁位，修正布梁停止：" + workbookBeamLayout.ErrorMessage);
                // Reaching this point with no spans throws after the reason has been logged;
                // nothing is drawn or written.
                if (workbookBeamSpans.Count == 0)
                {
                    throw new InvalidOperationException("修正Excel的“布梁”sheet没有有效梁位数据，不能修正布梁。" + workbookBeamLayout.ErrorMessage);
                }

                layoutPlan = CreateCorrectedLayoutPlanFromWorkbook(controls, spanControls, bridge, workbookBeamSpans, tableOptions, correctionInputs, wetJointOverrides, logs);
                correctionResults = CreateCorrectionResultsFromPlan(controls, layoutPlan, tableOptions, correctionInputs, wetJointOverrides, logs);
            }
            LogBridgeUnits(logs, bridge);
            // Table rows are built once from the final plan. Drawing, per-row logging and both
            // exports all read these same rows.
            var tableRows = BuildBeamTableRows(alignment, bridge, leftEdges, rightEdges, spanLines, centerCurves, controls, options, tableOptions, tr, layoutPlan);

            if (options.Action == BeamAction.CorrectBeams || options.Action == BeamAction.RecalculateCorrectedBeams)
            {
                DrawCalculatedBeamLines(controls, tableRows, layoutPlan, model, tr, options);
                var cantileverCount = DrawCantileverControlLines(controls, tableRows, layoutPlan, leftEdges, rightEdges, Array.Empty<ObjectId>(), model, tr, options);
                // Null span layouts are skipped, so spans without a layout add nothing to the
                // logged beam count.
                var beamCount = layoutPlan.SpanLayouts.Where(x => x is not null).Sum(x => x.BeamCount);
                logs.Add(string.Format(
                    "修正后CAD绘制：梁位线 {0} 条，悬臂断面 {1} 个。梁线图层 {2}，悬臂图层 {3}。",
                    beamCount,
                    cantileverCount,
                    options.BeamOutputLayer,
                    options.CantileverControlLayer));
            }
            else
            {
                logs.Add("已按修正Excel计算最终布梁结果，本次只输出Excel，不刷新CAD梁线和悬臂线。");
            }

            foreach (var row in tableRows)
            {
                // Invalid rows show "--" for both the beam count and the wet-joint width instead
                // of numbers.
                var count = row.IsValid ? row.BeamCount.ToString(CultureInfo.InvariantCulture) : "--";
                var wetJoint = row.IsValid ? row.WetJointWidth.ToString("F3", CultureInfo.InvariantCulture) : "--";
                logs.Add(string.Format(
                    "修正布梁第{0}孔 起点{1} 梁片数={2} 平均湿接缝={3} {4} {5}",
                    row.Index + 1,
                    FormatStation(row.Station),
                    count,
                    wetJoint,
                    FormatCantileverEnds(row),
                    row.Note));
            }

            logs.Add("修正Excel作为输入基准保留不覆盖；Q~U修正结果将写入最终Excel输出文件。 ");
            // The corrected export goes to its own path and receives both the main Excel path and
            // the correction path. The return skips the normal export branch below, so the two
            // exports never run in the same call.
            if (options.Action == BeamAction.ExportCorrectedExcel)
            {
                if (string.IsNullOrWhiteSpace(options.CorrectionExportExcelPath))
                {
                    throw new InvalidOperationException("输出最终Excel前请先设置最终Excel布梁信息输出路径。");
                }

                // drawBoundary is false here, so area rows are computed for the workbook without
                // adding boundary entities to the drawing.
                var bridgeAreaRows = CreateBridgeAreaBoundaries(alignment, bridge, leftEdges, rightEdges, centerCurves, controls, layoutPlan, model, tr, options, drawBoundary: false);
                BeamParameterWorkbookWriter.Write(
                    options.CorrectionExportExcelPath,
                    bridge,
                    controls,
                    tableRows,
                    CreateBeamExportOptions(options),
                    layoutPlan,
                    options.ExcelPath,
                    options.CorrectionExcelPath,
                    correctionInputs,
                    correctionResults,
                    bridgeAreaRows);
                logs.Add("最终Excel布梁信息已输出：" + options.CorrectionExportExcelPath);
                return;
            }

            if (options.ExportExcel)
            {
                // The normal export uses the Write overload without the correction-workbook path,
                // but still passes the correction inputs and results.
                var bridgeAreaRows = CreateBridgeAreaBoundaries(alignment, bridge, leftEdges, rightEdges, centerCurves, controls, layoutPlan, model, tr, options, drawBoundary: false);
                BeamParameterWorkbookWriter.Write(options.ExportExcelPath, bridge, controls, tableRows, CreateBeamExportOptions(options), layoutPlan, options.ExcelPath, correctionInputs, correctionResults, bridgeAreaRows);
                logs.Add("Excel布梁信息已输出：" + options.ExportExcelPath);
            }
        }

        /// <summary>
        /// Builds an automatic plan from the span control pairs, applies cantilever corrections to
        /// it, builds table rows without span lines, then draws the area boundaries into model
        /// space and writes everything to the main export path. The export path must be set first;
        /// otherwise the method throws before any work is done.
        /// </summary>
        private static void RunExportBridgeAreaExcel(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            IReadOnlyList<ObjectId> centerCurves,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<SpanControlPair> spanControls,
            BlockTableRecord model,
            Transaction tr,
            BeamRunOptions options,
            List<string> logs)
        {
            if (string.IsNullOrWhiteSpace(options.ExportExcelPath))
            {
                throw new InvalidOperationException("输出桥梁面积前请先设置Excel输出路径。");
            }

            var tableOptions = CreateBeamTableOptions(options);
            var layoutPlan = BeamSpanLayoutCalculator.CreatePlan(spanControls, bridge, tableOptions);
            var correctionInputs = ReadCantileverCorrections(options, logs);
            // Corrections are applied after the plan exists because
            // ApplyExcelCantileverCorrections takes the plan as input.
            var correctionResults = ApplyExcelCantileverCorrections(controls, layoutPlan, tableOptions, correctionInputs, logs);

            var tableRows = BuildBeamTableRows(alignment, bridge, leftEdges, rightEdges, Array.Empty<ObjectId>(), centerCurves, controls, options, tableOptions, tr, layoutPlan);

            var bridgeAreaRows = CreateBridgeAreaBoundaries(alignment, bridge, leftEdges, rightEdges, centerCurves, controls, layoutPlan, model, tr, options, drawBoundary: true);
            BeamParameterWorkbookWriter.Write(options.ExportExcelPath, bridge, controls, tableRows, CreateBeamExportOptions(options), layoutPlan, options.ExcelPath, correctionInputs, correctionResults, bridgeAreaRows);
            logs.Add("桥梁面积已写入主Excel sheet：" + options.ExportExcelPath);
            logs.Add("桥梁面积：已按1m间距沿设计线和路基边线采样，在图层 " + options.BridgeAreaBoundaryLayer + " 保留每孔左幅/右幅闭合多段线，共" + bridgeAreaRows.Count + "个闭合面；本功能暂不计桥梁加宽面积。");
        }

        /// <summary>
        /// Produces left and right area rows for each span, with the span count capped by both
        /// controls minus one and the bridge span count. Each span's start and end controls come
        /// from GetSpanControlPair rather than straight from the controls list. drawBoundary
        /// decides whether closed outlines are also added to model space.
        /// </summary>
        private static IReadOnlyList<BridgeAreaRow> CreateBridgeAreaBoundaries(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<ObjectId> leftEdges,
            IReadOnlyList<ObjectId> rightEdges,
            IReadOnlyList<ObjectId> centerCurves,
            IReadOnlyList<SpanControlLine> controls,
            BeamLayoutPlan layoutPlan,
            BlockTableRecord model,
            Transaction tr,
            BeamRunOptions options,
            bool drawBoundary)
        {
            var rows = new List<BridgeAreaRow>();
            var spanCount = Math.Min(Math.Max(0, controls.Count - 1), bridge.Spans.Count);
            for (var spanIndex = 0; spanIndex < spanCount; spanIndex++)
            {
                var pair = GetSpanControlPair(layoutPlan, controls, spanIndex);
                // Left is added before right for each span, so rows run span by span with the left
                // row first.
                AddBridgeAreaBoundary(rows, alignment, bridge, leftEdges, centerCurves, pair.Start, pair.End, spanIndex, BridgeEdgeSide.Left, model, tr, options, drawBoundary);
                AddBridgeAreaBoundary(rows, alignment, bridge, rightEdges, centerCurves, pair.Start, pair.End, spanIndex, BridgeEdgeSide.Right, model, tr, options, drawBoundary);
            }

            return rows;
        }
    }
}
