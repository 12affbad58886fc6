/*
 * Creates a temporary drawing with centre, edge and span lines on named layers, plus the
 * bridge-info workbook and the ICD file that Options points to. Tests then use the helpers to add,
 * erase and read entities. Each helper opens and commits its own transaction. WriteXlsx and
 * EditSheet build and change minimal workbooks by working on their XML parts directly. Dispose
 * removes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using AutoBeam.Cad;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace AutoBeam.Tests;

/// <summary>
/// A drawing made in the AutoCAD stand-in: a straight road along +X (station = X), centre line at Y = 0,
/// left edge at Y = +HalfWidth, right edge at Y = -HalfWidth, span lines at X = 50, 75, 100, 125, 150
/// for the bridge "测试桥" (centre station 100, spans 4x25, no skew), with its bridge-info .xlsx and ICD file.
/// </summary>
internal sealed class TestDrawing : IDisposable
{
    public const string CenterLayer = "A线设计线";
    public const string LeftLayer = "A匝道-左边线";
    public const string RightLayer = "A匝道-右边线";
    public const string SpanLayer = "A匝道-跨径线";
    public static readonly double[] SpanStations = { 50, 75, 100, 125, 150 };

    /// <summary>
    /// With the default half width of 9.125, the edges lie at Y = 9.125 and Y = -9.125. The span
    /// lines run from Y = -15 to Y = 15, so they cross both edges while halfWidth stays below 15.
    /// </summary>
    public TestDrawing(double halfWidth = 9.125)
    {
        // A GUID in "N" format is 32 hex digits with no dashes, so each instance gets its own
        // folder and tests do not share files.
        Folder = Path.Combine(Path.GetTempPath(), "autobeam-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Document = Application.DocumentManager.Add(Path.Combine(Folder, "测试.dwg"));
        AddLine(CenterLayer, 0, 0, 200, 0);
        LeftIds.Add(AddLine(LeftLayer, 0, halfWidth, 200, halfWidth));
        RightIds.Add(AddLine(RightLayer, 0, -halfWidth, 200, -halfWidth));
        foreach (var x in SpanStations)
        {
            SpanIds.Add(AddLine(SpanLayer, x, -15, x, 15));
        }

        ExcelPath = Path.Combine(Folder, "桥梁信息.xlsx");
        // The sheet holds a header row and one data row; every value, numbers included, is written
        // as an inline string.
        WriteXlsx(ExcelPath, ("桥梁信息", new[] { new[] { "桥名", "中心桩号", "跨径组合", "斜交角度" }, new[] { "测试桥", "100", "4x25", "90" } }));
        IcdPath = Path.Combine(Folder, "A匝道.ICD");
        // The "R" format writes the double so that it parses back to exactly the same value.
        File.WriteAllLines(IcdPath, new[] { "A匝道", "0 0 " + (Math.PI / 2).ToString("R"), "1,200", "0" });
    }

    public string Folder { get; }
    public Document Document { get; }
    public string ExcelPath { get; }
    public string IcdPath { get; }
    /// <summary>
    /// Nothing is written to this path here; it only gives Options an export target inside the
    /// folder, so Dispose cleans it up.
    /// </summary>
    public string ExportExcelPath => Path.Combine(Folder, "自动布梁信息.xlsx");
    /// <summary>
    /// The ids of the edge and span lines are kept so that tests can pass them to Erase.
    /// </summary>
    public List<ObjectId> LeftIds { get; } = new();
    public List<ObjectId> RightIds { get; } = new();
    public List<ObjectId> SpanIds { get; } = new();

    /// <summary>The output layer that Run names after the route and the bridge.</summary>
    public static string OutputLayer(string suffix) => "VELRIVEX-A匝道-测试桥-" + suffix;

    public BeamRunOptions Options(BeamAction action) => new()
    {
        Action = action,
        IcdPath = IcdPath,
        ExcelPath = ExcelPath,
        ExportExcelPath = ExportExcelPath
    };

    /// <summary>
    /// Appends one line to model space on the given layer, creating the layer first if needed, and
    /// returns its id. The constructor calls it once for each line it draws.
    /// </summary>
    public ObjectId AddLine(string layer, double x1, double y1, double x2, double y2)
    {
        using var tr = Document.Database.TransactionManager.StartTransaction();
        var layers = (LayerTable)tr.GetObject(Document.Database.LayerTableId, OpenMode.ForWrite);
        // The layer is added only the first time, so later lines on the same layer reuse it.
        if (!layers.Has(layer))
        {
            layers.Add(new LayerTableRecord { Name = layer });
        }

        var blocks = (BlockTable)tr.GetObject(Document.Database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var line = new Line(new Autodesk.AutoCAD.Geometry.Point3d(x1, y1, 0), new Autodesk.AutoCAD.Geometry.Point3d(x2, y2, 0)) { Layer = layer };
        var id = model.AppendEntity(line);
        // Registering the new line with the transaction makes it part of the commit.
        tr.AddNewlyCreatedDBObject(line, true);
        tr.Commit();
        return id;
    }

    /// <summary>
    /// All ids are erased in one transaction, so the erasures are committed together; an empty
    /// sequence commits without changes.
    /// </summary>
    public void Erase(IEnumerable<ObjectId> ids)
    {
        using var tr = Document.Database.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            tr.GetObject(id, OpenMode.ForWrite).Erase();
        }

        tr.Commit();
    }

    public IReadOnlyList<Entity> Entities(string layer)
    {
        using var tr = Document.Database.TransactionManager.StartTransaction();
        var blocks = (BlockTable)tr.GetObject(Document.Database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        // ToArray runs the query while the transaction is still open. A lazy sequence would be
        // enumerated only after the transaction had been disposed.
        return model.Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).Where(x => x.Layer == layer).ToArray();
    }

    public IReadOnlyList<Line> Lines(string layer) => Entities(layer).OfType<Line>().ToArray();

    public IReadOnlyList<string> Texts(string layer) => Entities(layer).OfType<DBText>().Select(x => x.TextString).ToArray();

    /// <summary>A minimal .xlsx: one sheet per entry, cells as inline strings.</summary>
    public static void WriteXlsx(string path, params (string Name, string[][] Rows)[] sheets)
    {
        // workbook.xml lists the sheets with r:id values, and workbook.xml.rels maps each id to
        // worksheets/sheetN.xml.
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        void Entry(string name, string xml)
        {
            // UTF8Encoding(false) writes the XML without a byte-order mark.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(xml);
        }

        // Sheet i gets sheetId i+1 and rId i+1, matching the relationship and its target. For
        // example, the second sheet gets sheetId 2, rId2 and worksheets/sheet2.xml.
        Entry("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets>"
            + string.Concat(sheets.Select((s, i) => $"<sheet name=\"{s.Name}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>");
        Entry("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + string.Concat(sheets.Select((s, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) + "</Relationships>");
        for (var i = 0; i < sheets.Length; i++)
        {
            // The column letter is 'A' + c, so index 0 gives A and index 3 gives D; single letters
            // cover 26 columns. SecurityElement.Escape turns XML special characters in the cell
            // text into entities.
            var rows = sheets[i].Rows.Select((row, r) => $"<row r=\"{r + 1}\">"
                + string.Concat(row.Select((cell, c) => $"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(cell)}</t></is></c>")) + "</row>");
            Entry($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet xmlns=\"{main}\"><sheetData>{string.Concat(rows)}</sheetData></worksheet>");
        }
    }

    public static readonly XNamespace SheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>Opens one sheet of an .xlsx by name, hands its cells (by reference, e.g. "I3") to the test to read or change, and saves it back.</summary>
    public static void EditSheet(string path, string sheetName, Action<IReadOnlyDictionary<string, XElement>> edit)
    {
        // The sheet name leads to its r:id in workbook.xml, the id leads to a Target in the rels
        // file, and "xl/" is prefixed. For example, rId1 with target worksheets/sheet1.xml gives
        // xl/worksheets/sheet1.xml.
        XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        XDocument Load(string name)
        {
            using var stream = zip.GetEntry(name)!.Open();
            return XDocument.Load(stream);
        }

        // First throws when no sheet has that name.
        var id = Load("xl/workbook.xml").Descendants(SheetNs + "sheet").First(x => (string)x.Attribute("name") == sheetName).Attribute(rel + "id")!.Value;
        var entry = "xl/" + Load("xl/_rels/workbook.xml.rels").Root!.Elements().First(x => (string)x.Attribute("Id") == id).Attribute("Target")!.Value;
        var sheet = Load(entry);
        // Cells are keyed by their r attribute. Changes made to these elements change the loaded
        // document, which is saved below.
        edit(sheet.Descendants(SheetNs + "c").ToDictionary(x => (string)x.Attribute("r")));
        // The entry is deleted and created again so the saved XML replaces the old bytes
        // completely, rather than leaving old bytes behind it when the new text is shorter.
        zip.GetEntry(entry)!.Delete();
        using var writer = zip.CreateEntry(entry).Open();
        sheet.Save(writer);
    }

    public void Dispose()
    {
        // The recursive delete removes the folder along with the workbook, the ICD file and
        // anything the tests wrote there.
        Directory.Delete(Folder, true);
    }
}
