// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices curves): Line, Polyline (with bulges), Arc and
// Circle as chains of straight and circular pieces in the XY plane, with exact lengths, parameters, closest points
// and intersections; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// This stub has only two of AutoCAD's modes; AutoCAD also has ExtendArgument and ExtendBoth.
    /// </summary>
    public enum Intersect
    {
        OnBothOperands,
        ExtendThis
    }

    public abstract class Curve : Entity
    {
        private const double Tolerance = 1e-9;
        private IReadOnlyList<Piece>? _pieces;

        internal IReadOnlyList<Piece> Pieces => _pieces ??= BuildPieces();

        public double StartParam => Pieces[0].P0;
        public double EndParam => Pieces[Pieces.Count - 1].P1;
        public Point3d StartPoint => GetPointAtParameter(StartParam);
        public Point3d EndPoint => GetPointAtParameter(EndParam);
        public bool Closed => IsClosedCurve;

        protected virtual bool IsClosedCurve => false;

        private protected abstract IReadOnlyList<Piece> BuildPieces();

        protected void Invalidate() => _pieces = null;

        public Point3d GetPointAtParameter(double param)
        {
            var (piece, t) = Locate(param);
            var (x, y) = piece.PointAt(t);
            // Z is always 0 in this stub, because every curve is flattened into the XY plane,
            // whereas AutoCAD keeps the Z of curves that lie off that plane.
            return new Point3d(x, y, 0);
        }

        public double GetDistanceAtParameter(double param)
        {
            var (piece, t) = Locate(param);
            return Pieces.TakeWhile(x => x != piece).Sum(x => x.Length) + piece.Length * t;
        }

        public double GetParameterAtDistance(double distance)
        {
            var before = 0.0;
            foreach (var piece in Pieces)
            {
                if (distance <= before + piece.Length || piece == Pieces[Pieces.Count - 1])
                {
                    var t = piece.Length < Tolerance ? 0.0 : (distance - before) / piece.Length;
                    return piece.P0 + (piece.P1 - piece.P0) * t;
                }

                before += piece.Length;
            }

            return EndParam;
        }

        public Point3d GetPointAtDist(double distance) => GetPointAtParameter(GetParameterAtDistance(distance));

        public Vector3d GetFirstDerivative(double param)
        {
            var (piece, t) = Locate(param);
            var (dx, dy) = piece.DerivativeAt(t);
            var span = piece.P1 - piece.P0;
            return Math.Abs(span) < Tolerance ? new Vector3d(dx, dy, 0) : new Vector3d(dx / span, dy / span, 0);
        }

        public double GetParameterAtPoint(Point3d point)
        {
            var (piece, t) = Closest(point, false);
            return piece.P0 + (piece.P1 - piece.P0) * t;
        }

        public Point3d GetClosestPointTo(Point3d point, bool extend)
        {
            var (piece, t) = Closest(point, extend);
            var (x, y) = piece.PointAt(t);
            return new Point3d(x, y, 0);
        }

        public void IntersectWith(Entity entity, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            if (!(entity is Curve other))
            {
                return;
            }

            var extend = intersectType == Intersect.ExtendThis;
            var found = new List<(double X, double Y)>();
            for (var i = 0; i < Pieces.Count; i++)
            {
                var (extendStart, extendEnd) = ExtensionOf(i, extend);
                foreach (var otherPiece in other.Pieces)
                {
                    foreach (var p in Pieces[i].Intersect(otherPiece, extendStart, extendEnd))
                    {
                        if (!found.Any(q => Math.Abs(q.X - p.X) < 1e-7 && Math.Abs(q.Y - p.Y) < 1e-7))
                        {
                            found.Add(p);
                            points.Add(new Point3d(p.X, p.Y, 0));
                        }
                    }
                }
            }
        }

        private (bool Start, bool End) ExtensionOf(int index, bool extend)
        {
            return extend && !Closed
                ? (index == 0, index == Pieces.Count - 1)
                : (false, false);
        }

        private (Piece Piece, double T) Locate(double param)
        {
            var piece = Pieces.FirstOrDefault(x => param <= Math.Max(x.P0, x.P1) + Tolerance) ?? Pieces[Pieces.Count - 1];
            var span = piece.P1 - piece.P0;
            return (piece, Math.Abs(span) < Tolerance ? 0.0 : (param - piece.P0) / span);
        }

        private (Piece Piece, double T) Closest(Point3d point, bool extend)
        {
            Piece best = Pieces[0];
            var bestT = 0.0;
            var bestDistance = double.MaxValue;
            for (var i = 0; i < Pieces.Count; i++)
            {
                var (extendStart, extendEnd) = ExtensionOf(i, extend);
                var t = Pieces[i].ClosestT(point.X, point.Y, extendStart, extendEnd);
                var (x, y) = Pieces[i].PointAt(t);
                var distance = Math.Sqrt((x - point.X) * (x - point.X) + (y - point.Y) * (y - point.Y));
                if (distance < bestDistance - Tolerance)
                {
                    best = Pieces[i];
                    bestT = t;
                    bestDistance = distance;
                }
            }

            return (best, bestT);
        }
    }

    /// <summary>
    /// A Line's ends are fixed when it is built in this stub, whereas AutoCAD's Line also lets
    /// StartPoint and EndPoint be set.
    /// </summary>
    public sealed class Line : Curve
    {
        private readonly Point3d _start;
        private readonly Point3d _end;

        public Line(Point3d start, Point3d end)
        {
            _start = start;
            _end = end;
        }

        private protected override IReadOnlyList<Piece> BuildPieces()
        {
            var length = _start.DistanceTo(_end);
            return new[] { Piece.Segment(_start.X, _start.Y, _end.X, _end.Y, 0, length) };
        }
    }

    /// <summary>Lightweight polyline; the parameter of vertex i is i.</summary>
    public sealed class Polyline : Curve
    {
        private List<(Point2d Point, double Bulge)> _vertices = new List<(Point2d Point, double Bulge)>();
        private bool _closed;

        public new bool Closed
        {
            get => _closed;
            set
            {
                _closed = value;
                Invalidate();
            }
        }

        protected override bool IsClosedCurve => _closed;

        /// <summary>
        /// startWidth and endWidth are dropped in this stub, unlike AutoCAD, which stores a width
        /// at each vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            _vertices.Insert(index, (point, bulge));
            Invalidate();
        }

        public void SetBulgeAt(int index, double bulge)
        {
            _vertices[index] = (_vertices[index].Point, bulge);
            Invalidate();
        }

        protected override void OnCloned()
        {
            _vertices = _vertices.ToList();
        }

        private protected override IReadOnlyList<Piece> BuildPieces()
        {
            if (_vertices.Count == 0)
            {
                throw new InvalidOperationException("多段线没有顶点。");
            }

            var count = _closed ? _vertices.Count : _vertices.Count - 1;
            if (count <= 0)
            {
                var only = _vertices[0].Point;
                return new[] { Piece.Segment(only.X, only.Y, only.X, only.Y, 0, 0) };
            }

            var pieces = new List<Piece>();
            for (var i = 0; i < count; i++)
            {
                var a = _vertices[i].Point;
                var b = _vertices[(i + 1) % _vertices.Count].Point;
                var bulge = _vertices[i].Bulge;
                if (Math.Abs(bulge) < 1e-12)
                {
                    pieces.Add(Piece.Segment(a.X, a.Y, b.X, b.Y, i, i + 1));
                    continue;
                }

                // bulge = tan(included angle / 4); positive turns counter-clockwise.
                var sweep = 4.0 * Math.Atan(bulge);
                double dx = b.X - a.X, dy = b.Y - a.Y;
                var chord = Math.Sqrt(dx * dx + dy * dy);
                var offset = chord / 2.0 / Math.Tan(sweep / 2.0);
                var cx = (a.X + b.X) / 2.0 - dy / chord * offset;
                var cy = (a.Y + b.Y) / 2.0 + dx / chord * offset;
                var radius = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
                pieces.Add(Piece.Arc(cx, cy, radius, Math.Atan2(a.Y - cy, a.X - cx), sweep, i, i + 1));
            }

            return pieces;
        }
    }

    /// <summary>Counter-clockwise from StartAngle to EndAngle; the parameter is the angle.</summary>
    public sealed class Arc : Curve
    {
        private readonly Point3d _center;
        private readonly double _radius;
        private readonly double _startAngle;
        private readonly double _sweep;

        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            _center = center;
            _radius = radius;
            _startAngle = Piece.NormalizeAngle(startAngle);
            _sweep = Piece.NormalizeAngle(endAngle - startAngle);
            if (_sweep < 1e-12)
            {
                _sweep = 2.0 * Math.PI;
            }
        }

        private protected override IReadOnlyList<Piece> BuildPieces()
        {
            return new[] { Piece.Arc(_center.X, _center.Y, _radius, _startAngle, _sweep, _startAngle, _startAngle + _sweep) };
        }
    }

    public sealed class Circle : Curve
    {
        private readonly Point3d _center;
        private readonly double _radius;

        /// <summary>
        /// normal is ignored in this stub, so the circle always lies in the XY plane, whereas
        /// AutoCAD places it in the plane perpendicular to normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            _center = center;
            _radius = radius;
        }

        protected override bool IsClosedCurve => true;

        private protected override IReadOnlyList<Piece> BuildPieces()
        {
            return new[] { Piece.Arc(_center.X, _center.Y, _radius, 0, 2.0 * Math.PI, 0, 2.0 * Math.PI) };
        }
    }

    /// <summary>A straight segment or a circular arc, walked by t from 0 to 1, carrying the curve parameters P0..P1.</summary>
    internal sealed class Piece
    {
        private const double Tolerance = 1e-9;

        private Piece(bool isArc, double x0, double y0, double x1, double y1, double radius, double startAngle, double sweep, double p0, double p1)
        {
            IsArc = isArc;
            X0 = x0;
            Y0 = y0;
            X1 = x1;
            Y1 = y1;
            Radius = radius;
            StartAngle = startAngle;
            Sweep = sweep;
            P0 = p0;
            P1 = p1;
        }

        public bool IsArc { get; }
        // Segment: from (X0, Y0) to (X1, Y1). Arc: centre (X0, Y0).
        public double X0 { get; }
        public double Y0 { get; }
        public double X1 { get; }
        public double Y1 { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double Sweep { get; }
        public double P0 { get; }
        public double P1 { get; }

        public double Length => IsArc
            ? Radius * Math.Abs(Sweep)
            : Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0));

        public static Piece Segment(double x0, double y0, double x1, double y1, double p0, double p1)
            => new Piece(false, x0, y0, x1, y1, 0, 0, 0, p0, p1);

        public static Piece Arc(double cx, double cy, double radius, double startAngle, double sweep, double p0, double p1)
            => new Piece(true, cx, cy, 0, 0, radius, startAngle, sweep, p0, p1);

        public static double NormalizeAngle(double angle)
        {
            angle %= 2.0 * Math.PI;
            return angle < 0 ? angle + 2.0 * Math.PI : angle;
        }

        public (double X, double Y) PointAt(double t)
        {
            if (!IsArc)
            {
                return (X0 + (X1 - X0) * t, Y0 + (Y1 - Y0) * t);
            }

            var angle = StartAngle + Sweep * t;
            return (X0 + Radius * Math.Cos(angle), Y0 + Radius * Math.Sin(angle));
        }

        public (double X, double Y) DerivativeAt(double t)
        {
            if (!IsArc)
            {
                return (X1 - X0, Y1 - Y0);
            }

            var angle = StartAngle + Sweep * t;
            return (-Radius * Sweep * Math.Sin(angle), Radius * Sweep * Math.Cos(angle));
        }

        /// <summary>t of the point nearest to (x, y); an extended end lets a segment run on past it, an arc become its circle.</summary>
        public double ClosestT(double x, double y, bool extendStart, bool extendEnd)
        {
            if (!IsArc)
            {
                double dx = X1 - X0, dy = Y1 - Y0;
                var lengthSquared = dx * dx + dy * dy;
                var t = lengthSquared < Tolerance * Tolerance ? 0.0 : ((x - X0) * dx + (y - Y0) * dy) / lengthSquared;
                if (!extendStart) t = Math.Max(0.0, t);
                if (!extendEnd) t = Math.Min(1.0, t);
                return t;
            }

            var onCircle = TOfAngle(Math.Atan2(y - Y0, x - X0));
            if (extendStart || extendEnd || onCircle <= 1.0)
            {
                return onCircle;
            }

            var (sx, sy) = PointAt(0);
            var (ex, ey) = PointAt(1);
            return (sx - x) * (sx - x) + (sy - y) * (sy - y) <= (ex - x) * (ex - x) + (ey - y) * (ey - y) ? 0.0 : 1.0;
        }

        public IEnumerable<(double X, double Y)> Intersect(Piece other, bool extendStart, bool extendEnd)
        {
            foreach (var p in Candidates(other))
            {
                if (Accepts(p, extendStart, extendEnd) && other.Accepts(p, false, false))
                {
                    yield return p;
                }
            }
        }

        // Angle to t in [0, 2π/|Sweep|), with a point just before the start counted as the start.
        private double TOfAngle(double angle)
        {
            var relative = NormalizeAngle(Sweep >= 0 ? angle - StartAngle : StartAngle - angle);
            if (relative > 2.0 * Math.PI - 1e-9)
            {
                relative = 0.0;
            }

            return relative / Math.Max(Math.Abs(Sweep), Tolerance);
        }

        private bool Accepts((double X, double Y) p, bool extendStart, bool extendEnd)
        {
            var slack = 1e-7 / Math.Max(Length, 1e-7);
            if (IsArc)
            {
                var t = TOfAngle(Math.Atan2(p.Y - Y0, p.X - X0));
                var beforeStart = (2.0 * Math.PI / Math.Max(Math.Abs(Sweep), Tolerance)) - t < slack;
                return extendStart || extendEnd || t <= 1.0 + slack || beforeStart;
            }

            double dx = X1 - X0, dy = Y1 - Y0;
            var lengthSquared = dx * dx + dy * dy;
            if (lengthSquared < Tolerance * Tolerance)
            {
                return false;
            }

            var along = ((p.X - X0) * dx + (p.Y - Y0) * dy) / lengthSquared;
            return (extendStart || along >= -slack) && (extendEnd || along <= 1.0 + slack);
        }

        // Crossings of the whole line or circle under this piece with the one under the other.
        private IEnumerable<(double X, double Y)> Candidates(Piece other)
        {
            if (!IsArc && !other.IsArc)
            {
                double rx = X1 - X0, ry = Y1 - Y0, sx = other.X1 - other.X0, sy = other.Y1 - other.Y0;
                var denominator = rx * sy - ry * sx;
                if (Math.Abs(denominator) < 1e-12 * Math.Max(1.0, Math.Sqrt((rx * rx + ry * ry) * (sx * sx + sy * sy))))
                {
                    return Array.Empty<(double, double)>();
                }

                var t = ((other.X0 - X0) * sy - (other.Y0 - Y0) * sx) / denominator;
                return new[] { (X0 + rx * t, Y0 + ry * t) };
            }

            if (IsArc && other.IsArc)
            {
                return CircleCircle(X0, Y0, Radius, other.X0, other.Y0, other.Radius);
            }

            return IsArc ? LineCircle(other, this) : LineCircle(this, other);
        }

        private static IEnumerable<(double X, double Y)> LineCircle(Piece line, Piece circle)
        {
            double dx = line.X1 - line.X0, dy = line.Y1 - line.Y0;
            var a = dx * dx + dy * dy;
            if (a < Tolerance * Tolerance)
            {
                yield break;
            }

            double fx = line.X0 - circle.X0, fy = line.Y0 - circle.Y0;
            var b = 2.0 * (fx * dx + fy * dy);
            var c = fx * fx + fy * fy - circle.Radius * circle.Radius;
            var discriminant = b * b - 4.0 * a * c;
            if (discriminant < -1e-9 * Math.Max(1.0, b * b))
            {
                yield break;
            }

            var root = Math.Sqrt(Math.Max(0.0, discriminant));
            yield return (line.X0 + dx * (-b - root) / (2.0 * a), line.Y0 + dy * (-b - root) / (2.0 * a));
            if (root > 1e-12)
            {
                yield return (line.X0 + dx * (-b + root) / (2.0 * a), line.Y0 + dy * (-b + root) / (2.0 * a));
            }
        }

        private static IEnumerable<(double X, double Y)> CircleCircle(double x0, double y0, double r0, double x1, double y1, double r1)
        {
            double dx = x1 - x0, dy = y1 - y0;
            var d = Math.Sqrt(dx * dx + dy * dy);
            if (d < Tolerance || d > r0 + r1 + 1e-9 || d < Math.Abs(r0 - r1) - 1e-9)
            {
                yield break;
            }

            var a = (r0 * r0 - r1 * r1 + d * d) / (2.0 * d);
            var h = Math.Sqrt(Math.Max(0.0, r0 * r0 - a * a));
            double mx = x0 + a * dx / d, my = y0 + a * dy / d;
            yield return (mx - h * dy / d, my + h * dx / d);
            if (h > 1e-12)
            {
                yield return (mx + h * dy / d, my - h * dx / d);
            }
        }
    }
}
