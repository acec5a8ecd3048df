using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using EVMENIX.Civil3D.Common.Handlers;
using Dtos;

namespace EVMENIX.Civil3D.Common.Managers
{
    public partial class LabelManager
    {
        private readonly Database _database;
        private readonly Editor _editor;
        /// <summary>
        /// Shared point tolerance from DocumentManager, with the same settings each label subclass
        /// uses for its own similarity checks.
        /// </summary>
        private CustomPoint3dComparer comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

        /// <summary>
        /// Static, so every LabelManager instance, including the one set through
        /// SetSyncLabelManager, reads and writes one shared list.
        /// </summary>
        private static List<LabelObject> _labelObjects;

        /// <summary>
        /// Every zero that FormatDistance can return, signed or unsigned. A tiny negative distance
        /// rounds to "-0 ft", so both signs must be listed for IsVerySmallDistance to catch it.
        /// </summary>
        private static readonly string[] ZeroDistanceTexts =
        {
            "0 ft", "-0 ft",
            "0.0 ft", "-0.0 ft",
            "0.00 ft", "-0.00 ft",
            "0.000 ft", "-0.000 ft",
            "0.0000 ft", "-0.0000 ft",
            "0.00000 ft", "-0.00000 ft",
            "0.000000 ft", "-0.000000 ft"
        };
        
        // Reference to LabelManager in sync thread for forwarding label creations
        private LabelManager _syncLabelManager;
        
        /// <summary>
        /// Sets the reference to LabelManager in sync thread (for forwarding label creations)
        /// </summary>
        public void SetSyncLabelManager(LabelManager syncLabelManager)
        {
            _syncLabelManager = syncLabelManager;
        }
        
        /// <summary>
        /// Adds a label to LabelObjects and forwards to sync thread if available
        /// </summary>
        private void AddLabelWithSync(LabelObject label)
        {
            // Labels without a database id are never tracked, because duplicate detection and
            // erasing both go by ObjectId.
            if (label == null || !label.ObjectId.IsValid)
                return;
            
            // Check if already exists in local LabelObjects
            if (!LabelObjects.Any(l => l.ObjectId == label.ObjectId && l.ObjectId.IsValid))
            {
                // The same ObjectId is added at most once. Different ids with similar geometry are
                // filtered earlier by the callers' IsSimilar checks.
                LabelObjects.Add(label);
                if (_syncLabelManager != null)
                {
                    GradingFeatureLinesLogger.Instance.LogMessage(
                        $"[LabelManager] Added label {label.ObjectId.Handle.Value}. " +
                        $"Static LabelObjects count: {LabelObjects.Count}",
                        LogLevel.Info);
                }
                else
                {
                    GradingFeatureLinesLogger.Instance.LogMessage(
                        $"[LabelManager] Added label {label.ObjectId.Handle.Value} to static LabelObjects. " +
                        $"Count: {LabelObjects.Count}",
                        LogLevel.Info);
                }
            }
        }

        /// <summary>
        /// Formats a distance with a precision that depends on its magnitude
        /// </summary>
        private static string FormatDistance(double distance, string unit = "ft")
        {
            // Exact zero returns early without a sign, so 0.0 and -0.0 both give "0 ft".
            if (distance == 0)
                return "0 " + unit;

            bool isNegative = distance < 0;
            double absoluteDistance = Math.Abs(distance);
            string sign = isNegative ? "-" : "";

            // Below 0.01 the value keeps only one significant digit, taken from its first nonzero
            // decimal. For example, 0.0034 gives "G" text "0.0034". The first nonzero fractional
            // digit is at index 2, so 3 decimals are used and the result is "0.003 ft".
            if (absoluteDistance < 0.01)
            {
                // "G" may switch to exponent notation for very small values, for example "1E-05".
                // That text has no '.', so the value falls through to the exponent-based rule
                // below.
                string generalText = absoluteDistance.ToString("G", CultureInfo.InvariantCulture);
                int dotIndex = generalText.IndexOf('.');
                if (dotIndex != -1)
                {
                    string fraction = generalText.Substring(dotIndex + 1);
                    int firstSignificant = -1;
                    for (int index = 0; index < fraction.Length; index++)
                    {
                        if (fraction[index] != '0')
                        {
                            firstSignificant = index;
                            break;
                        }
                    }

                    // A fraction of all zeros has no significant digit here, so the exponent-based
                    // rule handles it instead.
                    if (firstSignificant != -1)
                    {
                        int decimals = firstSignificant + 1;
                        double factor = Math.Pow(10, decimals);
                        double rounded = Math.Round(absoluteDistance * factor) / factor;
                        return sign + rounded.ToString($"F{decimals}", CultureInfo.InvariantCulture) + " " + unit;
                    }
                }
            }

            // The exponent of the "E" notation picks the decimal places: at most -2 gives 2, -1
            // gives 1, 0 or 1 gives 1, and 2 or more gives 0. For example, 0.05 gives "0.05 ft",
            // 0.5 gives "0.5 ft", 12.34 gives "12.3 ft" and 123.4 gives "123 ft".
            Match match = Regex.Match(
                absoluteDistance.ToString("E", CultureInfo.InvariantCulture),
                @"^(\d+\.?\d*)e([+-]\d+)$",
                RegexOptions.IgnoreCase);
            // If the exponent text does not match, the raw value is printed with the sign and
            // unit.
            if (!match.Success)
                return $"{sign}{absoluteDistance} {unit}";

            int exponent = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            int decimalPlaces;
            if (exponent < -1)
                decimalPlaces = 2;
            else if (exponent < 0)
                decimalPlaces = 1;
            else if (exponent >= 2)
                decimalPlaces = 0;
            else
                decimalPlaces = 1;

            // Rounding happens before formatting. Trailing zeros after the dot and then a bare dot
            // are trimmed, so 1.0 becomes "1" and 1e-5 becomes "0".
            double roundFactor = Math.Pow(10, decimalPlaces);
            double roundedDistance = Math.Round(absoluteDistance * roundFactor) / roundFactor;
            string formatted = roundedDistance
                .ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture);
            if (decimalPlaces > 0)
                formatted = formatted.TrimEnd('0').TrimEnd('.');
            return sign + formatted + " " + unit;
        }

