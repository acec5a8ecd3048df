/*
 * Declares edge operations on lot lines: extending them to the shortest bound, splitting them at
 * crossing objects, flattening a curve, and reporting a length.
 */
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Wrappers;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common
{
    public interface IEdgeServices
    {
        List<ExtensionInfo> ExtendToShortest(List<GeometryWrapperBase> lotLines, List<ExtensionInfo> bounds);
        SplitInfo SplitAtCrossingObjects(List<GeometryWrapperBase> lotLines);
        void FlattenEdge(Curve curve);
        double GetLength();
    }
}
