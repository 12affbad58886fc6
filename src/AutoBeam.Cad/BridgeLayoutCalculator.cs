/*
 * Lays out a bridge's span control lines and beam lines in plan. Calculate derives pier stations
 * from the centre station and span lengths. At each station it builds a control line skewed from
 * the alignment tangent and crosses it with the left and right edge polylines to find edge points
 * and widths. CreateBeamLines then sets parallel beam offsets from the narrowest widths found over
 * all control lines. Each beam runs straight from the first control line to the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoBeam.Cad
{
    public static class BridgeLayoutCalculator
    {
        public static BridgeLayoutResult Calculate(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<Polyline2> leftEdges,
            IReadOnlyList<Polyline2> rightEdges,
            BeamLayoutOptions options)
        {
            var spans = bridge.Spans.ToArray();
            if (spans.Length == 0)
            {
                // An empty span list leaves no stations to lay out, so the calculation stops here.
                throw new InvalidOperationException("桥梁跨径为空。             ");
            }

            var totalLength = spans.Sum();
            // The bridge is centred on CenterStation; e.g. spans 20 and 30 about station 100 give
            // stations 75, 95 and 125, one more than the span count.
            var firstStation = bridge.CenterStation - totalLength / 2.0;
            var stations = new List<double> { firstStation };
            var station = firstStation;
            foreach (var span in spans)
            {
                station += span;
                stations.Add(station);
            }

            var controls = stations
                .Select((s, index) => CreateControlLine(alignment, bridge, leftEdges, rightEdges, s, index, options.DrawExtend))
                .ToList();
            var beams = CreateBeamLines(controls, options).ToList();

            return new BridgeLayoutResult
            {
                ControlLines = controls,
                BeamLines = beams
            };
        }

        private static SpanControlLine CreateControlLine(
            Alignment alignment,
            BridgeInfo bridge,
            IReadOnlyList<Polyline2> leftEdges,
            IReadOnlyList<Polyline2> rightEdges,
            double station,
            int index,
            double extend)
        {
            var centerline = alignment.Locate(station);
            var skewAngle = bridge.SkewAngleDegrees * Math.PI / 180.0;
            // The control line follows the tangent rotated by the skew angle, while widths are
            // measured square to the tangent.
            var direction = centerline.Tangent.Rotate(-skewAngle).Normalize();
            var widthDirection = centerline.Tangent.Rotate(-Math.PI / 2.0).Normalize();

            var leftOutward = direction * -1;
            var rightOutward = direction;
            // Both searches scan the same line through the centre, in both directions, so the side
            // comes only from which edge set is searched.
            var leftPoint = FindNearestIntersection(centerline.Point, leftOutward, leftEdges, extend);
            var rightPoint = FindNearestIntersection(centerline.Point, rightOutward, rightEdges, extend);

            return new SpanControlLine
            {
                Index = index,
                Station = station,
                Center = centerline.Point,
                Direction = direction,
                WidthDirection = widthDirection,
                LeftPoint = leftPoint,
                RightPoint = rightPoint,
                LeftWidth = ProjectWidth(centerline.Point, leftPoint, widthDirection, true),
                RightWidth = ProjectWidth(centerline.Point, rightPoint, widthDirection, false)
            };
        }

        private static double ProjectWidth(Point2 center, Point2? edgePoint, Vector2 widthDirection, bool isLeft)
        {
            if (!edgePoint.HasValue)
            {
                // A missing edge point counts as zero width.
                return 0;
            }

            var projected = (edgePoint.Value - center).Dot(widthDirection.Normalize());
            // Negating the left projection makes a left edge on the negative width side a positive
            // width.
            return isLeft ? -projected : projected;
        }

        private static Point2? FindNearestIntersection(Point2 origin, Vector2 direction, IReadOnlyList<Polyline2> polylines, double extend)
        {
            var normalized = direction.Normalize();
            // The probe segment spans extend on each side of the origin, so its length is 2 *
            // extend.
            var start = origin + normalized * (-extend);
            var end = origin + normalized * extend;
            Point2? best = null;
            var bestDistance = double.MaxValue;

            foreach (var polyline in polylines)
            {
                // A polyline with fewer than two points has no segments and adds nothing.
                for (var i = 0; i < polyline.Points.Count - 1; i++)
                {
                    if (TrySegmentIntersection(start, end, polyline.Points[i], polyline.Points[i + 1], out var intersection))
                    {
                        var distance = intersection.DistanceTo(origin);
                        // Only the hit closest to the origin is kept across all polylines; with no
                        // hit the result stays null.
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = intersection;
                        }
                    }
                }
            }

            return best;
        }

        public static bool TrySegmentIntersection(Point2 a, Point2 b, Point2 c, Point2 d, out Point2 point)
        {
            var ab = b - a;
            var cd = d - c;
            var denominator = ab.Cross(cd);
            // A near-zero cross product means the segments are parallel or collinear, and that is
            // reported as no intersection.
            if (Math.Abs(denominator) < 1e-9)
            {
                point = default;
                return false;
            }

            var ac = c - a;
            // t is the position along a-b and u the position along c-d, both as fractions in [0,
            // 1].
            var t = ac.Cross(cd) / denominator;
            var u = ac.Cross(ab) / denominator;
            // The small tolerance lets hits exactly at segment endpoints count.
            if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9)
            {
                point = default;
                return false;
            }

            point = a + ab * t;
            return true;
        }

        private static IEnumerable<BeamLine> CreateBeamLines(IReadOnlyList<SpanControlLine> controls, BeamLayoutOptions options)
        {
            // Beams need at least two control lines and both edge points on every one; otherwise
            // nothing is yielded.
            if (controls.Count < 2 || controls.Any(x => !x.LeftPoint.HasValue || !x.RightPoint.HasValue))
            {
                yield break;
            }

            var minLeftWidth = controls.Min(x => x.LeftWidth);
            var minRightWidth = controls.Min(x => x.RightWidth);
            // Example: narrowest left width 6.2, edge distance 0.5 and spacing 1.8 give floor(5.7
            // / 1.8) = 3 left beams.
            var leftCount = Math.Max(0, (int)Math.Floor((minLeftWidth - options.EdgeDistance) / options.BeamSpacing));
            var rightCount = Math.Max(0, (int)Math.Floor((minRightWidth - options.EdgeDistance) / options.BeamSpacing));

            var lineIndex = 1;
            // Lines are numbered from 1 in order: the farthest left beam first, then the centre
            // beam, then right beams outward.
            for (var offsetIndex = leftCount; offsetIndex >= 1; offsetIndex--)
            {
                yield return CreateBeam(lineIndex++, controls, -offsetIndex * options.BeamSpacing);
            }

            yield return CreateBeam(lineIndex++, controls, 0);

            for (var offsetIndex = 1; offsetIndex <= rightCount; offsetIndex++)
            {
                yield return CreateBeam(lineIndex++, controls, offsetIndex * options.BeamSpacing);
            }
        }

        private static BeamLine CreateBeam(int index, IReadOnlyList<SpanControlLine> controls, double offset)
        {
            // Only the first and last control lines set the beam ends; each end is offset along
            // its own control line's skewed direction.
            var first = controls.First();
            var last = controls.Last();
            return new BeamLine(
                index,
                first.Center + first.Direction * offset,
                last.Center + last.Direction * offset);
        }
    }
}
