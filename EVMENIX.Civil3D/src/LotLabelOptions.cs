/*
 * Bit flags choosing which fields a lot label shows, combinable with bitwise OR.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

[Flags]
public enum LotLabelOptions
{
    None = 0,
    ShowType = 1 << 1,
    ShowFinishedFloor = 1 << 2,
    ShowLotId = 1 << 3,
    ShowPad = 1 << 4,
    ShowWallPlaced = 1 << 5,
    /// <summary>
    /// This sums to 62 (2+4+8+16+32), since the named options start at bit 1 and value 1 has no
    /// name.
    /// </summary>
    All = ShowType | ShowFinishedFloor | ShowLotId | ShowPad | ShowWallPlaced,
}
