/*
 * Runs the panel's jobs end to end. Each test opens a fresh TestDrawing in a using block, takes
 * its default options for one BeamAction, changes a few and drains BeamCadService.Run with ToList,
 * so the whole job has run before anything is checked. Results are read back in three ways:
 * entities on the job's output layers (named through TestDrawing.OutputLayer), the returned log
 * lines, and the xlsx written to ExportExcelPath, read either by the plug-in's own readers or as
 * raw SpreadsheetML. Some tests first redraw the edge lines or seed workbooks to steer a job into
 * one branch, and the assembly attribute keeps this assembly's tests from running in parallel.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using AutoBeam.Cad;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoBeam.Tests;

/// <summary>
/// The panel's jobs, each through BeamCadService.Run as the panel calls it (behind the licence check),
/// on the straight 18.25 m road of <see cref="TestDrawing"/>: widths 9.125 + 9.125 at every span line;
/// default beams give 6 beams a span at Y = ±7.5, ±4.5, ±1.5 (wet joint 0.6, cantilever 1.625).
/// </summary>
public class BeamCadServiceJobTests
{
    /// <summary>
    /// The outer beams sit the 1.625 m cantilever inside the ±9.125 edges (9.125 − 1.625 = 7.5),
    /// and the 15 m between them splits into five 3 m gaps.
    /// </summary>
    private static readonly double[] BeamYs = { 7.5, 4.5, 1.5, -1.5, -4.5, -7.5 };

    /// <summary>
    /// True only when the line runs from (x1, y1) to (x2, y2) in that direction, each coordinate
    /// within 1e-6; a line drawn the other way does not match, and Z is not compared.
    /// </summary>
    private static bool Has(Line line, double x1, double y1, double x2, double y2)
    {
        const double tolerance = 1e-6;
        return Math.Abs(line.StartPoint.X - x1) < tolerance && Math.Abs(line.StartPoint.Y - y1) < tolerance
            && Math.Abs(line.EndPoint.X - x2) < tolerance && Math.Abs(line.EndPoint.Y - y2) < tolerance;
    }

    [Fact]
    public void GetLayerNames_lists_the_drawing_layers_in_order()
    {
        using var drawing = new TestDrawing();

        var names = BeamCadService.GetLayerNames();

        // The expected names are sorted by the default string order, so GetLayerNames must return
        // them in that sorted order.
        Assert.Equal(new[] { "0", TestDrawing.CenterLayer, TestDrawing.LeftLayer, TestDrawing.RightLayer, TestDrawing.SpanLayer }.OrderBy(x => x), names);
    }

    [Fact]
    public void DrawRoute_from_icd_draws_route_station_ticks_and_table_span_lines()
    {
        using var drawing = new TestDrawing();

        BeamCadService.Run(drawing.Options(BeamAction.DrawRoute)).ToList();

        var route = Assert.Single(drawing.Entities(TestDrawing.OutputLayer("路线核查")).OfType<Polyline>());
        Assert.Equal(200.0, route.GetDistanceAtParameter(route.EndParam), 6);
        var ticks = drawing.Lines(TestDrawing.OutputLayer("桩号核查"));
        // 11 ticks over the 200 m route fit one every 20 m counting both ends, and the tick at X =
        // 60 reaches 4 m to each side.
        Assert.Equal(11, ticks.Count);
        Assert.Contains(ticks, x => Has(x, 60, 4, 60, -4));
        Assert.Contains("K0+200.000", drawing.Texts(TestDrawing.OutputLayer("桩号核查")));
        var spans = drawing.Lines(TestDrawing.OutputLayer("表格跨径线核查"));
        Assert.Equal(TestDrawing.SpanStations.Length, spans.Count);
        // Each table span line is drawn across the road from Y = 15 to Y = −15 at its station's X.
        Assert.All(TestDrawing.SpanStations, x => Assert.Contains(spans, line => Has(line, x, 15, x, -15)));
    }

    [Fact]
    public void Station_labels_a_hair_below_a_kilometre_name_the_next_kilometre()
    {
        using var drawing = new TestDrawing();
        File.WriteAllLines(drawing.IcdPath, new[] { "A匝道", "0 0 " + (Math.PI / 2).ToString("R"), "1,1000", "0" });
        var options = drawing.Options(BeamAction.DrawRoute);
        options.StationInterval = 0.8;
        options.DrawStationTicks = false;

        BeamCadService.Run(options).ToList();

        // 1250 steps of 0.8 m add up to a hair below 1000 m.
        var texts = drawing.Texts(TestDrawing.OutputLayer("桩号核查"));
        Assert.Contains("K1+000.000", texts);
        Assert.DoesNotContain("K0+1000.000", texts);
        // 999.9999999 rounds to 1000.000 at three decimals, and the label must carry that into the
        // kilometre: K1+000.000, never K0+1000.000.
        Assert.Equal("K1+000.000", BeamWidthResultFormatter.FormatStation(999.9999999));
    }

    [Fact]
    public void CalculateWidth_draws_control_lines_widths_pier_numbers_and_table()
    {
        using var drawing = new TestDrawing();

        var logs = BeamCadService.Run(drawing.Options(BeamAction.CalculateWidth)).ToList();

        // Five span lines (piers at stations 50 to 150, every 25 m) give five width log lines,
        // five control lines, five pier circles and pier numbers 0 to 4.
        Assert.Equal(5, logs.Count(x => x.Contains("左正宽=9.125  右正宽=9.125  总正宽=18.250")));
        Assert.Equal(5, drawing.Lines(TestDrawing.OutputLayer("桥宽控制线")).Count);
        // Pier 2 stands at K0+100.000, and the skew width equals the normal width because these
        // span lines are square to the road.
        Assert.Contains("2 K0+100.000 正宽=18.25 斜宽=18.25", drawing.Texts(TestDrawing.OutputLayer("桥宽标注")));
        Assert.Equal(5, drawing.Entities(TestDrawing.OutputLayer("墩号圆圈")).OfType<Circle>().Count());
        Assert.Equal(new[] { "0", "1", "2", "3", "4" }, drawing.Texts(TestDrawing.OutputLayer("墩号文字")));
        Assert.Contains(drawing.Texts(TestDrawing.OutputLayer("桥宽表")), x => x.Contains("K0+150.000") && x.Contains("18.250"));
    }

    [Fact]
    public void AnnotateSpanWidths_writes_only_width_texts_at_each_span_line()
    {
        using var drawing = new TestDrawing();
        var options = drawing.Options(BeamAction.AnnotateSpanWidths);
        options.DrawWidthSpanLines = false;
        options.DrawPierNumbers = false;

        BeamCadService.Run(options).ToList();

        var texts = drawing.Entities(TestDrawing.OutputLayer("桥宽标注")).OfType<DBText>().ToList();
        // The sequence must match SpanStations element by element: one text per span line, at its
        // X, in station order.
        Assert.Equal(TestDrawing.SpanStations, texts.Select(x => x.Position.X));
        Assert.All(texts, x => Assert.Contains("正宽=18.25", x.TextString));
        // The two switches turned off above leave the control-line and pier-circle layers empty.
        Assert.Empty(drawing.Entities(TestDrawing.OutputLayer("桥宽控制线")));
        Assert.Empty(drawing.Entities(TestDrawing.OutputLayer("墩号圆圈")));
    }

    [Fact]
    public void DrawBeams_draws_beam_lines_and_writes_the_workbook_that_is_read_back()
    {
        using var drawing = new TestDrawing();

        var logs = BeamCadService.Run(drawing.Options(BeamAction.DrawBeams)).ToList();

        var beams = drawing.Lines(TestDrawing.OutputLayer("梁线"));
        // 4 spans × 6 beams, and the span from X = 100 to 125 (span 3) holds all six at BeamYs.
        Assert.Equal(24, beams.Count);
        Assert.All(BeamYs, y => Assert.Contains(beams, x => Has(x, 100, y, 125, y)));
        Assert.Contains(logs, x => x.StartsWith("布梁第4孔 起点K0+125.000 总宽=18.250 梁片数=6 平均湿接缝=0.600 左边梁悬臂起长=1.625"));
        var read = BeamParameterWorkbookWriter.ReadBeamLayoutSpansWithDiagnostics(drawing.ExportExcelPath);
        Assert.Equal(4, read.Spans.Count);
        // Spans[1] is span 2, from X = 75 to 100: its start left beam is at (75, 7.5) and its end
        // right beam at Y = −7.5.
        var span = read.Spans[1];
        Assert.Equal(6, span.BeamCount);
        Assert.Equal(0.6, span.StartWetJoint, 3);
        Assert.Equal(75.0, span.StartLeftBeam.X, 3);
        Assert.Equal(7.5, span.StartLeftBeam.Y, 3);
        Assert.Equal(-7.5, span.EndRightBeam.Y, 3);
    }

    [Fact]
    public void DrawBeams_log_names_the_span_start_station_and_Xb11_as_the_end_cantilever_on_a_widening_road()
    {
        using var drawing = new TestDrawing();
        drawing.Erase(drawing.LeftIds);
        // The new left edge rises 4 m over 200 m, 0.02 per metre, so span 2 (X 75–100) widens on
        // the left from 10.625 to 11.125; the logged total of 20.250 equals its width at X = 100
        // (11.125 + 9.125).
        drawing.AddLine(TestDrawing.LeftLayer, 0, 9.125, 200, 13.125);

        var logs = BeamCadService.Run(drawing.Options(BeamAction.DrawBeams)).ToList();

        Assert.Contains(logs, x => x.StartsWith("布梁第2孔 起点K0+075.000 总宽=20.250 梁片数=7")
            && x.Contains("左边梁悬臂起长=1.475 终长=1.625 右边梁悬臂起长=1.475 终长=1.625"));
        // 布梁 sheet: both rows of span 2 give the start pier's adjustment under 起点墩调整量 (L) and the end pier's under 终点墩调整量 (M).
        var span2 = Assert.Single(BridgeExcelReader.ReadSheetValues(drawing.ExportExcelPath, "布梁")).Rows.Where(x => x.Count > 12 && x[3] == "2").ToList();
        Assert.Equal(2, span2.Count);
        // x[3] is column D (span number), and x[11] and x[12] are columns L and M, which Count >
        // 12 makes sure exist; −0.150 is the start cantilever 1.475 minus the default 1.625 outer
        // width, and the end gives 1.625 − 1.625 = 0.
        Assert.All(span2, x => Assert.Equal((-0.15, 0.0), (Math.Round(double.Parse(x[11]), 3), Math.Round(double.Parse(x[12]), 3))));
    }

    [Fact]
    public void DrawBeams_layout_sheet_measures_each_side_against_its_own_edge_beam_outer_width()
    {
        using var drawing = new TestDrawing();
        var options = drawing.Options(BeamAction.DrawBeams);
        options.RightEdgeBeamOuterWidth = 1.325;

        BeamCadService.Run(options).ToList();

        // Both sides keep their own outer width (1.625 left, 1.325 right): no pier adjustment under L and M.
        var rows = Assert.Single(BridgeExcelReader.ReadSheetValues(drawing.ExportExcelPath, "布梁")).Rows.Where(x => x.Count > 12 && x[1] == "测试桥").ToList();
        // x[1] is column B, the bridge name: 8 rows, two for each of the 4 spans.
        Assert.Equal(8, rows.Count);
        Assert.All(rows, x => Assert.Equal((0.0, 0.0), (Math.Round(double.Parse(x[11]), 3), Math.Round(double.Parse(x[12]), 3))));
    }

    [Fact]
    public void DrawBeams_writes_the_workbook_again_with_the_kept_review_columns_as_numbers()
    {
        using var drawing = new TestDrawing();
        var options = drawing.Options(BeamAction.DrawBeams);
        options.WriteReviewColumnContent = true;
        // This first run writes the review columns, AC3 among them, as formulas.
        BeamCadService.Run(options).ToList();
        // The corrected end-side standard (AC) is taken from the end standard (W), not the start standard (V).
        TestDrawing.EditSheet(drawing.ExportExcelPath, "悬臂参数表", cells => Assert.Equal("IF(AG3-Y3>0,W3-(AG3-Y3),W3)", cells["AC3"].Element(TestDrawing.SheetNs + "f")!.Value));

        // A second run with default options writes the same workbook again over the first one's
        // output.
        BeamCadService.Run(drawing.Options(BeamAction.DrawBeams)).ToList();

        TestDrawing.EditSheet(drawing.ExportExcelPath, "悬臂参数表", cells =>
        {
            var maxCantilevers = cells.Values.Where(x => x.Value == "1.8").ToList();
            Assert.Equal(8, maxCantilevers.Count);
            // In SpreadsheetML a cell without a t attribute holds a number, while a t attribute
            // would mark it as a string type.
            Assert.All(maxCantilevers, x => Assert.Null(x.Attribute("t")));
        });
    }

    [Fact]
    public void DrawBeams_judges_an_Excel_cantilever_correction_by_the_span_s_own_wet_joint_limits()
    {
        using var drawing = new TestDrawing();
        // The correction sheets are written to ExportExcelPath before the run, the path the job
        // then reads them from. In the 悬臂修正 row, index 10 is column K, which holds 0.3 as span 1's
        // left edge beam start correction, and L is left empty.
        TestDrawing.WriteXlsx(drawing.ExportExcelPath,
            ("悬臂修正", new[] { new[] { "悬臂修正" }, new[] { "", "桥名", "联号", "孔号", "边梁", "", "", "", "", "", "起点修正", "终点修正" }, new[] { "", "测试桥", "1", "1", "左边梁", "", "", "", "", "", "0.3", "" } }),
            SpanOneStartWetJointLimits("0.6", "0.8"));

        var logs = BeamCadService.Run(drawing.Options(BeamAction.DrawBeams)).ToList();

        // K=0.3 narrows span 1's start wet joint to 0.540: within the panel's 0.4~0.8, below this side's 0.6.
        Assert.Contains(logs, x => x.StartsWith("布梁第1孔") && x.Contains("起点缝0.540") && x.EndsWith("已按Excel悬臂修正K/L列调整梁位，起点湿接缝小于最小值"));
    }

    /// <summary>
    /// One 湿接缝修正 row that limits the start joint of 测试桥 unit 1, span 1 (pier 0, small-station side)
    /// to min~max, in columns G and H.
    /// </summary>
    private static (string Name, string[][] Rows) SpanOneStartWetJointLimits(string min, string max) => ("湿接缝修正", new[]
    {
        new[] { "湿接缝修正" },
        new[] { "", "桥名", "联号", "孔号", "墩台号", "桩号侧", "最小(m)", "最大(m)" },
        new[] { "", "测试桥", "1", "1", "0", "小桩号侧", min, max }
    });

    /// <summary>
    /// Rewrites the bridge workbook at ExcelPath: 测试桥 is centred at 100 over 4x25 (piers 50 to
    /// 150), with one simply supported T-beam unit covering all four spans.
    /// </summary>
    private static void WriteOneSimplySupportedUnit(TestDrawing drawing) => TestDrawing.WriteXlsx(drawing.ExcelPath,
        ("桥梁信息", new[] { new[] { "桥名", "中心桩号", "跨径组合", "斜交角度" }, new[] { "测试桥", "100", "4x25", "90" } }),
        ("上部分联", new[] { new[] { "联号", "桥名", "单联规格", "结构形式" }, new[] { "1", "测试桥", "4x25", "简支T梁" } }));

    [Fact]
    public void Special_layout_stops_at_a_span_that_it_cannot_lay_from_its_neighbour()
    {
        using var drawing = new TestDrawing();
        WriteOneSimplySupportedUnit(drawing);
        // Full 18.25 m width up to X = 100, then ±1.5 from there on.
        drawing.Erase(drawing.LeftIds.Concat(drawing.RightIds));
        drawing.AddLine(TestDrawing.LeftLayer, 0, 9.125, 100, 9.125);
        drawing.AddLine(TestDrawing.LeftLayer, 100, 1.5, 200, 1.5);
        drawing.AddLine(TestDrawing.RightLayer, 0, -9.125, 100, -9.125);
        drawing.AddLine(TestDrawing.RightLayer, 100, -1.5, 200, -1.5);
        var options = drawing.Options(BeamAction.DrawBeams);
        options.EnableSpecialBeamLayout = true;

        var logs = BeamCadService.Run(options).ToList();

        // Spans 3 and 4 are 3 m wide: span 2's beams would stand outside them, so both stay without beams.
        Assert.Equal(12, drawing.Lines(TestDrawing.OutputLayer("梁线")).Count);
        Assert.Contains(logs, x => x.StartsWith("布梁第4孔 起点K0+125.000 总宽=3.000 梁片数=--"));
    }

    [Fact]
    public void Special_layout_from_the_next_span_holds_the_start_side_to_its_own_wet_joint_limits()
    {
        using var drawing = new TestDrawing();
        WriteOneSimplySupportedUnit(drawing);
        TestDrawing.WriteXlsx(drawing.ExportExcelPath, SpanOneStartWetJointLimits("0.9", "1.0"));
        var options = drawing.Options(BeamAction.DrawBeams);
        options.EnableSpecialBeamLayout = true;

        var logs = BeamCadService.Run(options).ToList();

        // Span 2's 0.6 m joints suit span 1's end but not its start (0.9~1.0), which is widened to 1.0 m.
        Assert.Contains(logs, x => x.StartsWith("布梁第1孔") && x.Contains("起点缝1.000 终点缝0.600 特殊布梁，湿接缝按最大值控制"));
        // Span 1's left beam runs from Y 8.5 down to 7.5. The 3.0 m spacing less its 0.6 m joint
        // implies 2.4 m per beam, so a 1.0 m start joint gives 3.4 m between beams, and the outer
        // beam of six sits 2.5 spacings off the centre line: 2.5 × 3.4 = 8.5 at the start and 2.5
        // × 3.0 = 7.5 at the end.
        Assert.Contains(drawing.Lines(TestDrawing.OutputLayer("梁线")), x => Has(x, 50, 8.5, 75, 7.5));
    }

    [Fact]
    public void DrawCantileverLines_draws_Xb1_to_Xb11_from_edge_beams_to_road_edges()
    {
        using var drawing = new TestDrawing();

        BeamCadService.Run(drawing.Options(BeamAction.DrawCantileverLines)).ToList();

        var lines = drawing.Lines(TestDrawing.OutputLayer("悬臂控制"));
        // Xb1 to Xb11 split each 25 m span into ten 2.5 m steps, giving 11 lines per side per
        // span: 4 × 11 × 2 = 88, and X = 52.5 is span 1's Xb2.
        Assert.Equal(4 * 11 * 2, lines.Count);
        Assert.Contains(lines, x => Has(x, 52.5, 7.5, 52.5, 9.125));
        // X = 150 is span 4's Xb11 on the right, running from the beam at −7.5 to the edge at
        // −9.125.
        Assert.Contains(lines, x => Has(x, 150, -7.5, 150, -9.125));
        var texts = drawing.Texts(TestDrawing.OutputLayer("悬臂控制"));
        // Each length is 9.125 − 7.5 = 1.625.
        Assert.Contains("左Xb11=1.625", texts);
        Assert.Contains("右Xb1=1.625", texts);
    }

    [Fact]
    public void RefreshCantileverLines_measures_to_the_widened_edge_where_it_is_hit()
    {
        using var drawing = new TestDrawing();
        // A widened edge at Y = 10 that covers span 1 only (X 50–75).
        drawing.AddLine(TestDrawing.OutputLayer("加宽桥梁边线"), 50, 10, 75, 10);

        BeamCadService.Run(drawing.Options(BeamAction.RefreshCantileverLines)).ToList();

        var lines = drawing.Lines(TestDrawing.OutputLayer("悬臂控制"));
        // At X = 60 the left line now ends on the widened edge, 2.5 m long, while the right side
        // and span 2 at X = 85, which the widened line does not reach, still end on the road edge
        // at ±9.125.
        Assert.Contains(lines, x => Has(x, 60, 7.5, 60, 10));
        Assert.Contains(lines, x => Has(x, 60, -7.5, 60, -9.125));
        Assert.Contains(lines, x => Has(x, 85, 7.5, 85, 9.125));
    }

    [Fact]
    public void DrawWidenedBridgeEdges_moves_edges_out_by_the_missing_cantilever()
    {
        using var drawing = new TestDrawing();
        var options = drawing.Options(BeamAction.DrawWidenedBridgeEdges);
        options.StandardBeamMinCantilever = 2.0;

        var logs = BeamCadService.Run(options).ToList();

        var lines = drawing.Lines(TestDrawing.OutputLayer("加宽桥梁边线"));
        // The 1.625 m cantilever falls 2.0 − 1.625 = 0.375 short, so the widened edges sit at
        // ±(9.125 + 0.375) = ±9.5, and a short line at X = 75 joins the step from 9.125 to 9.5.
        Assert.Contains(lines, x => Has(x, 50, 9.5, 75, 9.5));
        Assert.Contains(lines, x => Has(x, 125, -9.5, 150, -9.5));
        Assert.Contains(lines, x => Has(x, 75, 9.125, 75, 9.5));
        // The widened area is 25 m × 0.375 m = 9.375 ㎡ for each span side.
        Assert.Contains(logs, x => x.StartsWith("第1孔 左侧 悬臂不足：起点1.625m、终点1.625m，控制2.000m，起点加宽0.375m") && x.Contains("加宽面积9.375㎡"));
        Assert.DoesNotContain(logs, x => x.StartsWith("桥梁加宽边线：未发现"));
        // Against the default 0.8 m no side falls short.
        Assert.Contains("桥梁加宽边线：未发现小于控制最小悬臂 0.800m 的孔侧。 ", BeamCadService.Run(drawing.Options(BeamAction.DrawWidenedBridgeEdges)).ToList());
    }

    [Fact]
    public void ExportBridgeAreaExcel_draws_closed_boundaries_and_writes_their_areas()
    {
        using var drawing = new TestDrawing();

        BeamCadService.Run(drawing.Options(BeamAction.ExportBridgeAreaExcel)).ToList();

        var boundaries = drawing.Entities(TestDrawing.OutputLayer("桥梁面积闭合线")).OfType<Polyline>().ToList();
        // 8 closed outlines, one for each side of each of the 4 spans: each area below is 25 ×
        // 9.125, a span's length times one side's width.
        Assert.Equal(8, boundaries.Count);
        Assert.All(boundaries, x => Assert.True(x.Closed));
        var sheet = Assert.Single(BridgeExcelReader.ReadSheetValues(drawing.ExportExcelPath, "桥梁面积"));
        // Rows[1] is the header row and the data rows follow from Rows[2]; the area column is
        // found by its header text.
        var header = sheet.Rows[1].ToList();
        var rows = sheet.Rows.Skip(2).Where(x => x.Count > 0 && x[0] == "测试桥").ToList();
        Assert.Equal(8, rows.Count);
        Assert.All(rows, x => Assert.Equal(25 * 9.125, double.Parse(x[header.IndexOf("闭合线面积(㎡)")]), 6));
    }

    [Fact]
    public void ExportBridgeAreaExcel_follows_an_edge_drawn_as_several_curves_either_way()
    {
        using var drawing = new TestDrawing();
        drawing.Erase(drawing.LeftIds.Concat(drawing.RightIds));
        // Both edges step out by 1 m from X = 62 to 70, each drawn as three lines: the left one against the stations, the right one along them but for its middle line.
        drawing.AddLine(TestDrawing.LeftLayer, 62, 9.125, 0, 9.125);
        drawing.AddLine(TestDrawing.LeftLayer, 70, 10.125, 62, 9.125);
        drawing.AddLine(TestDrawing.LeftLayer, 200, 10.125, 70, 10.125);
        drawing.AddLine(TestDrawing.RightLayer, 0, -9.125, 62, -9.125);
        drawing.AddLine(TestDrawing.RightLayer, 70, -10.125, 62, -9.125);
        drawing.AddLine(TestDrawing.RightLayer, 70, -10.125, 200, -10.125);

        BeamCadService.Run(drawing.Options(BeamAction.ExportBridgeAreaExcel)).ToList();

        var sheet = Assert.Single(BridgeExcelReader.ReadSheetValues(drawing.ExportExcelPath, "桥梁面积"));
        var area = sheet.Rows[1].ToList().IndexOf("闭合线面积(㎡)");
        // x[2] is column C, the span number.
        var span1 = sheet.Rows.Skip(2).Where(x => x.Count > area && x[2] == "1").Select(x => Math.Round(double.Parse(x[area]), 6));
        // Span 1 (X 50–75) crosses the step: 12 m at 9.125 (50–62), 8 m on the slope averaging
        // 9.625, and 5 m at 10.125 (70–75), which gives 237.125 ㎡ on each side however the pieces
        // are drawn.
        Assert.Equal(new[] { 12 * 9.125 + 8 * 9.625 + 5 * 10.125, 12 * 9.125 + 8 * 9.625 + 5 * 10.125 }, span1);
    }

    [Fact]
    public void CorrectBeams_keeps_the_beams_of_the_correction_workbook_after_the_edges_move()
    {
        using var drawing = new TestDrawing();
        BeamCadService.Run(drawing.Options(BeamAction.DrawBeams)).ToList();
        drawing.Erase(drawing.LeftIds.Concat(drawing.RightIds));
        // Both edges move 1.5 m out, to ±10.625, after the workbook has been written.
        drawing.AddLine(TestDrawing.LeftLayer, 0, 10.625, 200, 10.625);
        drawing.AddLine(TestDrawing.RightLayer, 0, -10.625, 200, -10.625);
        var options = drawing.Options(BeamAction.CorrectBeams);
        options.CorrectionExcelPath = drawing.ExportExcelPath;
        options.ExportExcelPath = Path.Combine(drawing.Folder, "修正后.xlsx");
        // Span 1's beam count as Excel saves a formula: the cached value is read.
        TestDrawing.EditSheet(drawing.ExportExcelPath, "布梁", cells => cells["I3"].ReplaceNodes(new XElement(TestDrawing.SheetNs + "f", "3+3"), new XElement(TestDrawing.SheetNs + "v", "6")));

        var logs = BeamCadService.Run(options).ToList();

        var beams = drawing.Lines(TestDrawing.OutputLayer("梁线"));
        Assert.Equal(24, beams.Count);
        // The beams keep their workbook positions at BeamYs instead of being laid out again for
        // the wider road, so the left start cantilever grows to 10.625 − 7.5 = 3.125.
        Assert.All(BeamYs, y => Assert.Contains(beams, x => Has(x, 50, y, 75, y)));
        Assert.Contains(logs, x => x.StartsWith("修正布梁第1孔 起点K0+050.000 梁片数=6 平均湿接缝=0.600 左边梁悬臂起长=3.125"));
        // The corrected workbook, at its own path, lists all 4 spans.
        Assert.Equal(4, BeamParameterWorkbookWriter.ReadBeamLayoutSpans(options.ExportExcelPath).Count);

        // The final workbook from a correction workbook saved with a style table of one format: every cell's style is in the final table.
        using (var zip = ZipFile.Open(drawing.ExportExcelPath, ZipArchiveMode.Update))
        {
            zip.GetEntry("xl/styles.xml")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("xl/styles.xml").Open());
            // A stylesheet whose cellXfs holds a single format, so only style index 0 exists in
            // the source workbook.
            writer.Write($"<styleSheet xmlns=\"{TestDrawing.SheetNs}\"><cellXfs count=\"1\"><xf/></cellXfs></styleSheet>");
        }

        options.Action = BeamAction.ExportCorrectedExcel;
        options.CorrectionExportExcelPath = Path.Combine(drawing.Folder, "最终.xlsx");
        // ExportCorrectedExcel builds the final workbook from that edited one and writes it to
        // CorrectionExportExcelPath.
        BeamCadService.Run(options).ToList();

        using var final = ZipFile.OpenRead(options.CorrectionExportExcelPath);
        // Parses one zip entry's XML and closes the entry's stream.
        XDocument Load(ZipArchiveEntry entry)
        {
            using var stream = entry.Open();
            return XDocument.Load(stream);
        }

        var formats = Load(final.GetEntry("xl/styles.xml")!).Descendants(TestDrawing.SheetNs + "cellXfs").Single().Elements().Count();
        // A cell without s uses format 0, and every s must index an xf element of the final
        // cellXfs.
        Assert.All(final.Entries.Where(x => x.FullName.StartsWith("xl/worksheets/")).SelectMany(x => Load(x).Descendants(TestDrawing.SheetNs + "c")),
            x => Assert.InRange((int?)x.Attribute("s") ?? 0, 0, formats - 1));
    }

    [Fact]
    public void Manual_selection_uses_the_queued_picks_instead_of_the_layers()
    {
        using var drawing = new TestDrawing();
        var options = drawing.Options(BeamAction.CalculateWidth);
        options.UseLayerSelection = false;
        // Layer names that match nothing, so the lines can come only from the queued picks.
        options.LeftLayerName = options.RightLayerName = options.SpanLayerName = "无此图层";
        drawing.Document.Editor.QueueSelection(drawing.LeftIds.ToArray());
        drawing.Document.Editor.QueueSelection(drawing.RightIds.ToArray());
        // The picks are queued as left edges, right edges, then span lines.
        drawing.Document.Editor.QueueSelection(drawing.SpanIds.ToArray());

        var logs = BeamCadService.Run(options).ToList();

        Assert.Equal(5, logs.Count(x => x.Contains("左正宽=9.125  右正宽=9.125")));
    }

    [Fact]
    public void No_route_file_builds_stations_from_the_cad_centre_line_and_span_lines()
    {
        using var drawing = new TestDrawing();
        var options = drawing.Options(BeamAction.CalculateWidth);
        // An empty IcdPath switches the job to the no-route mode named in the log.
        options.IcdPath = string.Empty;

        var logs = BeamCadService.Run(options).ToList();

        Assert.Contains(logs, x => x.StartsWith("无路线文件模式"));
        // Each line starts with the pier number after a space, then the station: pier 0 at K0+050
        // and pier 4 at K0+150, taken from the CAD centre line.
        Assert.Contains(logs, x => x.StartsWith(" 0  K0+050.000") && x.Contains("总正宽=18.250"));
        Assert.Contains(logs, x => x.StartsWith(" 4  K0+150.000") && x.Contains("总正宽=18.250"));
    }

    [Fact]
    public void No_route_file_keeps_the_span_line_stations_when_the_span_count_is_odd()
    {
        using var drawing = new TestDrawing();
        // Skip(4) erases every span line after the first four, leaving three spans; the workbook
        // now gives 3x25 centred at 87.5, which runs from 50 to 125, so the centre falls in the
        // middle of a span.
        drawing.Erase(drawing.SpanIds.Skip(4));
        TestDrawing.WriteXlsx(drawing.ExcelPath, ("桥梁信息", new[] { new[] { "桥名", "中心桩号", "跨径组合", "斜交角度" }, new[] { "测试桥", "87.5", "3x25", "90" } }));
        var options = drawing.Options(BeamAction.CalculateWidth);
        options.IcdPath = string.Empty;

        var logs = BeamCadService.Run(options).ToList();

        Assert.Contains(logs, x => x.StartsWith(" 0  K0+050.000"));
        // Pier 3 stays at K0+125, the station of the fourth span line.
        Assert.Contains(logs, x => x.StartsWith(" 3  K0+125.000"));
    }

    [Fact]
    public void Missing_left_edge_layer_ends_in_its_message()
    {
        using var drawing = new TestDrawing();
        var options = drawing.Options(BeamAction.CalculateWidth);
        options.LeftLayerName = "无此图层";

        // The exception comes out while ToList drains the run, and the message may go on after the
        // layer name.
        var error = Assert.Throws<InvalidOperationException>(() => BeamCadService.Run(options).ToList());

        Assert.StartsWith("未找到左边线图层：无此图层", error.Message);
    }

    [Fact]
    public void Span_starts_and_ends_take_the_edge_that_runs_into_that_span_at_a_jogging_pier()
    {
        using var drawing = new TestDrawing();
        drawing.Erase(drawing.RightIds);
        // The right edge jogs at pier X = 100, from −9.125 to −12.125.
        drawing.AddLine(TestDrawing.RightLayer, 0, -9.125, 100, -9.125);
        drawing.AddLine(TestDrawing.RightLayer, 100, -12.125, 200, -12.125);

        BeamCadService.Run(drawing.Options(BeamAction.DrawBeams)).ToList();

        var beams = drawing.Lines(TestDrawing.OutputLayer("梁线"));
        // Span 2 (75–100) keeps the −9.125 edge and its outer beam at −7.5, while span 3 takes
        // −12.125, which puts its beam 1.625 inside, at −10.5.
        Assert.Contains(beams, x => Has(x, 75, -7.5, 100, -7.5));
        Assert.Contains(beams, x => Has(x, 100, -10.5, 125, -10.5));
    }
}
