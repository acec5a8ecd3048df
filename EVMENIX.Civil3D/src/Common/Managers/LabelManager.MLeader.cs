/*
 * Adds a multileader issue label to model space inside the caller's current transaction. The
 * leader's text is taken from custom strings or derived from the error data, then the leader is
 * appended to model space and recorded through AddLabelWithSync. With a valid edge and a real
 * attribute type, it is also registered with LabelObjectEventMonitor. Any failure is logged, and
 * the method reports it only by returning ObjectId.Null.
 */
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Handlers;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using Dtos;

namespace EVMENIX.Civil3D.Common.Managers
{
    public partial class LabelManager
    {
        /// <summary>
        /// Draws the issue flag as a multileader: the arrow points at <paramref name="targetPoint"/>
        /// and the text sits at <paramref name="labelPosition"/>. The text is the custom title and
        /// description when given, otherwise it is built from the error data (overlap type and
        /// length, or the operation's message). The leader is tracked like the other labels and,
        /// with a valid edge and an attribute type other than None, registered with the label
        /// event monitor. On failure <paramref name="labelId"/> is Null.
        /// </summary>
        private void CreateMLeaderLabel<T>(
            T errorData,
            Point3dWrapper targetPoint,
            Point3dWrapper labelPosition,
            string layerName,
            Color color,
            out ObjectId labelId,
            ObjectId? associatedEdgeId,
            ProcessType attributeType,
            string? customTitle,
            string? customDescription)
            where T : class
        {
            labelId = ObjectId.Null;
            // With a missing point, no leader is built and labelId stays Null.
            if (targetPoint == null || labelPosition == null)
                return;

            try
            {
                string labelText = BuildLeaderText(errorData, customTitle, customDescription);

                // This relies on a transaction the caller has already started. Without one, the
                // calls below throw and the catch leaves labelId Null.
                Transaction transaction = _database.TransactionManager.TopTransaction;
                BlockTable blockTable = (BlockTable)transaction.GetObject(_database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                LayerManager layerManager = new LayerManager(_database, _editor);
                // The layer is ensured before the MText and leader reference it.
                layerManager.EnsureLayerExists(transaction, layerName, color, LineWeight.LineWeight090);

                MLeader leader = null;
                bool addedToModelSpace = false;
                try
                {
                    // The temporary MText exists only for this block. It is assigned as the
                    // leader's content before the block disposes it.
                    using (var mtext = new MText
                    {
                        Location = labelPosition.GetAutocadPoint3d(),
                        TextHeight = 0.0008,
                        Contents = labelText,
                        Layer = layerName,
                        Color = color,
                        Attachment = AttachmentPoint.MiddleLeft
                    })
                    {
                        leader = new MLeader
                        {
                            Layer = layerName,
                            Color = color,
                            ContentType = ContentType.MTextContent
                        };
                        leader.MText = mtext;
                    }

                    // The leader line ends at the target point, which is where the arrow points.
                    leader.AddLeaderLine(targetPoint.GetAutocadPoint3d());

                    blockTableRecord.AppendEntity(leader);
                    transaction.AddNewlyCreatedDBObject(leader, true);
                    // The flag is set only after the transaction has taken the new object. An
                    // exception before this line leaves the leader to be disposed in the finally
                    // block.
                    addedToModelSpace = true;
                    labelId = leader.ObjectId;

                    // The tracked record keeps the same text, points and layer that were drawn, so
                    // it matches the entity.
                    AddLabelWithSync(new LeaderLabelObject
                    {
                        ObjectId = labelId,
                        Layer = layerName,
                        Text = labelText,
                        TargetPoint = targetPoint,
                        LabelPosition = labelPosition
                    });

                    // A label without a valid edge or with ProcessType.None is drawn and tracked
                    // but not monitored.
                    if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
                    {
                        LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                    }

                    // Clearing the reference after success means the finally block never disposes
                    // a leader the database owns.
                    leader = null;
                }
                finally
                {
                    // The transaction owns the leader once it is added; only an orphan is disposed.
                    if (leader != null && !addedToModelSpace)
                    {
                        try
                        {
                            leader.Dispose();
                        }
                        catch { }
                    }
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError creating leader label: {ex.Message}\n");
                // labelId is reset even if the leader was already added. A failure in tracking or
                // registration therefore reports Null while the transaction still holds the
                // entity.
                labelId = ObjectId.Null;
            }
        }

        /// <summary>
        /// The leader's text: title and description on two MText lines.
        /// </summary>
        private string BuildLeaderText<T>(T errorData, string? customTitle, string? customDescription) where T : class
        {
            string title = customTitle;
            string description = customDescription;

            // The fallbacks apply only when the title is blank or the description is null. An
            // empty description passed in is kept as given.
            if (string.IsNullOrWhiteSpace(title) || description == null)
            {
                switch (errorData)
                {
                    case OverlapSegmentDto overlap:
                        title = string.IsNullOrWhiteSpace(title) ? GetOverlapTypeTitle(overlap.OverlapType) : title;
                        // For example, an overlap with no custom text gets its type's title and
                        // the length formatted in ft.
                        description ??= FormatDistance(overlap.OverlapLength, "ft");
                        break;
                    case OperationResult operation:
                        title = string.IsNullOrWhiteSpace(title) ? operation.ProcessType.ToString() : title;
                        // A failed operation shows its error. A successful one shows its value
                        // only when that value is a string, otherwise an empty description.
                        description ??= operation.HasError
                            ? operation.Error
                            : operation.Value as string ?? string.Empty;
                        break;
                    default:
                        // A null errorData gives an empty title.
                        title = string.IsNullOrWhiteSpace(title) ? errorData?.ToString() ?? string.Empty : title;
                        description ??= string.Empty;
                        break;
                }
            }

            // \P is the MText paragraph break. An empty description leaves only the title, so no
            // blank second line is drawn.
            return string.IsNullOrEmpty(description) ? title : $"{title}\\P{description}";
        }
    }
}
