/*
 * Enumerations shared by the plug-in: the jobs BeamCadService.Run takes, the drawing jobs again
 * for output-layer options, the wet-joint strategy, structure type, edge side, alignment segment
 * kind, and the version string.
 */
namespace AutoBeam.Cad;

public enum BeamAction
{
    DrawRoute,
    CalculateWidth,
    AnnotateSpanWidths,
    DrawBeams,
    DrawCantileverLines,
    RefreshCantileverLines,
    DrawWidenedBridgeEdges,
    ExportBridgeAreaExcel,
    CorrectBeams,
    RecalculateCorrectedBeams,
    ExportCorrectedExcel
}

/// <summary>
/// Repeats BeamAction's first seven members in the same order, so each has the same number as its
/// BeamAction counterpart.
/// </summary>
public enum BeamOutputAction
{
    DrawRoute,
    CalculateWidth,
    AnnotateSpanWidths,
    DrawBeams,
    DrawCantileverLines,
    RefreshCantileverLines,
    DrawWidenedBridgeEdges
}

/// <summary>湿接缝策略：接近中值、尽量大、尽量小。</summary>
public enum WetJointPreference
{
    Middle,
    Max,
    Min
}

public enum BridgeStructureType
{
    Unknown,
    SimplySupported,
    Continuous
}

public enum BridgeEdgeSide
{
    Left,
    Right
}

public enum AlignmentSegmentType
{
    Line,
    CircularArc,
    Spiral
}

public static class AutoBeamVersion
{
    public const string Version = "1.0.0";
}
