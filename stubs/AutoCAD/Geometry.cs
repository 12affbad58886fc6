// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): plain 2D/3D value types, not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double DistanceTo(Point3d other)
        {
            double dx = other.X - X, dy = other.Y - Y, dz = other.Z - Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString() => $"({X},{Y},{Z})";
    }

    public readonly struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vector3d GetNormal()
        {
            double length = Length;
            return length < 1e-12 ? this : new Vector3d(X / length, Y / length, Z / length);
        }
    }

    public sealed class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> _points = new List<Point3d>();

        public int Count => _points.Count;
        /// <summary>
        /// Read-only here, whereas the indexer of AutoCAD's Point3dCollection can also replace a
        /// point.
        /// </summary>
        public Point3d this[int index] => _points[index];

        public int Add(Point3d point)
        {
            _points.Add(point);
            return _points.Count - 1;
        }

        public IEnumerator<Point3d> GetEnumerator() => _points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
