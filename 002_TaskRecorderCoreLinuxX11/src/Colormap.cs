/*
 * Wraps a CULong, whose width follows the platform's C unsigned long, as its own value type.
 * Equality, hashing and text all defer to the wrapped value, and a raw CULong becomes a Colormap
 * only through the constructor or an explicit cast.
 */
using System;
using System.Runtime.InteropServices;

namespace TaskRecorder.Core.Linux.X11
{
    public readonly struct Colormap : IEquatable<Colormap>
    {
        public Colormap(CULong value)
        {
            Value = value;
        }
        public CULong Value { get; }
        public bool Equals(Colormap other)
        {
            return Value.Equals(other.Value);
        }
        public override bool Equals(object? obj)
        {
            // Null and any object that is not a boxed Colormap compare unequal.
            if (obj is Colormap w) return this.Equals(w);
            return false;
        }
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
        public override string ToString()
        {
            return Value.ToString();
        }
        public static bool operator ==(Colormap left, Colormap right)
        {
            return left.Equals(right);
        }
        public static bool operator !=(Colormap left, Colormap right)
        {
            // Defined through == so the two operators cannot disagree.
            return !(left == right);
        }
        public static explicit operator Colormap(CULong value)
        {
            return new(value);
        }
    }
}
