using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Converts between drawing ObjectIds and the opaque domain handles (SiteHandle,
/// FeatureLineHandle, CadEntityHandle) that the export core works with. A handle's Tag carries the
/// ObjectId; a null ObjectId gives a null handle and back.
/// </summary>
internal static class HandleConversions
{
    public static SiteHandle ToSiteHandle(ObjectId objectId) =>
        objectId.IsNull ? SiteHandle.Null : new SiteHandle(objectId);

    public static FeatureLineHandle ToFeatureLineHandle(ObjectId objectId) =>
        objectId.IsNull ? FeatureLineHandle.Null : new FeatureLineHandle(objectId);

    public static CadEntityHandle ToEntityHandle(ObjectId objectId) =>
        objectId.IsNull ? CadEntityHandle.Null : new CadEntityHandle(objectId);

    /// <summary>
    /// A handle whose Tag is not an ObjectId gives ObjectId.Null.
    /// </summary>
    public static ObjectId ToObjectId(SiteHandle handle) => TagToObjectId(handle.Tag);

    public static ObjectId ToObjectId(FeatureLineHandle handle) => TagToObjectId(handle.Tag);

    public static ObjectId ToObjectId(CadEntityHandle handle) => TagToObjectId(handle.Tag);

    /// <summary>
    /// Feature line ids to handles, in order; a new list the caller may append to.
    /// </summary>
    public static List<FeatureLineHandle> ToHandles(IEnumerable<ObjectId> objectIds) =>
        (objectIds ?? Enumerable.Empty<ObjectId>()).Select(ToFeatureLineHandle).ToList();

    /// <summary>
    /// Entity handles to ids, in order.
    /// </summary>
    public static List<ObjectId> ToObjectIds(IEnumerable<CadEntityHandle> handles) =>
        (handles ?? Enumerable.Empty<CadEntityHandle>()).Select(ToObjectId).ToList();

    private static ObjectId TagToObjectId(object tag) => tag is ObjectId objectId ? objectId : ObjectId.Null;
}
