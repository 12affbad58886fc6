/*
 * Plain data types for a bridge layout. Control lines are placed at stations along the bridge,
 * each with a centre point, a direction and a width on each side. Pairs hold the start and end
 * line of one span. Beam lines are fixed segments. The options hold spacing and edge values, and
 * the result bundles the control lines and beam lines.
 */
using System;
using System.Collections.Generic;

namespace AutoBeam.Cad;

public sealed class SpanControlLine
{
    public int Index { get; set; }
    public double Station { get; set; }
    public Point2 Center { get; set; }
    public Vector2 Direction { get; set; }
    public Vector2 WidthDirection { get; set; }
    /// <summary>
    /// Edge points are optional, so a control line can carry widths without an edge point on either
    /// side.
    /// </summary>
    public Point2? LeftPoint { get; set; }
    public Point2? RightPoint { get; set; }
    public double LeftWidth { get; set; }
    public double RightWidth { get; set; }
    /// <summary>
    /// Computed on every read and never stored, so it always matches the current widths, e.g. 5.5 +
    /// 6.0 = 11.5.
    /// </summary>
    public double TotalWidth => LeftWidth + RightWidth;
}

public sealed class SpanControlPair
{
    public int SpanIndex { get; set; }
    public SpanControlLine Start { get; set; } = new();
    public SpanControlLine End { get; set; } = new();
}

public sealed class BeamLine
{
    public BeamLine(int index, Point2 start, Point2 end)
    {
        Index = index;
        Start = start;
        End = end;
    }

    public int Index { get; }
    public Point2 Start { get; }
    public Point2 End { get; }
}

public sealed class BeamLayoutOptions
{
    public double BeamSpacing { get; set; } = 2.4;
    public double EdgeDistance { get; set; } = 0.75;
    public double DrawExtend { get; set; } = 80.0;
}

public sealed class BridgeLayoutResult
{
    /// <summary>
    /// Both lists start as empty arrays, so a new result can be enumerated before anything is
    /// assigned.
    /// </summary>
    public IReadOnlyList<SpanControlLine> ControlLines { get; set; } = Array.Empty<SpanControlLine>();
    public IReadOnlyList<BeamLine> BeamLines { get; set; } = Array.Empty<BeamLine>();
}
