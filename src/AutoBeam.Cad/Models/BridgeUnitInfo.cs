/*
 * A unit of consecutive spans. EndSpanIndex is inclusive: a start of 2 with 3 spans ends at 4.
 */
namespace AutoBeam.Cad;

public sealed class BridgeUnitInfo
{
    public int UnitIndex { get; set; }
    public int StartSpanIndex { get; set; }
    public int SpanCount { get; set; }
    public int EndSpanIndex => StartSpanIndex + SpanCount - 1;
    public BridgeStructureType StructureType { get; set; }
    public string RawStructureText { get; set; } = string.Empty;
}
