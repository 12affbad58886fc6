/*
 * Data types for per-span width and area tables and for widened bridge edge lines, each tagged
 * with a span index and an edge side. WideningEndpointGeometry holds the one piece of logic: it
 * places a widened edge endpoint either from a known edge point or from a beam point.
 */
namespace AutoBeam.Cad;

public sealed class BridgeAreaRow
{
    public int SpanIndex { get; set; }
    public BridgeEdgeSide Side { get; set; }
    public double StartStation { get; set; }
    public double EndStation { get; set; }
    public double SpanLength { get; set; }
    public double StartWidth { get; set; }
    public double EndWidth { get; set; }
    public double Area { get; set; }
    public Point2? StartEdgePoint { get; set; }
    public Point2? EndEdgePoint { get; set; }
}

public sealed class WidenedBridgeEdgeLine
{
    public int SpanIndex { get; set; }
    public BridgeEdgeSide Side { get; set; }
    public Point2 Start { get; set; }
    public Point2 End { get; set; }
    public double StartWidenAmount { get; set; }
    public double EndWidenAmount { get; set; }
    public Point2? StartSpanExtension { get; set; }
    public Point2? StartSpanTip { get; set; }
    public Point2? EndSpanExtension { get; set; }
    public Point2? EndSpanTip { get; set; }
}

/// <summary>
/// 加宽后的桥边线终点必须与原桥面线向该侧偏移出的端点重合。
/// 如果图面已有真实边线，应以该边线端点作为锚点；读取失败时才退回悬臂盒端点。
/// </summary>
public static class WideningEndpointGeometry
{
    /// <summary>
    /// The outward vector is used as given, so distances are in its units, and a unit vector gives
    /// plain lengths.
    /// </summary>
    public static Point2 Compute(
        Point2? edgePoint,
        Point2 beamPoint,
        Vector2 outward,
        double originalCantilever,
        double widen)
    {
        // Example with a unit outward vector, a cantilever of 0.8 and a widening of 0.5: a known
        // edge point moves 0.5 outward, while the beam-point fallback moves 0.8 + 0.5 = 1.3
        // outward.
        return edgePoint.HasValue
            ? edgePoint.Value + outward * widen
            : beamPoint + outward * (originalCantilever + widen);
    }
}

public sealed class BridgeWideningAreaRow
{
    public int SpanIndex { get; set; }
    public BridgeEdgeSide Side { get; set; }
    public double StartCantilever { get; set; }
    public double EndCantilever { get; set; }
    public double TargetCantilever { get; set; }
    public double StartWidenAmount { get; set; }
    public double EndWidenAmount { get; set; }
    public double SpanLength { get; set; }
    public double BridgeArea { get; set; }
    public double WideningArea { get; set; }
    public string Note { get; set; } = string.Empty;
}
