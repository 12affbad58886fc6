/*
 * Immutable 2D points and vectors: subtracting one point from another gives the vector between
 * them, and adding or subtracting a vector moves a point. Vectors supply the length, dot and cross
 * products, normalising and rotation.
 */
using System;

namespace AutoBeam.Cad;

public readonly struct Point2
{
    public Point2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }

    public double DistanceTo(Point2 other) => (other - this).Length;

    public static Vector2 operator -(Point2 a, Point2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Point2 operator +(Point2 a, Vector2 v) => new(a.X + v.X, a.Y + v.Y);
    public static Point2 operator -(Point2 a, Vector2 v) => new(a.X - v.X, a.Y - v.Y);
}

public readonly struct Vector2
{
    public Vector2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }
    public double Length => Math.Sqrt(X * X + Y * Y);

    public double Dot(Vector2 other) => X * other.X + Y * other.Y;

    /// <summary>
    /// This is the z part of the 3D cross product, and it is positive when other lies
    /// counter-clockwise of this vector; for example, (1,0) crossed with (0,1) gives 1.
    /// </summary>
    public double Cross(Vector2 other) => X * other.Y - Y * other.X;

    public Vector2 Normalize()
    {
        var length = Length;
        // A vector shorter than 1e-12 comes back unchanged rather than being divided by almost
        // zero, so the result is not always of unit length; (3,4) gives (0.6,0.8).
        return length < 1e-12 ? this : new Vector2(X / length, Y / length);
    }

    /// <summary>逆时针旋转 angle 弧度。</summary>
    public Vector2 Rotate(double angle)
    {
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        return new Vector2(X * cos - Y * sin, X * sin + Y * cos);
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 v, double factor) => new(v.X * factor, v.Y * factor);
}
