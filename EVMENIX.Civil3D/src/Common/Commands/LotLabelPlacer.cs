using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;

namespace EVMENIX.Civil3D.Common.Commands
{
    /// <summary>
    /// Draws one MText label per lot at the centroid of its setback outline, with the fields the
    /// options ask for (LotLabelCore decides place and text). The labels are recorded with the
    /// export's setback labels so the next run of the export erases them.
    /// </summary>
    internal static class LotLabelPlacer
    {
        private const double TextHeight = 1.0;

        /// <summary>
        /// Returns the ids of the labels drawn; none when the options are None.
        /// </summary>
        internal static List<ObjectId> PlaceLotLabels(string exportName, BlockLots blockLots, LotLabelOptions options)
        {
            var created = new List<ObjectId>();
            if (options == LotLabelOptions.None || blockLots?.Lots == null || blockLots.Lots.Count == 0)
            {
                return created;
            }

            var document = DocumentManager.ActiveDocument;
            if (document == null)
            {
                return created;
            }

            using (document.LockDocument())
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                foreach (Lot lot in blockLots.Lots)
                {
                    if (lot == null || !LotLabelCore.TryBuildLabel(lot, options, out LotLabelPlan plan))
                    {
                        continue;
                    }

                    try
                    {
                        var text = new MText
                        {
                            Contents = plan.Contents,
                            TextHeight = TextHeight,
                            Location = new Point3d(plan.Location.X, plan.Location.Y, plan.Location.Z),
                            Attachment = AttachmentPoint.MiddleCenter
                        };
                        modelSpace.AppendEntity(text);
                        transaction.AddNewlyCreatedDBObject(text, true);
                        created.Add(text.ObjectId);
                    }
                    catch (Exception ex)
                    {
                        GradingFeatureLinesLogger.Debug($"\n[LotLabelPlacer] Failed to place the label of lot {lot.Id}: {ex.Message}");
                    }
                }

                transaction.Commit();
            }

            var labels = global::Commands.Production.GradingStateManager.SetbackLabels;
            if (!labels.TryGetValue(exportName, out List<ObjectId>? ids))
            {
                ids = new List<ObjectId>();
                labels[exportName] = ids;
            }

            ids.AddRange(created);
            return created;
        }
    }
}
