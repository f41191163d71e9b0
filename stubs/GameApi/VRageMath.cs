// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Vector, matrix, quaternion and volume math written for this stand-in (row vectors: v' = v * M).
namespace VRageMath;

public enum ContainmentType { Disjoint, Contains, Intersects }

public struct Vector2
{
    public float X, Y;
    public Vector2(float v) { X = Y = v; }
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 One => new(1);
    public static Vector2 UnitX => new(1, 0);
    public static Vector2 UnitY => new(0, 1);
    public float Length() => (float)Math.Sqrt(X * X + Y * Y);
    public static Vector2 Min(Vector2 a, Vector2 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));
    public static Vector2 Max(Vector2 a, Vector2 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
}

public struct Vector2I
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
}

public struct Vector3
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static Vector3 Zero => default;
    public float Length() => (float)Math.Sqrt(LengthSquared());
    public float LengthSquared() => X * X + Y * Y + Z * Z;
    public static implicit operator Vector3D(Vector3 v) => new(v.X, v.Y, v.Z);
}

public struct Vector3D : IEquatable<Vector3D>
{
    public double X, Y, Z;
    public Vector3D(double v) { X = Y = Z = v; }
    public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Vector3D Zero => default;
    public static Vector3D One => new(1);
    public static Vector3D Up => new(0, 1, 0);
    public static Vector3D Down => new(0, -1, 0);
    public static Vector3D Right => new(1, 0, 0);
    public static Vector3D Left => new(-1, 0, 0);
    public static Vector3D Forward => new(0, 0, -1);
    public static Vector3D Backward => new(0, 0, 1);
    public double Length() => Math.Sqrt(LengthSquared());
    public double LengthSquared() => X * X + Y * Y + Z * Z;
    public bool IsValid() => !(double.IsNaN(X) || double.IsNaN(Y) || double.IsNaN(Z) || double.IsInfinity(X) || double.IsInfinity(Y) || double.IsInfinity(Z));
    public double Normalize() { double l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return l; }
    public double Dot(Vector3D v) => Dot(this, v);
    public static Vector3D Normalize(Vector3D v) { v.Normalize(); return v; }
    public static double Dot(Vector3D a, Vector3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3D Cross(Vector3D a, Vector3D b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static double Distance(Vector3D a, Vector3D b) => (a - b).Length();
    public static double DistanceSquared(Vector3D a, Vector3D b) => (a - b).LengthSquared();
    public static Vector3D Min(Vector3D a, Vector3D b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    public static Vector3D Max(Vector3D a, Vector3D b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    public static Vector3D Clamp(Vector3D v, Vector3D min, Vector3D max) => Min(Max(v, min), max);
    public static Vector3D Lerp(Vector3D a, Vector3D b, double t) => a + (b - a) * t;
    public static Vector3D CalculatePerpendicularVector(Vector3D v)
    {
        var axis = Math.Abs(v.Y) < Math.Abs(v.X) && Math.Abs(v.Y) < Math.Abs(v.Z) ? Up : Math.Abs(v.X) < Math.Abs(v.Z) ? Right : Backward;
        return Normalize(Cross(v, axis));
    }
    public static Vector3D Transform(Vector3D v, MatrixD m) => new(
        v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
        v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
        v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43);
    public static Vector3D Transform(Vector3D v, QuaternionD q) => TransformNormal(v, MatrixD.CreateFromQuaternion(q));
    public static Vector3D TransformNormal(Vector3D v, MatrixD m) => new(
        v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
        v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
        v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);
    public static Vector3D operator +(Vector3D a, Vector3D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3D operator -(Vector3D a, Vector3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3D operator -(Vector3D a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3D operator *(Vector3D a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3D operator *(double s, Vector3D a) => a * s;
    public static Vector3D operator /(Vector3D a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(Vector3D a, Vector3D b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3D a, Vector3D b) => !(a == b);
    public static explicit operator Vector3(Vector3D v) => new((float)v.X, (float)v.Y, (float)v.Z);
    public bool Equals(Vector3D o) => this == o;
    public override bool Equals(object? o) => o is Vector3D v && this == v;
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
}

public struct Vector3I : IEquatable<Vector3I>
{
    public int X, Y, Z;
    public Vector3I(int v) { X = Y = Z = v; }
    public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
    public static Vector3I Zero => default;
    public static Vector3I One => new(1);
    public static Vector3I Floor(Vector3D v) => new((int)Math.Floor(v.X), (int)Math.Floor(v.Y), (int)Math.Floor(v.Z));
    public static Vector3I Min(Vector3I a, Vector3I b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    public static Vector3I Max(Vector3I a, Vector3I b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    public static Vector3I operator +(Vector3I a, Vector3I b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3I operator -(Vector3I a, Vector3I b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3D operator *(Vector3I a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3I operator >>(Vector3I a, int s) => new(a.X >> s, a.Y >> s, a.Z >> s);
    public static bool operator ==(Vector3I a, Vector3I b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3I a, Vector3I b) => !(a == b);
    public static implicit operator Vector3D(Vector3I v) => new(v.X, v.Y, v.Z);
    public bool Equals(Vector3I o) => this == o;
    public override bool Equals(object? o) => o is Vector3I v && this == v;
    public override int GetHashCode() => (X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791);
    public override string ToString() => $"[X:{X}, Y:{Y}, Z:{Z}]";
}

/// <summary>
/// This stub's Vector4 has no X, Y, Z or W fields and offers only Zero, unlike VRageMath's Vector4,
/// which carries all four components and the usual arithmetic on them.
/// </summary>
public struct Vector4
{
    public static Vector4 Zero => default;
}

public struct Vector4D
{
    public double X, Y, Z, W;
    public Vector4D(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
    public Vector4D(Vector3D v, double w) : this(v.X, v.Y, v.Z, w) { }
    public static Vector4D Transform(Vector4D v, MatrixD m) => new(
        v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + v.W * m.M41,
        v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + v.W * m.M42,
        v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + v.W * m.M43,
        v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + v.W * m.M44);
}

public struct Matrix
{
    public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;
    public static Matrix CreatePerspectiveFieldOfView(float fov, float aspect, float near, float far)
    {
        float y = 1f / (float)Math.Tan(fov * .5f);
        return new Matrix { M11 = y / aspect, M22 = y, M33 = far / (near - far), M34 = -1, M43 = near * far / (near - far) };
    }
    public static implicit operator MatrixD(Matrix m) => new()
    {
        M11 = m.M11, M12 = m.M12, M13 = m.M13, M14 = m.M14, M21 = m.M21, M22 = m.M22, M23 = m.M23, M24 = m.M24,
        M31 = m.M31, M32 = m.M32, M33 = m.M33, M34 = m.M34, M41 = m.M41, M42 = m.M42, M43 = m.M43, M44 = m.M44
    };
}

public struct MatrixD
{
    public double M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;
    public static MatrixD Identity => new() { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };
    public Vector3D Right { get => new(M11, M12, M13); set { M11 = value.X; M12 = value.Y; M13 = value.Z; } }
    public Vector3D Left => -Right;
    public Vector3D Up { get => new(M21, M22, M23); set { M21 = value.X; M22 = value.Y; M23 = value.Z; } }
    public Vector3D Down => -Up;
    public Vector3D Backward { get => new(M31, M32, M33); set { M31 = value.X; M32 = value.Y; M33 = value.Z; } }
    public Vector3D Forward => -Backward;
    public Vector3D Translation { get => new(M41, M42, M43); set { M41 = value.X; M42 = value.Y; M43 = value.Z; } }
    double this[int r, int c]
    {
        get => r switch
        {
            0 => c switch { 0 => M11, 1 => M12, 2 => M13, _ => M14 },
            1 => c switch { 0 => M21, 1 => M22, 2 => M23, _ => M24 },
            2 => c switch { 0 => M31, 1 => M32, 2 => M33, _ => M34 },
            _ => c switch { 0 => M41, 1 => M42, 2 => M43, _ => M44 }
        };
        set
        {
            switch (r * 4 + c)
            {
                case 0: M11 = value; break; case 1: M12 = value; break; case 2: M13 = value; break; case 3: M14 = value; break;
                case 4: M21 = value; break; case 5: M22 = value; break; case 6: M23 = value; break; case 7: M24 = value; break;
                case 8: M31 = value; break; case 9: M32 = value; break; case 10: M33 = value; break; case 11: M34 = value; break;
                case 12: M41 = value; break; case 13: M42 = value; break; case 14: M43 = value; break; default: M44 = value; break;
            }
        }
    }
    public static MatrixD CreateWorld(Vector3D position, Vector3D forward, Vector3D up)
    {
        var back = Vector3D.Normalize(-forward);
        var right = Vector3D.Normalize(Vector3D.Cross(up, back));
        var m = Identity;
        m.Right = right; m.Up = Vector3D.Cross(back, right); m.Backward = back; m.Translation = position;
        return m;
    }
    public static MatrixD CreateFromQuaternion(QuaternionD q)
    {
        double xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z, xy = q.X * q.Y, zw = q.Z * q.W, zx = q.Z * q.X, yw = q.Y * q.W, yz = q.Y * q.Z, xw = q.X * q.W;
        return new MatrixD
        {
            M11 = 1 - 2 * (yy + zz), M12 = 2 * (xy + zw), M13 = 2 * (zx - yw),
            M21 = 2 * (xy - zw), M22 = 1 - 2 * (zz + xx), M23 = 2 * (yz + xw),
            M31 = 2 * (zx + yw), M32 = 2 * (yz - xw), M33 = 1 - 2 * (yy + xx), M44 = 1
        };
    }
    public static MatrixD Transpose(MatrixD m)
    {
        var t = new MatrixD();
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[c, r] = m[r, c];
        return t;
    }
    public static MatrixD Invert(MatrixD m)
    {
        var a = new double[4, 8];
        for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = m[r, c]; a[r, r + 4] = 1; }
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
            if (a[p, c] == 0) return new MatrixD { M11 = double.NaN };
            for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
            double d = a[c, c];
            for (int k = 0; k < 8; k++) a[c, k] /= d;
            for (int r = 0; r < 4; r++)
                if (r != c) { double f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
        }
        var result = new MatrixD();
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) result[r, c] = a[r, c + 4];
        return result;
    }
    public static MatrixD operator *(MatrixD a, MatrixD b)
    {
        var m = new MatrixD();
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return m;
    }
}

public struct QuaternionD
{
    public double X, Y, Z, W;
    public QuaternionD(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
    public void Normalize() { double l = Math.Sqrt(X * X + Y * Y + Z * Z + W * W); if (l > 0) { X /= l; Y /= l; Z /= l; W /= l; } }
    public static QuaternionD CreateFromRotationMatrix(MatrixD m)
    {
        double t = m.M11 + m.M22 + m.M33;
        QuaternionD q;
        if (t > 0) { double s = Math.Sqrt(t + 1) * 2; q = new((m.M23 - m.M32) / s, (m.M31 - m.M13) / s, (m.M12 - m.M21) / s, s / 4); }
        else if (m.M11 >= m.M22 && m.M11 >= m.M33) { double s = Math.Sqrt(1 + m.M11 - m.M22 - m.M33) * 2; q = new(s / 4, (m.M12 + m.M21) / s, (m.M13 + m.M31) / s, (m.M23 - m.M32) / s); }
        else if (m.M22 > m.M33) { double s = Math.Sqrt(1 + m.M22 - m.M11 - m.M33) * 2; q = new((m.M21 + m.M12) / s, s / 4, (m.M32 + m.M23) / s, (m.M31 - m.M13) / s); }
        else { double s = Math.Sqrt(1 + m.M33 - m.M11 - m.M22) * 2; q = new((m.M31 + m.M13) / s, (m.M32 + m.M23) / s, s / 4, (m.M12 - m.M21) / s); }
        q.Normalize();
        return q;
    }
    public static QuaternionD CreateFromTwoVectors(Vector3D from, Vector3D to)
    {
        from = Vector3D.Normalize(from); to = Vector3D.Normalize(to);
        double d = Vector3D.Dot(from, to);
        if (d < -0.999999)
        {
            var axis = Vector3D.CalculatePerpendicularVector(from);
            return new QuaternionD(axis.X, axis.Y, axis.Z, 0);
        }
        var c = Vector3D.Cross(from, to);
        var q = new QuaternionD(c.X, c.Y, c.Z, 1 + d);
        q.Normalize();
        return q;
    }
    public static QuaternionD Slerp(QuaternionD a, QuaternionD b, double t)
    {
        double d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W, sign = 1;
        if (d < 0) { d = -d; sign = -1; }
        double wa = 1 - t, wb = t;
        if (d < 0.999999) { double th = Math.Acos(d), s = Math.Sin(th); wa = Math.Sin((1 - t) * th) / s; wb = Math.Sin(t * th) / s; }
        wb *= sign;
        var q = new QuaternionD(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
        q.Normalize();
        return q;
    }
}

public struct BoundingBox
{
    public Vector3 Min, Max;
    public BoundingBox(Vector3 min, Vector3 max) { Min = min; Max = max; }
    public Vector3 Center => new((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
    public Vector3 HalfExtents => new((Max.X - Min.X) / 2, (Max.Y - Min.Y) / 2, (Max.Z - Min.Z) / 2);
}

public struct BoundingBoxD
{
    public Vector3D Min, Max;
    public BoundingBoxD(Vector3D min, Vector3D max) { Min = min; Max = max; }
    public Vector3D Center => (Min + Max) / 2;
    public Vector3D HalfExtents => (Max - Min) / 2;
    public static BoundingBoxD CreateInvalid() => new(new Vector3D(double.MaxValue), new Vector3D(double.MinValue));
    public BoundingBoxD Include(Vector3D p) { Min = Vector3D.Min(Min, p); Max = Vector3D.Max(Max, p); return this; }
    public BoundingBoxD Include(BoundingBoxD b) { Min = Vector3D.Min(Min, b.Min); Max = Vector3D.Max(Max, b.Max); return this; }
    public void Inflate(double d) { Min -= new Vector3D(d); Max += new Vector3D(d); }
    public double DistanceSquared(Vector3D p) => Vector3D.DistanceSquared(Vector3D.Clamp(p, Min, Max), p);
    public ContainmentType Contains(Vector3D p) =>
        p.X < Min.X || p.Y < Min.Y || p.Z < Min.Z || p.X > Max.X || p.Y > Max.Y || p.Z > Max.Z ? ContainmentType.Disjoint : ContainmentType.Contains;
    public bool Intersects(BoundingBoxD b) => Min.X <= b.Max.X && Max.X >= b.Min.X && Min.Y <= b.Max.Y && Max.Y >= b.Min.Y && Min.Z <= b.Max.Z && Max.Z >= b.Min.Z;
    public bool Intersects(BoundingSphereD s) => DistanceSquared(s.Center) <= s.Radius * s.Radius;
    public BoundingBoxD TransformFast(MatrixD m)
    {
        var result = CreateInvalid();
        for (int i = 0; i < 8; i++)
            result.Include(Vector3D.Transform(new Vector3D((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z), m));
        return result;
    }
}

public struct BoundingSphereD
{
    public Vector3D Center;
    public double Radius;
    public BoundingSphereD(Vector3D center, double radius) { Center = center; Radius = radius; }
    public bool Intersects(BoundingSphereD s) => Vector3D.DistanceSquared(Center, s.Center) <= (Radius + s.Radius) * (Radius + s.Radius);
    public bool Intersects(BoundingBoxD b) => b.Intersects(this);
}

public struct MyOrientedBoundingBoxD
{
    public Vector3D Center, HalfExtent;
    QuaternionD orientation;
    public MyOrientedBoundingBoxD(BoundingBoxD box, MatrixD matrix)
    {
        Center = Vector3D.Transform(box.Center, matrix);
        HalfExtent = box.HalfExtents;
        orientation = QuaternionD.CreateFromRotationMatrix(matrix);
    }
    Vector3D[] Axes()
    {
        var m = MatrixD.CreateFromQuaternion(orientation);
        return new[] { m.Right, m.Up, m.Backward };
    }
    public bool Intersects(ref BoundingBoxD box)
    {
        var other = new MyOrientedBoundingBoxD { Center = box.Center, HalfExtent = box.HalfExtents, orientation = new QuaternionD(0, 0, 0, 1) };
        return Intersects(ref other);
    }
    public bool Intersects(ref MyOrientedBoundingBoxD other)
    {
        var a = Axes();
        var b = other.Axes();
        var d = other.Center - Center;
        var tests = new List<Vector3D>(a);
        tests.AddRange(b);
        foreach (var x in a) foreach (var y in b) { var c = Vector3D.Cross(x, y); if (c.LengthSquared() > 1e-12) tests.Add(Vector3D.Normalize(c)); }
        foreach (var axis in tests)
        {
            double ra = Math.Abs(HalfExtent.X * Vector3D.Dot(a[0], axis)) + Math.Abs(HalfExtent.Y * Vector3D.Dot(a[1], axis)) + Math.Abs(HalfExtent.Z * Vector3D.Dot(a[2], axis));
            double rb = Math.Abs(other.HalfExtent.X * Vector3D.Dot(b[0], axis)) + Math.Abs(other.HalfExtent.Y * Vector3D.Dot(b[1], axis)) + Math.Abs(other.HalfExtent.Z * Vector3D.Dot(b[2], axis));
            if (Math.Abs(Vector3D.Dot(d, axis)) > ra + rb) return false;
        }
        return true;
    }
}

public struct Color
{
    public byte R, G, B, A;
    /// <summary>
    /// Each channel is cast straight to byte here, so a value outside 0 to 255 wraps: 300 becomes
    /// 44 and -1 becomes 255. VRageMath's Color, like the XNA colour it follows, clamps such values
    /// instead, giving 255 and 0.
    /// </summary>
    public Color(int r, int g, int b, int a = 255) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
    public static Color Black => new(0, 0, 0);
    public static Color White => new(255, 255, 255);
    public static Color Red => new(255, 0, 0);
    public static Color Orange => new(255, 165, 0);
    public static Color Silver => new(192, 192, 192);
    public static Color Turquoise => new(64, 224, 208);
    public static Color DodgerBlue => new(30, 144, 255);
    public static Color LightGreen => new(144, 238, 144);
    public static Color LimeGreen => new(50, 205, 50);
    public static Color LightSteelBlue => new(176, 196, 222);
}

public struct RectangleF
{
    public float X, Y, Width, Height;
    public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
}

public struct MyViewport
{
    public float OffsetX, OffsetY, Width, Height;
    public MyViewport(float width, float height) { OffsetX = OffsetY = 0; Width = width; Height = height; }
}

public struct MyBlockOrientation
{
    public Base6Directions.Direction Forward, Up;
    public MyBlockOrientation(Base6Directions.Direction forward, Base6Directions.Direction up) { Forward = forward; Up = up; }
    public void GetMatrix(out Matrix result)
    {
        var f = Base6Directions.GetVector(Forward);
        var u = Base6Directions.GetVector(Up);
        var r = Vector3D.Cross(f, u);
        result = new Matrix { M11 = (float)r.X, M12 = (float)r.Y, M13 = (float)r.Z, M21 = (float)u.X, M22 = (float)u.Y, M23 = (float)u.Z, M31 = (float)-f.X, M32 = (float)-f.Y, M33 = (float)-f.Z, M44 = 1 };
    }
}

public static class Base6Directions
{
    public enum Direction : byte { Forward, Backward, Left, Right, Up, Down }
    public static Vector3D GetVector(Direction d) => d switch
    {
        Direction.Forward => Vector3D.Forward, Direction.Backward => Vector3D.Backward, Direction.Left => Vector3D.Left,
        Direction.Right => Vector3D.Right, Direction.Up => Vector3D.Up, _ => Vector3D.Down
    };
}
