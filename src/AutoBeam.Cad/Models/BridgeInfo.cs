/*
 * A bridge record read from a spreadsheet row. Spans is parsed from SpanText again on each access,
 * so it always follows the current text.
 */
using System;
using System.Collections.Generic;

namespace AutoBeam.Cad;

public sealed class BridgeInfo
{
    public string Name { get; set; } = string.Empty;
    public double CenterStation { get; set; }
    public string SpanText { get; set; } = string.Empty;
    public double SkewAngleDegrees { get; set; }
    public IReadOnlyList<BridgeUnitInfo> Units { get; set; } = Array.Empty<BridgeUnitInfo>();
    public IReadOnlyList<double> Spans => SpanParser.Parse(SpanText);
}
