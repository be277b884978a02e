// Stand-in for the game's deterministic fixed-point math library (BoplFixedMath), written from the plug-in's calls.
using System;

namespace BoplFixedMath
{
    public struct Fix : IEquatable<Fix>, IComparable<Fix>
    {
        public const int FractionBits = 32;
        public long RawValue;

        public static readonly Fix Zero = FromRaw(0);
        public static readonly Fix One = FromRaw(1L << FractionBits);
        public static readonly Fix Pi = FromRaw(13493037705L);
        public static readonly Fix PiHalf = FromRaw(6746518852L);
        public static readonly Fix TwoPi = FromRaw(26986075409L);
        public static readonly Fix MaxValue = FromRaw(long.MaxValue);
        public static readonly Fix MinValue = FromRaw(long.MinValue);

        public Fix(double value) { RawValue = (long)Math.Round(value * 4294967296.0); }

        public static Fix FromRaw(long raw) { Fix f; f.RawValue = raw; return f; }

        public static explicit operator Fix(int v) => FromRaw((long)v << FractionBits);
        public static explicit operator Fix(long v) => FromRaw(v << FractionBits);
        public static explicit operator Fix(float v) => new Fix((double)v);
        public static explicit operator Fix(double v) => new Fix(v);
        public static explicit operator int(Fix f) => (int)(f.RawValue >> FractionBits);
        public static explicit operator long(Fix f) => f.RawValue >> FractionBits;
        public static implicit operator float(Fix f) => (float)(f.RawValue / 4294967296.0);
        public static explicit operator double(Fix f) => f.RawValue / 4294967296.0;

        public static Fix operator +(Fix a, Fix b) => FromRaw(a.RawValue + b.RawValue);
        public static Fix operator -(Fix a, Fix b) => FromRaw(a.RawValue - b.RawValue);
        public static Fix operator -(Fix a) => FromRaw(-a.RawValue);
        public static Fix operator +(Fix a) => a;
        public static Fix operator *(Fix a, Fix b) => FromRaw((long)(((Int128)a.RawValue * b.RawValue) >> FractionBits));
        public static Fix operator /(Fix a, Fix b)
        {
            if (b.RawValue == 0) throw new DivideByZeroException();
            return FromRaw((long)(((Int128)a.RawValue << FractionBits) / b.RawValue));
        }
        public static Fix operator %(Fix a, Fix b) => FromRaw(a.RawValue % b.RawValue);
        public static Fix operator *(Fix a, int b) => FromRaw(a.RawValue * b);
        public static Fix operator *(int a, Fix b) => FromRaw(a * b.RawValue);
        public static Fix operator /(Fix a, int b) => FromRaw(a.RawValue / b);

        public static bool operator ==(Fix a, Fix b) => a.RawValue == b.RawValue;
        public static bool operator !=(Fix a, Fix b) => a.RawValue != b.RawValue;
        public static bool operator <(Fix a, Fix b) => a.RawValue < b.RawValue;
        public static bool operator >(Fix a, Fix b) => a.RawValue > b.RawValue;
        public static bool operator <=(Fix a, Fix b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Fix a, Fix b) => a.RawValue >= b.RawValue;

        public bool Equals(Fix other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is Fix f && f.RawValue == RawValue;
        public override int GetHashCode() => RawValue.GetHashCode();
        public int CompareTo(Fix other) => RawValue.CompareTo(other.RawValue);
        public override string ToString() => ((double)this).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

        public static Fix Abs(Fix a) => a.RawValue < 0 ? -a : a;
        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Max(Fix a, Fix b) => a > b ? a : b;
        public static Fix Clamp(Fix v, Fix min, Fix max) => v < min ? min : (v > max ? max : v);
        public static Fix Clamp01(Fix v) => Clamp(v, Zero, One);
        public static Fix Lerp(Fix a, Fix b, Fix t) => a + (b - a) * t;
        public static Fix Sign(Fix a) => a.RawValue > 0 ? One : (a.RawValue < 0 ? -One : Zero);
        public static Fix Floor(Fix a) => FromRaw(a.RawValue & ~((1L << FractionBits) - 1));

        public static Fix Sqrt(Fix a)
        {
            if (a.RawValue <= 0) return Zero;
            UInt128 n = (UInt128)(ulong)a.RawValue << FractionBits;
            UInt128 x = (UInt128)1 << ((128 - (int)UInt128.LeadingZeroCount(n)) / 2 + 1);
            while (true)
            {
                UInt128 y = (x + n / x) >> 1;
                if (y >= x) return FromRaw((long)(ulong)x);
                x = y;
            }
        }

        public static Fix Sin(Fix a) => Cos(a - PiHalf);

        public static Fix Cos(Fix a)
        {
            long r = a.RawValue % TwoPi.RawValue;
            if (r < 0) r += TwoPi.RawValue;
            Fix x = FromRaw(r);
            if (x > Pi) x = TwoPi - x;
            Fix sign = One;
            if (x > PiHalf) { x = Pi - x; sign = -One; }
            Fix x2 = x * x, term = One, sum = One;
            for (int i = 1; i <= 10; i++)
            {
                term = -term * x2 / (Fix)((2 * i - 1) * (2 * i));
                sum += term;
            }
            return sum * sign;
        }
    }

    public struct Vec2 : IEquatable<Vec2>
    {
        public Fix x;
        public Fix y;

        public static readonly Vec2 zero = new Vec2(Fix.Zero, Fix.Zero);
        public static readonly Vec2 one = new Vec2(Fix.One, Fix.One);
        public static readonly Vec2 up = new Vec2(Fix.Zero, Fix.One);
        public static readonly Vec2 down = new Vec2(Fix.Zero, -Fix.One);
        public static readonly Vec2 left = new Vec2(-Fix.One, Fix.Zero);
        public static readonly Vec2 right = new Vec2(Fix.One, Fix.Zero);

        public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
        public static Vec2 operator *(Vec2 a, Fix s) => new Vec2(a.x * s, a.y * s);
        public static Vec2 operator *(Fix s, Vec2 a) => new Vec2(a.x * s, a.y * s);
        public static Vec2 operator /(Vec2 a, Fix s) => new Vec2(a.x / s, a.y / s);
        public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

        public static explicit operator Vec2(UnityEngine.Vector3 v) => new Vec2((Fix)v.x, (Fix)v.y);
        public static explicit operator Vec2(UnityEngine.Vector2 v) => new Vec2((Fix)v.x, (Fix)v.y);

        public bool Equals(Vec2 other) => this == other;
        public override bool Equals(object obj) => obj is Vec2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => "(" + x + ", " + y + ")";

        public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
        public static Fix SqrMagnitude(Vec2 a) => Dot(a, a);
        public static Fix Magnitude(Vec2 a) => Fix.Sqrt(SqrMagnitude(a));
        public static Fix Distance(Vec2 a, Vec2 b) => Magnitude(a - b);
        public static Vec2 Lerp(Vec2 a, Vec2 b, Fix t) => a + (b - a) * t;
        public static Vec2 NormalizedSafe(Vec2 a)
        {
            Fix m = Magnitude(a);
            return m == Fix.Zero ? zero : a / m;
        }
    }
}
