/*
 * Calls the readers and calculators directly, mostly without BeamCadService.Run. The tests cover
 * span-text parsing, ICD route reading and drawing, bridge workbook reading, the choice of beam
 * count, skewed widths, and the output layers a job clears. Each test builds its input in memory
 * or in a file and checks exact values or formatted text.
 */
using System;
using System.IO;
using System.Linq;
using AutoBeam.Cad;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace AutoBeam.Tests;

/// <summary>The readers and calculators under the jobs: their rules and branches.</summary>
public class CalculatorTests
{
    [Fact]
    public void SpanParser_expands_counts_and_reads_every_separator()
    {
        // Both x and × multiply a count by a length, while +, the full-width comma and a space all
        // separate items: 2 + 1 + 3 + 1 = 7 lengths.
        Assert.Equal(new[] { 30.0, 30.0, 25.0, 20.0, 20.0, 20.0, 16.0 }, SpanParser.Parse("2x30+25，3×20 16"));
    }

    [Fact]
    public void Icd_right_hand_arc_is_followed_by_the_alignment_and_drawn_with_a_clockwise_bulge()
    {
        using var drawing = new TestDrawing();
        // π × 50 is a quarter of a circle of 100 m radius (2π × 100 / 4), so the arc turns 90°.
        var quarter = Math.PI * 50.0;
        File.WriteAllLines(drawing.IcdPath, new[] { "A匝道", "0 0 0", $"2,100,{quarter:R},1", "1,50", "0" });

        var alignment = IcdAlignmentReader.Read(drawing.IcdPath);

        var arcEnd = alignment.Locate(quarter);
        Assert.Equal(100.0, arcEnd.Point.X, 6);
        Assert.Equal(100.0, arcEnd.Point.Y, 6);
        // Heading 0 runs along +Y, so turning right over the quarter ends at (100, 100) facing +X,
        // and the 50 m straight then reaches (150, 100).
        Assert.Equal(1.0, arcEnd.Tangent.X, 6);
        var end = alignment.Locate(quarter + 50.0);
        Assert.Equal(150.0, end.Point.X, 6);
        Assert.Equal(100.0, end.Point.Y, 6);

        BeamCadService.Run(drawing.Options(BeamAction.DrawRoute)).ToList();
        var route = Assert.Single(drawing.Entities(TestDrawing.OutputLayer("路线核查")).OfType<Polyline>());
        var middle = route.GetPointAtDist(quarter / 2.0);
        // Halfway round (45°) the point lies on the circle centred at (100, 0), at (100 − 100√½,
        // 100√½), so the polyline bulges the clockwise way.
        Assert.Equal(100.0 - 100.0 * Math.Sqrt(0.5), middle.X, 6);
        Assert.Equal(100.0 * Math.Sqrt(0.5), middle.Y, 6);
    }

