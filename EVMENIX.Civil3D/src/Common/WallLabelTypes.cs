/*
 * Bit flags choosing which wall labels to produce. Each of the retaining and stem groups has four
 * single-bit values, plus masks for each group and for both. Values are combined with bitwise OR
 * and tested with AND or HasFlag.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace EVMENIX.Civil3D.Common
{
    [Flags]
    public enum WallLabelTypes
    {
        None = 0,

        // Retaining
        RetainingBow = 1 << 0,  // 1
        RetainingTow = 1 << 1,  // 2
        RetainingMid = 1 << 2,  // 4
        RetainingWallType = 1 << 3,  // 8

        // Stem
        StemBow = 1 << 4,  // 16
        StemTow = 1 << 5,  // 32
        StemMid = 1 << 6,  // 64
        StemWallType = 1 << 7,  // 128

        // Grouped masks
        AllRetaining = RetainingBow | RetainingTow | RetainingMid | RetainingWallType,
        /// <summary>
        /// The stem bits are the upper four, so AllStem is 240 (16+32+64+128) and AllRetaining is
        /// 15.
        /// </summary>
        AllStem = StemBow | StemTow | StemMid | StemWallType,
        All = AllRetaining | AllStem,   // 255
    }
}
