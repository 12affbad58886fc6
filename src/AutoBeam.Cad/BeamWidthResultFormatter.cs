/*
 * Turns span control line results into text: skew widths, a one-line summary per line, and
 * stations in K notation.
 */
using System;

namespace AutoBeam.Cad;

public static class BeamWidthResultFormatter
{
    public static double CalculateSkewWidth(Point2 center, Point2? edgePoint, Vector2 spanDirection)
    {
        // Skew width is the absolute projection of the edge offset onto the unit span direction.
        // For example, center (0,0), edge (3,4) and direction (0,2) give 4; a missing edge point
        // gives 0.
        return edgePoint.HasValue
            ? Math.Abs((edgePoint.Value - center).Dot(spanDirection.Normalize()))
            : 0.0;
    }

    public static string FormatWidthLine(SpanControlLine line)
    {
        var leftSkew = CalculateSkewWidth(line.Center, line.LeftPoint, line.Direction);
        var rightSkew = CalculateSkewWidth(line.Center, line.RightPoint, line.Direction);
        return string.Format(
            "{0,2}  {1}  设计线交点=({2},{3})  左点=({4},{5})  右点=({6},{7})  左正宽={8:F3}  右正宽={9:F3}  总正宽={10:F3}  左斜宽={11:F3}  右斜宽={12:F3}  总斜宽={13:F3}",
            line.Index,
            FormatStation(line.Station),
            Fmt(line.Center.X),
            Fmt(line.Center.Y),
            Fmt(line.LeftPoint?.X),
            Fmt(line.LeftPoint?.Y),
            Fmt(line.RightPoint?.X),
            Fmt(line.RightPoint?.Y),
            line.LeftWidth,
            line.RightWidth,
            line.TotalWidth,
            leftSkew,
            rightSkew,
            leftSkew + rightSkew);
    }

    public static string FormatStation(double station)
    {
        // Rounding first keeps the kilometre and metre parts consistent: 1999.9996 becomes 2000
        // and prints K2+000.000, not K1+1000.000. A value of -250 floors to km -1 and prints
        // K-1+750.000.
        station = Math.Round(station, 3, MidpointRounding.AwayFromZero);
        var km = (int)Math.Floor(station / 1000.0);
        var meter = station - km * 1000.0;
        return $"K{km}+{meter:000.000}";
    }

    private static string Fmt(double? value) => value.HasValue ? value.Value.ToString("F3") : "--";
}
