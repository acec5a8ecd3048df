using System;
using System.Globalization;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// The rules of wall drawing and wall labels, free of any CAD call: which walls and which
    /// bottom/top/mid labels the requested <see cref="WallLabelTypes"/> allow, how a vertex is
    /// classified, where its label goes and what it says. A wall type naming "stem" is a stem wall;
    /// every other wall is a retaining wall.
    /// </summary>
    public class WallLabelDomain
    {
        private const double ElevationTolerance = 0.001;
        private const double LabelOffset = 2.0;

        public bool IsStemWall(string? wallType)
        {
            return wallType != null && wallType.IndexOf("stem", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A wall is drawn when any label slot of its family is requested.
        /// </summary>
        public bool ShouldRenderWall(string? wallType, WallLabelTypes labelTypes)
        {
            WallLabelTypes family = IsStemWall(wallType) ? WallLabelTypes.AllStem : WallLabelTypes.AllRetaining;
            return (labelTypes & family) != WallLabelTypes.None;
        }

        public bool ShouldRenderBow(string? wallType, WallLabelTypes labelTypes)
        {
            return Has(labelTypes, IsStemWall(wallType) ? WallLabelTypes.StemBow : WallLabelTypes.RetainingBow);
        }

        public bool ShouldRenderTow(string? wallType, WallLabelTypes labelTypes)
        {
            return Has(labelTypes, IsStemWall(wallType) ? WallLabelTypes.StemTow : WallLabelTypes.RetainingTow);
        }

        public bool ShouldRenderMid(string? wallType, WallLabelTypes labelTypes)
        {
            return Has(labelTypes, IsStemWall(wallType) ? WallLabelTypes.StemMid : WallLabelTypes.RetainingMid);
        }

        /// <summary>
        /// "BOW" at the bottom-of-wall elevation, "TOW" at the top-of-wall elevation (within 0.001),
        /// "MID" anywhere else.
        /// </summary>
        public string GetPointClassification(double z, double bow, double tow)
        {
            if (Math.Abs(z - bow) <= ElevationTolerance)
            {
                return "BOW";
            }

            if (Math.Abs(z - tow) <= ElevationTolerance)
            {
                return "TOW";
            }

            return "MID";
        }

        /// <summary>
        /// ACI colour of the wall outline: magenta for stem walls, red for retaining walls.
        /// </summary>
        public short GetWallColorIndex(string? wallType) => IsStemWall(wallType) ? (short)6 : (short)1;

        /// <summary>
        /// ACI colour of the labels: blue for stem walls, yellow for retaining walls.
        /// </summary>
        public short GetLabelColorIndex(string? wallType) => IsStemWall(wallType) ? (short)5 : (short)2;

        /// <summary>
        /// Label offsets for the 0..3 labels stacked on one plan position: up-right, up-left,
        /// down-left, down-right.
        /// </summary>
        public (double X, double Y) GetOffset(int index)
        {
            switch (((index % 4) + 4) % 4)
            {
                case 0: return (LabelOffset, LabelOffset);
                case 1: return (-LabelOffset, LabelOffset);
                case 2: return (-LabelOffset, -LabelOffset);
                default: return (LabelOffset, -LabelOffset);
            }
        }

        /// <summary>
        /// The label corner that faces the vertex for the matching offset.
        /// </summary>
        public WallAttachment GetAttachment(int index)
        {
            switch (((index % 4) + 4) % 4)
            {
                case 0: return WallAttachment.BottomLeft;
                case 1: return WallAttachment.BottomRight;
                case 2: return WallAttachment.TopRight;
                default: return WallAttachment.TopLeft;
            }
        }

        /// <summary>
        /// Example: "TOW 105.50" with a second line "Retaining Wall" when the wall-type slot of the
        /// family is requested.
        /// </summary>
        public string BuildLabelText(string classification, double elevation, string? wallType, WallLabelTypes labelTypes)
        {
            string text = $"{classification} {elevation.ToString("0.00", CultureInfo.InvariantCulture)}";
            WallLabelTypes typeSlot = IsStemWall(wallType) ? WallLabelTypes.StemWallType : WallLabelTypes.RetainingWallType;
            if (Has(labelTypes, typeSlot))
            {
                string typeName = string.IsNullOrWhiteSpace(wallType)
                    ? (IsStemWall(wallType) ? "Stem Wall" : "Retaining Wall")
                    : wallType!;
                text += "\n" + typeName;
            }

            return text;
        }

        private static bool Has(WallLabelTypes labelTypes, WallLabelTypes slot) => (labelTypes & slot) == slot;
    }
}
