using System;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Mode for zone preparation and surface creation.
    /// </summary>
    public enum ZonePreparationMode
    {
        /// <summary>COGO Points only - no FeatureLines</summary>
        CogoPoints,
        /// <summary>FeatureLine breaklines (edge extension, perveyor, dissolved boundaries)</summary>
        FeatureLines
    }

    /// <summary>
    /// Corner of the polygon at which wall labels are attached.
    /// </summary>
    public enum WallAttachment
    {
        /// <summary>Bow / Tow / Mid / Type in the bottom-left corner of the polygon.</summary>
        BottomLeft = 0,
        /// <summary>Bow / Tow / Mid / Type in the bottom-right corner of the polygon.</summary>
        BottomRight = 1,
        /// <summary>Bow / Tow / Mid / Type in the top-left corner of the polygon.</summary>
        TopLeft = 2,
        /// <summary>Bow / Tow / Mid / Type in the top-right corner of the polygon.</summary>
        TopRight = 3
    }

    /// <summary>
    /// Per-block wall label composition. Mirrors the <see cref="LotLabelOptions"/> bitflags
    /// pattern (<c>[Flags]</c>, explicit powers of 2, <c>All</c> aggregated last).
    /// </summary>
    [Flags]
    public enum WallLabelTypes
    {
        /// <summary>No fragments.</summary>
        None                = 0,

        /// <summary>Retaining-wall bow label.</summary>
        RetainingBow        = 1 << 0,   // 0x001
        /// <summary>Retaining-wall tow label.</summary>
        RetainingTow        = 1 << 1,   // 0x002
        /// <summary>Retaining-wall mid label.</summary>
        RetainingMid        = 1 << 2,   // 0x004
        /// <summary>Retaining-wall type label.</summary>
        RetainingWallType   = 1 << 3,   // 0x008
        /// <summary>Stem-wall bow label.</summary>
        StemBow             = 1 << 4,   // 0x010
        /// <summary>Stem-wall tow label.</summary>
        StemTow             = 1 << 5,   // 0x020
        /// <summary>Stem-wall mid label.</summary>
        StemMid             = 1 << 6,   // 0x040
        /// <summary>Stem-wall type label.</summary>
        StemWallType        = 1 << 7,   // 0x080

        /// <summary>All four retainingN slots (bow / tow / mid / wallType).</summary>
        AllRetaining        = RetainingBow | RetainingTow | RetainingMid | RetainingWallType,   // 0x00F
        /// <summary>All four stemN slots (bow / tow / mid / wallType).</summary>
        AllStem             = StemBow |StemTow |StemMid |StemWallType,             // 0x0F0
        /// <summary>Every supported wall-label slot (8 total).</summary>
        All                 = AllRetaining | AllStem,                              // 0x0FF
    }
}
