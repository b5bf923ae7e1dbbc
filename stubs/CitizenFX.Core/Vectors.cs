// Stand-in for the CitizenFX game host: the vector types of its scripting API.
using System;

namespace CitizenFX.Core
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public override string ToString() => $"X:{X} Y:{Y}";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;
        public static readonly Vector3 Zero = new Vector3(0, 0, 0);
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        /// <summary>
        /// Read-only here; the CitizenFX indexer can also set a component.
        /// </summary>
        public float this[int i] => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(i));
        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        public float DistanceToSquared(Vector3 v) => (this - v).X * (this - v).X + (this - v).Y * (this - v).Y + (this - v).Z * (this - v).Z;
        public void Normalize() { float l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } }
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.X * f, a.Y * f, a.Z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => this == o;
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"X:{X} Y:{Y} Z:{Z}";
    }

    public struct Vector4
    {
        public float X, Y, Z, W;
        public static readonly Vector4 Zero = new Vector4(0, 0, 0, 0);
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static explicit operator Vector3(Vector4 v) => new Vector3(v.X, v.Y, v.Z);
        public override string ToString() => $"X:{X} Y:{Y} Z:{Z} W:{W}";
    }
}
