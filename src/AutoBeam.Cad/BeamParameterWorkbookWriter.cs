/*
 * Builds a multi-sheet xlsx of bridge beam layout parameters by writing the Open XML package parts
 * directly with LINQ to XML and ZipArchive, and reads values back from the layout,
 * cantilever-correction and wet-joint correction sheets of such workbooks. All public Write
 * overloads funnel into one private Write. That method may recover review columns and correction
 * sheets from an existing file, computes a layout plan when none is given, and takes an ordered
 * list of sheets from BuildSheets. Each Build*Sheet method fills a SheetData of Cell rows, merges
 * and widths, and CreateSheet turns it into worksheet XML whose style indices must follow the
 * cellXfs order from CreateStyles. WriteWorkbookSafely writes every part to a temporary file,
 * checks it, backs up the old file and moves the new one into place. The readers depend on the
 * same fixed columns the builders write (D for span number, Q to U for correction results), so
 * moving a builder's columns means changing its reader too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace AutoBeam.Cad
{
    /// <summary>
    /// 横断面布置参数 xlsx 导出器。
    /// 不依赖外部Excel库：直接写入最小 xlsx 包，生成 workbook.xml、sheet和带边框样式的 styles.xml。
    /// 公式列为真实Excel公式，参数列只写本次计算得到的值。
    /// </summary>
    public static class BeamParameterWorkbookWriter
    {
        /// <summary>
        /// SpreadsheetML main namespace for workbook, worksheet and style elements; the next three
        /// are the r:id attribute namespace, the package .rels namespace and the
        /// [Content_Types].xml namespace.
        /// </summary>
        private static readonly XNamespace MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace ContentTypeNs = "http://schemas.openxmlformats.org/package/2006/content-types";

        /// <summary>
        /// Each style constant is an index into the cellXfs list built by CreateStyles, so the
        /// order of Xf calls there must stay 0 default, 1 title, 2 header, 3 text, 4 integer, 5
        /// three-decimal, 6 yellow header. BlankStyle reuses index 0, so blank cells get no border.
        /// </summary>
        private const uint DefaultStyle = 0;
        private const uint TitleStyle = 1;
        private const uint HeaderStyle = 2;
        private const uint TextStyle = 3;
        private const uint IntegerStyle = 4;
        private const uint Decimal3Style = 5;
        private const uint YellowHeaderStyle = 6;
        private const uint BlankStyle = 0;
        /// <summary>
        /// Header texts written into the first cell of each review block; TryReadPreservedRegion
        /// searches for these exact strings to find the block in an older file wherever its column
        /// has moved.
        /// </summary>
        private const string CrossSectionLimitMarker = "本墩顶湿接缝极限";
        private const string CantileverLimitMarker = "项目悬臂长极限";
        /// <summary>
        /// Widths of the two preserved blocks: two columns (minimum, maximum) on the cross-section
        /// sheet and ten columns in the cantilever sheet's extra block, matching
        /// CreateCantileverExtraHeaderRow1 and its sibling rows.
        /// </summary>
        private const int CrossSectionLimitColumnCount = 2;
        private const int CantileverExtraColumnCount = 10;

        /// <summary>
        /// Writes a workbook holding only the bridge area sheet; unlike the main Write path it
        /// reads nothing from an existing file, so any earlier content at the path is replaced
        /// (after a backup copy is made by WriteWorkbookSafely).
        /// </summary>
        public static void WriteBridgeAreaWorkbook(
            string path,
            BridgeInfo bridge,
            IReadOnlyList<BridgeAreaRow> rows)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Excel输出路径不能为空。", nameof(path));
            }

            // GetDirectoryName returns an empty string for a bare file name, in which case the
            // current directory is used and nothing needs creating; otherwise the folder must
            // exist before the temporary file is written there.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The array order fixes the tab order and the sheetN.xml numbering in the package.
            WorkbookSheet[] sheets =
            {
                new WorkbookSheet("桥梁面积", CreateSheet(BuildBridgeAreaSheet(bridge, rows)))
            };

            // CreateStyles is built per write because the same style indices are used by every
            // sheet in the package.
            WriteWorkbookSafely(path, sheets, CreateStyles());
        }

        /// <summary>
        /// 生成横断面布置参数表工作簿。
        /// </summary>
        public static void Write(
            string path,
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamExportOptions options,
            BeamLayoutPlan? layoutPlan = null)
        {
            // Shortest overload: no source workbook, no correction data and no bridge area rows,
            // so the correction sheets are built empty unless the output file already contains
            // them.
            Write(path, bridge, controls, rows, options, layoutPlan, sourceExcelPath: null);
        }

        /// <summary>
        /// Overload for callers that have bridge area rows but no source workbook or correction
        /// inputs.
        /// </summary>
        public static void Write(
            string path,
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamExportOptions options,
            BeamLayoutPlan? layoutPlan,
            IReadOnlyList<BridgeAreaRow> bridgeAreaRows)
        {
            // Named arguments pick the private core overload, whose parameter order puts
            // corrections before correctionSheetSourcePath.
            Write(
                path,
                bridge,
                controls,
                rows,
                options,
                layoutPlan,
                sourceExcelPath: null,
                corrections: null,
                correctionResults: null,
                bridgeAreaRows);
        }

        /// <summary>
        /// Overload that copies the bridge information and unit sheets from an existing source
        /// workbook into the output.
        /// </summary>
        public static void Write(
            string path,
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamExportOptions options,
            BeamLayoutPlan? layoutPlan,
            string? sourceExcelPath)
        {
            Write(
                path,
                bridge,
                controls,
                rows,
                options,
                layoutPlan,
                sourceExcelPath,
                corrections: null,
                correctionResults: null);
        }

        /// <summary>
        /// Overload that also passes cantilever correction inputs and results; the correction
        /// sheets are then read from the output path itself if it exists.
        /// </summary>
        public static void Write(
            string path,
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamExportOptions options,
            BeamLayoutPlan? layoutPlan,
            string? sourceExcelPath,
            IReadOnlyList<CantileverCorrectionInput>? corrections,
            IReadOnlyList<CantileverCorrectionResult>? correctionResults)
        {
            Write(
                path,
                bridge,
                controls,
                rows,
                options,
                layoutPlan,
                sourceExcelPath,
                corrections,
                correctionResults,
                bridgeAreaRows: null);
        }

        /// <summary>
        /// Adds bridge area rows to the previous overload; the correction-sheet source path is left
        /// null, so the output path is used as the source.
        /// </summary>
        public static void Write(
            string path,
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamExportOptions options,
            BeamLayoutPlan? layoutPlan,
            string? sourceExcelPath,
            IReadOnlyList<CantileverCorrectionInput>? corrections,
            IReadOnlyList<CantileverCorrectionResult>? correctionResults,
            IReadOnlyList<BridgeAreaRow>? bridgeAreaRows)
        {
            Write(
                path,
                bridge,
                controls,
                rows,
                options,
                layoutPlan,
                sourceExcelPath,
                corrections,
                correctionResults,
                null,
                bridgeAreaRows);
        }

        /// <summary>
        /// Overload with a separate workbook from which the two correction sheets are taken, useful
        /// when the output path is new or differs from the edited file.
        /// </summary>
        public static void Write(
            string path,
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamExportOptions options,
            BeamLayoutPlan? layoutPlan,
            string? sourceExcelPath,
            string? correctionSheetSourcePath,
            IReadOnlyList<CantileverCorrectionInput>? corrections,
            IReadOnlyList<CantileverCorrectionResult>? correctionResults)
        {
            Write(
                path,
                bridge,
                controls,
                rows,
                options,
                layoutPlan,
                sourceExcelPath,
                corrections,
                correctionResults,
                correctionSheetSourcePath,
                bridgeAreaRows: null);
        }

        /// <summary>
        /// Full public overload; it only reorders arguments into the private core method.
        /// </summary>
        public static void Write(
            string path,
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamExportOptions options,
            BeamLayoutPlan? layoutPlan,
            string? sourceExcelPath,
            string? correctionSheetSourcePath,
            IReadOnlyList<CantileverCorrectionInput>? corrections,
            IReadOnlyList<CantileverCorrectionResult>? correctionResults,
            IReadOnlyList<BridgeAreaRow>? bridgeAreaRows)
        {
            Write(
                path,
                bridge,
                controls,
                rows,
                options,
                layoutPlan,
                sourceExcelPath,
                corrections,
                correctionResults,
                correctionSheetSourcePath,
                bridgeAreaRows);
        }

        /// <summary>
        /// Core writer: validates the path, gathers preserved content from existing files, builds
        /// every sheet in memory and only then replaces the file on disk.
        /// </summary>
        private static void Write(
            string path,
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamExportOptions options,
            BeamLayoutPlan? layoutPlan,
            string? sourceExcelPath,
            IReadOnlyList<CantileverCorrectionInput>? corrections,
            IReadOnlyList<CantileverCorrectionResult>? correctionResults,
            string? correctionSheetSourcePath,
            IReadOnlyList<BridgeAreaRow>? bridgeAreaRows = null)
        {
            // Whitespace-only paths are rejected before any file system call so the error names
            // the parameter.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Excel输出路径不能为空。", nameof(path));
            }

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Review blocks are read back only when the output file exists and the caller is not
            // asking for fresh template content; otherwise the sheets get either the template
            // (WriteReviewColumnContent true) or no review columns at all (no file to read from).
            PreservedWorkbookRegions preservedRegions = File.Exists(path) && !options.WriteReviewColumnContent
                ? ReadPreservedRegions(path, options)
                : PreservedWorkbookRegions.Empty;
            // Correction sheets come from correctionSheetSourcePath when it names an existing
            // file, else from the output path, so re-exporting to the same file carries over the
            // correction sheets already in it.
            string correctionSource = !string.IsNullOrWhiteSpace(correctionSheetSourcePath) && File.Exists(correctionSheetSourcePath)
                ? correctionSheetSourcePath
                : path;
            // When the chosen source does not exist, an empty dictionary makes BuildSheets
            // generate both correction sheets from scratch; ReadCorrectionSheets also returns
            // empty on any read failure.
            IReadOnlyDictionary<string, XDocument> preservedCorrectionSheets = File.Exists(correctionSource)
                ? ReadCorrectionSheets(correctionSource)
                : new Dictionary<string, XDocument>();

            // Table options are derived once and shared by the layout calculation and the sheet
            // builders so both use the same edge-beam widths and wet-joint preference.
            BeamTableOptions tableOptions = CreateTableOptions(options);
            // A plan is computed only when the caller did not pass one, so callers that already
            // laid out the beams get identical numbers in the workbook.
            layoutPlan ??= BeamSpanLayoutCalculator.CreatePlan(controls, bridge, tableOptions);
            // ToList forces every sheet to be built before writing starts, so an exception in any
            // builder leaves the existing file untouched; null collections are replaced with empty
            // arrays so the builders never test for null.
            var sheets = BuildSheets(
                    bridge,
                    controls,
                    rows,
                    tableOptions,
                    options,
                    layoutPlan,
                    sourceExcelPath,
                    preservedRegions,
                    preservedCorrectionSheets,
                    options.WriteReviewColumnContent,
                    corrections ?? Array.Empty<CantileverCorrectionInput>(),
                    correctionResults ?? Array.Empty<CantileverCorrectionResult>(),
                    bridgeAreaRows ?? Array.Empty<BridgeAreaRow>())
                .ToList();

            // All sheets share one style part; the file on disk is replaced only after the
            // temporary package has been written and checked.
            WriteWorkbookSafely(path, sheets, CreateStyles());
        }

        /// <summary>
        /// Lazy sequence whose yield order is the tab order and the sheetN.xml numbering; source
        /// sheets come first, so later sheet numbers shift with them, which is harmless because
        /// every reader looks sheets up by name through the workbook relationships.
        /// </summary>
        private static IEnumerable<WorkbookSheet> BuildSheets(
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamTableOptions tableOptions,
            BeamExportOptions exportOptions,
            BeamLayoutPlan layoutPlan,
            string? sourceExcelPath,
            PreservedWorkbookRegions preservedRegions,
            IReadOnlyDictionary<string, XDocument> preservedCorrectionSheets,
            bool writeReviewColumnContent,
            IReadOnlyList<CantileverCorrectionInput> corrections,
            IReadOnlyList<CantileverCorrectionResult> correctionResults,
            IReadOnlyList<BridgeAreaRow> bridgeAreaRows)
        {
            // Source sheets are copied only when the path names an existing file; otherwise the
            // workbook starts directly with the cross-section sheet.
            if (!string.IsNullOrWhiteSpace(sourceExcelPath) && File.Exists(sourceExcelPath))
            {
                foreach (ExcelSheetValues sheet in BridgeExcelReader.ReadSheetValues(
                             sourceExcelPath,
                             new[] { "桥梁信息", "信息", "上部分联" }))
                {
                    // Any source sheet whose name contains the unit keyword is written under that
                    // name; all others are written under one fixed information-sheet name.
                    string outputSheetName = sheet.Name.Contains("上部分联") ? "上部分联" : "桥梁信息表";
                    yield return new WorkbookSheet(outputSheetName, BuildSourceValueSheet(sheet));
                }
            }

            // Cross-section sheet receives only the two-column limit block from the preserved
            // regions.
            yield return new WorkbookSheet(
                "横断面布置参数表",
                BuildCrossSectionSheet(
                    bridge,
                    controls,
                    rows,
                    tableOptions,
                    layoutPlan,
                    preservedRegions.CrossSectionLimits,
                    writeReviewColumnContent));
            yield return new WorkbookSheet(
                "主梁参数表",
                BuildBeamSheet(bridge, controls, rows, tableOptions, layoutPlan));
            // Cantilever sheet is sized from the export options' division count and receives the
            // ten-column extra block from the preserved regions.
            yield return new WorkbookSheet(
                "悬臂参数表",
                BuildCantileverSheet(
                    bridge,
                    rows,
                    exportOptions,
                    preservedRegions.CantileverExtra,
                    writeReviewColumnContent));
            yield return new WorkbookSheet(
                "布梁",
                BuildLayoutSheet(bridge, controls, rows, tableOptions, layoutPlan));
            yield return new WorkbookSheet(
                "桥宽交点坐标",
                BuildWidthResultSheet(bridge, controls, layoutPlan));
            // An existing cantilever correction sheet is kept, with its result columns refreshed
            // from the new results; only when it is absent is a fresh one generated from the
            // inputs.
            if (preservedCorrectionSheets.TryGetValue("悬臂修正", out XDocument preservedCantileverCorrection))
            {
                yield return new WorkbookSheet(
                    "悬臂修正",
                    UpdateCantileverCorrectionSheet(
                        preservedCantileverCorrection,
                        correctionResults));
            }
            else
            {
                yield return new WorkbookSheet(
                    "悬臂修正",
                    CreateSheet(BuildCantileverCorrectionSheet(
                        bridge,
                        rows,
                        corrections,
                        correctionResults)));
            }

            // An existing wet-joint correction sheet is passed through unchanged so its entered
            // limits survive the export.
            if (preservedCorrectionSheets.TryGetValue("湿接缝修正", out XDocument preservedWetJointCorrection))
            {
                yield return new WorkbookSheet("湿接缝修正", preservedWetJointCorrection);
            }
            else
            {
                yield return new WorkbookSheet(
                    "湿接缝修正",
                    CreateSheet(BuildWetJointCorrectionSheet(bridge, controls, rows)));
            }

            // Widening rows come from the layout plan rather than from the caller, so they always
            // match the plan used for the other sheets.
            yield return new WorkbookSheet(
                "桥梁加宽面积",
                CreateSheet(BuildWideningAreaSheet(
                    bridge,
                    controls,
                    layoutPlan.WideningAreaRows)));
            // The bridge area sheet is written even when no rows were supplied, leaving just its
            // title and header.
            yield return new WorkbookSheet(
                "桥梁面积",
                CreateSheet(BuildBridgeAreaSheet(bridge, bridgeAreaRows)));
        }

        /// <summary>
        /// Convenience wrapper that drops the diagnostics; a failed read yields whatever Spans the
        /// result object holds by default.
        /// </summary>
        public static IReadOnlyList<WorkbookBeamLayoutSpan> ReadBeamLayoutSpans(string path)
        {
            return ReadBeamLayoutSpansWithDiagnostics(path).Spans;
        }

        /// <summary>
        /// Reads per-span beam counts, wet joints and edge-beam end points back from the layout
        /// sheet, reporting why rows were skipped; errors are returned in the result rather than
        /// thrown.
        /// </summary>
        public static WorkbookBeamLayoutReadResult ReadBeamLayoutSpansWithDiagnostics(string path)
        {
            var result = new WorkbookBeamLayoutReadResult();
            var messages = new List<string>();
            // A missing file is reported through ErrorMessage with FoundSheet left false, so
            // callers can tell it apart from a sheet without valid rows.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                result.ErrorMessage = "Excel路径为空或文件不存在。";
                result.Messages = messages;
                return result;
            }

            try
            {
                using ZipArchive zip = OpenReadShared(path);
                // The shared-strings table is read once and reused both for inlining sheet text
                // and for resolving cell values below.
                IReadOnlyList<string> sharedStrings = ReadSharedStrings(zip);
                IReadOnlyDictionary<string, XDocument> sheetDocs = ReadSheetDocuments(zip, sharedStrings);
                // Sheet lookup is by tab name, independent of the sheet's position in the package.
                if (!sheetDocs.TryGetValue("布梁", out XDocument? doc) || doc.Root == null)
                {
                    result.ErrorMessage = "未找到“布梁”sheet。";
                    result.Messages = messages;
                    return result;
                }
                result.FoundSheet = true;

                // Cell map keyed by reference such as "D3"; a duplicate reference makes
                // ToDictionary throw, which the catch below turns into an error message.
                Dictionary<string, string> cells = doc.Descendants(MainNs + "c")
                    .ToDictionary(
                        x => x.Attribute("r")?.Value ?? string.Empty,
                        x => ReadCellValue(x, sharedStrings).Value);
                // Accumulator keyed by zero-based span index; each tuple collects the start-side
                // and end-side values that arrive on separate rows.
                var values = new Dictionary<int, (int BeamCount, double WetStart, double WetEnd, Point2? StartLeft, Point2? StartRight, Point2? EndLeft, Point2? EndRight)>();
                for (int row = 3; row <= 10000; row++)
                {
                    string spanText = GetCellText(cells, "D", row);
                    string sideText = GetCellText(cells, "F", row);
                    string beamCountText = GetCellText(cells, "I", row);
                    string leftXText = GetCellText(cells, "O", row);
                    if (string.IsNullOrWhiteSpace(spanText) &&
                        string.IsNullOrWhiteSpace(sideText) &&
                        string.IsNullOrWhiteSpace(beamCountText) &&
                        string.IsNullOrWhiteSpace(leftXText))
                    {
                        if (row > 200)
                        {
                            break;
                        }

                        continue;
                    }

                    // Counts every non-empty row, including rows later skipped, so the final error
                    // message can say how much was scanned.
                    result.DataRowCount++;
                    // Span numbers in the sheet are 1-based; zero, negative or non-integer text
                    // skips the row with a message.
                    if (!int.TryParse(spanText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int span) || span <= 0)
                    {
                        AddLimitedMessage(messages, $"布梁sheet第{row}行跳过：D列孔号无法识别，实际值“{spanText}”。");
                        continue;
                    }

                    // The side cell must contain the small-station or large-station character;
                    // BuildLayoutSheet writes exactly these labels in column F.
                    if (!sideText.Contains("小") && !sideText.Contains("大"))
                    {
                        AddLimitedMessage(messages, $"布梁sheet第{row}行跳过：F列桩号侧无法识别，实际值“{sideText}”。");
                        continue;
                    }

                    // A beam count below two is treated as unrecognised, since a span needs at
                    // least the two edge beams.
                    if (!int.TryParse(beamCountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int beamCount) || beamCount < 2)
                    {
                        AddLimitedMessage(messages, $"布梁sheet第{row}行跳过：I列梁片数无法识别，实际值“{beamCountText}”。");
                        continue;
                    }

                    // Both edge-beam points must parse: O/P hold the left beam and Q/R the right
                    // beam, as written by CreateLayoutSideRow.
                    if (!TryParsePoint(cells, row, "O", "P", out Point2 leftBeam) ||
                        !TryParsePoint(cells, row, "Q", "R", out Point2 rightBeam))
                    {
                        AddLimitedMessage(messages, $"布梁sheet第{row}行跳过：O/P/Q/R边梁坐标为空或无法识别。");
                        continue;
                    }

                    // A blank or non-numeric wet-joint cell in column N counts as 0 rather than
                    // skipping the row.
                    double wetJoint = TryParseNullableDouble(GetCellText(cells, "N", row)) ?? 0d;
                    (int BeamCount, double WetStart, double WetEnd, Point2? StartLeft, Point2? StartRight, Point2? EndLeft, Point2? EndRight) current;
                    // When the span has no entry yet, TryGetValue leaves the default tuple, with
                    // zero counts and null points.
                    values.TryGetValue(span - 1, out current);
                    // A side text containing the small-station character fills the start fields;
                    // every other row that passed the check above fills the end fields. The beam
                    // count is overwritten by whichever side row comes later.
                    if (sideText.Contains("小"))
                    {
                        current.BeamCount = beamCount;
                        current.WetStart = wetJoint;
                        current.StartLeft = leftBeam;
                        current.StartRight = rightBeam;
                    }
                    else
                    {
                        current.BeamCount = beamCount;
                        current.WetEnd = wetJoint;
                        current.EndLeft = leftBeam;
                        current.EndRight = rightBeam;
                    }

                    // The tuple is a value type, so the changes above live only in the local copy
                    // until it is stored back.
                    values[span - 1] = current;
                }

                // Spans are emitted in index order and only when both sides supplied all four
                // points and the count is at least two. Example: a span with only its start-side
                // row is dropped here and reported below.
                var spans = values
                    .OrderBy(x => x.Key)
                    .Where(x => x.Value.BeamCount >= 2 &&
                                x.Value.StartLeft.HasValue &&
                                x.Value.StartRight.HasValue &&
                                x.Value.EndLeft.HasValue &&
                                x.Value.EndRight.HasValue)
                    .Select(x => new WorkbookBeamLayoutSpan
                    {
                        SpanIndex = x.Key,
                        BeamCount = x.Value.BeamCount,
                        StartWetJoint = x.Value.WetStart,
                        EndWetJoint = x.Value.WetEnd,
                        StartLeftBeam = x.Value.StartLeft!.Value,
                        StartRightBeam = x.Value.StartRight!.Value,
                        EndLeftBeam = x.Value.EndLeft!.Value,
                        EndRightBeam = x.Value.EndRight!.Value
                    })
                    .ToArray();
                // Incomplete spans are reported with their 1-based number; at most 20 such
                // messages are added, on top of the 30 row messages allowed by AddLimitedMessage.
                foreach (KeyValuePair<int, (int BeamCount, double WetStart, double WetEnd, Point2? StartLeft, Point2? StartRight, Point2? EndLeft, Point2? EndRight)> pair in values
                             .Where(x => !spans.Any(y => y.SpanIndex == x.Key))
                             .Take(20))
                {
                    messages.Add($"布梁sheet第{pair.Key + 1}孔跳过：缺少小桩号侧或大桩号侧完整边梁坐标。");
                }

                result.Spans = spans;
                result.Messages = messages;
                // A sheet that was found but produced no spans still gets an error message so
                // callers do not treat it as success.
                if (spans.Length == 0 && string.IsNullOrWhiteSpace(result.ErrorMessage))
                {
                    result.ErrorMessage = $"找到布梁sheet但未读取到有效孔。扫描数据行{result.DataRowCount}行。";
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure (not a zip, malformed XML, duplicate cell reference) is reported
                // through ErrorMessage, keeping the messages gathered before it.
                result.ErrorMessage = "读取“布梁”sheet失败：" + ex.Message;
                result.Messages = messages;
                return result;
            }
        }

        /// <summary>
        /// Caps row-level messages at 30 so a sheet full of bad rows does not flood the caller.
        /// </summary>
        private static void AddLimitedMessage(List<string> messages, string message)
        {
            if (messages.Count < 30)
            {
                messages.Add(message);
            }
        }

        /// <summary>
        /// Reads one point from an x column and a y column of the given row; the output is default
        /// and false unless both parse as invariant-culture numbers.
        /// </summary>
        private static bool TryParsePoint(
            IReadOnlyDictionary<string, string> cells,
            int row,
            string xColumn,
            string yColumn,
            out Point2 point)
        {
            point = default;
            double? x = TryParseNullableDouble(GetCellText(cells, xColumn, row));
            double? y = TryParseNullableDouble(GetCellText(cells, yColumn, row));
            if (!x.HasValue || !y.HasValue)
            {
                return false;
            }

            point = new Point2(x.Value, y.Value);
            return true;
        }

        /// <summary>
        /// Reads correction inputs from the cantilever correction sheet: D span number, E side, G
        /// minimum cantilever, K start adjustment and L end adjustment, the columns
        /// BuildCantileverCorrectionSheet writes. A missing file, a missing sheet or any exception
        /// all yield an empty list, the same result as a sheet with no inputs.
        /// </summary>
        public static IReadOnlyList<CantileverCorrectionInput> ReadCantileverCorrections(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return Array.Empty<CantileverCorrectionInput>();
            }

            try
            {
                using ZipArchive zip = OpenReadShared(path);
                IReadOnlyList<string> sharedStrings = ReadSharedStrings(zip);
                IReadOnlyDictionary<string, XDocument> sheetDocs = ReadSheetDocuments(zip, sharedStrings);
                if (!sheetDocs.TryGetValue("悬臂修正", out XDocument? doc) || doc.Root == null)
                {
                    return Array.Empty<CantileverCorrectionInput>();
                }

                Dictionary<string, string> cells = doc.Descendants(MainNs + "c")
                    .ToDictionary(
                        x => x.Attribute("r")?.Value ?? string.Empty,
                        x => ReadCellValue(x, sharedStrings).Value);
                var values = new List<CantileverCorrectionInput>();
                // Same scan rule as the layout reader: empty rows up to 200 are skipped, and the
                // first empty row after 200 ends the scan.
                for (int row = 3; row <= 10000; row++)
                {
                    string rawSpan = GetCellText(cells, "D", row);
                    string rawSide = GetCellText(cells, "E", row);
                    string rawMin = GetCellText(cells, "G", row);
                    string rawStart = GetCellText(cells, "K", row);
                    string rawEnd = GetCellText(cells, "L", row);
                    if (string.IsNullOrWhiteSpace(rawSpan) &&
                        string.IsNullOrWhiteSpace(rawSide) &&
                        string.IsNullOrWhiteSpace(rawMin) &&
                        string.IsNullOrWhiteSpace(rawStart) &&
                        string.IsNullOrWhiteSpace(rawEnd))
                    {
                        if (row > 200)
                        {
                            break;
                        }

                        continue;
                    }

                    // Rows with a non-numeric or non-positive span number, such as a stray note
                    // row, are silently ignored.
                    if (!int.TryParse(rawSpan, NumberStyles.Integer, CultureInfo.InvariantCulture, out int spanNo) || spanNo <= 0)
                    {
                        continue;
                    }

                    // A side text containing the left character is treated as left even if it also
                    // contains the right character.
                    bool isLeft = rawSide.Contains("左");
                    bool isRight = rawSide.Contains("右");
                    if (!isLeft && !isRight)
                    {
                        continue;
                    }

                    double? min = TryParseNullableDouble(rawMin);
                    double? start = TryParseNullableDouble(rawStart);
                    double? end = TryParseNullableDouble(rawEnd);
                    // A row is kept if at least one of the three numbers is present; missing ones
                    // stay null so consumers can tell "not entered" from zero.
                    if (min.HasValue || start.HasValue || end.HasValue)
                    {
                        // The 1-based sheet number becomes the zero-based index used throughout
                        // the layout code.
                        values.Add(new CantileverCorrectionInput
                        {
                            SpanIndex = spanNo - 1,
                            IsLeftSide = isLeft,
                            MinCantilever = min,
                            StartAdjustment = start,
                            EndAdjustment = end
                        });
                    }
                }

                return values;
            }
            catch
            {
                // Failure returns the same empty result as "no corrections", without any
                // diagnostic.
                return Array.Empty<CantileverCorrectionInput>();
            }
        }

        /// <summary>
        /// Reads per-side wet-joint limits from the wet-joint correction sheet: D span number, F
        /// side, G minimum and H maximum. Every failure returns an empty list.
        /// </summary>
        public static IReadOnlyList<WetJointLimitOverride> ReadWetJointLimitOverrides(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return Array.Empty<WetJointLimitOverride>();
            }

            try
            {
                using ZipArchive zip = OpenReadShared(path);
                IReadOnlyList<string> sharedStrings = ReadSharedStrings(zip);
                IReadOnlyDictionary<string, XDocument> sheetDocs = ReadSheetDocuments(zip, sharedStrings);
                if (!sheetDocs.TryGetValue("湿接缝修正", out XDocument? doc) || doc.Root == null)
                {
                    return Array.Empty<WetJointLimitOverride>();
                }

                Dictionary<string, string> cells = doc.Descendants(MainNs + "c")
                    .ToDictionary(
                        x => x.Attribute("r")?.Value ?? string.Empty,
                        x => ReadCellValue(x, sharedStrings).Value);
                var values = new List<WetJointLimitOverride>();
                // BuildWetJointCorrectionSheet writes the span number only on the small-station
                // row and leaves D empty on the large-station row, so the last number seen is
                // carried forward. Example: row 3 has span 1 and row 4 has an empty D; both map to
                // span index 0.
                int? currentSpan = null;
                for (int row = 3; row <= 10000; row++)
                {
                    string rawSpan = GetCellText(cells, "D", row);
                    string rawSide = GetCellText(cells, "F", row);
                    string rawMin = GetCellText(cells, "G", row);
                    string rawMax = GetCellText(cells, "H", row);
                    if (string.IsNullOrWhiteSpace(rawSpan) &&
                        string.IsNullOrWhiteSpace(rawSide) &&
                        string.IsNullOrWhiteSpace(rawMin) &&
                        string.IsNullOrWhiteSpace(rawMax))
                    {
                        if (row > 200)
                        {
                            break;
                        }

                        continue;
                    }

                    // A new valid number replaces the carried one; rows before any valid number
                    // are skipped below.
                    if (int.TryParse(rawSpan, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedSpan) && parsedSpan > 0)
                    {
                        currentSpan = parsedSpan;
                    }

                    if (currentSpan == null)
                    {
                        continue;
                    }

                    int spanNo = currentSpan.Value;
                    // Small-station text is checked first, so text containing both characters
                    // counts as the start side.
                    bool isStart = rawSide.Contains("小");
                    bool isEnd = rawSide.Contains("大");
                    if (!isStart && !isEnd)
                    {
                        continue;
                    }

                    double? min = TryParseNullableDouble(rawMin);
                    double? max = TryParseNullableDouble(rawMax);
                    // Only rows with at least one limit entered produce an override; an empty
                    // limit stays null.
                    if (min.HasValue || max.HasValue)
                    {
                        values.Add(new WetJointLimitOverride
                        {
                            SpanIndex = spanNo - 1,
                            IsStartSide = isStart,
                            Min = min,
                            Max = max
                        });
                    }
                }

                return values;
            }
            catch
            {
                return Array.Empty<WetJointLimitOverride>();
            }
        }

        /// <summary>
        /// Writes correction results straight into an existing workbook's cantilever correction
        /// sheet, in place, without the temporary-file and backup path used by the full export.
        /// Results are matched to rows by span and side and written to columns Q to U.
        /// </summary>
        public static CantileverCorrectionWriteResult WriteCantileverCorrectionResults(
            string path,
            IReadOnlyList<CantileverCorrectionResult> correctionResults)
        {
            var result = new CantileverCorrectionWriteResult();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                result.ErrorMessage = "修正Excel文件不存在。";
                return result;
            }

            // An empty result list is reported as an error before the file is opened, so the file
            // is never rewritten for nothing.
            if (correctionResults.Count == 0)
            {
                result.ErrorMessage = "没有生成任何悬臂修正结果。";
                return result;
            }

            try
            {
                using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update);
                // Shared strings are needed here because this method loads the raw sheet XML,
                // which still refers to the shared-strings table.
                IReadOnlyList<string> sharedStrings = ReadSharedStrings(zip);
                // The sheet's entry path is resolved through workbook.xml and its relationships,
                // so it works whatever sheetN number the sheet has.
                string? sheetPath = GetSheetEntryPath(zip, "悬臂修正");
                if (string.IsNullOrWhiteSpace(sheetPath))
                {
                    result.ErrorMessage = "未找到“悬臂修正”sheet。";
                    return result;
                }
                result.FoundSheet = true;

                ZipArchiveEntry? entry = zip.GetEntry(sheetPath);
                if (entry == null)
                {
                    result.ErrorMessage = "未找到“悬臂修正”sheet对应的工作表文件。";
                    return result;
                }

                // The sheet XML is fully loaded and its entry stream closed before the entry is
                // deleted below.
                XDocument doc;
                using (Stream stream = entry.Open())
                {
                    doc = XDocument.Load(stream);
                }

                if (doc.Root == null)
                {
                    result.ErrorMessage = "“悬臂修正”sheet内容为空。";
                    return result;
                }

                // A duplicate (span, side) pair in the results makes ToDictionary throw, and the
                // general catch reports it as a write failure.
                Dictionary<(int SpanIndex, bool IsLeftSide), CantileverCorrectionResult> resultByKey = correctionResults.ToDictionary(
                    x => (x.SpanIndex, x.IsLeftSide),
                    x => x);

                // Cell texts are taken from the unmodified document, so writes made later in the
                // loop do not affect matching.
                Dictionary<string, string> cells = doc.Descendants(MainNs + "c")
                    .ToDictionary(
                        x => x.Attribute("r")?.Value ?? string.Empty,
                        x => ReadCellValue(x, sharedStrings).Value);

                // Rows are scanned from 3 with the same empty-row rule as the readers; only D and
                // E decide whether a row is empty.
                for (int row = 3; row <= 10000; row++)
                {
                    string rawSpan = GetCellText(cells, "D", row);
                    string rawSide = GetCellText(cells, "E", row);
                    if (string.IsNullOrWhiteSpace(rawSpan) && string.IsNullOrWhiteSpace(rawSide))
                    {
                        if (row > 200)
                        {
                            break;
                        }

                        continue;
                    }

                    if (!int.TryParse(rawSpan, NumberStyles.Integer, CultureInfo.InvariantCulture, out int spanNo) || spanNo <= 0)
                    {
                        continue;
                    }

                    bool isLeft = rawSide.Contains("左");
                    bool isRight = rawSide.Contains("右");
                    if (!isLeft && !isRight)
                    {
                        continue;
                    }

                    // Key uses the zero-based span and the left flag, so a right-side row looks up
                    // (span - 1, false).
                    if (!resultByKey.TryGetValue((spanNo - 1, isLeft), out CantileverCorrectionResult? item))
                    {
                        continue;
                    }

                    result.MatchCount++;
                    // Only the cantilever of the matching side goes to Q; beam spacing, wet joint,
                    // limit status and note follow in R to U.
                    double targetCantilever = item.IsLeftSide ? item.LeftCantilever : item.RightCantilever;
                    SetCellValue(doc, "Q", row, targetCantilever);
                    SetCellValue(doc, "R", row, item.BeamSpacing);
                    SetCellValue(doc, "S", row, item.WetJoint);
                    SetCellValue(doc, "T", row, item.IsOutOfLimit ? "超限" : "正常");
                    SetCellValue(doc, "U", row, item.Note);
                    result.WriteCount++;
                }

                // The old worksheet entry is removed and a new entry with the same path is created
                // from the edited document. Other parts, including sharedStrings.xml, stay as they
                // were, so untouched cells keep valid shared-string references.
                zip.GetEntry(sheetPath)?.Delete();
                AddText(zip, sheetPath, doc);
                // When nothing matched, the sheet is still rewritten with unchanged content, but
                // the result reports that nothing was written.
                if (result.WriteCount == 0)
                {
                    result.ErrorMessage = "未匹配到可写回的孔号/左右边梁行。";
                }
                return result;
            }
            catch (IOException ex)
            {
                // IOException is reported separately because an open spreadsheet holding the file
                // is the usual cause.
                result.ErrorMessage = "写回失败，Excel文件可能正在打开：" + ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "写回失败：" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Looks up a cell by column letters and row number; missing cells read as an empty string,
        /// so callers only need IsNullOrWhiteSpace checks.
        /// </summary>
        private static string GetCellText(IReadOnlyDictionary<string, string> cells, string column, int row)
        {
            return cells.TryGetValue(column + row.ToString(CultureInfo.InvariantCulture), out string? value)
                ? value
                : string.Empty;
        }

        /// <summary>
        /// Parses with the invariant culture after trimming, so "1.25" gives 1.25 while "1,25"
        /// gives null; blank text also gives null.
        /// </summary>
        private static double? TryParseNullableDouble(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value
                : null;
        }

        /// <summary>
        /// Copies export options into table options. Left and right outer widths at or below 1e-9
        /// fall back to EdgeBeamOuterHalfWidth; example: left 0 with half width 0.9 gives a left
        /// width of 0.9.
        /// </summary>
        private static BeamTableOptions CreateTableOptions(BeamExportOptions options)
        {
            return new BeamTableOptions
            {
                EdgeBeamOuterHalfWidth = options.EdgeBeamOuterHalfWidth,
                LeftEdgeBeamOuterWidth = options.LeftEdgeBeamOuterWidth > 1e-9
                    ? options.LeftEdgeBeamOuterWidth
                    : options.EdgeBeamOuterHalfWidth,
                RightEdgeBeamOuterWidth = options.RightEdgeBeamOuterWidth > 1e-9
                    ? options.RightEdgeBeamOuterWidth
                    : options.EdgeBeamOuterHalfWidth,
                EdgeBeamInnerHalfWidth = options.EdgeBeamInnerHalfWidth,
                MiddleBeamHalfWidth = options.MiddleBeamHalfWidth,
                WetJointMin = options.WetJointMin,
                WetJointMax = options.WetJointMax,
                CantileverControl = options.CantileverControl,
                WetJointPreference = ParseWetJointPreference(options.WetJointPreference)
            };
        }

        /// <summary>
        /// The larger-value character is tested first, so text containing both characters selects
        /// Max; text containing neither selects Middle.
        /// </summary>
        private static WetJointPreference ParseWetJointPreference(string text)
        {
            if (text.Contains("大"))
            {
                return WetJointPreference.Max;
            }

            if (text.Contains("小"))
            {
                return WetJointPreference.Min;
            }

            return WetJointPreference.Middle;
        }

        /// <summary>
        /// Pairs a tab name with finished worksheet XML; the SheetData constructor renders
        /// immediately through CreateSheet, while the XDocument constructor takes ready XML such as
        /// a preserved correction sheet.
        /// </summary>
        private sealed class WorkbookSheet
        {
            public WorkbookSheet(string name, SheetData data)
            {
                Name = name;
                Document = CreateSheet(data);
            }

            public WorkbookSheet(string name, XDocument document)
            {
                Name = name;
                Document = document;
            }

            public string Name { get; }
            public XDocument Document { get; }
        }

        /// <summary>
        /// In-memory sheet: Rows[i] is spreadsheet row i + 1 and each row's cells start at column
        /// A; Merges holds A1-style ranges; Widths is keyed by 1-based column; ColumnCount is only
        /// a lower bound for the dimension reference.
        /// </summary>
        private sealed class SheetData
        {
            public SheetData(int columnCount)
            {
                ColumnCount = columnCount;
            }

            public List<IReadOnlyList<Cell>> Rows { get; } = new List<IReadOnlyList<Cell>>();
            public List<string> Merges { get; } = new List<string>();
            public IReadOnlyDictionary<int, double> Widths { get; set; } = new Dictionary<int, double>();
            public int ColumnCount { get; }
        }

        /// <summary>
        /// The runtime type of Value decides the XML in CreateCell: null gives an empty styled
        /// cell, IsFormula gives formula text, numeric types give a number and anything else an
        /// inline string. Style is a cellXfs index.
        /// </summary>
        private readonly struct Cell
        {
            public Cell(object? value, uint style, bool isFormula = false)
            {
                Value = value;
                Style = style;
                IsFormula = isFormula;
            }

            public object? Value { get; }
            public uint Style { get; }
            public bool IsFormula { get; }
        }

        /// <summary>
        /// Copies a source sheet's values as text cells, numbers included; the column count is the
        /// longest row and at least 1, so an empty source still yields a valid single-column sheet.
        /// </summary>
        private static SheetData BuildSourceValueSheet(ExcelSheetValues source)
        {
            int columnCount = Math.Max(1, source.Rows.Select(x => x.Count).DefaultIfEmpty(1).Max());
            var sheet = new SheetData(columnCount);
            foreach (IReadOnlyList<string> row in source.Rows)
            {
                sheet.Rows.Add(row.Select(T).ToArray());
            }

            sheet.Widths = Enumerable.Range(1, columnCount).ToDictionary(i => i, _ => 16d);
            return sheet;
        }

        /// <summary>
        /// Builds two rows per span (start side, then end side) over 17 base columns A to Q: blank
        /// A, bridge name B, unit C and fourteen data columns D to Q. An optional two-column limit
        /// block sits at T and U.
        /// </summary>
        private static SheetData BuildCrossSectionSheet(
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamTableOptions options,
            BeamLayoutPlan layoutPlan,
            PreservedSheetRegion? preservedLimits,
            bool writeReviewColumnContent)
        {
            // The review block exists when the template is requested or the old file had one;
            // template texts are written only in the first case, while preserved cells fill the
            // block in the second.
            bool hasReviewColumns = writeReviewColumnContent || preservedLimits != null;
            int columnCount = hasReviewColumns ? 21 : 17;
            var sheet = new SheetData(columnCount);
            // WithCellsAt pads the title row with blanks up to column S and then places the marker
            // and its partner at T and U.
            sheet.Rows.Add(hasReviewColumns && writeReviewColumnContent
                ? WithCellsAt(Row(Title("T梁小箱梁横断面布置参数表")), 20, YH(CrossSectionLimitMarker), YH(string.Empty))
                : Row(Title("T梁小箱梁横断面布置参数表")));
            // A1:Q1 covers the 17 base columns; the review header pair T1:U1 is merged separately.
            sheet.Merges.Add("A1:Q1");
            if (hasReviewColumns)
            {
                sheet.Merges.Add($"{ColumnName(20)}1:{ColumnName(21)}1");
            }

            string[] headers =
            {
                "孔号", "墩台号", "桩号侧", "跨径(m)", "梁宽B(mm)", "梁肋宽C(mm)",
                "边梁高(mm)", "中梁高(mm)", "边梁数(片)", "中梁数(片)", "湿接缝宽S(mm)",
                "湿接缝数", "D(mm)", "备注"
            };
            // PrefixHeader adds the blank, bridge-name and unit headers before these fourteen,
            // which is why data columns start at D.
            IReadOnlyList<Cell> headerRow = PrefixHeader(headers);
            sheet.Rows.Add(hasReviewColumns && writeReviewColumnContent
                ? WithCellsAt(headerRow, 20, YH("最小"), YH("最大"))
                : headerRow);

            // Span count is the smallest of the bridge's span list, control lines minus one and
            // table rows, so rows and control pairs are always in range.
            int spanCount = GetSpanCount(bridge, controls, rows);
            for (int spanIndex = 0; spanIndex < spanCount; spanIndex++)
            {
                BeamTableRow row = rows[spanIndex];
                double span = spanIndex < bridge.Spans.Count
                    ? bridge.Spans[spanIndex]
                    : Math.Abs(controls[spanIndex + 1].Station - controls[spanIndex].Station);
                int? unit = FindUnitIndex(bridge, spanIndex);
                // An invalid row gives a beam count of 0 and blank count columns, while station,
                // span and width cells are still written.
                int beamCount = row.IsValid ? row.BeamCount : 0;
                // The control pair supplies the start and end widths; it comes from the plan when
                // available, else from adjacent control lines.
                SpanControlPair pair = GetSpanControlPair(layoutPlan, controls, spanIndex);
                // The 1-based row number is taken before adding, so it is the number of the
                // start-side row.
                int startRow = sheet.Rows.Count + 1;
                // Start-side row: D span number (1-based), E pier index equal to the span index, G
                // span length, H total width in mm, L edge beams fixed at 2, M middle beams n - 2
                // floored at 0, N start wet joint in mm, O joints n - 1, P 0. Example: 6 beams and
                // width 12.25 m give 12250, 4 and 5.
                sheet.Rows.Add(PrefixRow(
                    bridge,
                    unit,
                    I(spanIndex + 1),
                    I(spanIndex),
                    T("小桩号侧"),
                    D3(span),
                    I((int)Math.Round(pair.Start.TotalWidth * 1000)),
                    T(string.Empty),
                    T(string.Empty),
                    T(string.Empty),
                    row.IsValid ? I(2) : T(string.Empty),
                    row.IsValid ? I(Math.Max(0, beamCount - 2)) : T(string.Empty),
                    row.IsValid ? I((int)Math.Round(row.StartWetJointWidth * 1000)) : T(string.Empty),
                    row.IsValid ? I(Math.Max(0, beamCount - 1)) : T(string.Empty),
                    I(0),
                    T(row.Note)));
                // End-side row leaves D empty under the merge, puts the next pier index spanIndex
                // + 1 in E and uses the end width and end wet joint.
                sheet.Rows.Add(PrefixRow(
                    bridge,
                    unit,
                    T(string.Empty),
                    I(spanIndex + 1),
                    T("大桩号侧"),
                    D3(span),
                    I((int)Math.Round(pair.End.TotalWidth * 1000)),
                    T(string.Empty),
                    T(string.Empty),
                    T(string.Empty),
                    row.IsValid ? I(2) : T(string.Empty),
                    row.IsValid ? I(Math.Max(0, beamCount - 2)) : T(string.Empty),
                    row.IsValid ? I((int)Math.Round(row.EndWetJointWidth * 1000)) : T(string.Empty),
                    row.IsValid ? I(Math.Max(0, beamCount - 1)) : T(string.Empty),
                    I(0),
                    T(row.Note)));
                // Merges the span number over the pair of rows.
                sheet.Merges.Add($"D{startRow}:D{startRow + 1}");
            }

            // Columns A to C get 12, column Q (the note) 24, and the others, including any review
            // columns, 13.
            sheet.Widths = Enumerable.Range(1, columnCount).ToDictionary(
                i => i,
                i => i <= 3 ? 12d : i == 17 ? 24d : 13d);
            // Preserved cells keep their absolute row numbers, so a value read from row 7 of the
            // old sheet lands on row 7 here; when the template is being written they are ignored.
            if (!writeReviewColumnContent)
            {
                ApplyPreservedRegion(sheet, preservedLimits, 20);
            }

            // Merges runs of equal unit numbers in column C from the first data row.
            MergeSameColumn(sheet, "C", 3);
            return sheet;
        }

        /// <summary>
        /// Builds one row per beam piece with its length and the angles it makes with the start and
        /// end span lines, over eight columns A to H.
        /// </summary>
        private static SheetData BuildBeamSheet(
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamTableOptions options,
            BeamLayoutPlan layoutPlan)
        {
            var sheet = new SheetData(8);
            sheet.Rows.Add(Row(Title("主梁参数表")));
            sheet.Merges.Add("A1:H1");
            sheet.Rows.Add(PrefixHeader(
                "孔号", "梁序号", "梁长L(mm)",
                "梁位线与小桩号侧跨径线右前方夹角(°)",
                "梁位线与大桩号侧跨径线右前方夹角(°)"));

            // This span count ignores the bridge's span list and uses only control lines and table
            // rows.
            int spanCount = Math.Min(Math.Max(0, controls.Count - 1), rows.Count);
            for (int spanIndex = 0; spanIndex < spanCount; spanIndex++)
            {
                int? unit = FindUnitIndex(bridge, spanIndex);
                BeamSpanLayout? layout = spanIndex < layoutPlan.SpanLayouts.Count
                    ? layoutPlan.SpanLayouts[spanIndex]
                    : null;
                // A span without a layout or with an invalid table row gets a single placeholder
                // row instead of piece rows.
                if (layout == null || !rows[spanIndex].IsValid)
                {
                    sheet.Rows.Add(PrefixRow(bridge, unit, I(spanIndex + 1), T("--"), T("待复核"), T(string.Empty), T(string.Empty)));
                    continue;
                }

                int startRow = sheet.Rows.Count + 1;
                SpanControlPair pair = GetSpanControlPair(layoutPlan, controls, spanIndex);
                // Piece lines run between the two control lines; each gives its index, length
                // (metres converted to mm) and direction.
                foreach (BeamPieceLine piece in BeamSpanLayoutCalculator.CreatePieceLines(pair.Start, pair.End, layout))
                {
                    Vector2 pieceDirection = (piece.End - piece.Start).Normalize();
                    sheet.Rows.Add(PrefixRow(
                        bridge,
                        unit,
                        I(spanIndex + 1),
                        I(piece.Index),
                        D3(piece.Length * 1000.0),
                        D3(CalculateRightFrontAngle(pieceDirection, pair.Start.Direction)),
                        D3(CalculateRightFrontAngle(pieceDirection, pair.End.Direction))));
                }

                int endRow = sheet.Rows.Count;
                // The span number is merged only when the span produced at least two rows; a
                // one-row merge would be meaningless.
                if (endRow > startRow)
                {
                    sheet.Merges.Add($"D{startRow}:D{endRow}");
                }
            }

            sheet.Widths = new Dictionary<int, double>
            {
                [1] = 8,
                [2] = 16,
                [3] = 10,
                [4] = 10,
                [5] = 10,
                [6] = 16,
                [7] = 18,
                [8] = 18
            };
            MergeSameColumn(sheet, "C", 3);
            return sheet;
        }

        /// <summary>
        /// Builds two rows per span (left edge beam, then right edge beam) with one column per
        /// cantilever sample; an optional ten-column extra block holds limit values and formulas.
        /// </summary>
        private static SheetData BuildCantileverSheet(
            BridgeInfo bridge,
            IReadOnlyList<BeamTableRow> rows,
            BeamExportOptions options,
            PreservedSheetRegion? preservedExtra,
            bool writeReviewColumnContent)
        {
            // Samples are divisions plus one, at least two. Example: 4 divisions give 5 samples,
            // 17 base columns A to Q, an extra block starting at S (column 19) with R left empty,
            // and 28 columns in total when the block is present.
            int sampleCount = Math.Max(1, options.CantileverDivisionCount) + 1;
            int baseColumnCount = 12 + sampleCount;
            int extraStartColumn = baseColumnCount + 2;
            bool hasExtraColumns = writeReviewColumnContent || preservedExtra != null;
            int columnCount = hasExtraColumns ? extraStartColumn + CantileverExtraColumnCount - 1 : baseColumnCount;
            // The layout records the sample and standard columns so the extra block's formulas can
            // refer to them.
            CantileverExtraLayout extraLayout = CreateCantileverExtraLayout(sampleCount, baseColumnCount, extraStartColumn);
            var sheet = new SheetData(columnCount);
            sheet.Rows.Add(hasExtraColumns && writeReviewColumnContent
                ? WithCellsAt(Row(Title("悬臂参数表")), extraStartColumn, CreateCantileverExtraHeaderRow1())
                : Row(Title("悬臂参数表")));
            // The title is merged across the base columns only; the extra block's header pairs are
            // merged by AddCantileverExtraMerges.
            sheet.Merges.Add($"A1:{ColumnName(baseColumnCount)}1");
            if (hasExtraColumns)
            {
                AddCantileverExtraMerges(sheet, extraStartColumn, 1);
            }

            // Sample headers are Xb1 to XbN, one per sample column.
            string[] xb = Enumerable.Range(1, sampleCount).Select(i => $"Xb{i}").ToArray();
            // Same fallback as CreateTableOptions: a left or right width at or below 1e-9 uses the
            // shared half width.
            double leftStandard = options.LeftEdgeBeamOuterWidth > 1e-9
                ? options.LeftEdgeBeamOuterWidth
                : options.EdgeBeamOuterHalfWidth;
            double rightStandard = options.RightEdgeBeamOuterWidth > 1e-9
                ? options.RightEdgeBeamOuterWidth
                : options.EdgeBeamOuterHalfWidth;
            // After the samples come adjustment side, start adjustment, end adjustment, note, a
            // spacer and the start and end standard cantilevers.
            IReadOnlyList<Cell> headerRow = PrefixHeader(
                new[] { "孔号", "类别" }
                    .Concat(xb)
                    .Concat(new[]
                    {
                        "调整侧", "起点墩调整量(m)", "终点墩调整量(m)", "调整说明", string.Empty,
                        "起点标准悬臂长(m)", "终点标准悬臂长(m)"
                    })
                    .ToArray());
            sheet.Rows.Add(hasExtraColumns && writeReviewColumnContent
                ? WithCellsAt(headerRow, extraStartColumn, CreateCantileverExtraHeaderRow2())
                : headerRow);

            // Span count is limited by table rows and the bridge's span list.
            int spanCount = Math.Min(rows.Count, bridge.Spans.Count);
            // Total data rows, used by the extra formulas to know the last data row (dataRowCount
            // + 2).
            int dataRowCount = spanCount * 2;
            for (int spanIndex = 0; spanIndex < spanCount; spanIndex++)
            {
                int? unit = FindUnitIndex(bridge, spanIndex);
                int startRow = sheet.Rows.Count + 1;
                // Left row uses startRow and right row startRow + 1, so formula references point
                // at their own row.
                sheet.Rows.Add(CreateCantileverRow(bridge, unit, spanIndex + 1, "左边梁", rows[spanIndex].LeftCantilevers, rows[spanIndex], leftStandard, true, sampleCount, extraLayout, startRow, dataRowCount, hasExtraColumns && writeReviewColumnContent));
                sheet.Rows.Add(CreateCantileverRow(bridge, unit, spanIndex + 1, "右边梁", rows[spanIndex].RightCantilevers, rows[spanIndex], rightStandard, false, sampleCount, extraLayout, startRow + 1, dataRowCount, hasExtraColumns && writeReviewColumnContent));
                sheet.Merges.Add($"D{startRow}:D{startRow + 1}");
            }

            // Widths: A to C 12, D and E 10, the extra block 13, columns from three before the
            // base end (including the spacer) 14, samples 12. Example with 5 samples: columns 14
            // to 18 get 14 and S to AB get 13.
            sheet.Widths = Enumerable.Range(1, columnCount).ToDictionary(
                i => i,
                i => i <= 3 ? 12d : i <= 5 ? 10d : i >= extraStartColumn && i < extraStartColumn + CantileverExtraColumnCount ? 13d : i >= baseColumnCount - 3 ? 14d : 12d);
            // Preserved extra cells are placed from the computed start column; since that column
            // depends on the division count, changing the count moves the block.
            if (!writeReviewColumnContent)
            {
                ApplyPreservedRegion(sheet, preservedExtra, extraStartColumn);
            }

            MergeSameColumn(sheet, "C", 3);
            return sheet;
        }

        /// <summary>
        /// Builds one edge-beam row; missing samples are blank so every row has the same column
        /// layout.
        /// </summary>
        private static IReadOnlyList<Cell> CreateCantileverRow(
            BridgeInfo bridge,
            int? unitIndex,
            int span,
            string side,
            IReadOnlyList<double> values,
            BeamTableRow row,
            double standardCantilever,
            bool isLeft,
            int sampleCount,
            CantileverExtraLayout layout,
            int rowNumber,
            int dataRowCount,
            bool writeExtraTemplate)
        {
            var cells = new List<Cell> { I(span), T(side) };
            for (int i = 0; i < sampleCount; i++)
            {
                cells.Add(i < values.Count ? D3(values[i]) : T(string.Empty));
            }

            // The adjustment side text and the note come from the table row, so both rows of a
            // span show the same side text.
            cells.Add(T(NormalizeAdjustmentSide(row)));
            // Start and end adjustments are the first and last samples minus the standard
            // cantilever.
            cells.Add(D3(CalculateEndAdjustment(values, standardCantilever, row, isStart: true)));
            cells.Add(D3(CalculateEndAdjustment(values, standardCantilever, row, isStart: false)));
            // The note is written only on the left row so it is not repeated.
            cells.Add(T(isLeft ? row.AdjustmentNote : string.Empty));
            cells.Add(T(string.Empty));
            // Start and end standard columns hold the same value; the extra formulas refer to them
            // separately.
            cells.Add(D3(standardCantilever));
            cells.Add(D3(standardCantilever));
            IReadOnlyList<Cell> baseRow = PrefixRow(bridge, unitIndex, cells.ToArray());
            if (!writeExtraTemplate)
            {
                return baseRow;
            }

            // The template cells are appended from the extra start column, padding the gap with
            // blanks.
            return WithCellsAt(
                baseRow,
                layout.ExtraStartColumn,
                CreateCantileverExtraDataRow(layout, rowNumber, dataRowCount));
        }

        /// <summary>
        /// 1-based column positions handed to the formula builder: the sample range, the two
        /// standard cantilever columns and the first extra column.
        /// </summary>
        private readonly struct CantileverExtraLayout
        {
            public CantileverExtraLayout(
                int xbStartColumn,
                int xbEndColumn,
                int standardStartColumn,
                int standardEndColumn,
                int extraStartColumn)
            {
                XbStartColumn = xbStartColumn;
                XbEndColumn = xbEndColumn;
                StandardStartColumn = standardStartColumn;
                StandardEndColumn = standardEndColumn;
                ExtraStartColumn = extraStartColumn;
            }

            public int XbStartColumn { get; }
            public int XbEndColumn { get; }
            public int StandardStartColumn { get; }
            public int StandardEndColumn { get; }
            public int ExtraStartColumn { get; }
        }

        /// <summary>
        /// Samples start at column F because A to E hold the blank, bridge name, unit, span and
        /// side; the standard columns are the last two base columns.
        /// </summary>
        private static CantileverExtraLayout CreateCantileverExtraLayout(int sampleCount, int baseColumnCount, int extraStartColumn)
        {
            return new CantileverExtraLayout(
                xbStartColumn: 6,
                xbEndColumn: 5 + sampleCount,
                standardStartColumn: baseColumnCount - 1,
                standardEndColumn: baseColumnCount,
                extraStartColumn: extraStartColumn);
        }

        /// <summary>
        /// First header row of the extra block; the marker in its first cell lets
        /// TryReadPreservedRegion find the block again, and the pairs at offsets 0-1, 3-4, 5-6 and
        /// 8-9 are merged.
        /// </summary>
        private static Cell[] CreateCantileverExtraHeaderRow1()
        {
            return new[]
            {
                YH(CantileverLimitMarker),
                YH(string.Empty),
                Blank(),
                YH("修正过程"),
                YH(string.Empty),
                YH("修正后实际"),
                YH(string.Empty),
                Blank(),
                YH("现在悬臂极限"),
                YH(string.Empty)
            };
        }

        /// <summary>
        /// Second header row labels the ten extra columns; offsets 2 and 7 are spacer columns left
        /// blank.
        /// </summary>
        private static Cell[] CreateCantileverExtraHeaderRow2()
        {
            return new[]
            {
                YH("最大悬臂长"),
                YH("最小悬臂长"),
                Blank(),
                H("起点标准悬臂长(m)"),
                H("终点标准悬臂长(m)"),
                H("起点标准悬臂长(m)"),
                H("终点标准悬臂长(m)"),
                Blank(),
                YH("max"),
                YH("min")
            };
        }

        /// <summary>
        /// Builds one data row of the extra block. Example with start S on row 3: V3 holds
        /// IF(AA3-S3&gt;0,P3-(AA3-S3),P3), where AA3 is MAX of the row's samples F3:J3. With AA3
        /// 2.0, S3 1.8 and P3 1.5 the result is 1.3.
        /// </summary>
        private static Cell[] CreateCantileverExtraDataRow(CantileverExtraLayout layout, int rowNumber, int dataRowCount)
        {
            string xStart = ColumnName(layout.ExtraStartColumn);
            string minColumn = ColumnName(layout.ExtraStartColumn + 3);
            string maxColumn = ColumnName(layout.ExtraStartColumn + 4);
            string adjustColumn = ColumnName(layout.ExtraStartColumn + 8);
            string standardStart = ColumnName(layout.StandardStartColumn);
            string standardEnd = ColumnName(layout.StandardEndColumn);
            string xb = $"{ColumnName(layout.XbStartColumn)}{rowNumber}:{ColumnName(layout.XbEndColumn)}{rowNumber}";
            // Rows two apart belong to the same side of neighbouring spans, since each span has a
            // left row then a right row.
            int adjacent = rowNumber - 2;
            int next = rowNumber + 2;
            int maxRow = dataRowCount + 2;
            // The first row of a side has no earlier span, so it refers only to its own cell.
            // Example: with 4 data rows, row 3 gives "V3" and row 5 gives MIN(W3,V5).
            string maxCantileverFormula = adjacent >= 3
                ? $"MIN({maxColumn}{adjacent},{minColumn}{rowNumber})"
                : $"{minColumn}{rowNumber}";
            // The last row of a side (next beyond dataRowCount + 2) refers only to its own cell.
            // Example: with 4 data rows, row 3 gives MIN(W3,V5) and row 5 gives "W5".
            string minCantileverFormula = next <= maxRow
                ? $"MIN({maxColumn}{rowNumber},{minColumn}{next})"
                : $"{maxColumn}{rowNumber}";
            // The first two cells are fixed values under the maximum and minimum headers, and the
            // last two are MAX and MIN over the row's samples.
            return new[]
            {
                D3(1.8),
                D3(0.8),
                Blank(),
                F($"IF({adjustColumn}{rowNumber}-{xStart}{rowNumber}>0,{standardStart}{rowNumber}-({adjustColumn}{rowNumber}-{xStart}{rowNumber}),{standardStart}{rowNumber})"),
                F($"IF({adjustColumn}{rowNumber}-{xStart}{rowNumber}>0,{standardEnd}{rowNumber}-({adjustColumn}{rowNumber}-{xStart}{rowNumber}),{standardEnd}{rowNumber})"),
                F(maxCantileverFormula),
                F(minCantileverFormula),
                Blank(),
                F($"MAX({xb})"),
                F($"MIN({xb})")
            };
        }

        /// <summary>
        /// Merges the four header pairs of the extra block in the given row, matching
        /// CreateCantileverExtraHeaderRow1.
        /// </summary>
        private static void AddCantileverExtraMerges(SheetData sheet, int extraStartColumn, int row)
        {
            sheet.Merges.Add($"{ColumnName(extraStartColumn)}{row}:{ColumnName(extraStartColumn + 1)}{row}");
            sheet.Merges.Add($"{ColumnName(extraStartColumn + 3)}{row}:{ColumnName(extraStartColumn + 4)}{row}");
            sheet.Merges.Add($"{ColumnName(extraStartColumn + 5)}{row}:{ColumnName(extraStartColumn + 6)}{row}");
            sheet.Merges.Add($"{ColumnName(extraStartColumn + 8)}{row}:{ColumnName(extraStartColumn + 9)}{row}");
        }

        /// <summary>
        /// Builds the cantilever correction sheet with fixed columns A to U: D span, E side, G
        /// minimum and K and L adjustments are read by ReadCantileverCorrections, and Q to U are
        /// filled by the result writers, so these positions must stay aligned.
        /// </summary>
        private static SheetData BuildCantileverCorrectionSheet(
            BridgeInfo bridge,
            IReadOnlyList<BeamTableRow> rows,
            IReadOnlyList<CantileverCorrectionInput> corrections,
            IReadOnlyList<CantileverCorrectionResult> correctionResults)
        {
            var sheet = new SheetData(21);
            // Title row with yellow header pairs; blanks keep each header in its column, and the
            // merges below join the pairs.
            sheet.Rows.Add(Row(
                Title("悬臂参数表"), Blank(), Blank(), Blank(), Blank(),
                YH(CantileverLimitMarker), YH(string.Empty),
                Blank(),
                YH("修正过程"), YH(string.Empty),
                YH("调整"), YH(string.Empty),
                Blank(),
                YH("现在悬臂极限"), YH(string.Empty),
                Blank(),
                YH("修正后实际"), YH(string.Empty), YH(string.Empty), YH(string.Empty), YH(string.Empty)));
            // Merges match the header pairs of the title row: title A to E, then F-G, I-J, K-L,
            // N-O and the result block Q to U.
            sheet.Merges.Add("A1:E1");
            sheet.Merges.Add("F1:G1");
            sheet.Merges.Add("I1:J1");
            sheet.Merges.Add("K1:L1");
            sheet.Merges.Add("N1:O1");
            sheet.Merges.Add("Q1:U1");
            sheet.Rows.Add(Row(
                Blank(), H("桥名"), H("联号"), H("孔号"), H("类别"),
                YH("最大悬臂长"), YH("最小悬臂长"), Blank(),
                H("起点标准悬臂长(m)"), H("终点标准悬臂长(m)"), H("起点调整量(m)"), H("终点调整量(m)"), Blank(),
                YH("max"), YH("min"), Blank(),
                H("悬臂长"), H("中梁间距"), H("湿接缝"), H("是否超限"), H("备注")));

            // Inputs and results are indexed by (span, side); a duplicate pair makes ToDictionary
            // throw and the export fails.
            Dictionary<(int SpanIndex, bool IsLeftSide), CantileverCorrectionInput> byKey = corrections.ToDictionary(
                x => (x.SpanIndex, x.IsLeftSide),
                x => x);
            Dictionary<(int SpanIndex, bool IsLeftSide), CantileverCorrectionResult> resultByKey = correctionResults.ToDictionary(
                x => (x.SpanIndex, x.IsLeftSide),
                x => x);
            // Two rows per span, left side first, for spans covered by both the table rows and the
            // bridge's span list.
            int spanCount = Math.Min(rows.Count, bridge.Spans.Count);
            for (int spanIndex = 0; spanIndex < spanCount; spanIndex++)
            {
                int? unit = FindUnitIndex(bridge, spanIndex);
                int start = sheet.Rows.Count + 1;
                sheet.Rows.Add(CreateCantileverCorrectionRow(bridge, unit, spanIndex, true, byKey, resultByKey));
                sheet.Rows.Add(CreateCantileverCorrectionRow(bridge, unit, spanIndex, false, byKey, resultByKey));
                sheet.Merges.Add($"D{start}:D{start + 1}");
            }

            // Narrow widths for H, M and P make them visual spacers between the column groups.
            sheet.Widths = new Dictionary<int, double>
            {
                [1] = 12, [2] = 12, [3] = 12, [4] = 10, [5] = 10,
                [6] = 13, [7] = 13, [8] = 3.27, [9] = 13, [10] = 13,
                [11] = 13, [12] = 13, [13] = 4.27, [14] = 6.82, [15] = 13.63,
                [16] = 4.27, [17] = 13, [18] = 13, [19] = 13, [20] = 13, [21] = 18
            };
            MergeSameColumn(sheet, "C", 3);
            return sheet;
        }

        /// <summary>
        /// One correction row: F is a fixed 1.8 and G the entered minimum or 0.8; K and L carry the
        /// entered adjustments; Q to U show the result or stay blank when the span and side has no
        /// result.
        /// </summary>
        private static IReadOnlyList<Cell> CreateCantileverCorrectionRow(
            BridgeInfo bridge,
            int? unit,
            int spanIndex,
            bool isLeftSide,
            IReadOnlyDictionary<(int SpanIndex, bool IsLeftSide), CantileverCorrectionInput> corrections,
            IReadOnlyDictionary<(int SpanIndex, bool IsLeftSide), CantileverCorrectionResult> results)
        {
            corrections.TryGetValue((spanIndex, isLeftSide), out CantileverCorrectionInput? correction);
            results.TryGetValue((spanIndex, isLeftSide), out CantileverCorrectionResult? result);
            return Row(
                Blank(),
                T(bridge.Name),
                unit.HasValue ? I(unit.Value) : T(string.Empty),
                I(spanIndex + 1),
                T(isLeftSide ? "左边梁" : "右边梁"),
                D3(1.8),
                correction?.MinCantilever.HasValue == true ? D3(correction.MinCantilever.Value) : D3(0.8),
                Blank(),
                T(string.Empty),
                T(string.Empty),
                correction?.StartAdjustment.HasValue == true ? D3(correction.StartAdjustment.Value) : T(string.Empty),
                correction?.EndAdjustment.HasValue == true ? D3(correction.EndAdjustment.Value) : T(string.Empty),
                Blank(),
                T(string.Empty),
                T(string.Empty),
                Blank(),
                result == null ? T(string.Empty) : D3(isLeftSide ? result.LeftCantilever : result.RightCantilever),
                result == null ? T(string.Empty) : D3(result.BeamSpacing),
                result == null ? T(string.Empty) : D3(result.WetJoint),
                result == null ? T(string.Empty) : T(result.IsOutOfLimit ? "超限" : "正常"),
                result == null ? T(string.Empty) : T(result.Note));
        }

        /// <summary>
        /// Refreshes result columns in a preserved correction sheet while keeping everything else,
        /// including entered inputs, exactly as read.
        /// </summary>
        private static XDocument UpdateCantileverCorrectionSheet(
            XDocument source,
            IReadOnlyList<CantileverCorrectionResult> correctionResults)
        {
            // Works on a copy so the dictionary's document is not modified.
            var doc = new XDocument(source);
            // Headers and the result merge are normalised even when there are no results, so the
            // sheet always shows the five result columns.
            NormalizeCantileverCorrectionResultHeader(doc);

            if (correctionResults.Count == 0)
            {
                return doc;
            }

            Dictionary<(int SpanIndex, bool IsLeftSide), CantileverCorrectionResult> resultByKey = correctionResults.ToDictionary(
                x => (x.SpanIndex, x.IsLeftSide),
                x => x);
            // No shared-strings table is passed because ReadCorrectionSheets loaded the sheet
            // through ReadSheetDocuments, which already turned shared-string cells into inline
            // text.
            Dictionary<string, string> cells = doc.Descendants(MainNs + "c")
                .ToDictionary(
                    x => x.Attribute("r")?.Value ?? string.Empty,
                    x => ReadCellValue(x, Array.Empty<string>()).Value);

            // Same row matching as WriteCantileverCorrectionResults, applied in memory during
            // export without counting matches.
            for (int row = 3; row <= 10000; row++)
            {
                string rawSpan = GetCellText(cells, "D", row);
                string rawSide = GetCellText(cells, "E", row);
                if (string.IsNullOrWhiteSpace(rawSpan) && string.IsNullOrWhiteSpace(rawSide))
                {
                    if (row > 200)
                    {
                        break;
                    }

                    continue;
                }

                if (!int.TryParse(rawSpan, NumberStyles.Integer, CultureInfo.InvariantCulture, out int spanNo) || spanNo <= 0)
                {
                    continue;
                }

                bool isLeft = rawSide.Contains("左");
                bool isRight = rawSide.Contains("右");
                if (!isLeft && !isRight)
                {
                    continue;
                }

                if (!resultByKey.TryGetValue((spanNo - 1, isLeft), out CantileverCorrectionResult? item))
                {
                    continue;
                }

                double targetCantilever = item.IsLeftSide ? item.LeftCantilever : item.RightCantilever;
                SetCellValue(doc, "Q", row, targetCantilever);
                SetCellValue(doc, "R", row, item.BeamSpacing);
                SetCellValue(doc, "S", row, item.WetJoint);
                SetCellValue(doc, "T", row, item.IsOutOfLimit ? "超限" : "正常");
                SetCellValue(doc, "U", row, item.Note);
            }

            return doc;
        }

        /// <summary>
        /// Builds the area sheet over 14 columns starting at A with no blank prefix column, so
        /// column C holds the span number and MergeSameColumn joins the two side rows of each span.
        /// </summary>
        private static SheetData BuildBridgeAreaSheet(BridgeInfo bridge, IReadOnlyList<BridgeAreaRow> rows)
        {
            var sheet = new SheetData(14);
            sheet.Rows.Add(Row(
                Title("桥梁面积"),
                Blank(), Blank(), Blank(), Blank(), Blank(), Blank(),
                Blank(), Blank(), Blank(), Blank(), Blank(), Blank(), Blank()));
            sheet.Merges.Add("A1:N1");
            sheet.Rows.Add(Row(
                H("桥名"), H("联号"), H("孔号"), H("幅别"),
                H("起点桩号(m)"), H("终点桩号(m)"), H("孔长(m)"),
                H("起点正宽(m)"), H("终点正宽(m)"), H("闭合线面积(㎡)"),
                H("起点边线X"), H("起点边线Y"), H("终点边线X"), H("终点边线Y")));

            // Rows are ordered by span and then by the side enum value, so each span's two sides
            // are adjacent for the column C merge.
            foreach (BridgeAreaRow row in rows
                         .OrderBy(x => x.SpanIndex)
                         .ThenBy(x => x.Side))
            {
                AddBridgeAreaRow(sheet, bridge, row);
            }

            sheet.Widths = Enumerable.Range(1, 14).ToDictionary(
                i => i,
                i => i <= 4 ? 12d : 15d);
            MergeSameColumn(sheet, "C", 3);
            return sheet;
        }

        /// <summary>
        /// Edge point coordinates are blank text when a point is missing, keeping the column layout
        /// fixed.
        /// </summary>
        private static void AddBridgeAreaRow(SheetData sheet, BridgeInfo bridge, BridgeAreaRow row)
        {
            int? unit = FindUnitIndex(bridge, row.SpanIndex);
            sheet.Rows.Add(Row(
                T(bridge.Name),
                unit.HasValue ? I(unit.Value) : T(string.Empty),
                I(row.SpanIndex + 1),
                T(row.Side == BridgeEdgeSide.Left ? "左幅" : "右幅"),
                D3(row.StartStation),
                D3(row.EndStation),
                D3(row.SpanLength),
                D3(row.StartWidth),
                D3(row.EndWidth),
                D3(row.Area),
                row.StartEdgePoint.HasValue ? D3(row.StartEdgePoint.Value.X) : T(string.Empty),
                row.StartEdgePoint.HasValue ? D3(row.StartEdgePoint.Value.Y) : T(string.Empty),
                row.EndEdgePoint.HasValue ? D3(row.EndEdgePoint.Value.X) : T(string.Empty),
                row.EndEdgePoint.HasValue ? D3(row.EndEdgePoint.Value.Y) : T(string.Empty)));
        }

        /// <summary>
        /// Builds the widening area sheet over 15 columns, sorted by span and side; unlike the
        /// other sheets, no merges are made in its data columns.
        /// </summary>
        private static SheetData BuildWideningAreaSheet(
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BridgeWideningAreaRow> areas)
        {
            var sheet = new SheetData(15);
            sheet.Rows.Add(Row(
                Title("桥梁加宽面积"),
                Blank(), Blank(), Blank(), Blank(), Blank(), Blank(),
                Blank(), Blank(), Blank(), Blank(), Blank(), Blank(), Blank(), Blank()));
            sheet.Merges.Add("A1:O1");
            sheet.Rows.Add(Row(
                H("桥名"), H("联号"), H("孔号"), H("侧别"),
                H("起点悬臂(m)"), H("终点悬臂(m)"), H("控制最小悬臂(m)"),
                H("起点加宽垂距(m)"), H("终点加宽垂距(m)"), H("孔长(m)"),
                H("桥孔面积(㎡)"), H("加宽面积(㎡)"), H("起点加宽点X"), H("起点加宽点Y"), H("备注")));

            foreach (BridgeWideningAreaRow row in areas
                         .OrderBy(x => x.SpanIndex)
                         .ThenBy(x => x.Side))
            {
                int? unit = FindUnitIndex(bridge, row.SpanIndex);
                sheet.Rows.Add(Row(
                    T(bridge.Name),
                    unit.HasValue ? I(unit.Value) : T(string.Empty),
                    I(row.SpanIndex + 1),
                    T(row.Side == BridgeEdgeSide.Left ? "左幅/左侧" : "右幅/右侧"),
                    D3(row.StartCantilever),
                    D3(row.EndCantilever),
                    D3(row.TargetCantilever),
                    D3(row.StartWidenAmount),
                    D3(row.EndWidenAmount),
                    D3(row.SpanLength),
                    D3(row.BridgeArea),
                    D3(row.WideningArea),
                    T(string.Empty),
                    T(string.Empty),
                    T(row.Note)));
            }

            sheet.Widths = Enumerable.Range(1, 15).ToDictionary(
                i => i,
                i => i <= 4 ? 12d : 16d);
            return sheet;
        }

        /// <summary>
        /// Builds the wet-joint limit input sheet: G and H are left empty for entry, and
        /// ReadWetJointLimitOverrides reads them back together with D and F.
        /// </summary>
        private static SheetData BuildWetJointCorrectionSheet(
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows)
        {
            var sheet = new SheetData(8);
            sheet.Rows.Add(Row(
                Title("T梁小箱梁横断面布置参数表"),
                Blank(), Blank(), Blank(), Blank(), Blank(),
                YH(CrossSectionLimitMarker), YH(string.Empty)));
            sheet.Merges.Add("A1:F1");
            sheet.Merges.Add("G1:H1");
            sheet.Rows.Add(Row(
                Blank(), H("桥名"), H("联号"), H("孔号"), H("墩台号"), H("桩号侧"),
                YH("最小(m)"), YH("最大(m)")));

            int spanCount = GetSpanCount(bridge, controls, rows);
            for (int spanIndex = 0; spanIndex < spanCount; spanIndex++)
            {
                int? unit = FindUnitIndex(bridge, spanIndex);
                int start = sheet.Rows.Count + 1;
                // Only the start-side row carries the span number in D; the end-side row relies on
                // the merge, which is why the reader carries span numbers forward.
                sheet.Rows.Add(Row(Blank(), T(bridge.Name), unit.HasValue ? I(unit.Value) : T(string.Empty), I(spanIndex + 1), I(spanIndex), T("小桩号侧"), T(string.Empty), T(string.Empty)));
                sheet.Rows.Add(Row(Blank(), T(bridge.Name), unit.HasValue ? I(unit.Value) : T(string.Empty), T(string.Empty), I(spanIndex + 1), T("大桩号侧"), T(string.Empty), T(string.Empty)));
                sheet.Merges.Add($"D{start}:D{start + 1}");
            }

            sheet.Widths = Enumerable.Range(1, 8).ToDictionary(
                i => i,
                i => i <= 3 ? 12d : 13d);
            MergeSameColumn(sheet, "C", 3);
            return sheet;
        }

        /// <summary>
        /// Builds the layout sheet over columns A to R with start-side and end-side rows per span;
        /// ReadBeamLayoutSpans reads D, F, I, N and O to R from it.
        /// </summary>
        private static SheetData BuildLayoutSheet(
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows,
            BeamTableOptions options,
            BeamLayoutPlan layoutPlan)
        {
            var sheet = new SheetData(18);
            sheet.Rows.Add(Row(Title("布梁")));
            sheet.Merges.Add("A1:R1");
            sheet.Rows.Add(PrefixHeader(
                "孔号", "墩台号", "桩号侧", "桩号(m)", "斜桥宽(m)", "梁片数(片)",
                "设计线交点X(m)", "设计线交点Y(m)",
                "起点墩调整量(m)", "终点墩调整量(m)", "湿接缝(m)",
                "左边梁X(m)", "左边梁Y(m)", "右边梁X(m)", "右边梁Y(m)"));

            // As in the beam sheet, the span count comes from control lines and table rows only.
            int spanCount = Math.Min(Math.Max(0, controls.Count - 1), rows.Count);
            for (int spanIndex = 0; spanIndex < spanCount; spanIndex++)
            {
                int? unit = FindUnitIndex(bridge, spanIndex);
                BeamSpanLayout? layout = spanIndex < layoutPlan.SpanLayouts.Count
                    ? layoutPlan.SpanLayouts[spanIndex]
                    : null;
                SpanControlPair pair = GetSpanControlPair(layoutPlan, controls, spanIndex);
                // Without a layout there are no pieces, so first and last are null and the
                // edge-beam coordinate cells come out blank.
                var pieces = layout == null
                    ? Array.Empty<BeamPieceLine>()
                    : BeamSpanLayoutCalculator.CreatePieceLines(pair.Start, pair.End, layout);
                // The first piece's points are written as the left edge beam and the last piece's
                // as the right edge beam.
                BeamPieceLine? first = pieces.FirstOrDefault();
                BeamPieceLine? last = pieces.LastOrDefault();
                int startRow = sheet.Rows.Count + 1;
                // The start-side row uses the start points of the pieces and the end-side row
                // their end points.
                sheet.Rows.Add(CreateLayoutSideRow(
                    bridge,
                    unit,
                    spanIndex,
                    true,
                    pair.Start,
                    rows[spanIndex],
                    options,
                    layout,
                    first?.Start,
                    last?.Start));
                sheet.Rows.Add(CreateLayoutSideRow(
                    bridge,
                    unit,
                    spanIndex,
                    false,
                    pair.End,
                    rows[spanIndex],
                    options,
                    layout,
                    first?.End,
                    last?.End));
                sheet.Merges.Add($"D{startRow}:D{startRow + 1}");
            }

            sheet.Widths = Enumerable.Range(1, 18).ToDictionary(
                i => i,
                i => i <= 3 ? 12d : i >= 10 && i <= 17 ? 15d : 12d);
            MergeSameColumn(sheet, "C", 3);
            return sheet;
        }

        /// <summary>
        /// One side row of the layout sheet: station, skew width, beam count, control centre, both
        /// pier adjustments, the side's wet joint and the edge-beam points.
        /// </summary>
        private static IReadOnlyList<Cell> CreateLayoutSideRow(
            BridgeInfo bridge,
            int? unitIndex,
            int spanIndex,
            bool isStart,
            SpanControlLine control,
            BeamTableRow row,
            BeamTableOptions options,
            BeamSpanLayout? layout,
            Point2? leftBeam,
            Point2? rightBeam)
        {
            // Skew width is the sum of left and right widths measured along the control direction.
            double leftWidth = BeamWidthResultFormatter.CalculateSkewWidth(control.Center, control.LeftPoint, control.Direction);
            double rightWidth = BeamWidthResultFormatter.CalculateSkewWidth(control.Center, control.RightPoint, control.Direction);
            // E holds the pier index, spanIndex on the start side and spanIndex + 1 on the end
            // side; an invalid row writes "--" in I, which makes ReadBeamLayoutSpans skip it.
            return PrefixRow(
                bridge,
                unitIndex,
                I(spanIndex + 1),
                I(isStart ? spanIndex : spanIndex + 1),
                T(isStart ? "小桩号侧" : "大桩号侧"),
                D3(control.Station),
                D3(leftWidth + rightWidth),
                row.IsValid ? I(row.BeamCount) : T("--"),
                D3(control.Center.X),
                D3(control.Center.Y),
                D3(CalculateSideAdjustment(row, options, true)),
                D3(CalculateSideAdjustment(row, options, false)),
                layout == null ? T(string.Empty) : D3(isStart ? layout.StartWetJoint : layout.EndWetJoint),
                leftBeam.HasValue ? D3(leftBeam.Value.X) : T(string.Empty),
                leftBeam.HasValue ? D3(leftBeam.Value.Y) : T(string.Empty),
                rightBeam.HasValue ? D3(rightBeam.Value.X) : T(string.Empty),
                rightBeam.HasValue ? D3(rightBeam.Value.Y) : T(string.Empty));
        }

        /// <summary>
        /// Builds the width sheet with right-angle widths taken from the control lines and skew
        /// widths measured as straight distances from the centre to the edge points.
        /// </summary>
        private static SheetData BuildWidthResultSheet(
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            BeamLayoutPlan layoutPlan)
        {
            var sheet = new SheetData(18);
            sheet.Rows.Add(Row(Title("桥宽交点坐标及桥宽计算结果")));
            sheet.Merges.Add("A1:R1");
            sheet.Rows.Add(PrefixHeader(
                "孔号", "桩号侧", "桩号(m)",
                "设计线交点X(m)", "设计线交点Y(m)",
                "左点X(m)", "左点Y(m)", "右点X(m)", "右点Y(m)",
                "左正宽(m)", "右正宽(m)", "总正宽(m)",
                "左斜宽(m)", "右斜宽(m)", "总斜宽(m)"));

            // With control pairs in the plan, each span gets a start and an end row, and the
            // function returns before the per-control fallback below.
            if (layoutPlan.SpanControls.Count > 0)
            {
                foreach (SpanControlPair pair in layoutPlan.SpanControls)
                {
                    AddWidthResultRow(sheet, bridge, pair.SpanIndex, "小桩号侧", pair.Start);
                    AddWidthResultRow(sheet, bridge, pair.SpanIndex, "大桩号侧", pair.End);
                }

                sheet.Widths = Enumerable.Range(1, 18).ToDictionary(
                    i => i,
                    i => i <= 3 ? 12d : 15d);
                MergeSameColumn(sheet, "C", 3);
                return sheet;
            }

            // Fallback: one row per control line, and column D is merged over runs of rows that
            // share a span.
            int currentSpan = int.MinValue;
            int spanStartRow = 0;
            foreach (SpanControlLine control in controls)
            {
                // The control's index is clamped into the bridge's span range. Example: with 3
                // spans, an index of 5 becomes 2 and a negative index becomes 0.
                int safeSpan = Math.Min(Math.Max(0, control.Index), Math.Max(0, bridge.Spans.Count - 1));
                int? unit = FindUnitIndex(bridge, safeSpan);
                // A missing edge point counts as 0 in the skew width.
                double left = CalculateSpanLineWidth(control.Center, control.LeftPoint);
                double right = CalculateSpanLineWidth(control.Center, control.RightPoint);
                int row = sheet.Rows.Count + 1;
                // A change of span closes the previous run, merging it only when it covers at
                // least two rows.
                if (safeSpan != currentSpan)
                {
                    if (spanStartRow > 0 && row - 1 > spanStartRow)
                    {
                        sheet.Merges.Add($"D{spanStartRow}:D{row - 1}");
                    }

                    spanStartRow = row;
                    currentSpan = safeSpan;
                }

                sheet.Rows.Add(PrefixRow(
                    bridge,
                    unit,
                    I(safeSpan + 1),
                    T("墩线"),
                    D3(control.Station),
                    D3(control.Center.X),
                    D3(control.Center.Y),
                    control.LeftPoint.HasValue ? D3(control.LeftPoint.Value.X) : T(string.Empty),
                    control.LeftPoint.HasValue ? D3(control.LeftPoint.Value.Y) : T(string.Empty),
                    control.RightPoint.HasValue ? D3(control.RightPoint.Value.X) : T(string.Empty),
                    control.RightPoint.HasValue ? D3(control.RightPoint.Value.Y) : T(string.Empty),
                    D3(control.LeftWidth),
                    D3(control.RightWidth),
                    D3(control.TotalWidth),
                    D3(left),
                    D3(right),
                    D3(left + right)));
            }

            // The last run is closed after the loop, since no later span change would trigger it.
            int endRow = sheet.Rows.Count;
            if (spanStartRow > 0 && endRow > spanStartRow)
            {
                sheet.Merges.Add($"D{spanStartRow}:D{endRow}");
            }

            sheet.Widths = Enumerable.Range(1, 18).ToDictionary(
                i => i,
                i => i <= 3 ? 12d : 15d);
            MergeSameColumn(sheet, "C", 3);
            return sheet;
        }

        /// <summary>
        /// One width row for a control line on the given side of a span, with the same columns as
        /// the fallback rows.
        /// </summary>
        private static void AddWidthResultRow(
            SheetData sheet,
            BridgeInfo bridge,
            int spanIndex,
            string stationSide,
            SpanControlLine line)
        {
            int? unit = FindUnitIndex(bridge, spanIndex);
            double left = CalculateSpanLineWidth(line.Center, line.LeftPoint);
            double right = CalculateSpanLineWidth(line.Center, line.RightPoint);
            sheet.Rows.Add(PrefixRow(
                bridge,
                unit,
                I(spanIndex + 1),
                T(stationSide),
                D3(line.Station),
                D3(line.Center.X),
                D3(line.Center.Y),
                line.LeftPoint.HasValue ? D3(line.LeftPoint.Value.X) : T(string.Empty),
                line.LeftPoint.HasValue ? D3(line.LeftPoint.Value.Y) : T(string.Empty),
                line.RightPoint.HasValue ? D3(line.RightPoint.Value.X) : T(string.Empty),
                line.RightPoint.HasValue ? D3(line.RightPoint.Value.Y) : T(string.Empty),
                D3(line.LeftWidth),
                D3(line.RightWidth),
                D3(line.TotalWidth),
                D3(left),
                D3(right),
                D3(left + right)));
        }

        /// <summary>
        /// Returns the plan's pair for the span when present; otherwise it builds a pair from
        /// adjacent control lines with indices clamped. Example: with 3 controls and span 2, both
        /// ends use controls[2].
        /// </summary>
        private static SpanControlPair GetSpanControlPair(
            BeamLayoutPlan layoutPlan,
            IReadOnlyList<SpanControlLine> controls,
            int spanIndex)
        {
            if (spanIndex >= 0 && spanIndex < layoutPlan.SpanControls.Count)
            {
                return layoutPlan.SpanControls[spanIndex];
            }

            return new SpanControlPair
            {
                SpanIndex = spanIndex,
                Start = controls[Math.Max(0, Math.Min(spanIndex, controls.Count - 1))],
                End = controls[Math.Max(0, Math.Min(spanIndex + 1, controls.Count - 1))]
            };
        }

        /// <summary>
        /// Span count limited by the bridge's span list, the control lines minus one and the table
        /// rows, so every index below it is valid in all three.
        /// </summary>
        private static int GetSpanCount(
            BridgeInfo bridge,
            IReadOnlyList<SpanControlLine> controls,
            IReadOnlyList<BeamTableRow> rows)
        {
            return Math.Min(Math.Min(bridge.Spans.Count, Math.Max(0, controls.Count - 1)), rows.Count);
        }

        /// <summary>
        /// Clamps the span index into the bridge's span range and returns the first unit whose
        /// start and end indices include it; null when there are no units or none covers the span.
        /// </summary>
        private static int? FindUnitIndex(BridgeInfo bridge, int spanIndex)
        {
            if (bridge.Units.Count == 0)
            {
                return null;
            }

            int safeSpan = Math.Max(0, Math.Min(spanIndex, Math.Max(0, bridge.Spans.Count - 1)));
            return bridge.Units.FirstOrDefault(x => safeSpan >= x.StartSpanIndex && safeSpan <= x.EndSpanIndex)?.UnitIndex;
        }

        /// <summary>
        /// Merges runs of equal non-blank values in one column from startRow. The loop goes one row
        /// past the end, where the value reads as empty, to close the last run. Example: units 1,
        /// 1, 1, 2 on rows 3 to 6 give C3:C5, and row 6 stays unmerged.
        /// </summary>
        private static void MergeSameColumn(SheetData sheet, string column, int startRow)
        {
            string current = string.Empty;
            int begin = 0;
            for (int row = startRow; row <= sheet.Rows.Count + 1; row++)
            {
                string value = row <= sheet.Rows.Count ? GetCellText(sheet.Rows[row - 1], ColumnIndex(column)) : string.Empty;
                if (value != current)
                {
                    // Existing single-column merges inside the run are removed first so Excel does
                    // not see overlapping merge ranges.
                    if (!string.IsNullOrWhiteSpace(current) && begin > 0 && row - 1 > begin)
                    {
                        sheet.Merges.RemoveAll(x => IsSameColumnMergeInside(x, column, begin, row - 1));
                        sheet.Merges.Add($"{column}{begin}:{column}{row - 1}");
                    }

                    current = value;
                    begin = row;
                }
            }
        }

        /// <summary>
        /// True only for a merge of exactly this column whose rows lie within the given range; any
        /// malformed range is left alone.
        /// </summary>
        private static bool IsSameColumnMergeInside(string merge, string column, int startRow, int endRow)
        {
            string[] parts = merge.Split(new[] { ':' });
            if (parts.Length != 2 ||
                !TryParseCell(parts[0], out string leftColumn, out int leftRow) ||
                !TryParseCell(parts[1], out string rightColumn, out int rightRow))
            {
                return false;
            }

            return leftColumn == column &&
                   rightColumn == column &&
                   leftRow >= startRow &&
                   rightRow <= endRow;
        }

        /// <summary>
        /// Splits a reference such as "AB12" into "AB" and 12; a reference with no row number, or
        /// with characters other than letters before the digits, fails.
        /// </summary>
        private static bool TryParseCell(string text, out string column, out int row)
        {
            column = new string(text.TakeWhile(char.IsLetter).ToArray());
            return int.TryParse(new string(text.SkipWhile(char.IsLetter).ToArray()), out row);
        }

        /// <summary>
        /// Converts a cell value with the invariant culture so numbers compare as text, for example
        /// int 2 gives "2"; out-of-range indices and null values read as empty.
        /// </summary>
        private static string GetCellText(IReadOnlyList<Cell> row, int index)
        {
            return index < 0 || index >= row.Count || row[index].Value == null
                ? string.Empty
                : Convert.ToString(row[index].Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Zero-based column index from letters, ignoring non-letters: "A" gives 0, "C3" gives 2
        /// and "AA" gives 26.
        /// </summary>
        private static int ColumnIndex(string column)
        {
            int result = 0;
            foreach (char c in column.Where(char.IsLetter))
            {
                result = result * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            }

            return result - 1;
        }

        private static double GetSignedAdjustment(double value)
        {
            return Math.Abs(value) < 1e-9 ? 0d : -Math.Abs(value);
        }

        /// <summary>
        /// Straight-line distance from the centre to an edge point, or 0 when the point is missing.
        /// </summary>
        private static double CalculateSpanLineWidth(Point2 center, Point2? edgePoint)
        {
            return edgePoint.HasValue ? center.DistanceTo(edgePoint.Value) : 0d;
        }

        /// <summary>
        /// Adjustment is the first sample (start) or last sample (end) minus the standard; a
        /// standard at or below 1e-9 is derived from the row. Example: samples 1.30, 1.25, 1.40
        /// with standard 1.20 give 0.10 at the start and 0.20 at the end.
        /// </summary>
        private static double CalculateEndAdjustment(
            IReadOnlyList<double> values,
            double standardCantilever,
            BeamTableRow row,
            bool isStart)
        {
            if (values.Count == 0)
            {
                return 0d;
            }

            double standard = standardCantilever > 1e-9 ? standardCantilever : CalculateStandardCantilever(row);
            double actual = isStart ? values.First() : values.Last();
            return actual - standard;
        }

        /// <summary>
        /// Computes left and right adjustments for one pier and returns the one with the larger
        /// magnitude, left winning ties, or 0 when both are below 1e-9. Example: left -0.05 and
        /// right 0.12 give 0.12.
        /// </summary>
        private static double CalculateSideAdjustment(BeamTableRow row, BeamTableOptions options, bool isStart)
        {
            double standard = options.LeftOuterWidth > 1e-9
                ? options.LeftOuterWidth
                : CalculateStandardCantilever(row);
            double left = CalculateEndAdjustment(row.LeftCantilevers, standard, row, isStart);
            double right = CalculateEndAdjustment(row.RightCantilevers, options.RightOuterWidth, row, isStart);
            return Math.Abs(left) < 1e-9 && Math.Abs(right) < 1e-9
                ? 0d
                : (Math.Abs(left) >= Math.Abs(right) ? left : right);
        }

        /// <summary>
        /// Standard cantilever: the average of the positive edge outer widths, else the average of
        /// all non-zero cantilever samples, else 0. Example: edge widths 0.9 and 0 give 0.9.
        /// </summary>
        private static double CalculateStandardCantilever(BeamTableRow row)
        {
            double[] edge = new[] { row.LeftEdgeOuterWidth, row.RightEdgeOuterWidth }
                .Where(x => x > 1e-9)
                .ToArray();
            if (edge.Length > 0)
            {
                return edge.Average();
            }

            double[] normal = row.LeftCantilevers.Concat(row.RightCantilevers)
                .Where(x => Math.Abs(x) > 1e-9)
                .ToArray();
            return normal.Length == 0 ? 0d : normal.Average();
        }

        /// <summary>
        /// Side label derived from which adjusted values are non-zero; when neither is, the row's
        /// own side text is used.
        /// </summary>
        private static string NormalizeAdjustmentSide(BeamTableRow row)
        {
            bool hasLeft = Math.Abs(row.LeftCantileverAdjusted) > 1e-9;
            bool hasRight = Math.Abs(row.RightCantileverAdjusted) > 1e-9;
            if (hasLeft && hasRight)
            {
                return "左右侧";
            }

            if (hasLeft)
            {
                return "左侧";
            }

            if (hasRight)
            {
                return "右侧";
            }

            return row.CantileverAdjustedSide;
        }

        /// <summary>
        /// Angle in degrees between beam and span directions, always in 0 to 180. An angle and its
        /// 360 complement fold to the same value, so the cross product's sign does not change the
        /// result. Example: perpendicular directions give 90, parallel 0 and opposite 180.
        /// </summary>
        private static double CalculateRightFrontAngle(Vector2 beamDirection, Vector2 spanDirection)
        {
            Vector2 beam = beamDirection.Normalize();
            Vector2 span = spanDirection.Normalize();
            // Atan2 of the cross and dot products of unit vectors gives the signed angle in
            // degrees, between -180 and 180.
            double signedAngle = Math.Atan2(-beam.Cross(span), beam.Dot(span)) * 180.0 / Math.PI;

            while (signedAngle < 0)
            {
                signedAngle += 360.0;
            }

            while (signedAngle >= 360.0)
            {
                signedAngle -= 360.0;
            }

            // Angles above 180 are folded back.
            return signedAngle <= 180.0 ? signedAngle : 360.0 - signedAngle;
        }

        /// <summary>
        /// Adds blank, bridge-name and unit headers in columns A to C, so every data header starts
        /// at D.
        /// </summary>
        private static IReadOnlyList<Cell> PrefixHeader(params string[] headers)
        {
            return Row(new[] { Blank(), H("桥名"), H("联号") }
                .Concat(headers.Select(H))
                .ToArray());
        }

        /// <summary>
        /// Same three-column prefix for data rows; the unit is blank when FindUnitIndex found none.
        /// </summary>
        private static IReadOnlyList<Cell> PrefixRow(BridgeInfo bridge, int? unitIndex, params Cell[] cells)
        {
            return Row(new[] { Blank(), T(bridge.Name), unitIndex.HasValue ? I(unitIndex.Value) : T(string.Empty) }
                .Concat(cells)
                .ToArray());
        }

        /// <summary>
        /// Declares the content type of every part; the sheet part names numbered 1 to sheetCount
        /// must match the entries WriteWorkbookPackage writes.
        /// </summary>
        private static XDocument CreateContentTypes(int sheetCount)
        {
            return new XDocument(
                new XElement(ContentTypeNs + "Types",
                    new XElement(ContentTypeNs + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(ContentTypeNs + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                    new XElement(ContentTypeNs + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
                    new XElement(ContentTypeNs + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
                    Enumerable.Range(1, sheetCount).Select(i => new XElement(ContentTypeNs + "Override", new XAttribute("PartName", $"/xl/worksheets/sheet{i}.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))));
        }

        /// <summary>
        /// Package root relationship pointing at the workbook part.
        /// </summary>
        private static XDocument CreateRootRels()
        {
            return new XDocument(new XElement(PackageRelNs + "Relationships", new XElement(PackageRelNs + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"), new XAttribute("Target", "xl/workbook.xml"))));
        }

        /// <summary>
        /// Lists sheets in order; sheetId and r:id both follow the list position, so rIdN matches
        /// the Nth worksheet relationship from CreateWorkbookRels.
        /// </summary>
        private static XDocument CreateWorkbook(IReadOnlyList<string> names)
        {
            return new XDocument(
                new XElement(MainNs + "workbook",
                    new XAttribute(XNamespace.Xmlns + "r", RelNs),
                    new XElement(MainNs + "sheets",
                        names.Select((name, index) => new XElement(MainNs + "sheet", new XAttribute("name", name), new XAttribute("sheetId", index + 1), new XAttribute(RelNs + "id", $"rId{index + 1}"))))));
        }

        /// <summary>
        /// Worksheet relationships take rId1 to rIdN and the style part takes rId(N+1), so the ids
        /// never collide.
        /// </summary>
        private static XDocument CreateWorkbookRels(int sheetCount)
        {
            return new XDocument(
                new XElement(PackageRelNs + "Relationships",
                    Enumerable.Range(1, sheetCount).Select(i => new XElement(PackageRelNs + "Relationship", new XAttribute("Id", $"rId{i}"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"), new XAttribute("Target", $"worksheets/sheet{i}.xml"))),
                    new XElement(PackageRelNs + "Relationship", new XAttribute("Id", $"rId{sheetCount + 1}"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles"), new XAttribute("Target", "styles.xml"))));
        }

        /// <summary>
        /// Minimal style part: the cellXfs order here defines the meaning of every style constant
        /// at the top of the class.
        /// </summary>
        private static XDocument CreateStyles()
        {
            // Custom number format 164, the first id outside the built-in range, formats as
            // "0.000" and is used by Decimal3Style.
            var numFmts = new XElement(MainNs + "numFmts",
                new XAttribute("count", "1"),
                new XElement(MainNs + "numFmt",
                    new XAttribute("numFmtId", "164"),
                    new XAttribute("formatCode", "0.000")));
            // Fonts: 0 regular 11 point, 1 bold 14 point for titles, 2 bold 11 point for headers.
            var fonts = new XElement(MainNs + "fonts",
                new XAttribute("count", "3"),
                new XElement(MainNs + "font", new XElement(MainNs + "sz", new XAttribute("val", "11")), new XElement(MainNs + "name", new XAttribute("val", "宋体"))),
                new XElement(MainNs + "font", new XElement(MainNs + "b"), new XElement(MainNs + "sz", new XAttribute("val", "14")), new XElement(MainNs + "name", new XAttribute("val", "宋体"))),
                new XElement(MainNs + "font", new XElement(MainNs + "b"), new XElement(MainNs + "sz", new XAttribute("val", "11")), new XElement(MainNs + "name", new XAttribute("val", "宋体"))));
            // The first two fills are the reserved none and gray125 entries of the format; fill 2
            // is the solid yellow used by YellowHeaderStyle.
            var fills = new XElement(MainNs + "fills",
                new XAttribute("count", "3"),
                new XElement(MainNs + "fill", new XElement(MainNs + "patternFill", new XAttribute("patternType", "none"))),
                new XElement(MainNs + "fill", new XElement(MainNs + "patternFill", new XAttribute("patternType", "gray125"))),
                new XElement(MainNs + "fill", new XElement(MainNs + "patternFill",
                    new XAttribute("patternType", "solid"),
                    new XElement(MainNs + "fgColor", new XAttribute("rgb", "FFFFFF00")),
                    new XElement(MainNs + "bgColor", new XAttribute("indexed", "64")))));
            // Border 0 is empty and border 1 draws thin lines on all four sides.
            var borders = new XElement(MainNs + "borders",
                new XAttribute("count", "2"),
                new XElement(MainNs + "border", new XElement(MainNs + "left"), new XElement(MainNs + "right"), new XElement(MainNs + "top"), new XElement(MainNs + "bottom"), new XElement(MainNs + "diagonal")),
                new XElement(MainNs + "border", BorderLine("left"), BorderLine("right"), BorderLine("top"), BorderLine("bottom"), new XElement(MainNs + "diagonal")));
            // Entries in style-constant order: default, title (font 1, no border), header (font 2,
            // border), text, integer (built-in format 1), three-decimal (format 164) and yellow
            // header (fill 2).
            var cellXfs = new XElement(MainNs + "cellXfs",
                new XAttribute("count", "7"),
                Xf(0, 0, 0, false),
                Xf(1, 0, 0, true),
                Xf(2, 0, 1, true),
                Xf(0, 0, 1, true),
                Xf(0, 1, 1, true),
                Xf(0, 164, 1, true),
                Xf(2, 0, 1, true, fillId: 2));
            var cellStyleXfs = new XElement(MainNs + "cellStyleXfs",
                new XAttribute("count", "1"),
                new XElement(MainNs + "xf",
                    new XAttribute("numFmtId", "0"),
                    new XAttribute("fontId", "0"),
                    new XAttribute("fillId", "0"),
                    new XAttribute("borderId", "0")));
            var cellStyles = new XElement(MainNs + "cellStyles",
                new XAttribute("count", "1"),
                new XElement(MainNs + "cellStyle",
                    new XAttribute("name", "Normal"),
                    new XAttribute("xfId", "0"),
                    new XAttribute("builtinId", "0")));
            var styleSheet = new XElement(MainNs + "styleSheet",
                numFmts,
                fonts,
                fills,
                borders,
                cellStyleXfs,
                cellXfs,
                cellStyles);
            return new XDocument(styleSheet);
        }

        private static XElement BorderLine(string name)
        {
            return new XElement(MainNs + name, new XAttribute("style", "thin"), new XElement(MainNs + "color", new XAttribute("auto", "1")));
        }

        /// <summary>
        /// Builds one cell format; apply flags are added only for non-default fill or number
        /// format, and alignment centres text both ways with wrapping.
        /// </summary>
        private static XElement Xf(int fontId, int numFmtId, int borderId, bool alignment, int fillId = 0)
        {
            var xf = new XElement(MainNs + "xf",
                new XAttribute("numFmtId", numFmtId),
                new XAttribute("fontId", fontId),
                new XAttribute("fillId", fillId),
                new XAttribute("borderId", borderId),
                new XAttribute("xfId", "0"));
            if (fillId != 0)
            {
                xf.Add(new XAttribute("applyFill", "1"));
            }

            if (numFmtId != 0)
            {
                xf.Add(new XAttribute("applyNumberFormat", "1"));
            }

            if (alignment)
            {
                xf.Add(new XAttribute("applyAlignment", "1"));
                xf.Add(new XElement(MainNs + "alignment",
                    new XAttribute("horizontal", "center"),
                    new XAttribute("vertical", "center"),
                    new XAttribute("wrapText", "1")));
            }

            return xf;
        }

        /// <summary>
        /// Serialises a SheetData as dimension, cols, sheetData and mergeCells, the child order the
        /// worksheet schema requires.
        /// </summary>
        private static XDocument CreateSheet(SheetData sheet)
        {
            // Dimension is at least A1 even for an empty sheet. Example: 40 rows and 17 columns
            // give A1:Q40.
            int rowCount = Math.Max(1, sheet.Rows.Count);
            int columnCount = Math.Max(sheet.ColumnCount, sheet.Rows.Select(x => x.Count).DefaultIfEmpty(1).Max());
            var root = new XElement(MainNs + "worksheet",
                new XElement(MainNs + "dimension", new XAttribute("ref", $"A1:{ColumnName(columnCount)}{rowCount}")));
            if (sheet.Widths.Count > 0)
            {
                root.Add(new XElement(MainNs + "cols", sheet.Widths.OrderBy(x => x.Key).Select(x => new XElement(MainNs + "col",
                    new XAttribute("min", x.Key),
                    new XAttribute("max", x.Key),
                    new XAttribute("width", x.Value.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("customWidth", "1")))));
            }

            // Every cell of a row is written from column A, blanks included, so the reference
            // computed from position always matches the intended column.
            root.Add(new XElement(MainNs + "sheetData", sheet.Rows.Select((row, rowIndex) =>
                new XElement(MainNs + "row", new XAttribute("r", rowIndex + 1),
                    row.Select((value, columnIndex) => CreateCell(rowIndex + 1, columnIndex + 1, value))))));

            if (sheet.Merges.Count > 0)
            {
                root.Add(new XElement(MainNs + "mergeCells",
                    new XAttribute("count", sheet.Merges.Count),
                    sheet.Merges.Select(x => new XElement(MainNs + "mergeCell", new XAttribute("ref", x)))));
            }

            return new XDocument(root);
        }

        /// <summary>
        /// Encodes one cell, its reference built from the 1-based row and column.
        /// </summary>
        private static XElement CreateCell(int row, int column, Cell cell)
        {
            string reference = ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);
            if (cell.Value == null)
            {
                return new XElement(MainNs + "c", new XAttribute("r", reference), new XAttribute("s", cell.Style));
            }

            // Formula cells carry only the formula text with no cached value.
            if (cell.IsFormula)
            {
                return new XElement(MainNs + "c", new XAttribute("r", reference), new XAttribute("s", cell.Style), new XElement(MainNs + "f", cell.Value.ToString() ?? string.Empty));
            }

            // Numeric types are written with the invariant culture so the decimal separator is
            // always a point.
            if (cell.Value is int || cell.Value is double || cell.Value is float || cell.Value is decimal)
            {
                return new XElement(MainNs + "c", new XAttribute("r", reference), new XAttribute("s", cell.Style), new XElement(MainNs + "v", Convert.ToString(cell.Value, CultureInfo.InvariantCulture)));
            }

            // Every other value becomes an inline string; the package has no shared-strings part,
            // so all text must be inline.
            return new XElement(MainNs + "c", new XAttribute("r", reference), new XAttribute("s", cell.Style), new XAttribute("t", "inlineStr"), new XElement(MainNs + "is", new XElement(MainNs + "t", cell.Value.ToString() ?? string.Empty)));
        }

        /// <summary>
        /// Short factories pairing a value with its style index; F gives three-decimal formula
        /// cells and Blank gives null with the default style.
        /// </summary>
        private static IReadOnlyList<Cell> Row(params Cell[] cells) => cells;
        private static Cell Title(string value) => new Cell(value, TitleStyle);
        private static Cell H(string value) => new Cell(value, HeaderStyle);
        private static Cell T(string value) => new Cell(value, TextStyle);
        private static Cell I(int value) => new Cell(value, IntegerStyle);
        private static Cell D3(double value) => new Cell(value, Decimal3Style);
        private static Cell YH(string value) => new Cell(value, YellowHeaderStyle);
        private static Cell F(string formula) => new Cell(formula, Decimal3Style, isFormula: true);
        private static Cell Blank() => new Cell(null, BlankStyle);

        /// <summary>
        /// Returns a copy of the row with cells placed from a 1-based start column, padding with
        /// blanks and overwriting existing cells. Example: a 17-cell row with start 20 gains blanks
        /// at columns 18 and 19, then the two cells at T and U.
        /// </summary>
        private static IReadOnlyList<Cell> WithCellsAt(IReadOnlyList<Cell> row, int startColumn, params Cell[] cells)
        {
            var result = row.ToList();
            while (result.Count < startColumn - 1)
            {
                result.Add(Blank());
            }

            for (int i = 0; i < cells.Length; i++)
            {
                int targetColumn = startColumn - 1 + i;
                if (targetColumn < result.Count)
                {
                    result[targetColumn] = cells[i];
                }
                else
                {
                    result.Add(cells[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Writes preserved cells into the sheet, growing rows and columns with blanks as needed;
        /// the row offset is an absolute zero-based row and the column offset counts from
        /// targetStartColumn.
        /// </summary>
        private static void ApplyPreservedRegion(SheetData sheet, PreservedSheetRegion? region, int targetStartColumn)
        {
            if (region == null || region.Cells.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<CellOffset, Cell> item in region.Cells)
            {
                int rowIndex = item.Key.RowOffset;
                while (sheet.Rows.Count <= rowIndex)
                {
                    sheet.Rows.Add(Array.Empty<Cell>());
                }

                var row = sheet.Rows[rowIndex].ToList();
                int columnIndex = targetStartColumn - 1 + item.Key.ColumnOffset;
                while (row.Count <= columnIndex)
                {
                    row.Add(Blank());
                }

                row[columnIndex] = item.Value;
                sheet.Rows[rowIndex] = row;
            }
        }

        /// <summary>
        /// 1-based column number to letters: 3 gives "C", 27 gives "AA" and 28 gives "AB"; 0 or
        /// less gives an empty string.
        /// </summary>
        private static string ColumnName(int index)
        {
            string name = string.Empty;
            while (index > 0)
            {
                index--;
                name = ((char)('A' + (index % 26))) + name;
                index /= 26;
            }

            return name;
        }

        /// <summary>
        /// Adds a new entry and saves the document into it; backslashes become forward slashes as
        /// zip entry names require.
        /// </summary>
        private static void AddText(ZipArchive zip, string path, XDocument document)
        {
            using Stream stream = zip.CreateEntry(path.Replace('\\', '/')).Open();
            document.Save(stream);
        }

        /// <summary>
        /// Writes to a unique temporary file, checks it, then swaps it in with a backup; on any
        /// failure the temporary file is deleted and the original exception rethrown.
        /// </summary>
        private static void WriteWorkbookSafely(
            string path,
            IReadOnlyList<WorkbookSheet> sheets,
            XDocument styles)
        {
            string tempPath = CreateTempWorkbookPath(path);
            string backupPath = CreateBackupWorkbookPath(path);
            try
            {
                WriteWorkbookPackage(tempPath, sheets, styles);
                ValidateWorkbookPackage(tempPath);
                ReplaceWorkbookWithBackup(path, tempPath, backupPath);
            }
            catch
            {
                TryDeleteFile(tempPath);
                throw;
            }
        }

        /// <summary>
        /// Writes the five fixed parts and one part per sheet; Create mode needs a new file, which
        /// the unique temporary name provides.
        /// </summary>
        private static void WriteWorkbookPackage(
            string path,
            IReadOnlyList<WorkbookSheet> sheets,
            XDocument styles)
        {
            using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
            AddText(zip, "[Content_Types].xml", CreateContentTypes(sheets.Count));
            AddText(zip, "_rels/.rels", CreateRootRels());
            AddText(zip, "xl/workbook.xml", CreateWorkbook(sheets.Select(x => x.Name).ToArray()));
            AddText(zip, "xl/_rels/workbook.xml.rels", CreateWorkbookRels(sheets.Count));
            AddText(zip, "xl/styles.xml", styles);
            for (int i = 0; i < sheets.Count; i++)
            {
                AddText(zip, $"xl/worksheets/sheet{i + 1}.xml", sheets[i].Document);
            }
        }

        /// <summary>
        /// Checks only that the package can be opened and has its workbook and content-types parts;
        /// any failure is wrapped to state that the original file was not replaced.
        /// </summary>
        private static void ValidateWorkbookPackage(string path)
        {
            try
            {
                using ZipArchive zip = ZipFile.OpenRead(path);
                if (zip.GetEntry("xl/workbook.xml") == null)
                {
                    throw new InvalidDataException("缺少xl/workbook.xml。");
                }

                if (zip.GetEntry("[Content_Types].xml") == null)
                {
                    throw new InvalidDataException("缺少[Content_Types].xml。");
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Excel临时文件生成后校验失败，原Excel未被替换：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies the current file to the backup, deletes it and moves the temporary file into its
        /// place; I/O and permission failures are rethrown with the backup path so the old content
        /// can be found.
        /// </summary>
        private static void ReplaceWorkbookWithBackup(string targetPath, string tempPath, string backupPath)
        {
            try
            {
                if (File.Exists(targetPath))
                {
                    // The copy happens before the delete, so the old content exists in the backup
                    // before the original is removed.
                    File.Copy(targetPath, backupPath, overwrite: true);
                    File.Delete(targetPath);
                }

                File.Move(tempPath, targetPath);
            }
            catch (IOException ex)
            {
                throw new IOException(
                    "Excel文件可能正在被Excel/WPS打开，请关闭后重试。原文件未主动删除；若已生成备份，备份路径：" + backupPath,
                    ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UnauthorizedAccessException(
                    "没有权限替换Excel文件，或文件正在被占用。原文件未主动删除；若已生成备份，备份路径：" + backupPath,
                    ex);
            }
        }

        /// <summary>
        /// Temporary file sits next to the target so the final move is a rename within the same
        /// folder. Example: "out.xlsx" becomes "out.tmp_&lt;timestamp&gt;_&lt;guid&gt;.xlsx", with
        /// ".xlsx" used when the target has no extension.
        /// </summary>
        private static string CreateTempWorkbookPath(string path)
        {
            string? directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".xlsx";
            }

            // Millisecond timestamp plus a GUID keeps names distinct even for simultaneous
            // exports.
            string tempFileName = $"{fileName}.tmp_{DateTime.Now:yyyyMMdd_HHmmssfff}_{Guid.NewGuid():N}{extension}";
            return string.IsNullOrWhiteSpace(directory)
                ? tempFileName
                : Path.Combine(directory, tempFileName);
        }

        /// <summary>
        /// Backup name uses a timestamp with second resolution only, so two exports within the same
        /// second share one backup, which File.Copy overwrites.
        /// </summary>
        private static string CreateBackupWorkbookPath(string path)
        {
            string? directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".xlsx";
            }

            string backupFileName = $"{fileName}.bak_{DateTime.Now:yyyyMMdd_HHmmss}{extension}";
            return string.IsNullOrWhiteSpace(directory)
                ? backupFileName
                : Path.Combine(directory, backupFileName);
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // 旧Excel文件仍保持可读状态即可；临时文件清理失败不应掩盖原始导出错误。
            }
        }

        /// <summary>
        /// Review blocks read from an existing export; a null member means that block was not found
        /// and the sheet is built without it.
        /// </summary>
        private sealed class PreservedWorkbookRegions
        {
            public PreservedWorkbookRegions(
                PreservedSheetRegion? crossSectionLimits,
                PreservedSheetRegion? cantileverExtra)
            {
                CrossSectionLimits = crossSectionLimits;
                CantileverExtra = cantileverExtra;
            }

            public PreservedSheetRegion? CrossSectionLimits { get; }
            public PreservedSheetRegion? CantileverExtra { get; }

            public static readonly PreservedWorkbookRegions Empty = new(null, null);
        }

        /// <summary>
        /// Cells of one preserved block, keyed by row and column offsets.
        /// </summary>
        private sealed class PreservedSheetRegion
        {
            public PreservedSheetRegion(Dictionary<CellOffset, Cell> cells)
            {
                Cells = cells;
            }

            public Dictionary<CellOffset, Cell> Cells { get; }
        }

        /// <summary>
        /// RowOffset is the zero-based absolute row; ColumnOffset counts from the block's first
        /// column.
        /// </summary>
        private readonly struct CellOffset
        {
            public CellOffset(int rowOffset, int columnOffset)
            {
                RowOffset = rowOffset;
                ColumnOffset = columnOffset;
            }

            public int RowOffset { get; }
            public int ColumnOffset { get; }
        }

        /// <summary>
        /// Locates each block by its marker first and, when the marker is missing, falls back to
        /// the column where this writer places it; any failure yields no preserved blocks.
        /// </summary>
        private static PreservedWorkbookRegions ReadPreservedRegions(string path, BeamExportOptions options)
        {
            try
            {
                using ZipArchive zip = OpenReadShared(path);
                IReadOnlyDictionary<string, XDocument> sheets = ReadSheetDocuments(zip);
                // Recomputes the extra block's start column exactly as BuildCantileverSheet does,
                // using the current division count.
                int exportedSampleCount = Math.Max(1, options.CantileverDivisionCount) + 1;
                int exportedExtraStartColumn = 12 + exportedSampleCount + 2;
                return new PreservedWorkbookRegions(
                    TryReadPreservedRegion(sheets, "横断面布置参数表", CrossSectionLimitMarker, CrossSectionLimitColumnCount)
                        ?? TryReadPreservedRegion(sheets, "横断面布置参数表", startColumn: 20, columnCount: CrossSectionLimitColumnCount),
                    TryReadPreservedRegion(sheets, "悬臂参数表", CantileverLimitMarker, CantileverExtraColumnCount)
                        ?? TryReadPreservedRegion(sheets, "悬臂参数表", exportedExtraStartColumn, CantileverExtraColumnCount));
            }
            catch
            {
                return PreservedWorkbookRegions.Empty;
            }
        }

        /// <summary>
        /// Reads only the two correction sheets and copies each document, so they do not share
        /// nodes with the discarded dictionary; any failure returns an empty dictionary.
        /// </summary>
        private static IReadOnlyDictionary<string, XDocument> ReadCorrectionSheets(string path)
        {
            try
            {
                using ZipArchive zip = OpenReadShared(path);
                return ReadSheetDocuments(zip)
                    .Where(x => x.Key == "悬臂修正" || x.Key == "湿接缝修正")
                    .ToDictionary(x => x.Key, x => new XDocument(x.Value));
            }
            catch
            {
                return new Dictionary<string, XDocument>();
            }
        }

        /// <summary>
        /// Copies the whole file into memory with read, write and delete sharing, so a file held
        /// open by another program can still be read and the handle is released before the archive
        /// is used. The archive owns the memory stream.
        /// </summary>
        private static ZipArchive OpenReadShared(string path)
        {
            using var source = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var buffer = new MemoryStream();
            source.CopyTo(buffer);
            buffer.Position = 0;
            return new ZipArchive(buffer, ZipArchiveMode.Read);
        }

        /// <summary>
        /// Convenience overload that loads the shared-strings table itself.
        /// </summary>
        private static IReadOnlyDictionary<string, XDocument> ReadSheetDocuments(ZipArchive zip)
        {
            return ReadSheetDocuments(zip, ReadSharedStrings(zip));
        }

        /// <summary>
        /// Loads every worksheet named in the workbook, keyed by tab name, with shared strings
        /// inlined so later lookups need no table; names whose part is missing are skipped.
        /// </summary>
        private static IReadOnlyDictionary<string, XDocument> ReadSheetDocuments(
            ZipArchive zip,
            IReadOnlyList<string> sharedStrings)
        {
            var result = new Dictionary<string, XDocument>();
            foreach (KeyValuePair<string, string> sheet in ReadSheetEntryPaths(zip))
            {
                ZipArchiveEntry? entry = zip.GetEntry(sheet.Value.Replace('\\', '/'));
                if (entry != null)
                {
                    XDocument document = XDocument.Load(entry.Open());
                    InlineSharedStringCells(document, sharedStrings);
                    result[sheet.Key] = document;
                }
            }

            return result;
        }

        /// <summary>
        /// Turns each shared-string cell into an inline-string cell with the same text; cells with
        /// a bad index are left untouched, and nothing changes when the table is empty.
        /// </summary>
        private static void InlineSharedStringCells(XDocument document, IReadOnlyList<string> sharedStrings)
        {
            if (sharedStrings.Count == 0)
            {
                return;
            }

            foreach (XElement cell in document.Descendants(MainNs + "c")
                         .Where(x => x.Attribute("t")?.Value == "s")
                         .ToArray())
            {
                string raw = cell.Element(MainNs + "v")?.Value ?? string.Empty;
                if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) ||
                    index < 0 ||
                    index >= sharedStrings.Count)
                {
                    continue;
                }

                cell.Attribute("t")?.Remove();
                cell.Elements().Remove();
                cell.SetAttributeValue("t", "inlineStr");
                cell.Add(new XElement(MainNs + "is", new XElement(MainNs + "t", sharedStrings[index])));
            }
        }

        /// <summary>
        /// Each si item becomes the concatenation of all its text runs, so rich-text strings come
        /// out whole; the array index equals the shared-string index.
        /// </summary>
        private static IReadOnlyList<string> ReadSharedStrings(ZipArchive zip)
        {
            ZipArchiveEntry? entry = zip.GetEntry("xl/sharedStrings.xml");
            if (entry == null)
            {
                return Array.Empty<string>();
            }

            XElement? root = XDocument.Load(entry.Open()).Root;
            return root?.Elements(MainNs + "si")
                .Select(x => x.Descendants(MainNs + "t")
                    .Aggregate(string.Empty, (current, part) => current + (part.Value ?? string.Empty)))
                .ToArray() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Zip entry path of one named sheet, or null when the workbook does not list it.
        /// </summary>
        private static string? GetSheetEntryPath(ZipArchive zip, string sheetName)
        {
            return ReadSheetEntryPaths(zip).TryGetValue(sheetName, out string? path) ? path : null;
        }

        /// <summary>
        /// Maps tab names to zip entry paths by joining workbook.xml's sheet r:id with the
        /// relationship targets; an empty map is returned when either part is missing.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ReadSheetEntryPaths(ZipArchive zip)
        {
            var result = new Dictionary<string, string>();
            ZipArchiveEntry? workbookEntry = zip.GetEntry("xl/workbook.xml");
            ZipArchiveEntry? relContainer = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (workbookEntry == null || relContainer == null)
            {
                return result;
            }

            var workbook = XDocument.Load(workbookEntry.Open());
            XElement? rels = XDocument.Load(relContainer.Open()).Root;
            Dictionary<string, string> relationByRid = rels?.Elements(PackageRelNs + "Relationship")
                .Where(x => x.Attribute("Id") != null && x.Attribute("Target") != null)
                .ToDictionary(x => x.Attribute("Id")!.Value, x => x.Attribute("Target")!.Value)
                ?? new Dictionary<string, string>();

            foreach (XElement sheet in workbook.Descendants(MainNs + "sheet"))
            {
                string? name = sheet.Attribute("name")?.Value;
                string? rid = sheet.Attribute(RelNs + "id")?.Value;
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(rid) || !relationByRid.TryGetValue(rid, out string? target))
                {
                    continue;
                }

                // Absolute targets drop the leading slash; relative ones are resolved against the
                // xl folder. Example: "worksheets/sheet3.xml" becomes "xl/worksheets/sheet3.xml".
                string entryPath = target.StartsWith("/", StringComparison.Ordinal)
                    ? target.TrimStart('/')
                    : "xl/" + target;
                result[name] = entryPath.Replace('\\', '/');
            }

            return result;
        }

        /// <summary>
        /// Finds a block by its marker text and collects the non-empty cells in the marker's column
        /// and the next columnCount - 1 columns, on every row of the sheet.
        /// </summary>
        private static PreservedSheetRegion? TryReadPreservedRegion(
            IReadOnlyDictionary<string, XDocument> sheets,
            string sheetName,
            string marker,
            int columnCount)
        {
            if (!sheets.TryGetValue(sheetName, out XDocument? document) || document.Root == null)
            {
                return null;
            }

            List<XElement> cells = document.Descendants(MainNs + "c").ToList();
            // The first cell in document order whose text equals the marker wins; formula cells
            // are compared by formula text.
            XElement? markerCell = cells.FirstOrDefault(x => ReadCellValue(x).Value == marker);
            if (markerCell == null || !TryParseCell(markerCell.Attribute("r")?.Value ?? string.Empty, out string markerColumn, out int markerRow))
            {
                return null;
            }

            // Converted to 1-based so it compares with the 1-based indices below.
            int markerColumnIndex = ColumnIndex(markerColumn) + 1;
            var data = new Dictionary<CellOffset, Cell>();
            foreach (XElement cell in cells)
            {
                if (!TryParseCell(cell.Attribute("r")?.Value ?? string.Empty, out string column, out int row))
                {
                    continue;
                }

                int columnIndex = ColumnIndex(column) + 1;
                // The marker cell itself lies in range, so it is carried into the new sheet and
                // can be found again on the next export.
                if (columnIndex < markerColumnIndex || columnIndex >= markerColumnIndex + columnCount)
                {
                    continue;
                }

                (string value, bool isFormula) = ReadCellValue(cell);
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                // Formulas stay formulas, untyped numeric text becomes a three-decimal number and
                // anything else becomes text, all with this writer's styles. Example: marker at T1
                // and a value at U5 give offset (4, 1), which ApplyPreservedRegion starting at
                // column 20 puts back at U5.
                data[new CellOffset(
                    rowOffset: row - 1,
                    columnOffset: columnIndex - markerColumnIndex)] = isFormula ? F(value) : cell.Attribute("t") == null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? D3(number) : T(value);
            }

            return data.Count > 0 ? new PreservedSheetRegion(data) : null;
        }

        /// <summary>
        /// Same collection as the marker variant, but for a fixed 1-based start column, used when
        /// an older file has no marker.
        /// </summary>
        private static PreservedSheetRegion? TryReadPreservedRegion(
            IReadOnlyDictionary<string, XDocument> sheets,
            string sheetName,
            int startColumn,
            int columnCount)
        {
            if (!sheets.TryGetValue(sheetName, out XDocument? document) || document.Root == null)
            {
                return null;
            }

            var data = new Dictionary<CellOffset, Cell>();
            foreach (XElement cell in document.Descendants(MainNs + "c"))
            {
                if (!TryParseCell(cell.Attribute("r")?.Value ?? string.Empty, out string column, out int row))
                {
                    continue;
                }

                int columnIndex = ColumnIndex(column) + 1;
                if (columnIndex < startColumn || columnIndex >= startColumn + columnCount)
                {
                    continue;
                }

                (string value, bool isFormula) = ReadCellValue(cell);
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                data[new CellOffset(
                    rowOffset: row - 1,
                    columnOffset: columnIndex - startColumn)] = isFormula ? F(value) : cell.Attribute("t") == null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? D3(number) : T(value);
            }

            return data.Count > 0 ? new PreservedSheetRegion(data) : null;
        }

        /// <summary>
        /// Formula text takes precedence, so preserved formulas are copied as formulas rather than
        /// as their cached values.
        /// </summary>
        private static (string? Value, bool IsFormula) ReadCellValue(XElement cell)
        {
            string? formula = cell.Element(MainNs + "f")?.Value;
            if (formula != null)
            {
                return (formula, true);
            }

            return ReadCellValue(cell, Array.Empty<string>());
        }

        /// <summary>
        /// Returns inline text when present, then the shared string for a valid index, otherwise
        /// the raw value text; booleans and errors therefore come back as their raw codes.
        /// </summary>
        private static (string? Value, bool IsFormula) ReadCellValue(
            XElement cell,
            IReadOnlyList<string> sharedStrings)
        {
            string? inlineText = cell.Element(MainNs + "is")?.Descendants(MainNs + "t")
                .Aggregate(string.Empty, (current, x) => current + (x.Value ?? string.Empty));
            if (inlineText != null)
            {
                return (inlineText, false);
            }

            string raw = cell.Element(MainNs + "v")?.Value ?? string.Empty;
            if (cell.Attribute("t")?.Value == "s" &&
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sharedStringIndex) &&
                sharedStringIndex >= 0 &&
                sharedStringIndex < sharedStrings.Count)
            {
                return (sharedStrings[sharedStringIndex], false);
            }

            return (raw, false);
        }

        /// <summary>
        /// Writes the five result headers in Q2 to U2 and narrows a Q1:V1 merge to Q1:U1 so the
        /// header merge covers exactly the five result columns.
        /// </summary>
        private static void NormalizeCantileverCorrectionResultHeader(XDocument document)
        {
            SetCellValue(document, "Q", 2, "悬臂长");
            SetCellValue(document, "R", 2, "中梁间距");
            SetCellValue(document, "S", 2, "湿接缝");
            SetCellValue(document, "T", 2, "是否超限");
            SetCellValue(document, "U", 2, "备注");

            XElement? mergeCells = document.Root?.Element(MainNs + "mergeCells");
            if (mergeCells == null)
            {
                return;
            }

            foreach (XElement merge in mergeCells.Elements(MainNs + "mergeCell")
                         .Where(x => x.Attribute("ref")?.Value == "Q1:V1")
                         .ToArray())
            {
                merge.SetAttributeValue("ref", "Q1:U1");
            }
        }

        /// <summary>
        /// Sets one cell, creating its row or cell when missing and appending it at the end of its
        /// parent; the old type and children are removed first, so a former shared-string or
        /// formula cell becomes a plain value.
        /// </summary>
        private static void SetCellValue(XDocument document, string column, int row, object value)
        {
            XElement? sheetData = document.Root?.Element(MainNs + "sheetData");
            if (sheetData == null)
            {
                return;
            }

            XElement? rowElement = sheetData.Elements(MainNs + "row").FirstOrDefault(x => (int?)x.Attribute("r") == row);
            if (rowElement == null)
            {
                rowElement = new XElement(MainNs + "row", new XAttribute("r", row));
                sheetData.Add(rowElement);
            }

            string reference = column + row.ToString(CultureInfo.InvariantCulture);
            XElement? cell = rowElement.Elements(MainNs + "c")
                .FirstOrDefault(x => x.Attribute("r")?.Value == reference);
            if (cell == null)
            {
                // A new cell copies the style of the nearest styled neighbour so it matches the
                // row; with none it gets the text or three-decimal style depending on the value
                // type.
                string cellStyle = GetNeighborCellStyle(rowElement, column, row)
                    ?? (value is string ? TextStyle.ToString(CultureInfo.InvariantCulture) : Decimal3Style.ToString(CultureInfo.InvariantCulture));
                cell = new XElement(
                    MainNs + "c",
                    new XAttribute("r", reference),
                    new XAttribute("s", cellStyle));
                rowElement.Add(cell);
            }

            // Strings become inline strings and any other value is written as invariant-culture
            // number text.
            cell.Attribute("t")?.Remove();
            cell.Elements().Remove();
            if (value is string text)
            {
                cell.SetAttributeValue("t", "inlineStr");
                cell.Add(new XElement(MainNs + "is", new XElement(MainNs + "t", text)));
            }
            else
            {
                cell.Add(new XElement(MainNs + "v", Convert.ToString(value, CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Scans leftward from the column back to A, then up to five columns to the right,
        /// returning the first non-empty style. Example: for Q it checks P down to A, then R to V.
        /// </summary>
        private static string? GetNeighborCellStyle(XElement rowElement, string column, int row)
        {
            int columnIndex = ColumnIndex(column) + 1;
            for (int i = columnIndex - 1; i >= 1; i--)
            {
                string? style = rowElement.Elements(MainNs + "c")
                    .FirstOrDefault(x => x.Attribute("r")?.Value == ColumnName(i) + row.ToString(CultureInfo.InvariantCulture))
                    ?.Attribute("s")?.Value;
                if (!string.IsNullOrWhiteSpace(style))
                {
                    return style;
                }
            }

            for (int i = columnIndex + 1; i <= columnIndex + 5; i++)
            {
                string? style = rowElement.Elements(MainNs + "c")
                    .FirstOrDefault(x => x.Attribute("r")?.Value == ColumnName(i) + row.ToString(CultureInfo.InvariantCulture))
                    ?.Attribute("s")?.Value;
                if (!string.IsNullOrWhiteSpace(style))
                {
                    return style;
                }
            }

            return null;
        }
    }
}