        /// <summary>
        /// Checks whether a non-zero distance is formatted as zero
        /// </summary>
        private static bool IsVerySmallDistance(double distance)
        {
            // Exact zero counts as a real zero, not a tiny one, so only nonzero values whose text
            // rounds to zero return true.
            if (distance == 0)
                return false;

            string formatted = FormatDistance(distance, "ft");
            return ZeroDistanceTexts.Contains(formatted);
        }

        /// <summary>
        /// Gets or sets the list of label objects.
        /// </summary>
        public static List<LabelObject> LabelObjects
        {
            get
            {
                // Lazily created so the static list always exists, even before ResetLabels has
                // been called.
                if (_labelObjects == null)
                {
                    _labelObjects = new List<LabelObject>();
                }
                return _labelObjects;
            }
            private set => _labelObjects = value;
        }

        public LabelManager(Database database, Editor editor)
        {
            _database = database;
            _editor = editor;
        }

        /// <summary>
        /// Copies an existing curve onto the marker layer. This requires an open top transaction on
        /// the active document; labelId is Null when the id is not a Curve, a similar label exists,
        /// or cloning fails.
        /// </summary>
        public void AddCurveLabelWithLayer(
            ObjectId curveId,
            string invalidLayerName,
            Color color,
            out ObjectId labelId,
            ObjectId? associatedEdgeId = null,
            ProcessType attributeType = ProcessType.All)
        {
            Transaction transaction = _editor.Document.TransactionManager.TopTransaction;
            Curve curve = transaction.GetObject(curveId, OpenMode.ForRead) as Curve;
            if (curve == null)
            {
                labelId = ObjectId.Null;
                return;
            }

            LayerManager layerManager = new LayerManager(_database, _editor);
            // The layer is created or updated before any entity is assigned to it, so setting
            // Layer on the clone cannot refer to a missing layer.
            layerManager.EnsureLayerExists(transaction, invalidLayerName, color, LineWeight.LineWeight090);

            var newCurveLabel = new CurveLabelObject
            {
                StartPoint = Point3dWrapper.ToPoint3dWrapper(curve.StartPoint),
                EndPoint = Point3dWrapper.ToPoint3dWrapper(curve.EndPoint),
                Layer = invalidLayerName
            };

            // Duplicates are matched by layer plus start and end points within tolerance. Erased
            // or invalid entries are ignored, so an erased marker can be redrawn.
            if (LabelObjects.Any(lo => lo.Layer == invalidLayerName && lo.ObjectId.IsValid && !lo.ObjectId.IsErased && lo.IsSimilar(newCurveLabel)))
            {
                GradingFeatureLinesLogger.Debug("\nA similar curve label already exists in the invalid layer.\n");
                labelId = ObjectId.Null;
                return;
            }

            // The clone is a new, non-database object. It is appended to model space and
            // registered with the transaction before its ObjectId is read, because the id is only
            // valid after AppendEntity.
            using (var curveLabel = curve.Clone() as Curve)
            {
                if (curveLabel == null)
                {
                    labelId = ObjectId.Null;
                    return;
                }
                curveLabel.Layer = invalidLayerName;
                var labelTransaction = _editor.Document.TransactionManager.TopTransaction;
                BlockTable acBlkTbl = (BlockTable)labelTransaction.GetObject(_database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord acBlkTblRec = (BlockTableRecord)labelTransaction.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                acBlkTblRec.AppendEntity(curveLabel);
                transaction.AddNewlyCreatedDBObject(curveLabel, true);
                newCurveLabel.ObjectId = curveLabel.ObjectId;
                labelId = newCurveLabel.ObjectId;
                AddLabelWithSync(newCurveLabel);
            }

            // Register the new label for event monitoring if we have valid tracking info
            if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
            {
                if (labelId.IsValid)
                {
                    LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                }
            }
        }

        /// <summary>
        /// Like AddCurveLabelWithLayer, but takes the curve itself and reports through exists
        /// whether an earlier similar label was reused.
        /// </summary>
        public void DrawCurveLabelWithLayer(
            Curve curve,
            string invalidLayerName,
            Color color,
            out ObjectId labelId,
            out bool exists,
            ObjectId? associatedEdgeId = null,
            ProcessType attributeType = ProcessType.All)
        {
            Transaction transaction = _editor.Document.TransactionManager.TopTransaction;
            LayerManager layerManager = new LayerManager(_database, _editor);
            layerManager.EnsureLayerExists(transaction, invalidLayerName, color, LineWeight.LineWeight090);

            exists = false;
            var newCurveLabel = new CurveLabelObject
            {
                StartPoint = Point3dWrapper.ToPoint3dWrapper(curve.StartPoint),
                EndPoint = Point3dWrapper.ToPoint3dWrapper(curve.EndPoint),
                Layer = invalidLayerName
            };

            // Check if a label already exists
            if (LabelObjects.Any())
            {
                // The first similar entry on the layer is taken before its validity is checked. If
                // that entry is erased, a new label is drawn even when another valid match exists
                // further on.
                var existingLabel = LabelObjects.FirstOrDefault(lo => lo.Layer == invalidLayerName && lo.IsSimilar(newCurveLabel));
                if (existingLabel != null && existingLabel.ObjectId.IsValid && !existingLabel.ObjectId.IsErased)
                {
                    GradingFeatureLinesLogger.Debug("\nA similar curve label already exists in the invalid layer.\n");
                    labelId = existingLabel.ObjectId;
                    exists = true;

                    // Update event monitoring if needed
                    if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
                    {
                        LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                    }
                    return;
                }
            }

            // Label doesn't exist - create it
            if (curve == null)
            {
                GradingFeatureLinesLogger.Debug("\nWarning: Cannot create curve label - curve parameter is null\n");
                labelId = ObjectId.Null;
                return;
            }

            using (var curveLabel = curve.Clone() as Curve)
            {
                if (curveLabel == null)
                {
                    labelId = ObjectId.Null;
                    return;
                }
                curveLabel.Layer = invalidLayerName;
                var labelTransaction = _editor.Document.TransactionManager.TopTransaction;
                BlockTable acBlkTbl = (BlockTable)labelTransaction.GetObject(_database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord acBlkTblRec = (BlockTableRecord)labelTransaction.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                acBlkTblRec.AppendEntity(curveLabel);
                transaction.AddNewlyCreatedDBObject(curveLabel, true);
                newCurveLabel.ObjectId = curveLabel.ObjectId;
                labelId = newCurveLabel.ObjectId;
                AddLabelWithSync(newCurveLabel);
            }

            // Register the new label for event monitoring if we have valid tracking info
            if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
            {
                if (labelId.IsValid)
                {
                    LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                }
            }
        }

        /// <summary>
        /// Draws a circle label at the specified point with color and layer management
        /// </summary>
        public void DrawLabelCircleWithLayer(
            PointDistanceError intersectionPoint,
            string layerName,
            Color color,
            out ObjectId labelId,
            ObjectId? associatedEdgeId = null,
            ProcessType attributeType = ProcessType.All)
        {
            var newCircleLabel = new CircleLabelObject
            {
                Center = intersectionPoint.Point,
                Layer = layerName
            };

            // Check for similar label - but skip check if associatedEdgeId is provided (allow updates for new edges)
            LabelObject existingLabel = null;
            if (!associatedEdgeId.HasValue || !associatedEdgeId.Value.IsValid || attributeType == ProcessType.None)
            {
                // Check for similar label only if we don't have valid tracking info
                existingLabel = LabelObjects.FirstOrDefault(lo => 
                    lo.Layer == layerName && 
                    lo.ObjectId.IsValid && 
                    !lo.ObjectId.IsErased && 
                    lo.IsSimilar(newCircleLabel));
            }
            if (existingLabel != null)
            {
                GradingFeatureLinesLogger.Debug("\nA similar circle label already exists in the specified layer.\n");
                labelId = existingLabel.ObjectId;
                // Update event monitoring with new edge ID if provided
                if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
                {
                    LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                }
                return;
            }

            Transaction transaction = _editor.Document.TransactionManager.TopTransaction;
            BlockTable acBlkTbl = (BlockTable)transaction.GetObject(_database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord acBlkTblRec = (BlockTableRecord)transaction.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            double radius;
            // A distance that would print as zero gets a fixed small radius, so the circle stays
            // visible instead of collapsing. Otherwise the radius is twice the distance, for
            // example 0.05 gives 0.1.
            if (IsVerySmallDistance(intersectionPoint.Distance))
            {
                radius = 0.00008;
            }
            else
            {
                radius = intersectionPoint.Distance * 2;
            }

            using (Circle circle = new Circle(intersectionPoint.Point.GetAutocadPoint3d(), Vector3d.ZAxis, radius))
            {
                // Ensure layer exists with specified color
                LayerManager layerManager = new LayerManager(_database, _editor);
                // The layer is ensured inside the using block but before Layer is assigned,
                // keeping layer creation in the same transaction as the circle.
                layerManager.EnsureLayerExists(transaction, layerName, color, LineWeight.LineWeight090);
                
                circle.Layer = layerName;
                // The explicit colour overrides the layer colour, so the marker keeps this colour
                // even if the shared layer was created with another.
                circle.Color = color;

                acBlkTblRec.AppendEntity(circle);
                transaction.AddNewlyCreatedDBObject(circle, true);
                newCircleLabel.ObjectId = circle.ObjectId;
                labelId = newCircleLabel.ObjectId;
                AddLabelWithSync(newCircleLabel);
            }

            // Register the new label for event monitoring if we have valid tracking info
            if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
            {
                if (labelId.IsValid)
                {
                    LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                }
            }
        }

        /// <summary>
        /// Draws a square label with the specified layer and color
        /// </summary>
        public void DrawLabelSquareWithLayer(Point3dWrapper point, string layerName, Color color, out ObjectId labelId, ObjectId? associatedEdgeId = null, ProcessType attributeType = ProcessType.All)
        {
            var newSquareLabel = new SquareLabelObject
            {
                Center = point,
                Layer = layerName
            };

            var label = LabelObjects.FirstOrDefault(lo => lo.Layer == layerName && lo.ObjectId.IsValid && !lo.ObjectId.IsErased && lo.IsSimilar(newSquareLabel));
            if (label != null)
            {
                GradingFeatureLinesLogger.Debug("\nA similar square label already exists in the specified layer.\n");
                labelId = label.ObjectId;
                // Update event monitoring with new edge ID if provided
                if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
                {
                    LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                }
                return;
            }

            Transaction transaction = _editor.Document.TransactionManager.TopTransaction;
            BlockTable acBlkTbl = (BlockTable)transaction.GetObject(_database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord acBlkTblRec = (BlockTableRecord)transaction.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // Square size
            double squareSize = 0.0004; 
            // The square has a fixed side of 0.0004 drawing units, whatever the error size. Each
            // corner is offset by 0.0002 in X and Y from the centre.
            var point3d = point.GetAutocadPoint3d();
            // Calculate square corners
            Point3d p1 = new Point3d(point3d.X - squareSize / 2, point3d.Y - squareSize / 2, point3d.Z);
            Point3d p2 = new Point3d(point3d.X + squareSize / 2, point3d.Y - squareSize / 2, point3d.Z);
            Point3d p3 = new Point3d(point3d.X + squareSize / 2, point3d.Y + squareSize / 2, point3d.Z);
            Point3d p4 = new Point3d(point3d.X - squareSize / 2, point3d.Y + squareSize / 2, point3d.Z);

            // The vertices are placed counter-clockwise, and Closed adds the fourth side back to
            // p1. The polyline lies at elevation 0, so point3d.Z is not carried into it.
            using (Polyline square = new Polyline())
            {
                square.AddVertexAt(0, new Point2d(p1.X, p1.Y), 0, 0, 0);
                square.AddVertexAt(1, new Point2d(p2.X, p2.Y), 0, 0, 0);
                square.AddVertexAt(2, new Point2d(p3.X, p3.Y), 0, 0, 0);
                square.AddVertexAt(3, new Point2d(p4.X, p4.Y), 0, 0, 0);
                square.Closed = true;

                LayerManager layerManager = new LayerManager(_database, _editor);
                layerManager.EnsureLayerExists(transaction, layerName, color, LineWeight.LineWeight090);

                square.Layer = layerName;
                square.Color = color;

                acBlkTblRec.AppendEntity(square);
                transaction.AddNewlyCreatedDBObject(square, true);
                newSquareLabel.ObjectId = square.ObjectId;
                labelId = newSquareLabel.ObjectId;
                AddLabelWithSync(newSquareLabel);
            }

            // Register the new label for event monitoring if we have valid tracking info
            if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
            {
                if (labelId.IsValid)
                {
                    LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                }
            }
        }

        /// <summary>
        /// Adds existing error labels to the manager without drawing them
        /// </summary>
        public void AddExistingErrorLabels(List<ObjectId> errorLabels)
        {
            if (errorLabels == null || !errorLabels.Any())
            {
                return;
            }

            // This opens its own transaction, so it may be called without an outer one. Ids that
            // are not curves are skipped silently.
            using var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(AddExistingErrorLabels));
            foreach (var labelId in errorLabels)
            {
                if (DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction.GetObject(labelId, OpenMode.ForRead) is not Curve curve)
                    continue;

                var labelObject = new CurveLabelObject
                {
                    ObjectId = labelId,
                    Layer = curve.Layer
                };

                AddLabelWithSync(labelObject);
            }
            context.Complete();
        }

        /// <summary>
        /// Clears all erased labels from the manager
        /// </summary>
        public void ClearErasedLabels()
        {
            // This replaces the static list with a filtered copy. References held by earlier
            // GetLabels callers keep the erased entries.
            _labelObjects = LabelObjects.Where(o => !o.ObjectId.IsErased).ToList();
        }

        /// <summary>
        /// Adds a text label with the specified layer, position, and styling
        /// </summary>
        public void AddTextLabelWithLayer(string text, Point3dWrapper position, double height, string layerName, Color color, LineWeight lineWeight = LineWeight.LineWeight090)
        {
            Transaction transaction = _database.TransactionManager.TopTransaction;
            BlockTable blockTable = (BlockTable)transaction.GetObject(_database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // Ensure the layer exists with specified color
            LayerManager layerManager = new LayerManager(_database, _editor);
            layerManager.EnsureLayerExists(transaction, layerName, color, lineWeight);

            var text1 = new DBText
            {
                Position = position.GetAutocadPoint3d(),
                Height = height,
                TextString = text,
                Layer = layerName
            };

            blockTableRecord.AppendEntity(text1);
            transaction.AddNewlyCreatedDBObject(text1, true);
        }

        /// <summary>
        /// Creates a leader label with arrow pointing to the target element
        /// </summary>
        /// <typeparam name="T">Type of error data (PointErrorData or CurveErrorData)</typeparam>
        /// <param name="errorData">Error data to display</param>
        /// <param name="targetPoint">Point being targeted (typically error point or curve start)</param>
        /// <param name="labelPosition">Position for label text</param>
        /// <param name="layerName">Layer to draw on</param>
        /// <param name="color">Color for the label</param>
        /// <param name="labelId">Output ObjectId of created label</param>
        /// <param name="associatedEdgeId">Optional ObjectId of the edge this label is associated with</param>
        /// <param name="attributeType">Optional ProcessType for attribute tracking</param>
        public void CreateLeaderLabel<T>(
            T errorData,
            Point3dWrapper targetPoint,
            Point3dWrapper labelPosition,
            string layerName,
            Color color,
            out ObjectId labelId,
            ObjectId? associatedEdgeId = null,
            ProcessType attributeType = ProcessType.Overlaps,
            string? customTitle = null,
            string? customDescription = null)
            where T : class
        {
            // Both public leader entry points go through CreateMLeaderLabel, and the default
            // attribute type is Overlaps.
            CreateMLeaderLabel(errorData, targetPoint, labelPosition, layerName, color, out labelId, associatedEdgeId, attributeType, customTitle, customDescription);
        }

        /// <summary>
        /// Creates a descriptive overlap label based on overlap type
        /// </summary>
        public void CreateDescriptiveOverlapLabel(
            OverlapSegmentDto overlapError,
            Point3dWrapper position,
            string layerName,
            Color color,
            out ObjectId labelId,
            ObjectId? associatedEdgeId = null,
            ProcessType attributeType = ProcessType.Overlaps)
        {
            // labelId is set first so that every early return and caught exception reports Null.
            labelId = ObjectId.Null;

            if (overlapError == null)
                return;

            try
            {
                // Create descriptive text based on overlap type
                string distanceText = FormatDistance(overlapError.OverlapLength, "ft");
                string overlapTypeTitle = GetOverlapTypeTitle(overlapError.OverlapType);
                // "\P" is the MText paragraph break, putting the title and the distance on two
                // lines.
                string overlapText = $"{overlapTypeTitle}\\P{distanceText}";

                Transaction transaction = _database.TransactionManager.TopTransaction;
                BlockTable blockTable = (BlockTable)transaction.GetObject(_database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // Ensure the layer exists
                LayerManager layerManager = new LayerManager(_database, _editor);
                layerManager.EnsureLayerExists(transaction, layerName, color, LineWeight.LineWeight090);

                // Create MText for descriptive overlap text (centered at the middle point)
                MText mtext = null;
                // The flag records whether the database now owns the MText. Once appended and
                // added, the transaction owns it, so the finally block must not dispose it.
                bool addedToModelSpace = false;
                try
                {
                    mtext = new MText
                    {
                        Location = position.GetAutocadPoint3d(),
                        TextHeight = 0.0008,
                        Contents = overlapText,
                        Layer = layerName,
                        Color = color,
                        Attachment = AttachmentPoint.MiddleCenter // Center the text at the position
                    };

                    blockTableRecord.AppendEntity(mtext);
                    transaction.AddNewlyCreatedDBObject(mtext, true);
                    addedToModelSpace = true;

                    var labelObject = new TextLabelObject
                    {
                        ObjectId = mtext.ObjectId,
                        Layer = layerName,
                        Position = position,
                        Text = overlapText
                    };

                    labelId = mtext.ObjectId;
                    AddLabelWithSync(labelObject);

                    // Register the new label for event monitoring if we have valid tracking info
                    if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
                    {
                        LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                    }

                    GradingFeatureLinesLogger.Debug($"\nCreated descriptive overlap label: {overlapTypeTitle} - {distanceText}\n");
                    
                    // Clear reference after successful AddNewlyCreatedDBObject
                    mtext = null;
                }
                finally
                {
                    // Only dispose if object wasn't added to model space (AddNewlyCreatedDBObject takes ownership)
                    if (mtext != null && !addedToModelSpace)
                    {
                        try
                        {
                            mtext.Dispose();
                        }
                        catch { }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged and swallowed. The caller only sees a Null labelId, and an
                // MText appended before the failure stays in the open transaction.
                GradingFeatureLinesLogger.Debug($"\nError creating descriptive overlap label: {ex.Message}\n");
                labelId = ObjectId.Null;
            }
        }

        /// <summary>
        /// Gets a descriptive title for overlap type
        /// </summary>
        private string GetOverlapTypeTitle(OverlapErrorType overlapType)
        {
            // Any value not listed falls back to "Overlap Error" instead of throwing.
            return overlapType switch
            {
                OverlapErrorType.GeomtricalError => "Geometrical Overlap",
                OverlapErrorType.FullyEnclosed => "Fully Enclosed",
                OverlapErrorType.PartialOverlap => "Partial Overlap",
                OverlapErrorType.Overlap => "Generic Overlap",
                _ => "Overlap Error"
            };
        }


        /// <summary>
        /// Creates a styled overlap label with formatting based on overlap type
        /// </summary>
        public void CreateStyledOverlapLabel(
            OverlapSegmentDto overlapError,
            Point3dWrapper position,
            string layerName,
            Color color,
            out ObjectId labelId,
            ObjectId? associatedEdgeId = null,
            ProcessType attributeType = ProcessType.Overlaps,
            bool useAdvancedStyling = true)
        {
            labelId = ObjectId.Null;

            if (overlapError == null)
                return;

            try
            {
                // Create descriptive text based on overlap type
                string distanceText = FormatDistance(overlapError.OverlapLength, "ft");
                string overlapTypeTitle = GetOverlapTypeTitle(overlapError.OverlapType);

                string overlapText;
                if (useAdvancedStyling)
                {
                    // Use AutoCAD MText formatting codes for enhanced appearance
                    // Different formatting based on overlap type
                    overlapText = overlapError.OverlapType switch
                    {
                        OverlapErrorType.GeomtricalError =>
                            $"{{\\fTahoma|b1;\\C1;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;\\C2;{distanceText}}}",
                        OverlapErrorType.FullyEnclosed =>
                            $"{{\\fTahoma|b1;\\C4;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;\\C2;{distanceText}}}",
                        OverlapErrorType.PartialOverlap =>
                            $"{{\\fTahoma|b1;\\C6;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;\\C2;{distanceText}}}",
                        OverlapErrorType.Overlap =>
                            $"{{\\fTahoma|b1;\\C3;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;\\C2;{distanceText}}}",
                        _ =>
                            $"{{\\fTahoma|b1;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;{distanceText}}}"
                    };
                }
                else
                {
                    // Simple text without special formatting
                    overlapText = $"{overlapTypeTitle}\\P{distanceText}";
                }

                Transaction transaction = _database.TransactionManager.TopTransaction;
                BlockTable blockTable = (BlockTable)transaction.GetObject(_database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord blockTableRecord = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // Ensure the layer exists
                LayerManager layerManager = new LayerManager(_database, _editor);
                layerManager.EnsureLayerExists(transaction, layerName, color, LineWeight.LineWeight090);

                // Create MText for styled overlap text (centered at the middle point)
                MText mtext = null;
                bool addedToModelSpace = false;
                try
                {
                    mtext = new MText
                    {
                        Location = position.GetAutocadPoint3d(),
                        TextHeight = 0.0008,
                        Contents = overlapText,
                        Layer = layerName,
                        Color = color,
                        Attachment = AttachmentPoint.MiddleCenter, // Center the text at the position
                        Width = 0.008 // Give it some width for multi-line text
                    };

                    blockTableRecord.AppendEntity(mtext);
                    transaction.AddNewlyCreatedDBObject(mtext, true);
                    addedToModelSpace = true;

                    var labelObject = new TextLabelObject
                    {
                        ObjectId = mtext.ObjectId,
                        Layer = layerName,
                        Position = position,
                        Text = overlapText
                    };

                    labelId = mtext.ObjectId;
                    AddLabelWithSync(labelObject);

                    // Register the new label for event monitoring if we have valid tracking info
                    if (associatedEdgeId.HasValue && associatedEdgeId.Value.IsValid && attributeType != ProcessType.None)
                    {
                        LabelObjectEventMonitor.RegisterLabel(labelId, associatedEdgeId.Value, attributeType);
                    }

                    GradingFeatureLinesLogger.Debug($"\nCreated overlap label: {overlapTypeTitle} - {distanceText}\n");
                    
                    // Clear reference after successful AddNewlyCreatedDBObject
                    mtext = null;
                }
                finally
                {
                    // Only dispose if object wasn't added to model space (AddNewlyCreatedDBObject takes ownership)
                    if (mtext != null && !addedToModelSpace)
                    {
                        try
                        {
                            mtext.Dispose();
                        }
                        catch { }
                    }
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError creating styled overlap label: {ex.Message}\n");
                labelId = ObjectId.Null;
            }
        }

#pragma warning disable S2743

        /// <summary>
        /// Resets the label manager state
        /// </summary>
        public static void ResetLabels()
        {
            // Replaces the list without erasing entities or unregistering monitors. The drawn
            // markers stay in the drawing but are no longer tracked.
            LabelObjects = new List<LabelObject>();
        }

        public static int GetLabelsCount()
        {
            return LabelObjects.Count;
        }

        public static List<LabelObject> GetLabels()
        {
            // Returns the live static list, not a copy, so changes made by the caller affect the
            // manager.
            return LabelObjects;
        }

        /// <summary>
        /// Clears all label objects and removes them from the drawing.
        /// Handles cases where the document or transaction has been closed/erased.
        /// </summary>
        /// <remarks>
        /// This method performs a complete cleanup of all tracked label objects:
        /// - Handles closed Documents or closed Databases (not transactions - editors can create their own)
        /// - Unregisters all tracked labels from the event monitor
        /// - Iterates through all label objects in the static list
        /// - Erases each label that still exists in the drawing
        /// - Removes (dequeues) each processed label from the static list
        /// - Handles exceptions gracefully without breaking the dequeuing process
        /// - Does not clear the entire list (_labelObjects.Clear()) - only dequeues processed items
        ///
        /// Following S2971 recommendation by using dequeue methodology instead of Clear()
        /// to ensure proper resource cleanup and avoid stale references.
        /// </remarks>
        public void ClearLabels()
        {
            // Check Document and Database, NOT transaction
            // Editors can create their own transactions, so transaction.IsDisposed doesn't indicate Document close
            if (DocumentManager.IsDocumentCloseOrShutdownInProgress ||
                DocumentManager.ActiveDocument?.Database == null)
            {
                // Document or Database is closed, just clear the list without trying to erase
                ClearReferencesAfterDocumentClose();
                return;
            }

            // Unregister all labels from the Main thread monitor
            var labelIds = LabelObjects.Select(l => l.ObjectId).Where(id => id.IsValid).ToList();
            if (labelIds.Count > 0)
            {
                LabelObjectEventMonitor.UnregisterLabelsBatch(labelIds);
            }

            // Use TransactionContext - handles editors creating their own transactions
	        using var context = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, nameof(ClearLabels));
	        // A copy is iterated because the loop removes entries from LabelObjects.
	        var labelsCopy = LabelObjects.ToList(); // Create copy to avoid enumeration issues
	        foreach (var label in labelsCopy)
	        {
		        try
		        {
			        // The top transaction is read on every pass, so an entity that cannot be
			        // erased is logged instead of stopping the loop.
			        var transaction = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
			        if (transaction != null && label.ObjectId.IsValid && !label.ObjectId.IsErased)
			        {
				        transaction.GetObject(label.ObjectId, OpenMode.ForWrite).Erase();
			        }
		        }
		        catch (System.Exception ex)
		        {
			        GradingFeatureLinesLogger.Instance.LogMessage(
				        $"Failed to erase label (ObjectId: {label.ObjectId}): {ex}", LogLevel.Warning);
		        }
		        finally
		        {
			        // Entries are removed even when erasing fails, so a failed label is dropped
			        // from tracking and will not be retried.
			        LabelObjects.Remove(label);
		        }
	        }
	        // Completing commits the erasures. Without it, the transaction context would not keep
	        // them.
	        context.Complete();
        }

        /// <summary>
        /// Clears all references to objects after document close.
        /// Does NOT clear event handlers - those must be unsubscribed separately via cross-thread command.
        /// </summary>
        internal int ClearReferencesAfterDocumentClose()
        {
            // The count is taken before clearing, because it is the return value.
            var labelCount = LabelObjects.Count;
            
            // Clear tracking references (event unsubscription happens via cross-thread command)
            LabelObjectEventMonitor.ClearAllTracking();

            // Clear local references
            LabelObjects.Clear();

            return labelCount;
        }

        /// <summary>
        /// Refreshes label event handlers after a command ends, but only if labels still exist.
        /// If all labels have been removed, no refresh is needed since there's nothing to track.
        /// </summary>
        public void RefreshLabelEventHandlersAfterCommand()
        {
            try
            {                      
                // Check if we have any labels that need monitoring
                foreach (var label in LabelObjects)
                {
                    if (!label.ObjectId.IsValid || label.ObjectId.IsErased)
                        continue;
                    LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                    break;
                }

            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"Error refreshing label event handlers: {ex.Message}", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Looks up the invalid process attributes of the given edges
        /// </summary>
        public void RecreateLabelsFromInvalidAttributes(
            List<EdgeWrapperBase> edges,
            List<ProcessType> processTypes)
        {
            if (edges == null || processTypes == null || !edges.Any() || !processTypes.Any())
                return;

            try
            {
                foreach (var edge in edges.Where(e => e?.Attributes != null && e.ObjectId.IsValid))
                {
                    var invalidAttributes = processTypes
                        .Select(processType => edge.Attributes.ProcessAttributes
                            .FirstOrDefault(pa => pa.ProcessType == processType))
                        .Where(operationResult => operationResult?.ActionResultType == ActionResultType.Invalid)
                        .ToList();
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage(
                    $"Error in RecreateLabelsFromInvalidAttributes: {ex.Message}", LogLevel.Warning);
                throw;
            }
        }

#pragma warning restore S2743

        /// <summary>
        /// Base class for labels tracked by the manager
        /// </summary>
        public abstract class LabelObject
        {
            /// <summary>
            /// The similarity rule is defined by each subclass. Labels of different subclasses
            /// never match.
            /// </summary>
            public abstract bool IsSimilar(LabelObject other);

            public ObjectId ObjectId { get; set; }

            public string Layer { get; set; }

            public string Text { get; set; } = string.Empty;
        }

        private class CircleLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

            public Point3dWrapper Center { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                // Circles match by centre within GlobalEqualPointTolerance. Radius is not
                // compared.
                return other is CircleLabelObject circle && comparor.Equals(Center, circle.Center);
            }
        }

        private class SquareLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

            public Point3dWrapper Center { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                // Squares match by centre only, within the shared tolerance.
                return other is SquareLabelObject square && comparor.Equals(Center, square.Center);
            }
        }

        private class CurveLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

            public Point3dWrapper StartPoint { get; set; }

            public Point3dWrapper EndPoint { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                // Direction matters: a reversed curve with swapped start and end points does not
                // match.
                return other is CurveLabelObject curve
                    && comparor.Equals(StartPoint, curve.StartPoint)
                    && comparor.Equals(EndPoint, curve.EndPoint);
            }
        }

        private class TextLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

            public Point3dWrapper Position { get; set; }

            /// <summary>
            /// This hides the base Text, so a value stored here is not visible through a
            /// LabelObject reference.
            /// </summary>
            public new string Text { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                // Text matches ignore case and compare position within tolerance. Any difference
                // in MText formatting codes still makes two labels differ.
                return other is TextLabelObject textLabel
                    && comparor.Equals(Position, textLabel.Position)
                    && string.Equals(Text, textLabel.Text, StringComparison.OrdinalIgnoreCase);
            }
        }

        private class LeaderLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(DocumentManager.GlobalEqualPointTolerance, false);

            public Point3dWrapper TargetPoint { get; set; }

            public Point3dWrapper LabelPosition { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                // Leader labels match only when the target point, the label position and the text
                // all agree.
                return other is LeaderLabelObject leader
                    && comparor.Equals(TargetPoint, leader.TargetPoint)
                    && comparor.Equals(LabelPosition, leader.LabelPosition)
                    && string.Equals(Text, leader.Text, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
