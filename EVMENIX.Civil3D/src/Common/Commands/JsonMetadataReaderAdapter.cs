/*
 * Reads the surface handle strings recorded under Metadata/SelectedSurfaceHandleIds in the
 * drawing's JSON and tries to resolve each one to a live object. It returns the handles that
 * resolve as entity handles, in recorded order.
 */
using EVMENIX.Civil3D.Common.Helpers;
using EVMENIX.Civil3D.Common.Loggers;

namespace EVMENIX.Civil3D.Common.Commands;

/// <summary>
/// Adapter implementing IJsonMetadataReader using EVMENIX.Civil3D.Common.Helpers.ObjectHelpers.
/// </summary>
internal sealed class JsonMetadataReaderAdapter : IJsonMetadataReader
{
    public IReadOnlyList<CadEntityHandle> GetSelectedSurfaceObjectIds()
    {
        var handleIds = JsonServices<object>.GetJsonSectionValues("Metadata", "SelectedSurfaceHandleIds");
        var entityHandles = new List<CadEntityHandle>();
        var unresolved = new List<string>();
        foreach (var handleId in handleIds)
        {
            // A handle counts only if the lookup succeeds and gives a non-null ObjectId. Any other
            // handle is collected for the log instead of stopping the loop.
            if (ObjectHelpers.TryGetObjectIdFromHandle(handleId, out var objId) && objId != Autodesk.AutoCAD.DatabaseServices.ObjectId.Null)
            {
                entityHandles.Add(HandleConversions.ToEntityHandle(objId));
            }
            else
            {
                unresolved.Add(handleId);
            }
        }

        // For example, with three handles recorded and one failing, this logs "3 recorded, 2
        // resolved" followed by the handle that failed.
        GradingFeatureLinesLogger.Debug(
            $"\n[JsonMetadataReader] SelectedSurfaceHandleIds: {handleIds.Count} recorded, {entityHandles.Count} resolved" +
            (unresolved.Count > 0 ? $", unresolved: {string.Join(", ", unresolved)}" : string.Empty) +
            $". JSON: {ApplicationPlugin.JsonFilePath ?? "(path unresolved for this drawing)"}");

        return entityHandles;
    }
}
