/*
 * Wraps any object as a surface handle whose equality and hash follow the wrapped object; the
 * default value, with a null tag, means no surface.
 */
using System;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>Opaque domain handle for a surface created by the surface gateway.</summary>
    public readonly struct SurfaceHandle : IEquatable<SurfaceHandle>
    {
        public object Tag { get; }
        public bool IsNull => Tag == null;
        public SurfaceHandle(object tag) { Tag = tag; }
        public static SurfaceHandle Null => default;
        /// <summary>
        /// Compares tags with the static object.Equals, so two null-tag handles are equal.
        /// </summary>
        public bool Equals(SurfaceHandle other) => Equals(Tag, other.Tag);
        public override bool Equals(object? obj) => obj is SurfaceHandle h && Equals(h);
        public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
    }
}
