/*
 * Maps a station along a route to a plan position and unit tangent. The constructor sorts samples
 * by station and needs at least two. Locate evaluates the first typed segment covering the station
 * as a line, arc or spiral. Otherwise it interpolates between the bracketing samples,
 * extrapolating from the end pairs beyond the sampled range. Headings become vectors as (sin,
 * cos), so heading 0 points along +Y and π/2 along +X.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoBeam.Cad;

public sealed class Alignment
{
    public Alignment(IReadOnlyList<AlignmentSample> samples, IReadOnlyList<AlignmentSegment>? segments = null)
    {
        // Sorting comes first so that the binary search in Locate, StartStation and EndStation all
        // see stations in ascending order.
        Samples = samples.OrderBy(x => x.Station).ToArray();
        Segments = segments ?? Array.Empty<AlignmentSegment>();
        if (Samples.Count < 2) throw new ArgumentException("路线采样点数量不足。", nameof(samples));
    }

    public IReadOnlyList<AlignmentSample> Samples { get; }
    public IReadOnlyList<AlignmentSegment> Segments { get; }
    public double StartStation => Samples[0].Station;
    public double EndStation => Samples[Samples.Count - 1].Station;

    public AlignmentPoint Locate(double station)
    {
        var segment = FindSegment(station);
        if (segment != null) return LocateOnSegment(segment, station);

        if (station <= StartStation) return FromSegment(Samples[0], Samples[1], station);
        if (station >= EndStation) return FromSegment(Samples[Samples.Count - 2], Samples[Samples.Count - 1], station);

        // The search keeps Samples[lo].Station <= station < Samples[hi].Station; with stations 0,
        // 10, 20, 30 and station 15 it ends at the 10–20 pair, giving t 0.5 in FromSegment.
        int lo = 0, hi = Samples.Count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (Samples[mid].Station <= station) lo = mid; else hi = mid;
        }
        return FromSegment(Samples[lo], Samples[lo + 1], station);
    }

    private AlignmentSegment? FindSegment(double station)
    {
        foreach (var segment in Segments)
        {
            // Segments are tried in list order with a 1e-7 tolerance at both ends, so where two
            // segments touch or overlap the earlier one wins.
            if (station >= segment.StartStation - 1e-7 && station <= segment.EndStation + 1e-7) return segment;
        }
        return null;
    }

    private static AlignmentPoint LocateOnSegment(AlignmentSegment segment, double station)
    {
        double length = segment.EndStation - segment.StartStation;
        // Clamping maps a station just outside the segment ends onto them, while the returned
        // point keeps the requested station; a zero-length segment returns its start point and
        // start heading.
        double s = Math.Max(0.0, Math.Min(length, station - segment.StartStation));
        if (length < 1e-9) return new AlignmentPoint(station, segment.StartPoint, HeadingToVector(segment.StartHeading));

        switch (segment.Type)
        {
            case AlignmentSegmentType.Line:
                return LocateLine(segment, station, s, length);
            case AlignmentSegmentType.CircularArc:
                return LocateCircularArc(segment, station, s);
            case AlignmentSegmentType.Spiral:
                return LocateSpiral(segment, station, s, length);
            default:
                return FromSegment(new AlignmentSample(segment.StartStation, segment.StartPoint), new AlignmentSample(segment.EndStation, segment.EndPoint), station);
        }
    }

    private static AlignmentPoint LocateLine(AlignmentSegment segment, double station, double s, double length)
    {
        var heading = HeadingToVector(segment.StartHeading).Normalize();
        double a = s / length;
        var endOffset = segment.EndPoint - segment.StartPoint;
        // The point is interpolated toward EndPoint unless it equals StartPoint, in which case it
        // walks along the start heading; the tangent is always the start heading.
        var point = endOffset.Length > 1e-9
            ? new Point2(segment.StartPoint.X + endOffset.X * a, segment.StartPoint.Y + endOffset.Y * a)
            : segment.StartPoint + heading * s;
        return new AlignmentPoint(station, point, heading);
    }

    private static AlignmentPoint LocateCircularArc(AlignmentSegment segment, double station, double s)
    {
        double radius = Math.Abs(segment.Radius);
        if (radius < 1e-9) return LocateLine(segment, station, s, Math.Max(segment.EndStation - segment.StartStation, 1e-9));

        // A nonzero Sign sets the turn direction; otherwise the wrapped heading change does, so a
        // raw change of 6.0 rad wraps to about -0.28 and gives -1, and no change defaults to 1.
        int sign = segment.Sign == 0
            ? Math.Sign(NormalizeAngle(segment.EndHeading - segment.StartHeading))
            : Math.Sign(segment.Sign);
        if (sign == 0) sign = 1;

        var startTangent = HeadingToVector(segment.StartHeading).Normalize();
        // The centre sits one radius from the start point, along the start tangent turned a
        // quarter turn, on the side given by sign.
        var center = segment.StartPoint + startTangent.Rotate(-Math.PI / 2.0).Normalize() * (sign * radius);
        var startRadius = segment.StartPoint - center;
        // The swept angle is arc length over radius: radius 100 and s 50 give 0.5 rad, which is
        // also added to the start heading for the tangent.
        double theta = sign * s / radius;
        var point = center + startRadius.Rotate(-theta);
        var tangent = HeadingToVector(segment.StartHeading + theta).Normalize();
        return new AlignmentPoint(station, point, tangent);
    }

    private static AlignmentPoint LocateSpiral(AlignmentSegment segment, double station, double s, double length)
    {
        var points = segment.Points;
        if (points.Count >= 2)
        {
            // Points are taken as evenly spaced in station: with 5 points and s/length 0.6, scaled
            // is 2.4, so index 2 and localT 0.4; at the far end index is clamped to 3 and localT 1
            // gives the last point.
            double position = length > 1e-9 ? s / length : 0.0;
            double scaled = position * (points.Count - 1);
            int index = (int)Math.Floor(scaled);
            if (index >= points.Count - 1) index = points.Count - 2;
            if (index < 0) index = 0;
            double localT = scaled - index;
            var a = points[index];
            var b = points[index + 1];
            var point = new Point2(a.X + (b.X - a.X) * localT, a.Y + (b.Y - a.Y) * localT);
            var tangent = (b - a).Length > 1e-9 ? (b - a).Normalize() : HeadingToVector(segment.StartHeading).Normalize();
            return new AlignmentPoint(station, point, tangent);
        }

        double heading = segment.StartHeading;
        var current = segment.StartPoint;
        double done = 0.0;
        // Without points, curvature runs linearly from StartCurvature to EndCurvature and is
        // integrated in steps of length/2000 held between 0.005 and 0.02, each sampled at its
        // midpoint, with the heading turned before the move.
        double dStep = Math.Min(0.02, Math.Max(length / 2000.0, 0.005));
        while (done < s - 1e-10)
        {
            double d = Math.Min(dStep, s - done);
            double t = (done + d / 2.0) / Math.Max(length, 1e-9);
            double curvature = segment.StartCurvature + (segment.EndCurvature - segment.StartCurvature) * t;
            heading += curvature * d;
            current += HeadingToVector(heading) * d;
            done += d;
        }
        return new AlignmentPoint(station, current, HeadingToVector(heading).Normalize());
    }

    private static Vector2 HeadingToVector(double heading)
    {
        return new Vector2(Math.Sin(heading), Math.Cos(heading));
    }

    private static double NormalizeAngle(double angle)
    {
        while (angle > Math.PI) angle -= Math.PI * 2;
        while (angle < -Math.PI) angle += Math.PI * 2;
        return angle;
    }

    private static AlignmentPoint FromSegment(AlignmentSample a, AlignmentSample b, double station)
    {
        double d = b.Station - a.Station;
        // Coincident stations give t 0 and the first point; t is not clamped, so stations beyond
        // the pair extrapolate along the chord.
        double t = Math.Abs(d) < 1e-9 ? 0.0 : (station - a.Station) / d;
        var point = new Point2(
            a.Point.X + (b.Point.X - a.Point.X) * t,
            a.Point.Y + (b.Point.Y - a.Point.Y) * t);
        var tangent = (b.Point - a.Point).Normalize();
        return new AlignmentPoint(station, point, tangent);
    }
}

public sealed class AlignmentSample
{
    public AlignmentSample(double station, Point2 point)
    {
        Station = station;
        Point = point;
    }

    public double Station { get; }
    public Point2 Point { get; }
}

public sealed class AlignmentPoint
{
    public AlignmentPoint(double station, Point2 point, Vector2 tangent)
    {
        Station = station;
        Point = point;
        Tangent = tangent;
    }

    public double Station { get; }
    public Point2 Point { get; }
    public Vector2 Tangent { get; }
}

public sealed class AlignmentSegment
{
    public AlignmentSegmentType Type { get; set; }
    public double StartStation { get; set; }
    public double EndStation { get; set; }
    public Point2 StartPoint { get; set; }
    public Point2 EndPoint { get; set; }
    public double StartHeading { get; set; }
    public double EndHeading { get; set; }
    public double Radius { get; set; }
    /// <summary>
    /// Only the sign of this value is read, and only by arcs; Points and the two curvatures are
    /// read only by spirals.
    /// </summary>
    public double Sign { get; set; }
    public double StartCurvature { get; set; }
    public double EndCurvature { get; set; }
    public IReadOnlyList<Point2> Points { get; set; } = Array.Empty<Point2>();
}
