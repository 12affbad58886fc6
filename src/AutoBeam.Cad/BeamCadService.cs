/*
 * Runs one requested bridge-beam action against the active AutoCAD drawing and returns log lines.
 * Run reads the route, either from an ICD file or, in no-route-file mode, as a temporary route
 * built from CAD centre and span lines, and takes the first bridge in the Excel sheet. It renames
 * every output layer for that route and bridge. Then, inside one locked document and one
 * transaction, it ensures and clears layers, collects edge, span and centre curves, computes
 * control lines and span pairs, and dispatches on the action. Drawing changes persist only when a
 * branch reaches Commit. The other members are layer, selection and text helpers that Run uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;

namespace AutoBeam.Cad
{
    public static partial class BeamCadService
    {
        /// <summary>
        /// Throws InvalidOperationException for each unmet input. DrawRoute returns early with its
        /// own commit, and every other action shares the single commit at the end.
        /// </summary>
        public static IEnumerable<string> Run(BeamRunOptions options)
        {
            Document acadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument ?? throw new InvalidOperationException("未找到当前CAD文档。             ");
            Database db = acadDoc.Database;
            Editor ed = acadDoc.Editor;
            List<string> logs = new List<string>();
            // A non-blank path selects file mode, which then requires the file to exist.
            bool hasRouteFile = !string.IsNullOrWhiteSpace(options.IcdPath);
            Alignment alignment = null;
            if (hasRouteFile)
            {
                if (!File.Exists(options.IcdPath))
                {
                    throw new InvalidOperationException("路线文件不存在：" + options.IcdPath + "。如需使用无路线文件模式，请清空ICD路线文件路径，并确认CAD中心线图层和已有跨径线图层已填写。");
                }

                alignment = IcdAlignmentReader.Read(options.IcdPath, 1.0);
            }

            IReadOnlyList<BridgeInfo> bridges = BridgeExcelReader.Read(options.ExcelPath);
            if (bridges.Count == 0)
            {
                throw new InvalidOperationException("桥梁信息表未读取到桥梁。             ");
            }

            // Only the first bridge of the sheet is processed.
            BridgeInfo bridge = bridges[0];
            // Must run before layers are created or cleared, because it overwrites every output
            // layer name those steps use.
            ApplyBridgeLayerNames(options, bridge);
            logs.Add("版本：" + AutoBeamVersion.Version);
            logs.Add(string.Format("路线：{0}，桥梁：{1}，中心桩号：{2:F3}，跨径：{3}，角度：{4:F3}",
                options.RouteName, bridge.Name, bridge.CenterStation, bridge.SpanText, bridge.SkewAngleDegrees));

            // The document lock and the transaction cover all drawing reads and writes. Disposing
            // the transaction without Commit discards every change, including the layer clearing
            // below.
            using (acadDoc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord modelSpace = GetModelSpace(db, tr);
                EnsureLayers(db, tr, options);
                IReadOnlyCollection<string> layersToClear = GetOutputLayersToClear(options);
                if (layersToClear.Count > 0)
                {
                    // Old output on the chosen layers is erased before any drawing. If a later
                    // check throws, the uncommitted transaction undoes this too.
                    ClearOutputLayers(db, tr, layersToClear);
                }
                if (options.Action == BeamAction.CorrectBeams)
                {
                    logs.Add("修正布梁前已自动清理旧梁线和旧悬臂控制线图层：" + options.BeamOutputLayer + "、" + options.CantileverControlLayer + "。");
                }

                string centerLayerName = string.IsNullOrWhiteSpace(options.CenterLayerName) ? string.Empty : options.CenterLayerName;
                // Centre and existing span curves are always read by layer here, whatever
                // UseLayerSelection says.
                IReadOnlyList<ObjectId> centerIds = string.IsNullOrWhiteSpace(centerLayerName)
                    ? Array.Empty<ObjectId>()
                    : ReadCurveIdsByLayer(db, tr, centerLayerName);
                string spanLayerName = string.IsNullOrWhiteSpace(options.SpanLayerName)
                    ? options.RouteName + "-跨径线"
                    : options.SpanLayerName;
                IReadOnlyList<ObjectId> existingSpanIds = ReadCurveIdsByLayer(db, tr, spanLayerName);
                // A CAD route is built early only when requested and centre lines exist.
                // No-route-file mode below builds it regardless.
                CadRouteContext cadRoute = options.UseCadCenterlineForRoute && centerIds.Count > 0
                    ? CreateCadRouteContext(centerIds, existingSpanIds, bridge, tr)
                    : null;
                bool missingRouteFile = alignment == null;
                if (missingRouteFile)
                {
                    // No-route-file mode must be enabled explicitly and needs both centre and span
                    // lines.
                    if (!options.AllowNoRouteFileMode)
                    {
                        throw new InvalidOperationException("未选择路线文件，且未启用无路线文件模式。请填写ICD路线文件，或勾选“无路线文件模式”。");
                    }
                    if (centerIds.Count == 0 || existingSpanIds.Count == 0)
                    {
                        throw new InvalidOperationException("无路线文件模式需要CAD中心线/设计线图层和已有跨径线图层，请先在基础设置中选择对应图层；没有跨径线时暂不自动猜全桥方向。");
                    }
                    if (cadRoute == null)
                    {
                        cadRoute = CreateCadRouteContext(centerIds, existingSpanIds, bridge, tr);
                    }
                    if (cadRoute == null)
                    {
                        throw new InvalidOperationException("无路线文件模式未能根据CAD中心线建立临时路线，请检查中心线图层是否包含可识别曲线。");
                    }
                    logs.Add("无路线文件模式：ICD为空，后续将使用CAD中心线和已有跨径线建立临时桩号方向。");
                }
                else
                {
                    logs.Add("路线文件：" + options.IcdPath);
                }

                // DrawRoute needs only the route. In no-route-file mode the alignment is built
                // without reversing, and the method commits and returns before any edge lines are
                // read.
                if (options.Action == BeamAction.DrawRoute)
                {
                    if (missingRouteFile)
                    {
                        alignment = CreateAlignmentFromCadRoute(cadRoute, bridge, false);
                    }
                    // Clears only the layers of parts that will be redrawn, on top of the general
                    // clearing above.
                    List<string> routeClearLayers = new List<string>();
                    if (options.DrawRouteAlignment)
                    {
                        routeClearLayers.Add(options.RouteOutputLayer);
                    }
                    if (options.DrawStationTicks || options.DrawStationText)
                    {
                        routeClearLayers.Add(options.StationOutputLayer);
                    }
                    if (options.DrawGeneratedSpanLines)
                    {
                        routeClearLayers.Add(options.SpanOutputLayer);
                    }
                    if (routeClearLayers.Count > 0)
                    {
                        ClearOutputLayers(db, tr, routeClearLayers);
                    }
                    if (cadRoute != null)
                    {
                        // The CAD route takes precedence over the alignment whenever one exists,
                        // even in file mode. An interval of 0 is passed when station marks are
                        // off.
                        DrawCadRoute(cadRoute, modelSpace, tr, options.DrawStationMarks ? options.StationInterval : 0, options);
                    }
                    else
                    {
                        DrawAlignment(alignment, modelSpace, tr, options.DrawStationMarks ? options.StationInterval : 0, options);
                    }
                    if (options.DrawGeneratedSpanLines)
                    {
                        DrawTableSpanLines(cadRoute, alignment, bridge, modelSpace, tr, options);
                    }
                    logs.Add("已生成：" + FormatGeneratedRouteItems(options) + "。            ");
                    tr.Commit();
                    ed.WriteMessage("\n路线生成完成。\n");
                    return logs;
                }

                string leftLayer = string.IsNullOrWhiteSpace(options.LeftLayerName) ? options.RouteName + "-左边线" : options.LeftLayerName;
                string rightLayer = string.IsNullOrWhiteSpace(options.RightLayerName) ? options.RouteName + "-右边线" : options.RightLayerName;
                // Edge curves come from layers or from an interactive selection, depending on
                // UseLayerSelection. An empty result on either side throws.
                IReadOnlyList<ObjectId> leftIds = options.UseLayerSelection
                    ? ReadCurveIdsByLayer(db, tr, leftLayer)
                    : PromptCurveIds(ed, tr, "请选择左边线，可多选");
                IReadOnlyList<ObjectId> rightIds = options.UseLayerSelection
                    ? ReadCurveIdsByLayer(db, tr, rightLayer)
                    : PromptCurveIds(ed, tr, "请选择右边线，可多选");
                if (leftIds.Count == 0)
                {
                    throw new InvalidOperationException("未找到左边线图层：" + leftLayer + "。             ");
                }

                if (rightIds.Count == 0)
                {
                    throw new InvalidOperationException("未找到右边线图层：" + rightLayer + "。             ");
                }

                logs.Add(string.Format("边线图层：左 {0} 共{1}条，右 {2} 共{3}条。", leftLayer, leftIds.Count, rightLayer, rightIds.Count));
                // Widened bridge edges are read only for RefreshCantileverLines.
                IReadOnlyList<ObjectId> widenedBridgeEdgeIds = options.Action == BeamAction.RefreshCantileverLines
                    ? ReadCurveIdsByLayer(db, tr, options.WidenedBridgeEdgeLayer)
                    : Array.Empty<ObjectId>();
                if (options.Action == BeamAction.RefreshCantileverLines)
                {
                    logs.Add(string.Format("刷新悬臂线：已读取加宽桥梁边线图层 {0} 共{1}条；有交点时优先量到加宽边线，无交点时回退原路基边线。",
                        options.WidenedBridgeEdgeLayer,
                        widenedBridgeEdgeIds.Count));
                }
                // Uses the same default as spanLayerName above, but the span ids here may come
                // from a prompt instead.
                string spanLayer = string.IsNullOrWhiteSpace(options.SpanLayerName) ? options.RouteName + "-跨径线" : options.SpanLayerName;
                string centerLayer = string.IsNullOrWhiteSpace(options.CenterLayerName) ? string.Empty : options.CenterLayerName;
                IReadOnlyList<ObjectId> spanIds = options.UseLayerSelection
                    ? ReadCurveIdsByLayer(db, tr, spanLayer)
                    : PromptCurveIds(ed, tr, "请选择跨径线，可多选");
                IReadOnlyList<ObjectId> centerLineIds = string.IsNullOrWhiteSpace(centerLayer)
                    ? Array.Empty<ObjectId>()
                    : ReadCurveIdsByLayer(db, tr, centerLayer);
                logs.Add(string.Format("跨径线图层：{0} 共{1}条。中心线图层：{2} 共{3}条。", spanLayer, spanIds.Count, centerLayer, centerLineIds.Count));
                // No-route-file mode rebuilds the CAD route from these span ids. It uses the left
                // and right edges to decide whether the centre line runs against increasing
                // stations.
                if (missingRouteFile)
                {
                    if (centerLineIds.Count == 0 || spanIds.Count == 0)
                    {
                        throw new InvalidOperationException("无路线文件模式需要CAD中心线/设计线图层和已有跨径线图层；当前未读到中心线或跨径线。");
                    }
                    cadRoute = CreateCadRouteContext(centerLineIds, spanIds, bridge, tr)
                        ?? throw new InvalidOperationException("无路线文件模式未能根据CAD中心线建立临时路线，请检查中心线图层是否包含可识别曲线。");
                    bool reverseCadRoute = ShouldReverseCadRouteDirection(cadRoute, spanIds, centerLineIds, leftIds, rightIds, tr);
                    alignment = CreateAlignmentFromCadRoute(cadRoute, bridge, reverseCadRoute);
                    logs.Add(reverseCadRoute
                        ? "无路线文件模式：根据左右边线判断CAD中心线方向与小到大桩号相反，已反向建立临时路线。"
                        : "无路线文件模式：根据左右边线判断CAD中心线方向可作为小到大桩号方向。");
                }
                if (alignment == null)
                {
                    throw new InvalidOperationException("未能建立路线数据，请检查ICD文件或无路线文件模式输入。");
                }
                BeamLayoutOptions layoutOptions = new BeamLayoutOptions { BeamSpacing = options.BeamSpacing, EdgeDistance = options.EdgeDistance, DrawExtend = 300.0 };
                // When any CAD span lines exist they drive both the layout and the span pairs.
                // Otherwise pairs are formed from the shared control lines computed from the
                // route.
                BridgeLayoutResult layout = spanIds.Count > 0
                    ? CalculateLayoutFromCadSpanLines(alignment, bridge, spanIds, centerLineIds, leftIds, rightIds, layoutOptions, tr)
                    : CalculateLayoutWithCadCurves(alignment, bridge, leftIds, rightIds, layoutOptions, tr);
                IReadOnlyList<SpanControlPair> spans = spanIds.Count > 0
                    ? CreateSpanControlPairsFromCadSpanLines(alignment, bridge, spanIds, centerLineIds, leftIds, rightIds, tr, logs)
                    : CreateSpanControlPairsFromSharedControls(layout.ControlLines, bridge);
                // Width actions draw control lines only when some width output is requested. The
                // result table is drawn only for CalculateWidth with width text.
                if (options.Action == BeamAction.CalculateWidth || options.Action == BeamAction.AnnotateSpanWidths)
                {
                    if (options.DrawWidthSpanLines || options.DrawWidthText || options.DrawPierNumbers)
                    {
                        DrawControlLines(layout.ControlLines, modelSpace, tr, options);
                        if (options.Action == BeamAction.CalculateWidth && options.DrawWidthText)
                        {
                            DrawResultTable(layout.ControlLines, modelSpace, tr, options);
                        }
                    }
                }
                // Dispatch uses separate if statements, but the action groups do not overlap, so
                // at most one branch runs.
                if (options.Action == BeamAction.CorrectBeams ||
                    options.Action == BeamAction.RecalculateCorrectedBeams ||
                    options.Action == BeamAction.ExportCorrectedExcel)
                {
                    RunCorrectBeams(alignment, bridge, leftIds, rightIds, spanIds, centerLineIds, layout.ControlLines, spans, modelSpace, tr, options, logs);
                }
                if (options.Action == BeamAction.ExportBridgeAreaExcel)
                {
                    RunExportBridgeAreaExcel(alignment, bridge, leftIds, rightIds, centerLineIds, layout.ControlLines, spans, modelSpace, tr, options, logs);
                }
                if (options.Action == BeamAction.DrawWidenedBridgeEdges)
                {
                    RunDrawWidenedBridgeEdges(alignment, bridge, leftIds, rightIds, spanIds, centerLineIds, layout.ControlLines, spans, modelSpace, tr, options, logs);
                }
                if (options.Action == BeamAction.DrawBeams ||
                    options.Action == BeamAction.DrawCantileverLines ||
                    options.Action == BeamAction.RefreshCantileverLines)
                {
                    // Beam drawing and both cantilever-line actions share one plan pipeline.
                    BeamTableOptions tableOptions = CreateBeamTableOptions(options);
                    IReadOnlyList<WetJointLimitOverride> wetJointOverrides = ReadWetJointOverrides(options, logs);
                    // Overrides are keyed by span index and end, and ToDictionary throws if the
                    // sheet holds two overrides for the same span end.
                    tableOptions.WetJointOverrides = wetJointOverrides.ToDictionary(x => (x.SpanIndex, x.IsStartSide));
                    BeamLayoutPlan plan = BeamSpanLayoutCalculator.CreatePlan(spans, bridge, tableOptions);
                    IReadOnlyList<SpanControlLine> activeControlLines = layout.ControlLines;
                    // Order matters. Optimization shifts plan layouts in place, Excel corrections
                    // then apply on top of them, and rows are built last so they reflect both.
                    int optimizedCount = OptimizeLayoutsByMeasuredCantilevers(activeControlLines, plan, leftIds, rightIds, tr, options);
                    IReadOnlyList<CantileverCorrectionInput> cantileverCorrections = ReadCantileverCorrections(options, logs);
                    IReadOnlyList<CantileverCorrectionResult> correctionResults = ApplyExcelCantileverCorrections(activeControlLines, plan, tableOptions, cantileverCorrections, logs);
                    if (wetJointOverrides.Count > 0)
                    {
                        // With wet-joint overrides present, correction results are rebuilt from
                        // the plan and replace those from the Excel corrections.
                        correctionResults = CreateCorrectionResultsFromPlan(activeControlLines, plan, tableOptions, cantileverCorrections, wetJointOverrides, logs);
                    }
                    LogBridgeUnits(logs, bridge);
                    IReadOnlyList<BeamTableRow> rows = BuildBeamTableRows(alignment, bridge, leftIds, rightIds, spanIds, centerLineIds, activeControlLines, options, tableOptions, tr, plan);
                    if (options.Action == BeamAction.DrawBeams)
                    {
                        // Widening lines and area rows are stored on the plan, so the drawing and
                        // the Excel export see the same values.
                        WideningOutput widening = CreateWideningOutputs(bridge, activeControlLines, plan, cantileverCorrections, options, logs);
                        plan.WidenedBridgeEdgeLines = widening.Lines;
                        plan.WideningAreaRows = widening.Areas;
                        int widenedEdgeCount = DrawWidenedBridgeEdgeLines(plan.WidenedBridgeEdgeLines, modelSpace, tr, options);
                        DrawCalculatedBeamLines(activeControlLines, rows, plan, modelSpace, tr, options);
                        foreach (BeamTableRow row in rows)
                        {
                            // Invalid rows log -- for beam count and wet joint.
                            string beamCountText = row.IsValid ? row.BeamCount.ToString(CultureInfo.InvariantCulture) : "--";
                            string wetJointText = row.IsValid ? row.WetJointWidth.ToString("F3", CultureInfo.InvariantCulture) : "--";
                            logs.Add(string.Format("布梁第{0}孔 起点{1} 总宽={2:F3} 梁片数={3} 平均湿接缝={4} {5} {6}",
                                row.Index + 1, FormatStation(row.Station), row.TotalWidth, beamCountText, wetJointText, FormatCantileverEnds(row), row.Note));
                        }
                        if (options.EnableCantileverOptimization)
                        {
                            logs.Add(string.Format("悬臂优化：控制范围 {0:F3}~{1:F3}m，实测二次修正 {2} 孔，已绘制加宽桥梁边线 {3} 条，图层 {4}。",
                                options.CantileverMin,
                                options.CantileverMax,
                                optimizedCount,
                                widenedEdgeCount,
                                options.WidenedBridgeEdgeLayer));
                        }
                        if (options.ExportExcel)
                        {
                            // Area boundaries are recomputed for the export, with the final
                            // argument passed as false.
                            IReadOnlyList<BridgeAreaRow> exportAreaRows = CreateBridgeAreaBoundaries(alignment, bridge, leftIds, rightIds, centerLineIds, activeControlLines, plan, modelSpace, tr, options, false);
                            BeamParameterWorkbookWriter.Write(options.ExportExcelPath, bridge, activeControlLines, rows, CreateBeamExportOptions(options), plan, options.ExcelPath, cantileverCorrections, correctionResults, exportAreaRows);
                            logs.Add("Excel布梁信息已输出：" + options.ExportExcelPath);
                        }
                    }
                    else
                    {
                        // Both cantilever-line actions land here. With N divisions each section
                        // has N+1 outputs, Xb1 to XbN+1.
                        int cantileverCount = DrawCantileverControlLines(activeControlLines, rows, plan, leftIds, rightIds, widenedBridgeEdgeIds, modelSpace, tr, options);
                        logs.Add(string.Format("已生成悬臂线：每跨{0}等分，输出Xb1~Xb{1}，图层 {2}，共{3}个断面。", options.CantileverDivisionCount, options.CantileverDivisionCount + 1, options.CantileverControlLayer, cantileverCount));
                    }
                }
                // Width results are logged for every action that reaches this point, which
                // excludes only DrawRoute.
                foreach (SpanControlLine line in layout.ControlLines)
                {
                    logs.Add(BeamWidthResultFormatter.FormatWidthLine(line));
                }
                // The final message is chosen by action. Any action not listed, such as
                // CalculateWidth, gets the width-only text.
                logs.Add(options.Action == BeamAction.DrawBeams
                    ? "自动布梁完成。"
                    : options.Action == BeamAction.DrawWidenedBridgeEdges
                        ? "桥梁加宽边线输出完成。"
                        : options.Action == BeamAction.ExportBridgeAreaExcel
                            ? "桥梁面积Excel输出完成。"
                            : options.Action == BeamAction.CorrectBeams
                                ? "修正布梁完成。"
                                : options.Action == BeamAction.RecalculateCorrectedBeams
                                    ? "按修正表重新布梁完成。"
                                    : options.Action == BeamAction.ExportCorrectedExcel
                                        ? "修正后Excel输出完成。"
                                        : options.Action == BeamAction.RefreshCantileverLines
                                            ? "悬臂线刷新完成。"
                                            : options.Action == BeamAction.DrawCantileverLines
                                                ? "悬臂线生成完成。"
                                                : options.Action == BeamAction.AnnotateSpanWidths
                                                    ? "跨径线桥宽标注完成。"
                                                    : "桥宽计算完成，未执行布梁。            ");
                tr.Commit();
            }

            // Written after the commit for every action except DrawRoute.
            ed.WriteMessage("\n自动布梁完成。\n");
            return logs;
        }

        private static void ApplyBridgeLayerNames(BeamRunOptions options, BridgeInfo bridge)
        {
            // Every output layer name is derived from the route and the bridge, so runs for
            // different bridges write to separate layers.
            string prefix = "VELRIVEX-" + CleanLayerPart(options.RouteName) + "-" + CleanLayerPart(bridge.Name);
            options.RouteOutputLayer = prefix + "-路线核查";
            options.StationOutputLayer = prefix + "-桩号核查";
            options.SpanOutputLayer = prefix + "-表格跨径线核查";
            options.WidthOutputLayer = prefix + "-桥宽结果";
            options.BeamOutputLayer = prefix + "-梁线";
            options.BeamTableOutputLayer = prefix + "-布梁表";
            options.WidthTableLayer = prefix + "-桥宽表";
            options.WidthControlLineLayer = prefix + "-桥宽控制线";
            options.WidthTextLayer = prefix + "-桥宽文字";
            options.WidthAnnotationLayer = prefix + "-桥宽标注";
            options.PierNumberCircleLayer = prefix + "-墩号圆圈";
            options.PierNumberTextLayer = prefix + "-墩号文字";
            options.WetJointLayer = prefix + "-湿接缝";
            options.CantileverControlLayer = prefix + "-悬臂控制";
            options.BridgeAreaBoundaryLayer = prefix + "-桥梁面积闭合线";
            options.WidenedBridgeEdgeLayer = prefix + "-加宽桥梁边线";
        }

        private static string CleanLayerPart(string value)
        {
            // Blank input becomes a placeholder, and each listed character is replaced by a
            // hyphen. For example, A/B becomes A-B.
            string text = string.IsNullOrWhiteSpace(value) ? "未命名" : value.Trim();
            foreach (char bad in new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', '=', '`' })
            {
                text = text.Replace(bad, '-');
            }

            return text;
        }

        private static void LogBridgeUnits(List<string> logs, BridgeInfo bridge)
        {
            foreach (BridgeUnitInfo unit in bridge.Units)
            {
                // Span indexes are stored zero-based and shown one-based.
                logs.Add(string.Format("第{0}联：{1}~{2}孔 {3}",
                    unit.UnitIndex,
                    unit.StartSpanIndex + 1,
                    unit.EndSpanIndex + 1,
                    FormatStructureType(unit.StructureType)));
            }
        }

        private static string FormatCantileverEnds(BeamTableRow row)
        {
            // The start uses the first value and the end uses the last, so a single value shows
            // for both.
            return "左边梁悬臂起长=" + FormatCantileverValue(row.LeftCantilevers, false)
                + " 终长=" + FormatCantileverValue(row.LeftCantilevers, true)
                + " 右边梁悬臂起长=" + FormatCantileverValue(row.RightCantilevers, false)
                + " 终长=" + FormatCantileverValue(row.RightCantilevers, true);
        }

        private static string FormatCantileverValue(IReadOnlyList<double> values, bool end)
        {
            if (values == null || values.Count == 0)
            {
                return "--";
            }

            // With only one value, start and end print the same.
            double value = end && values.Count > 1 ? values[values.Count - 1] : values[0];
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        private static string FormatStructureType(BridgeStructureType type)
        {
            switch (type)
            {
                case BridgeStructureType.SimplySupported:
                    return "简支";
                case BridgeStructureType.Continuous:
                    return "连续";
                default:
                    return "未知";
            }
        }

        public static IReadOnlyList<string> GetLayerNames()
        {
            Document acadDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument ?? throw new InvalidOperationException("未找到当前CAD文档。             ");
            List<string> names = new List<string>();
            using (acadDoc.LockDocument())
            using (Transaction tr = acadDoc.Database.TransactionManager.StartTransaction())
            {
                LayerTable layerTable = (LayerTable)tr.GetObject(acadDoc.Database.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in layerTable)
                {
                    LayerTableRecord layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    names.Add(layer.Name);
                }

                tr.Commit();
            }

            // Sorted with the default string comparer after the transaction has closed.
            return names.OrderBy(x => x).ToArray();
        }

        private static BlockTableRecord GetModelSpace(Database db, Transaction tr)
        {
            BlockTable table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Opened for write because the drawing routines append to it. Every call fetches the
            // record again, including calls from ReadCurveIdsByLayer and ClearOutputLayers.
            return (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        }

        private static IReadOnlyList<ObjectId> ReadCurveIdsByLayer(Database db, Transaction tr, string layer)
        {
            List<ObjectId> ids = new List<ObjectId>();
            foreach (ObjectId id in GetModelSpace(db, tr))
            {
                // Only Curve entities in model space are returned, and the layer match ignores
                // case.
                if (tr.GetObject(id, OpenMode.ForRead) is Curve curve && string.Equals(curve.Layer, layer, StringComparison.OrdinalIgnoreCase))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        private static IReadOnlyList<ObjectId> PromptCurveIds(Editor ed, Transaction tr, string message)
        {
            PromptSelectionResult result = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = message });
            // A cancelled or failed selection yields an empty list, which Run reports as a missing
            // layer.
            if (result.Status != PromptStatus.OK || result.Value == null)
            {
                return Array.Empty<ObjectId>();
            }

            // Selected objects that are not curves are dropped.
            return result.Value.GetObjectIds()
                .Where(id => tr.GetObject(id, OpenMode.ForRead) is Curve)
                .ToArray();
        }

        private static void ClearOutputLayers(Database db, Transaction tr, IEnumerable<string> layers)
        {
            HashSet<string> names = new HashSet<string>(layers, StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in GetModelSpace(db, tr))
            {
                // Every entity type is erased, not just curves. Objects are opened for read and
                // upgraded only when they are erased.
                Entity entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                if (names.Contains(entity.Layer))
                {
                    entity.UpgradeOpen();
                    entity.Erase();
                }
            }
        }

        private static void EnsureLayers(Database db, Transaction tr, BeamRunOptions options)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            void AddLayer(string name, short color)
            {
                // Existing layers are kept but recoloured to the expected color index.
                if (lt.Has(name))
                {
                    LayerTableRecord existing = (LayerTableRecord)tr.GetObject(lt[name], OpenMode.ForRead);
                    if (existing.Color.ColorIndex != color)
                    {
                        existing.UpgradeOpen();
                        existing.Color = Color.FromColorIndex(ColorMethod.ByAci, color);
                    }

                    return;
                }

                // The table is upgraded to write only when a layer must be added.
                lt.UpgradeOpen();
                LayerTableRecord record = new LayerTableRecord
                {
                    Name = name,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, color)
                };
                lt.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
            }

            // The colors are AutoCAD color index numbers.
            AddLayer(options.RouteOutputLayer, 3);
            AddLayer(options.StationOutputLayer, 2);
            AddLayer(options.SpanOutputLayer, 6);
            AddLayer(options.WidthOutputLayer, 1);
            AddLayer(options.WidthTableLayer, 1);
            AddLayer(options.WidthControlLineLayer, 1);
            AddLayer(options.WidthTextLayer, 1);
            AddLayer(options.WidthAnnotationLayer, 1);
            AddLayer(options.PierNumberCircleLayer, 4);
            AddLayer(options.PierNumberTextLayer, 4);
            AddLayer(options.BeamOutputLayer, 5);
            AddLayer(options.BeamTableOutputLayer, 7);
            AddLayer(options.WetJointLayer, 2);
            AddLayer(options.CantileverControlLayer, 30);
            AddLayer(options.BridgeAreaBoundaryLayer, 4);
            AddLayer(options.WidenedBridgeEdgeLayer, 3);
        }

        public static IReadOnlyCollection<string> GetOutputLayersToClear(BeamRunOptions options)
        {
            // The corrected-Excel export clears nothing.
            if (options.Action == BeamAction.ExportCorrectedExcel)
            {
                return Array.Empty<string>();
            }

            List<string> layers = BeamOutputLayers.GetLayersToClear(new BeamOutputLayerOptions
            {
                Action = ToOutputAction(options.Action),
                ClearOutputLayers = options.ClearOutputLayers,
                DrawRouteAlignment = options.DrawRouteAlignment,
                DrawStationTicks = options.DrawStationTicks,
                DrawStationText = options.DrawStationText,
                DrawGeneratedSpanLines = options.DrawGeneratedSpanLines,
                DrawWidthSpanLines = options.DrawWidthSpanLines,
                DrawWidthText = options.DrawWidthText,
                DrawPierNumbers = options.DrawPierNumbers,
                RouteOutputLayer = options.RouteOutputLayer,
                StationOutputLayer = options.StationOutputLayer,
                SpanOutputLayer = options.SpanOutputLayer,
                BeamOutputLayer = options.BeamOutputLayer,
                BeamTableOutputLayer = options.BeamTableOutputLayer,
                WidthTableLayer = options.WidthTableLayer,
                WidthControlLineLayer = options.WidthControlLineLayer,
                WidthTextLayer = options.WidthTextLayer,
                WidthAnnotationLayer = options.WidthAnnotationLayer,
                PierNumberCircleLayer = options.PierNumberCircleLayer,
                PierNumberTextLayer = options.PierNumberTextLayer,
                WetJointLayer = options.WetJointLayer,
                CantileverControlLayer = options.CantileverControlLayer,
                WidenedBridgeEdgeLayer = options.WidenedBridgeEdgeLayer
            }).ToList();

            // Correction actions always clear the beam and cantilever-control layers, even when
            // ClearOutputLayers is off.
            if (options.Action == BeamAction.CorrectBeams ||
                options.Action == BeamAction.RecalculateCorrectedBeams)
            {
                if (!string.IsNullOrWhiteSpace(options.BeamOutputLayer) && !layers.Contains(options.BeamOutputLayer))
                {
                    layers.Add(options.BeamOutputLayer);
                }

                if (!string.IsNullOrWhiteSpace(options.CantileverControlLayer) && !layers.Contains(options.CantileverControlLayer))
                {
                    layers.Add(options.CantileverControlLayer);
                }
            }

            // These two actions replace the list with their own single layer, and only when
            // clearing is enabled.
            if (options.Action == BeamAction.DrawWidenedBridgeEdges)
            {
                layers.Clear();
                if (options.ClearOutputLayers && !string.IsNullOrWhiteSpace(options.WidenedBridgeEdgeLayer))
                {
                    layers.Add(options.WidenedBridgeEdgeLayer);
                }
            }

            if (options.Action == BeamAction.ExportBridgeAreaExcel)
            {
                layers.Clear();
                if (options.ClearOutputLayers && !string.IsNullOrWhiteSpace(options.BridgeAreaBoundaryLayer))
                {
                    layers.Add(options.BridgeAreaBoundaryLayer);
                }
            }

            return layers;
        }

        private static BeamOutputAction ToOutputAction(BeamAction action)
        {
            // Both correction actions map to DrawBeams and both export actions map to
            // CalculateWidth for layer clearing. Any unlisted action, DrawBeams included, falls to
            // DrawBeams.
            switch (action)
            {
                case BeamAction.DrawRoute:
                    return BeamOutputAction.DrawRoute;
                case BeamAction.CalculateWidth:
                    return BeamOutputAction.CalculateWidth;
                case BeamAction.AnnotateSpanWidths:
                    return BeamOutputAction.AnnotateSpanWidths;
                case BeamAction.DrawCantileverLines:
                    return BeamOutputAction.DrawCantileverLines;
                case BeamAction.RefreshCantileverLines:
                    return BeamOutputAction.RefreshCantileverLines;
                case BeamAction.DrawWidenedBridgeEdges:
                    return BeamOutputAction.DrawWidenedBridgeEdges;
                case BeamAction.CorrectBeams:
                case BeamAction.RecalculateCorrectedBeams:
                    return BeamOutputAction.DrawBeams;
                case BeamAction.ExportBridgeAreaExcel:
                case BeamAction.ExportCorrectedExcel:
                    return BeamOutputAction.CalculateWidth;
                default:
                    return BeamOutputAction.DrawBeams;
            }
        }
    }
}
