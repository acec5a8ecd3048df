using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Types;

namespace EVMENIX.Civil3D.Common.Handlers;

/// <summary>
/// Event arguments for label deleted event
/// </summary>
public class LabelDeletedEventArgs : EventArgs
{
    /// <summary>
    /// ObjectId is a struct, so an unset id stays ObjectId.Null rather than null; handlers should
    /// check IsNull before opening it.
    /// </summary>
    public ObjectId LabelId { get; set; }
    public ObjectId EdgeId { get; set; }
    public ProcessType AttributeType { get; set; }
    /// <summary>
    /// Set separately from EdgeId, which may leave it ObjectId.Null.
    /// </summary>
    public ObjectId AssociatedEdgeId { get; set; }
}

/// <summary>
/// Event arguments for label restored event
/// </summary>
public class LabelRestoredEventArgs : EventArgs
{
    public ObjectId LabelId { get; set; }
    public ObjectId EdgeId { get; set; }
    public ProcessType AttributeType { get; set; }
    public ObjectId AssociatedEdgeId { get; set; }
}
