/*
 * A polyline on a named layer whose points are copied into an array at construction, so later
 * changes to the source sequence don't reach it.
 */
using System.Collections.Generic;
using System.Linq;

namespace AutoBeam.Cad;

public sealed class Polyline2
{
    public Polyline2(string layer, IEnumerable<Point2> points)
    {
        Layer = layer;
        Points = points.ToArray();
    }

    public string Layer { get; }
    public IReadOnlyList<Point2> Points { get; }
}
