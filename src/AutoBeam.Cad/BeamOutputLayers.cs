/*
 * Works out which output layers must be emptied before an action redraws, using the action, the
 * clearing switch and the draw flags of a BeamOutputLayerOptions. The result is a case-insensitive
 * set built from the layer names held in the options, not from the constants above, so renamed
 * layers are cleared under their configured names. Actions with no case in the switch yield an
 * empty set.
 */
using System;
using System.Collections.Generic;

namespace AutoBeam.Cad;

public static class BeamOutputLayers
{
    public const string WidthTableLayer = "VELRIVEX-桥宽表";
    public const string WidthControlLineLayer = "VELRIVEX-桥宽控制线";
    public const string WidthTextLayer = "VELRIVEX-桥宽文字";
    public const string WidthAnnotationLayer = "VELRIVEX-桥宽标注";
    public const string PierNumberCircleLayer = "VELRIVEX-墩号圆圈";
    public const string PierNumberTextLayer = "VELRIVEX-墩号文字";
    public const string WetJointLayer = "VELRIVEX-湿接缝";
    public const string CantileverControlLayer = "VELRIVEX-悬臂控制";
    public const string WidenedBridgeEdgeLayer = "VELRIVEX-加宽桥梁边线";

    public static IReadOnlyCollection<string> GetLayersToClear(BeamOutputLayerOptions options)
    {
        var layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // These three actions clear their layers even when ClearOutputLayers is false; every other
        // action needs the switch on.
        var isWidthAction = options.Action == BeamOutputAction.DrawBeams
            || options.Action == BeamOutputAction.DrawCantileverLines
            || options.Action == BeamOutputAction.RefreshCantileverLines;
        if (!options.ClearOutputLayers && !isWidthAction)
        {
            return layers;
        }

        switch (options.Action)
        {
            case BeamOutputAction.DrawRoute:
                if (options.DrawRouteAlignment)
                {
                    Add(layers, options.RouteOutputLayer);
                }

                if (options.DrawStationTicks || options.DrawStationText)
                {
                    Add(layers, options.StationOutputLayer);
                }

                if (options.DrawGeneratedSpanLines)
                {
                    Add(layers, options.SpanOutputLayer);
                }
                break;
            case BeamOutputAction.CalculateWidth:
            case BeamOutputAction.AnnotateSpanWidths:
                // Annotating span widths shares this branch but never clears the control-line
                // layer or the width table layer; those two belong to CalculateWidth only.
                if (options.DrawWidthSpanLines && options.Action == BeamOutputAction.CalculateWidth)
                {
                    Add(layers, options.WidthControlLineLayer);
                }

                if (options.DrawWidthText)
                {
                    Add(layers, options.WidthTextLayer);
                    Add(layers, options.WidthAnnotationLayer);
                    if (options.Action == BeamOutputAction.CalculateWidth)
                    {
                        Add(layers, options.WidthTableLayer);
                    }
                }

                if (options.DrawPierNumbers)
                {
                    Add(layers, options.PierNumberCircleLayer);
                    Add(layers, options.PierNumberTextLayer);
                }
                break;
            case BeamOutputAction.DrawBeams:
                // Drawing beams clears all five of its layers regardless of the draw flags. This
                // includes the cantilever and widened-edge layers, which the narrower actions
                // below clear on their own.
                Add(layers, options.BeamOutputLayer);
                Add(layers, options.BeamTableOutputLayer);
                Add(layers, options.WetJointLayer);
                Add(layers, options.CantileverControlLayer);
                Add(layers, options.WidenedBridgeEdgeLayer);
                break;
            case BeamOutputAction.DrawCantileverLines:
            case BeamOutputAction.RefreshCantileverLines:
                Add(layers, options.CantileverControlLayer);
                break;
            case BeamOutputAction.DrawWidenedBridgeEdges:
                Add(layers, options.WidenedBridgeEdgeLayer);
                break;
        }

        return layers;
    }

    private static void Add(HashSet<string> layers, string layer)
    {
        // Null or blank names are skipped. The ignore-case set folds duplicates, so a layer named
        // the same in two settings, or differing only in letter case, appears once.
        if (!string.IsNullOrWhiteSpace(layer))
        {
            layers.Add(layer);
        }
    }
}
