/*
 * Reads bridge data from an .xlsx workbook by opening it as a zip archive and parsing its XML
 * parts. Read takes the sheet whose name holds the info keyword, or else the first sheet, maps
 * header columns by keyword and builds one BridgeInfo per named row. It then splits each bridge's
 * spans into units from a unit sheet if one exists, and falls back to one simply supported unit
 * per span. ReadSheetValues returns raw rows of sheets matched by keywords. Shared helpers resolve
 * sheet paths through the workbook relationships, expand shared and inline strings, and pad each
 * row so list positions match column letters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace AutoBeam.Cad;

/// <summary>
/// Each row lists its cell texts up to its last present cell, with empty strings filling skipped
/// columns.
/// </summary>
public sealed class ExcelSheetValues
{
    public string Name { get; set; } = string.Empty;
    public IReadOnlyList<IReadOnlyList<string>> Rows { get; set; } = Array.Empty<IReadOnlyList<string>>();
}

public static class BridgeExcelReader
{
    public static IReadOnlyList<BridgeInfo> Read(string path)
    {
        // The legacy .xls format is not a zip package, so it is rejected before the file is
        // opened.
        if (Path.GetExtension(path).Equals(".xls", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("暂不支持旧版 .xls，请另存为 .xlsx 后再读取。");

        // The share flags let the workbook be read while another process still holds it open for
        // writing or deletion.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var zip = new ZipArchive(file, ZipArchiveMode.Read);
        var sharedStrings = ReadSharedStrings(zip);
        var sheets = ReadSheetInfos(XDocument.Load(Open(zip, "xl/workbook.xml"))).ToList();
        var infoIndex = sheets.FindIndex(x => x.Name.Contains("信息"));
        if (infoIndex < 0) infoIndex = 0;

        var sheet = sheets[infoIndex];
        var rows = ReadRows(zip, ResolveSheetPath(zip, sheet.RelId), sharedStrings).ToList();
        // A header row plus at least one data row is needed; otherwise no bridges are returned.
        if (rows.Count < 2) return Array.Empty<BridgeInfo>();

        var headers = rows[0];
        // A header not found gives -1, and Get then returns an empty string, so that field becomes
        // empty text or 0.
        var nameIndex = FindIndex(headers, "桥名", "名称");
        var stationIndex = FindIndex(headers, "桩号");
        var spanIndex = FindIndex(headers, "跨径");
        var skewIndex = FindIndex(headers, "角度", "斜交");

        var bridges = new List<BridgeInfo>();
        foreach (var row in rows.Skip(1))
        {
            var name = Get(row, nameIndex);
            // Rows without a name are skipped, so blank or trailing rows in the table are ignored.
            if (string.IsNullOrWhiteSpace(name)) continue;
            bridges.Add(new BridgeInfo
            {
                Name = name.Trim(),
                CenterStation = ParseDouble(Get(row, stationIndex)),
                SpanText = Get(row, spanIndex).Trim(),
                SkewAngleDegrees = ParseDouble(Get(row, skewIndex))
            });
        }

        var unitSheetIndex = sheets.FindIndex(x => x.Name.Contains("上部分联"));
        if (unitSheetIndex >= 0)
        {
            var unitSheet = sheets[unitSheetIndex];
            var unitRows = ReadRows(zip, ResolveSheetPath(zip, unitSheet.RelId), sharedStrings).ToList();
            // Every bridge reads the same unit rows, and ReadUnits keeps only the rows for that
            // bridge's name.
            foreach (var bridge in bridges)
                bridge.Units = ReadUnits(unitRows, bridge.Spans.Count, bridge.Name);
        }

        foreach (var bridge in bridges)
        {
            // This covers both a missing unit sheet and a bridge for which ReadUnits found no
            // rows.
            if (bridge.Units.Count == 0)
                bridge.Units = CreateDefaultUnits(bridge.Spans.Count);
        }

        return bridges;
    }

    public static IReadOnlyList<ExcelSheetValues> ReadSheetValues(string path, params string[] nameKeywords)
    {
        // Unlike Read, an .xls path quietly yields no sheets instead of throwing.
        if (Path.GetExtension(path).Equals(".xls", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<ExcelSheetValues>();

        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var zip = new ZipArchive(file, ZipArchiveMode.Read);
        var sharedStrings = ReadSharedStrings(zip);
        var sheets = ReadSheetInfos(XDocument.Load(Open(zip, "xl/workbook.xml"))).ToList();
        var result = new List<ExcelSheetValues>();
        // Blank keywords are skipped, and results follow keyword order.
        foreach (var keyword in nameKeywords.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            var sheet = sheets.FirstOrDefault(x => x.Name.Contains(keyword));
            // With no match, FirstOrDefault returns a default tuple whose null Name counts as
            // blank. A sheet already matched by an earlier keyword is not added twice.
            if (string.IsNullOrWhiteSpace(sheet.Name) || result.Any(x => x.Name == sheet.Name))
                continue;

            var rows = ReadRows(zip, ResolveSheetPath(zip, sheet.RelId), sharedStrings)
                .Select(row => (IReadOnlyList<string>)row)
                .ToArray();
            result.Add(new ExcelSheetValues { Name = sheet.Name, Rows = rows });
        }

        return result;
    }

    public static BridgeStructureType ParseStructureType(string text)
    {
        // Continuous is checked first, so text holding both keywords maps to Continuous.
        if (text.Contains("连续")) return BridgeStructureType.Continuous;
        if (text.Contains("简支")) return BridgeStructureType.SimplySupported;
        return BridgeStructureType.Unknown;
    }

    private static IReadOnlyList<BridgeUnitInfo> ReadUnits(IReadOnlyList<List<string>> rows, int spanCount, string bridgeName)
    {
        if (spanCount <= 0 || rows.Count == 0) return Array.Empty<BridgeUnitInfo>();

        // The header row is the first row with a cell containing the structure or form keyword.
        // Without one, every row is data and the fixed column indexes 4 and 3 (columns E and D)
        // are used.
        var headerRowIndex = rows.ToList().FindIndex(x => x.Any(c => c.Contains("结构") || c.Contains("形式")));
        IReadOnlyList<string> headers = headerRowIndex >= 0 ? rows[headerRowIndex] : Array.Empty<string>();
        var structureIndex = FindIndex(headers, "结构", "形式");
        if (structureIndex < 0) structureIndex = 4;

        var spanColumnIndex = FindIndex(headers, "单联规格", "跨径", "规格");
        if (spanColumnIndex < 0) spanColumnIndex = 3;

        // 分联表列出多座桥时只取本桥的行；合并单元格的桥名只写在首行，沿用到下方各行
        var bridgeNameIndex = FindIndex(headers, "桥名", "名称");
        // rowBridgeName is updated inside the filter as rows are enumerated in order, so a merged
        // name written only on the first row carries down. Without a name column, every row is
        // kept.
        var rowBridgeName = string.Empty;
        var dataRows = rows.Skip(headerRowIndex >= 0 ? headerRowIndex + 1 : 0)
            .Where(x =>
            {
                if (!string.IsNullOrWhiteSpace(Get(x, bridgeNameIndex))) rowBridgeName = Get(x, bridgeNameIndex).Trim();
                return bridgeNameIndex < 0 || rowBridgeName == bridgeName;
            })
            .Where(x => x.Count > structureIndex && !string.IsNullOrWhiteSpace(Get(x, structureIndex)))
            .ToList();

        var units = new List<BridgeUnitInfo>();
        var nextSpanStart = 0;
        foreach (var row in dataRows)
        {
            var structureText = Get(row, structureIndex).Trim();
            var unitSpanCount = DetectUnitSpanCount(row, spanColumnIndex);
            // Clamped to at least 1 and to the spans left. Example with 5 spans and rows giving 3
            // and 4: the first unit takes spans 0–2, the second gets min(4, 2) = 2 spans, and the
            // loop stops at 5.
            unitSpanCount = Math.Max(1, Math.Min(unitSpanCount, spanCount - nextSpanStart));
            units.Add(new BridgeUnitInfo
            {
                UnitIndex = units.Count + 1,
                StartSpanIndex = nextSpanStart,
                SpanCount = unitSpanCount,
                StructureType = ParseStructureType(structureText),
                RawStructureText = structureText
            });
            nextSpanStart += unitSpanCount;
            // Once all spans are assigned, any further unit rows are ignored.
            if (nextSpanStart >= spanCount) break;
        }

        // Spans the sheet left unassigned become single-span simply supported units, e.g. 5 spans
        // with one row giving 2 yields units of 2, 1, 1 and 1.
        while (nextSpanStart < spanCount)
        {
            units.Add(new BridgeUnitInfo
            {
                UnitIndex = units.Count + 1,
                StartSpanIndex = nextSpanStart,
                SpanCount = 1,
                StructureType = BridgeStructureType.SimplySupported,
                RawStructureText = "默认简支"
            });
            nextSpanStart++;
        }

        return units;
    }

    /// <summary>
    /// The count is the number of spans parsed from the preferred cell, e.g. "4x25" gives 4 and
    /// "30+30" gives 2. Failing that, the first cell of the row that parses gives the count, and 1
    /// is the last resort. A plain "3" parses as one span of length 3, so it gives 1.
    /// </summary>
    private static int DetectUnitSpanCount(IReadOnlyList<string> row, int preferredIndex)
    {
        var preferred = Get(row, preferredIndex);
        var parsed = SpanParser.Parse(preferred);
        if (parsed.Count > 0) return parsed.Count;

        foreach (var cell in row)
        {
            var parsedCell = SpanParser.Parse(cell);
            if (parsedCell.Count > 0) return parsedCell.Count;
        }

        if (int.TryParse(preferred, NumberStyles.Any, CultureInfo.InvariantCulture, out var count) && count > 0 && count < 100)
            return count;

        foreach (var cell in row)
        {
            if (int.TryParse(cell, NumberStyles.Any, CultureInfo.InvariantCulture, out count) && count > 0 && count < 100)
                return count;
        }

        return 1;
    }

    /// <summary>
    /// One unit per span, with a zero-based StartSpanIndex and a one-based UnitIndex.
    /// </summary>
    private static IReadOnlyList<BridgeUnitInfo> CreateDefaultUnits(int spanCount)
    {
        return Enumerable.Range(0, spanCount)
            .Select(i => new BridgeUnitInfo
            {
                UnitIndex = i + 1,
                StartSpanIndex = i,
                SpanCount = 1,
                StructureType = BridgeStructureType.SimplySupported,
                RawStructureText = "默认简支"
            }).ToArray();
    }

    /// <summary>
    /// List order matches the indexes that "s" cells refer to. Rich-text runs are joined into one
    /// string, and a workbook without a shared-strings part yields an empty list.
    /// </summary>
    private static List<string> ReadSharedStrings(ZipArchive zip)
    {
        var entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry is null) return new List<string>();
        var doc = XDocument.Load(entry.Open());
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        return doc.Descendants(ns + "si")
            .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value)))
            .ToList();
    }

    /// <summary>
    /// Only rows present in the XML are yielded, so list positions need not match sheet row
    /// numbers.
    /// </summary>
    private static IEnumerable<List<string>> ReadRows(ZipArchive zip, string sheetPath, IReadOnlyList<string> sharedStrings)
    {
        var doc = XDocument.Load(Open(zip, sheetPath));
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        foreach (var row in doc.Descendants(ns + "row"))
        {
            var cells = new SortedDictionary<int, string>();
            foreach (var cell in row.Elements(ns + "c"))
            {
                // A cell with no reference falls to column 0.
                var reference = (string?)cell.Attribute("r") ?? string.Empty;
                var column = ColumnIndex(reference);
                var type = (string?)cell.Attribute("t") ?? string.Empty;
                var valueElement = cell.Element(ns + "v");
                var value = valueElement?.Value ?? string.Empty;
                // A shared index out of range leaves the raw number text as the value.
                if (type == "s" && int.TryParse(value, out var shared) && shared >= 0 && shared < sharedStrings.Count)
                    value = sharedStrings[shared];
                else if (type == "inlineStr")
                    value = string.Concat(cell.Descendants(ns + "t").Select(t => t.Value));
                cells[column] = value;
            }

            // Width is the highest column plus one, with gaps filled by empty strings; a row with
            // no cells yields an empty list.
            var max = cells.Count == 0 ? 0 : cells.Keys.Max() + 1;
            yield return Enumerable.Range(0, max)
                .Select(i => cells.TryGetValue(i, out var value) ? value : string.Empty)
                .ToList();
        }
    }

    /// <summary>
    /// Yields each sheet's name and relationship id in workbook order, with empty strings for
    /// missing attributes.
    /// </summary>
    private static IEnumerable<(string Name, string RelId)> ReadSheetInfos(XDocument workbook)
    {
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        return workbook.Descendants(ns + "sheet")
            .Select(x => ((string?)x.Attribute("name") ?? string.Empty, (string?)x.Attribute(rel + "id") ?? string.Empty));
    }

    /// <summary>
    /// The relationships part is reloaded on each call. First throws if no relationship has the
    /// given id.
    /// </summary>
    private static string ResolveSheetPath(ZipArchive zip, string relId)
    {
        var doc = XDocument.Load(Open(zip, "xl/_rels/workbook.xml.rels"));
        XNamespace ns = "http://schemas.openxmlformats.org/package/2006/relationships";
        var target = doc.Descendants(ns + "Relationship")
            .First(x => (string?)x.Attribute("Id") == relId)
            .Attribute("Target")?.Value;
        if (string.IsNullOrWhiteSpace(target)) throw new InvalidDataException("Excel 工作表路径缺失。");
        // A relative target is resolved under "xl/", e.g. "worksheets/sheet1.xml" becomes
        // "xl/worksheets/sheet1.xml"; a leading slash marks a package-root path and is stripped.
        return !target.StartsWith("/", StringComparison.Ordinal) ? "xl/" + target : target.TrimStart('/');
    }

    private static Stream Open(ZipArchive zip, string path)
    {
        // Backslashes are normalised because zip entry names use forward slashes.
        var entry = zip.GetEntry(path.Replace('\\', '/'));
        if (entry is null) throw new FileNotFoundException("Excel 内部文件缺失。", path);
        return entry.Open();
    }

    /// <summary>
    /// The leading letters are read in base 26 with A = 1, then shifted to zero-based. Example:
    /// "AB12" gives 1·26 + 2 = 28, so it returns 27, and a reference with no letters gives 0.
    /// </summary>
    private static int ColumnIndex(string cellRef)
    {
        var result = 0;
        foreach (var c in cellRef.TakeWhile(char.IsLetter))
            result = result * 26 + c - 'A' + 1;
        return Math.Max(0, result - 1);
    }

    /// <summary>
    /// Substring match: the first cell containing any key wins, so column order decides between
    /// several candidates.
    /// </summary>
    private static int FindIndex(IReadOnlyList<string> row, params string[] keys)
    {
        for (var i = 0; i < row.Count; i++)
        {
            if (keys.Any(k => row[i].Contains(k))) return i;
        }
        return -1;
    }

    private static string Get(IReadOnlyList<string> row, int index)
        => index >= 0 && index < row.Count ? row[index] : string.Empty;

    /// <summary>
    /// Unparsable or empty text yields 0, so missing station or skew values read as zero.
    /// </summary>
    private static double ParseDouble(string text)
        => double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
