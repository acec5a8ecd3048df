/*
 * Builds the TypedValue arrays used as AutoCAD selection filter criteria, returning a fresh array
 * on each call. Entries with group code 0 (the same value as DxfCode.Start) match an entity's type
 * name, and DxfCode.LayerName entries match its layer. DxfCode.Operator entries open and close
 * boolean groups such as "<or" … "or>", so each opening entry needs its closing partner later in
 * the same array, in nesting order.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace EVMENIX.Civil3D.Common
{
    internal class SelectionFilterTypedValues
    {

        /// <summary>
        /// Get the TypedValue array for filtering entities of type line, excluding specific layer names.
        /// </summary>
        public static TypedValue[] LineTypedValues()
        {
            // Matches LINE entities whose layer is neither of the two listed names. The comma
            // makes the layer value a list of names. The "<NOT" … "NOT>" pair negates only that
            // layer test, and the type test stays outside it.
            return new TypedValue[]
            {
                new TypedValue(0, "LINE"),
                new TypedValue((int)DxfCode.Operator, "<NOT"),
                new TypedValue((int)DxfCode.LayerName, "NORMAL_ESFERA,NORMAL_BARRA"),
                new TypedValue((int)DxfCode.Operator, "NOT>")
            };
        }


        /// <summary>
        /// Get the TypedValue structure for filtering entities of multiple types: polylines and curves.
        /// </summary>
        public static TypedValue[] CurvesTypedValues()
        {
            // A single OR group over type names, so any listed curve type, Civil 3D feature line
            // or parcel segment matches on any layer. Convert.ToInt32 yields the same codes as the
            // cast used in LineTypedValues.
            return new TypedValue[]
            {
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "<or"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "LWPOLYLINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE2D"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE3D"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "ARC"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "CIRCLE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "ELLIPSE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "SPLINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_FEATURE_LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_AUTO_FEATURE_LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_AUTO_CORRIDOR_FEATURE_LINE"),
                new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_PARCEL_SEGMENT"),
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "or>"),
            };
        }

        /// <summary>
        /// Uses the same type list as CurvesTypedValues plus INSERT and AECC_TIN_SURFACE. An entity
        /// matches only when its type is listed and its layer matches layerName. layerName is
        /// passed through unchanged, so a comma list or wildcard pattern in it is matched as such.
        /// </summary>
        public static TypedValue[] LayerTypedValues(string layerName)
        {
            // The OR group is nested inside the AND group. Moving the layer entry inside "<or" …
            // "or>" would make it just another alternative instead of a required condition.
            return new TypedValue[]
            {
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "<and"),
                    new TypedValue(Convert.ToInt32(DxfCode.Operator), "<or"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "LWPOLYLINE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE2D"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "POLYLINE3D"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "LINE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "ARC"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "CIRCLE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "ELLIPSE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "SPLINE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "INSERT"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_TIN_SURFACE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_FEATURE_LINE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_AUTO_FEATURE_LINE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_AUTO_CORRIDOR_FEATURE_LINE"),
                    new TypedValue(Convert.ToInt32(DxfCode.Start), "AECC_PARCEL_SEGMENT"),
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "or>"),
                new TypedValue(Convert.ToInt32(DxfCode.LayerName), layerName),
                new TypedValue(Convert.ToInt32(DxfCode.Operator), "and>")
            };
        }

    }
}
