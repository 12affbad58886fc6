using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AutoBeam.Cad;

/// <summary>
/// Builds an alignment from an ICD text file: the second line gives the start point and heading,
/// and each later line adds one line, arc or spiral element that continues from where the previous
/// one ended.
/// </summary>
public static class IcdAlignmentReader
{
    public static Alignment Read(string path, double step = 1.0)
    {
        var lines = File.ReadAllLines(path);
        // The first line is never read; at least a start line and one element line must follow it.
        if (lines.Length < 3) throw new InvalidDataException("ICD 文件行数不足。             ");

        var startNums = SplitNumbers(lines[1]);
        if (startNums.Length < 3) throw new InvalidDataException("ICD 起点行格式不正确。             ");
        double heading = startNums[2];
        double station = 0.0;
        // The first number becomes Y and the second becomes X. The heading is passed straight to
        // Sin/Cos, so it is in radians and measured from the +Y axis.
        var point = new Point2(startNums[1], startNums[0]);

        var samples = new List<AlignmentSample> { new AlignmentSample(station, point) };
        var segments = new List<AlignmentSegment>();
        // Builds the arc in closed form by rotating the start radius vector about the centre, so
        // no error builds up along it. For example, length 50 with radius 100 and sign +1 gives
        // totalTheta 0.5 rad.
        void AddCircularArc(double length, double radius, double sign)
        {
            double startStation = station;
            var startPoint = point;
            double startHeading = heading;

            var tangent = new Vector2(Math.Sin(startHeading), Math.Cos(startHeading));
            var center = startPoint + tangent.Rotate(-Math.PI / 2.0).Normalize() * (sign * Math.Abs(radius));
            var startRadius = startPoint - center;
            double totalTheta = sign * length / Math.Abs(radius);
            double endHeading = startHeading + totalTheta;
            var endPoint = center + startRadius.Rotate(-totalTheta);

            // The sampling step is never below 0.5. For example, length 10 with step 0.2 gives 20
            // pieces, not 50.
            int pieces = Math.Max(1, (int)Math.Ceiling(length / Math.Max(step, 0.5)));
            var polyline = new List<Point2> { startPoint };
            for (int piece = 1; piece <= pieces; piece++)
            {
                double t = piece / (double)pieces;
                var p = center + startRadius.Rotate(-totalTheta * t);
                double s = startStation + length * t;
                polyline.Add(p);
                samples.Add(new AlignmentSample(s, p));
            }

            // Updates the shared station, point and heading, so the next element starts at the
            // exact closed-form end of this arc.
            station = startStation + length;
            point = endPoint;
            heading = endHeading;
            segments.Add(new AlignmentSegment
            {
                Type = AlignmentSegmentType.CircularArc,
                StartStation = startStation,
                EndStation = station,
                StartPoint = startPoint,
                EndPoint = endPoint,
                StartHeading = startHeading,
                EndHeading = endHeading,
                Radius = radius,
                Sign = sign,
                StartCurvature = sign / Math.Abs(radius),
                EndCurvature = sign / Math.Abs(radius),
                Points = polyline
            });
        }

        // Steps along the element by numeric integration: each step turns the heading first and
        // then advances the point along the new tangent. A zero or negative length produces no
        // steps and a zero-length segment.
        void AddSegment(AlignmentSegmentType segmentType, double length, double parameter, double direction, Func<double, double> curvatureAt)
        {
            double startStation = station;
            var startPoint = point;
            double startHeading = heading;
            var polyline = new List<Point2> { point };
            double done = 0.0;
            // The 1e-9 tolerance prevents a tiny extra step caused by floating-point leftovers;
            // the last step is shortened to fit the remaining length.
            while (done < length - 1e-9)
            {
                double ds = Math.Min(step, length - done);
                // Uses the curvature at the middle of the step, which gives the exact heading
                // change when curvature varies linearly.
                double curvature = curvatureAt(done + ds / 2.0);
                heading += curvature * ds;
                var tangent = new Vector2(Math.Sin(heading), Math.Cos(heading));
                point += tangent * ds;
                station += ds;
                done += ds;
                polyline.Add(point);
                samples.Add(new AlignmentSample(station, point));
            }

            segments.Add(new AlignmentSegment
            {
                Type = segmentType,
                StartStation = startStation,
                EndStation = station,
                StartPoint = startPoint,
                EndPoint = point,
                StartHeading = startHeading,
                EndHeading = heading,
                Radius = parameter,
                Sign = direction,
                StartCurvature = curvatureAt(0.0),
                EndCurvature = curvatureAt(length),
                Points = polyline
            });
        }

        // Element lines start at the third line. Unknown type codes and lines with too few numbers
        // are skipped without error.
        for (int i = 2; i < lines.Length; i++)
        {
            var nums = SplitNumbers(lines[i]);
            if (nums.Length == 0) continue;
            // The type code is rounded, so 1.0 and 1 both mean a line.
            int elementType = (int)Math.Round(nums[0]);
            switch (elementType)
            {
                // Type 0 ends reading, and any lines after it are ignored.
                case 0:
                    return new Alignment(samples, segments);
                case 1 when nums.Length >= 2:
                    AddSegment(AlignmentSegmentType.Line, nums[1], 0.0, 0.0, _ => 0.0);
                    break;
                case 2 when nums.Length >= 4:
                    {
                        // Only the sign of the fourth value is used.
                        double radius = nums[1], length = nums[2], sign = Math.Sign(nums[3]);
                        AddCircularArc(length, radius, sign);
                        break;
                    }
                case 3 when nums.Length >= 4: // clothoid from curvature 0 to 1/|radius|
                    {
                        double clothoidParameter = nums[1];
                        double radius = nums[2];
                        // Spiral length is A²/R. For example, A = 100 and R = 200 give length 50.
                        double length = clothoidParameter * clothoidParameter / Math.Abs(radius);
                        double sign = Math.Sign(nums[3]);
                        // Curvature rises linearly from 0 at the start to sign/|R| at the end; Max
                        // avoids dividing by zero when the length is 0.
                        AddSegment(AlignmentSegmentType.Spiral, length, Math.Abs(radius), sign, s => sign / Math.Abs(radius) * s / Math.Max(length, 1e-9));
                        break;
                    }
                case 4 when nums.Length >= 4: // clothoid from curvature 1/|radius| to 0
                    {
                        double clothoidParameter = nums[1];
                        double radius = nums[2];
                        double length = clothoidParameter * clothoidParameter / Math.Abs(radius);
                        double sign = Math.Sign(nums[3]);
                        AddSegment(AlignmentSegmentType.Spiral, length, Math.Abs(radius), sign, s => sign / Math.Abs(radius) * (1.0 - s / Math.Max(length, 1e-9)));
                        break;
                    }
            }
        }

        // Reached when there is no type-0 line, and returns every element parsed so far.
        return new Alignment(samples, segments);
    }

    /// <summary>
    /// Splits on commas, spaces and tabs. A blank line yields an empty array, and any non-numeric
    /// token makes double.Parse throw.
    /// </summary>
    private static double[] SplitNumbers(string line)
    {
        return line.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.Parse(x, CultureInfo.InvariantCulture))
            .ToArray();
    }
}
