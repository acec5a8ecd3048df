using System;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>Opaque domain handle for a drawing style (surface, label or marker style).</summary>
    public readonly struct StyleHandle : IEquatable<StyleHandle>
    {
        public object Tag { get; }
        public bool IsNull => Tag == null;
        public StyleHandle(object tag) { Tag = tag; }
        public static StyleHandle Null => default;
        public bool Equals(StyleHandle other) => Equals(Tag, other.Tag);
        public override bool Equals(object? obj) => obj is StyleHandle h && Equals(h);
        public override int GetHashCode() => Tag?.GetHashCode() ?? 0;
    }
}
