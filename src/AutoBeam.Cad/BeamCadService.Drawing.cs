/*
 * Supplies the drawing primitives of the beam CAD service: lines, single-line text, numbered pier
 * circles and a bridge width table. All of them are added to a given model-space record inside a
 * transaction the caller owns. Each primitive ends in Append, so every entity enters the database
 * through the same two steps and is committed or discarded with the caller's transaction. Text
 * goes through DrawText, which applies a configured text style only when run options are passed.
 * The small nested classes group values such as side control lines, intersection candidates,
 * cantilever correction inputs, widening results, and a route curve paired with a station offset.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace AutoBeam.Cad;

public static partial class BeamCadService
{
    private sealed class SpanSideControls
    {
        public SpanControlLine SmallSide { get; set; } = new();
        public SpanControlLine LargeSide { get; set; } = new();
    }

    private sealed class SideIntersectionCandidate
    {
        public Point2 Point { get; set; }
        public double Projection { get; set; }
        public bool ContinuesSmall { get; set; }
        public bool ContinuesLarge { get; set; }
        /// <summary>
        /// True only when the candidate continues on both the small and the large side.
        /// </summary>
        public bool IsTwoWayContinuous => ContinuesSmall && ContinuesLarge;
    }

    private sealed class CorrectionSideInput
    {
        public double LeftCantilever { get; set; }
        public double RightCantilever { get; set; }
        public bool HasLeftCorrection { get; set; }
        public bool HasRightCorrection { get; set; }
    }

    private sealed class WideningOutput
    {
        public WideningOutput(
            IReadOnlyList<WidenedBridgeEdgeLine> lines,
            IReadOnlyList<BridgeWideningAreaRow> areas)
        {
            Lines = lines;
            Areas = areas;
        }

        public IReadOnlyList<WidenedBridgeEdgeLine> Lines { get; }
        public IReadOnlyList<BridgeWideningAreaRow> Areas { get; }
    }

    private sealed class CadRouteContext
    {
        public CadRouteContext(Curve curve, double stationOffset)
        {
            Curve = curve;
            StationOffset = stationOffset;
        }

        public Curve Curve { get; }
        public double StationOffset { get; }
    }

    private static void DrawResultTable(IReadOnlyList<SpanControlLine> lines, BlockTableRecord model, Transaction tr, BeamRunOptions options)
    {
        // An empty list draws nothing, not even the title, and this check also protects the
        // lines[0] access used to place the table.
        if (lines.Count == 0)
        {
            return;
        }

        // The table is anchored 40 units right of and above the first line's center. For example,
        // center (100, 50) puts the title at (140, 90), the header 4 units lower at y 86, and row
        // i at y 82 - 3i.
        var tableOrigin = new Point2(lines[0].Center.X + 40, lines[0].Center.Y + 40);
        DrawText("桥宽计算表", tableOrigin, 3.0, options.WidthTableLayer, model, tr);
        DrawText("序号    桩号        设计线交点X  设计线交点Y  左正宽  右正宽  总正宽  左斜宽  右斜宽  总斜宽", new Point2(tableOrigin.X, tableOrigin.Y - 4), 2.2, options.WidthTableLayer, model, tr);

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Skew widths are recomputed here as projections onto the span direction, and a
            // missing edge point contributes 0. No options are passed to DrawText, so the table
            // text keeps its default style.
            var leftSkew = BeamWidthResultFormatter.CalculateSkewWidth(line.Center, line.LeftPoint, line.Direction);
            var rightSkew = BeamWidthResultFormatter.CalculateSkewWidth(line.Center, line.RightPoint, line.Direction);
            DrawText($"{line.Index,2}  {FormatStation(line.Station),10}  {line.Center.X,11:F3}  {line.Center.Y,11:F3}  {line.LeftWidth,6:F3}  {line.RightWidth,6:F3}  {line.TotalWidth,6:F3}  {leftSkew,6:F3}  {rightSkew,6:F3}  {leftSkew + rightSkew,6:F3}", new Point2(tableOrigin.X, tableOrigin.Y - 8 - i * 3.0), 2.0, options.WidthTableLayer, model, tr);
        }
    }

    private static void DrawPierNumber(int index, Point2 position, string circleLayer, string textLayer, BlockTableRecord model, Transaction tr)
    {
        var circle = new Circle(new Point3d(position.X, position.Y, 0), Vector3d.ZAxis, 2.5)
        {
            Layer = circleLayer
        };
        Append(model, tr, circle);
        // Offsetting the text insertion point 0.8 left and down from the circle center roughly
        // centers a short number inside the radius-2.5 circle.
        DrawText(index.ToString(), new Point2(position.X - 0.8, position.Y - 0.8), 2.0, textLayer, model, tr);
    }

    private static void DrawLine(Point2 a, Point2 b, string layer, BlockTableRecord model, Transaction tr, short? colorIndex = null)
    {
        var line = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0))
        {
            Layer = layer
        };
        if (colorIndex.HasValue)
        {
            line.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex.Value);
        }

        Append(model, tr, line);
    }

    private static void DrawText(string value, Point2 position, double height, string layer, BlockTableRecord model, Transaction tr, double rotation = 0, BeamRunOptions? options = null)
    {
        var text = new DBText
        {
            TextString = value,
            Position = new Point3d(position.X, position.Y, 0),
            Height = height,
            Rotation = rotation,
            Layer = layer
        };
        // The style is set before the text is appended, so it is stored with the entity when it
        // enters the database.
        ApplyTextStyle(text, tr, options);
        Append(model, tr, text);
    }

    private static void ApplyTextStyle(DBText text, Transaction tr, BeamRunOptions? options)
    {
        var styleName = options?.BeamTextStyleName;
        if (string.IsNullOrWhiteSpace(styleName))
        {
            return;
        }

        // The style is looked up in the working database's text style table. An unset name, no
        // working database or an unknown style name all leave the text's style unchanged without
        // raising an error.
        var database = HostApplicationServices.WorkingDatabase;
        if (database == null)
        {
            return;
        }

        var styles = (TextStyleTable)tr.GetObject(database.TextStyleTableId, OpenMode.ForRead);
        if (!styles.Has(styleName))
        {
            return;
        }

        text.TextStyleId = styles[styleName];
    }

    private static void DrawLabel(string value, Point2 position, double height, string layer, BlockTableRecord model, Transaction tr, double rotation, BeamRunOptions options)
    {
        DrawText(value, position, height, layer, model, tr, rotation, options);
    }

    private static void Append(BlockTableRecord model, Transaction tr, Entity entity)
    {
        // The entity must be appended to the block record before it is registered with the
        // transaction. Registering it lets the transaction commit it, or drop it on abort.
        model.AppendEntity(entity);
        tr.AddNewlyCreatedDBObject(entity, true);
    }

}
