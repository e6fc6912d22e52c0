// Stand-in for the engine's fixed-point math, written from what src/ calls.
using System;
using System.Globalization;

namespace Photon.Deterministic;

/// <summary>Fixed point number: a long with 16 fraction bits.</summary>
public struct FP
{
    public long RawValue;

    public static readonly FP _0_01 = FromRaw(655);
    public static readonly FP _0_10 = FromRaw(6554);
    public static readonly FP _0_20 = FromRaw(13107);
    public static readonly FP _1 = 1;

    public static FP FromRaw(long raw) => new FP { RawValue = raw };
    internal static FP FromDouble(double d) => FromRaw((long)Math.Round(d * 65536));
    internal double AsDouble => RawValue / 65536.0;

    public static implicit operator FP(int value) => FromRaw((long)value << 16);
    public static FP operator +(FP a, FP b) => FromRaw(a.RawValue + b.RawValue);
    public static FP operator -(FP a, FP b) => FromRaw(a.RawValue - b.RawValue);
    public static FP operator -(FP a) => FromRaw(-a.RawValue);
    public static FP operator *(FP a, FP b) => FromRaw(a.RawValue * b.RawValue >> 16);
    public static FP operator /(FP a, FP b) => FromRaw((a.RawValue << 16) / b.RawValue);
    public static bool operator <(FP a, FP b) => a.RawValue < b.RawValue;
    public static bool operator >(FP a, FP b) => a.RawValue > b.RawValue;
    public static bool operator <=(FP a, FP b) => a.RawValue <= b.RawValue;
    public static bool operator >=(FP a, FP b) => a.RawValue >= b.RawValue;
    public static bool operator ==(FP a, FP b) => a.RawValue == b.RawValue;
    public static bool operator !=(FP a, FP b) => a.RawValue != b.RawValue;

    public override bool Equals(object obj) => obj is FP other && other.RawValue == RawValue;
    public override int GetHashCode() => RawValue.GetHashCode();
    public override string ToString() => AsDouble.ToString("0.###", CultureInfo.InvariantCulture);
}

public static class FPMath
{
    public static FP Min(FP a, FP b) => a < b ? a : b;
    public static FP Abs(FP a) => a < 0 ? -a : a;
    /// <summary>
    /// This stub computes the square root through double. The engine's FPMath keeps square roots in
    /// fixed point, so every machine gets the same bits.
    /// </summary>
    public static FP Sqrt(FP a) => FP.FromDouble(Math.Sqrt(Math.Max(0, a.AsDouble)));
    public static FP Clamp01(FP a) => a < 0 ? 0 : a > 1 ? 1 : a;
}

public struct FPVector3
{
    public FP X, Y, Z;

    public FPVector3(FP x, FP y, FP z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static FPVector3 Up => new FPVector3(0, 1, 0);
    public static FPVector3 Forward => new FPVector3(0, 0, 1);

    public FP Magnitude => FPMath.Sqrt(X * X + Y * Y + Z * Z);

    public static FP DistanceSquared(FPVector3 a, FPVector3 b)
    {
        var d = a - b;
        return d.X * d.X + d.Y * d.Y + d.Z * d.Z;
    }

    public static FPVector3 MoveTowards(FPVector3 current, FPVector3 target, FP maxDelta)
    {
        var delta = target - current;
        var distance = delta.Magnitude;
        return distance <= maxDelta || distance == 0 ? target : current + delta * (maxDelta / distance);
    }

    public static FPVector3 operator +(FPVector3 a, FPVector3 b) => new FPVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static FPVector3 operator -(FPVector3 a, FPVector3 b) => new FPVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static FPVector3 operator *(FPVector3 a, FP b) => new FPVector3(a.X * b, a.Y * b, a.Z * b);

    public override string ToString() => $"({X}, {Y}, {Z})";
}

public struct FPQuaternion
{
    public FP X, Y, Z, W;

    public FPQuaternion(FP x, FP y, FP z, FP w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public static FPQuaternion Identity => new FPQuaternion(0, 0, 0, 1);

    static FPQuaternion FromDoubles(double x, double y, double z, double w) =>
        new FPQuaternion(FP.FromDouble(x), FP.FromDouble(y), FP.FromDouble(z), FP.FromDouble(w));

    /// <summary>
    /// This stub builds rotations in double precision and rounds them to FP with FromDouble, and so
    /// do LookRotation and RotateTowards. The engine's quaternion math stays in fixed point.
    /// </summary>
    static FPQuaternion AxisAngle(double x, double y, double z, FP degrees)
    {
        var half = degrees.AsDouble * Math.PI / 360;
        return FromDoubles(x * Math.Sin(half), y * Math.Sin(half), z * Math.Sin(half), Math.Cos(half));
    }

    /// <summary>Degrees, applied about Z, then X, then Y.</summary>
    public static FPQuaternion Euler(FP x, FP y, FP z) =>
        AxisAngle(0, 1, 0, y) * AxisAngle(1, 0, 0, x) * AxisAngle(0, 0, 1, z);

    /// <summary>Turns the forward axis onto <paramref name="forward"/>; up is taken as world up.</summary>
    public static FPQuaternion LookRotation(FPVector3 forward, FPVector3 up)
    {
        double x = forward.X.AsDouble, y = forward.Y.AsDouble, z = forward.Z.AsDouble;
        var pitch = -Math.Atan2(y, Math.Sqrt(x * x + z * z)) * 180 / Math.PI;
        var yaw = Math.Atan2(x, z) * 180 / Math.PI;
        return Euler(FP.FromDouble(pitch), FP.FromDouble(yaw), 0);
    }

    /// <summary>Turns by at most <paramref name="maxDegrees"/> along the shortest arc (spherical interpolation).</summary>
    public static FPQuaternion RotateTowards(FPQuaternion from, FPQuaternion to, FP maxDegrees)
    {
        double[] p = { from.X.AsDouble, from.Y.AsDouble, from.Z.AsDouble, from.W.AsDouble };
        double[] q = { to.X.AsDouble, to.Y.AsDouble, to.Z.AsDouble, to.W.AsDouble };
        var dot = p[0] * q[0] + p[1] * q[1] + p[2] * q[2] + p[3] * q[3];
        var theta = Math.Acos(Math.Min(1, Math.Abs(dot)));
        var t = maxDegrees.AsDouble * Math.PI / 360 / theta;
        if (t >= 1)
        {
            return to;
        }

        var a = Math.Sin((1 - t) * theta) / Math.Sin(theta);
        var b = Math.Sign(dot) * Math.Sin(t * theta) / Math.Sin(theta);
        return FromDoubles(a * p[0] + b * q[0], a * p[1] + b * q[1], a * p[2] + b * q[2], a * p[3] + b * q[3]);
    }

    public static FPQuaternion operator *(FPQuaternion a, FPQuaternion b) => new FPQuaternion(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    public static FPVector3 operator *(FPQuaternion q, FPVector3 v)
    {
        // v + 2w (q x v) + 2 q x (q x v)
        var u = new FPVector3(q.X, q.Y, q.Z);
        var t = Cross(u, v) * 2;
        return v + t * q.W + Cross(u, t);
    }

    static FPVector3 Cross(FPVector3 a, FPVector3 b) =>
        new FPVector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
