/*
 * Holds the result of a bridge beam layout: a per-span record of beam count, spacings, wet joints,
 * outer widths, adjustments and offsets; a plan that gathers those records with per-span structure
 * types, notes and control data; and one beam piece's line segment. The piece line measures itself
 * against a span axis. Collections start as empty arrays rather than null.
 */
using System;
using System.Collections.Generic;

namespace AutoBeam.Cad;

public sealed class BeamSpanLayout
{
    public int BeamCount { get; set; }
    public double StartSpacing { get; set; }
    public double EndSpacing { get; set; }
    public double StartWetJoint { get; set; }
    public double EndWetJoint { get; set; }
    public string AdjustmentSide { get; set; } = string.Empty;
    public double LeftOuterWidth { get; set; }
    public double RightOuterWidth { get; set; }
    public double LeftOuterWidthProjected { get; set; }
    public double RightOuterWidthProjected { get; set; }
    public double LeftAdjustment { get; set; }
    public double RightAdjustment { get; set; }
    public bool IsSpecialLayout { get; set; }
    public string AdjustmentNote { get; set; } = string.Empty;
    public bool StartOutsideRoadbed { get; set; }
    public bool EndOutsideRoadbed { get; set; }
    public IReadOnlyList<double> StartOffsets { get; set; } = Array.Empty<double>();
    public IReadOnlyList<double> EndOffsets { get; set; } = Array.Empty<double>();
}

public sealed class BeamLayoutPlan
{
    public IReadOnlyList<BeamSpanLayout> SpanLayouts { get; set; } = Array.Empty<BeamSpanLayout>();
    public IReadOnlyList<BridgeStructureType> SpanStructureTypes { get; set; } = Array.Empty<BridgeStructureType>();
    public IReadOnlyList<string> Notes { get; set; } = Array.Empty<string>();
    public IReadOnlyList<SpanControlPair> SpanControls { get; set; } = Array.Empty<SpanControlPair>();
    public IReadOnlyList<WidenedBridgeEdgeLine> WidenedBridgeEdgeLines { get; set; } = Array.Empty<WidenedBridgeEdgeLine>();
    public IReadOnlyList<BridgeWideningAreaRow> WideningAreaRows { get; set; } = Array.Empty<BridgeWideningAreaRow>();
}

public sealed class BeamPieceLine
{
    public BeamPieceLine(int index, Point2 start, Point2 end)
    {
        Index = index;
        Start = start;
        End = end;
    }

    public int Index { get; }
    public Point2 Start { get; }
    public Point2 End { get; }
    public double Length => Start.DistanceTo(End);

    public double GetProjectedLength(Vector2 spanAxis)
    {
        // The dot product with the unit axis gives the signed length along the axis, and Abs drops
        // direction; e.g. (0,0)→(3,4) on axis (2,0) gives 3.
        return Math.Abs((End - Start).Dot(spanAxis.Normalize()));
    }

    public double GetAngleDegrees(Vector2 spanAxis)
    {
        var edge = (End - Start).Normalize();
        var axis = spanAxis.Normalize();
        // For unit vectors, |cross| is the sine of the angle between them, giving 0 to 90 degrees.
        // The clamp keeps rounding above 1 from making Asin return NaN; e.g. (3,4) against (1,0)
        // gives asin(0.8) ≈ 53.13.
        return Math.Asin(Math.Max(-1.0, Math.Min(1.0, Math.Abs(edge.Cross(axis))))) * 180.0 / Math.PI;
    }
}