    [Fact]
    public void BridgeExcelReader_reads_each_bridge_and_its_own_units_from_the_unit_sheet()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        TestDrawing.WriteXlsx(path,
            ("桥梁信息", new[] { new[] { "桥名", "中心桩号", "跨径组合", "斜交角度" }, new[] { "甲桥", "1234.5", "4x25", "75" }, new[] { "乙桥", "2000", "3x30", "90" } }),
            ("上部分联", new[]
            {
                new[] { "联号", "桥名", "单联规格", "结构形式" },
                new[] { "1", "甲桥", "3x25", "预应力混凝土连续箱梁" },
                new[] { "2", "甲桥", "1x25", "简支T梁" },
                new[] { "1", "乙桥", "2x30", "连续T梁" },
                new[] { "2", "", "1x30", "简支T梁" }
            }));
        // The temporary workbook is deleted whether or not the asserts pass.
        try
        {
            var bridges = BridgeExcelReader.Read(path);

            var bridge = bridges[0];
            // 4x25 gives four spans, and the centre station and skew come from the 桥梁信息 row.
            Assert.Equal(("甲桥", 1234.5, 75.0, 4), (bridge.Name, bridge.CenterStation, bridge.SkewAngleDegrees, bridge.Spans.Count));
            // The units follow one another, 3x25 from span 0 and then 1x25 from span 3; 预应力混凝土连续箱梁
            // gives Continuous and 简支T梁 gives SimplySupported.
            Assert.Equal(
                new[] { (0, 3, BridgeStructureType.Continuous), (3, 1, BridgeStructureType.SimplySupported) },
                bridge.Units.Select(x => (x.StartSpanIndex, x.SpanCount, x.StructureType)));
            // 乙桥 takes its own rows, the second one under a merged (empty) name cell.
            Assert.Equal(
                new[] { (0, 2, BridgeStructureType.Continuous), (2, 1, BridgeStructureType.SimplySupported) },
                bridges[1].Units.Select(x => (x.StartSpanIndex, x.SpanCount, x.StructureType)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void BeamTableCalculator_picks_the_beam_count_by_wet_joint_preference()
    {
        // 50 m: 16 beams give a 0.717 m wet joint, 17 beams 0.522 m; both within 0.4~0.8.
        int Count(WetJointPreference preference) => BeamTableCalculator.SelectPlan(50.0, new BeamTableOptions { WetJointPreference = preference }).BeamCount;

        Assert.Equal(16, Count(WetJointPreference.Max));
        Assert.Equal(17, Count(WetJointPreference.Min));
        // Middle aims at 0.6, the middle of 0.4~0.8: 0.522 is 0.078 away and 0.717 is 0.117 away,
        // so 17 beams win.
        Assert.Equal(17, Count(WetJointPreference.Middle));
        // For 19.75 m no plan fits, which shows as IsValid false rather than an exception.
        Assert.False(BeamTableCalculator.SelectPlan(19.75, new BeamTableOptions()).IsValid);
    }

    [Fact]
    public void Skewed_span_lines_give_normal_widths_and_longer_skew_widths()
    {
        // A straight alignment along X from station 0 to 200, with edges at Y = ±10.
        var alignment = new Alignment(new[] { new AlignmentSample(0, new Point2(0, 0)), new AlignmentSample(200, new Point2(200, 0)) });
        var bridge = new BridgeInfo { CenterStation = 100, SpanText = "2x20", SkewAngleDegrees = 60 };
        var left = new[] { new Polyline2("左", new[] { new Point2(0, 10), new Point2(200, 10) }) };
        var right = new[] { new Polyline2("右", new[] { new Point2(0, -10), new Point2(200, -10) }) };

        var result = BridgeLayoutCalculator.Calculate(alignment, bridge, left, right, new BeamLayoutOptions());

        // 2x20 centred at station 100 puts the control lines at 80, 100 and 120.
        Assert.Equal(new[] { 80.0, 100.0, 120.0 }, result.ControlLines.Select(x => x.Station));
        var line = BeamWidthResultFormatter.FormatWidthLine(result.ControlLines[1]);
        Assert.Contains("左正宽=10.000  右正宽=10.000  总正宽=20.000", line);
        // The skew width is the normal width divided by sin 60°: 20 / 0.866 = 23.094.
        Assert.Contains($"总斜宽={20.0 / Math.Sin(Math.PI / 3.0):F3}", line);
    }

    [Fact]
    public void Output_layers_to_clear_follow_the_action_and_the_clear_switch()
    {
        var route = new BeamOutputLayerOptions { Action = BeamOutputAction.DrawRoute, ClearOutputLayers = false };
        var beams = new BeamOutputLayerOptions { Action = BeamOutputAction.DrawBeams, ClearOutputLayers = false };
        var annotate = new BeamOutputLayerOptions { Action = BeamOutputAction.AnnotateSpanWidths };

        // With the switch off, DrawRoute clears nothing.
        Assert.Empty(BeamOutputLayers.GetLayersToClear(route));
        // DrawBeams clears its beam layer and the widened-edge layer even with the switch off.
        Assert.Contains(beams.BeamOutputLayer, BeamOutputLayers.GetLayersToClear(beams));
        Assert.Contains(BeamOutputLayers.WidenedBridgeEdgeLayer, BeamOutputLayers.GetLayersToClear(beams));
        // With default options, AnnotateSpanWidths clears its annotation layer but leaves the
        // control-line and width-table layers.
        Assert.DoesNotContain(BeamOutputLayers.WidthControlLineLayer, BeamOutputLayers.GetLayersToClear(annotate));
        Assert.DoesNotContain(BeamOutputLayers.WidthTableLayer, BeamOutputLayers.GetLayersToClear(annotate));
        Assert.Contains(BeamOutputLayers.WidthAnnotationLayer, BeamOutputLayers.GetLayersToClear(annotate));
    }
}
