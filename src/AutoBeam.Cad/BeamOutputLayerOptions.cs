/*
 * Carries the per-run choice of output action, which elements to draw and the layer each kind of
 * output goes to. Every flag defaults to on, and the layer names default to fixed strings; those
 * for width, pier, wet-joint, cantilever and widened-edge output match the BeamOutputLayers
 * constants.
 */
namespace AutoBeam.Cad;

public sealed class BeamOutputLayerOptions
{
    public BeamOutputAction Action { get; set; }
    /// <summary>
    /// BeamOutputLayers.GetLayersToClear ignores this flag for the beam and cantilever-line
    /// actions, which always clear their layers.
    /// </summary>
    public bool ClearOutputLayers { get; set; } = true;
    public bool DrawRouteAlignment { get; set; } = true;
    public bool DrawStationTicks { get; set; } = true;
    public bool DrawStationText { get; set; } = true;
    public bool DrawGeneratedSpanLines { get; set; } = true;
    public bool DrawWidthSpanLines { get; set; } = true;
    public bool DrawWidthText { get; set; } = true;
    public bool DrawPierNumbers { get; set; } = true;
    public string RouteOutputLayer { get; set; } = "VELRIVEX-路线核查";
    public string StationOutputLayer { get; set; } = "VELRIVEX-桩号核查";
    public string SpanOutputLayer { get; set; } = "VELRIVEX-表格跨径线核查";
    public string BeamOutputLayer { get; set; } = "VELRIVEX-梁线";
    public string BeamTableOutputLayer { get; set; } = "VELRIVEX-布梁表";
    public string WidthTableLayer { get; set; } = "VELRIVEX-桥宽表";
    public string WidthControlLineLayer { get; set; } = "VELRIVEX-桥宽控制线";
    public string WidthTextLayer { get; set; } = "VELRIVEX-桥宽文字";
    public string WidthAnnotationLayer { get; set; } = "VELRIVEX-桥宽标注";
    public string PierNumberCircleLayer { get; set; } = "VELRIVEX-墩号圆圈";
    public string PierNumberTextLayer { get; set; } = "VELRIVEX-墩号文字";
    public string WetJointLayer { get; set; } = "VELRIVEX-湿接缝";
    public string CantileverControlLayer { get; set; } = "VELRIVEX-悬臂控制";
    public string WidenedBridgeEdgeLayer { get; set; } = "VELRIVEX-加宽桥梁边线";
}
