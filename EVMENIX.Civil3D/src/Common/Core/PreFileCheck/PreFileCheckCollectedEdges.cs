/*
 * Gathers the edges of all layers into one list, each drawing object once, for the pre file
 * check's overlap test and content hash.
 */
namespace EVMENIX.Civil3D.Common.Core.PreFileCheck
{
    /// <summary>
    /// Whole-file line-like edge set for pre file check sources and graph participation.
    /// </summary>
    internal static class PreFileCheckCollectedEdges
    {
        internal static System.Collections.Generic.List<Wrappers.GeometryWrapperBase> All(
            BlockLotElements elements)
        {
            var seenHandles = new System.Collections.Generic.HashSet<string>();
            var all = new System.Collections.Generic.List<Wrappers.GeometryWrapperBase>();

            if (elements == null)
                return all;

            foreach (var kv in elements.GetAllLayerElements())
            {
                var streams = kv.Value;
                if (streams == null) continue;
                // Only the first stream of each layer's tuple is read; a layer whose tuple or
                // first stream is null adds nothing.
                var set = streams.Value.Item1;
                if (set == null) continue;

                foreach (var edge in set)
                {
                    if (edge == null)
                        continue;

                    if (!edge.ObjectId.IsValid)
                        continue;

                    string handle = edge.ObjectId.Handle.ToString();
                    // The first edge seen for a handle is kept and later ones dropped, so an
                    // object on two layers counts once.
                    if (seenHandles.Add(handle))
                        all.Add(edge);
                }
            }

            return all;
        }
    }
}
