/*
 * Labels site-validation failures on grading edges in the active drawing. Execute makes one pass
 * over the geometry list given to the constructor, all inside a single transaction. Each edge
 * wrapper whose site result is Invalid has its curve opened for write and handed to the label
 * manager; other geometry is counted but skipped. Failures on single items are counted and logged
 * in one batch, progress is reported every 15 items and on the last one, and the processing-ended
 * notification is raised before the method leaves.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Managers;
using EVMENIX.Civil3D.Common.Types;
using EVMENIX.Civil3D.Common.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EVMENIX.Civil3D.Common.Handlers
{
    public class SiteErrorHandler : BaseErrorHandler
    {
        public override ProcessType ProcessType => ProcessType.Site;

        public SiteErrorHandler(
            Editor editor,
            LayerManager layerManager,
            LabelManager labelManager,
            List<GeometryWrapperBase> geometryBase,
            bool displayFlags) : base(editor, layerManager, labelManager, geometryBase, displayFlags)
        {
        }

        public override void Execute()
        {
            AddSiteLabelsAction();
        }

        /// <summary>
        /// True whenever the list has any entries, even if none of them are edge wrappers.
        /// </summary>
        public override bool CanRun() => _geometryBase.Any();

        private void AddSiteLabelsAction()
        {
            string message = string.Format(_addingMessage, ProcessType.Site.ToString());

            // Bails out before a transaction is opened, still raising the ended notification so
            // listeners are not left waiting.
            if (!_canRun || _cancel)
            {
                OnProcessingEnded();
                return;
            }

            OnProcessingStarted(message, _geometryBase.Count, true);

            int currentCount = 0;
            int errorCount = 0;

            StringBuilder logMessage = new StringBuilder();
            Document doc = DocumentManager.ActiveDocument;

            using TransactionContext transactionContext = TransactionContext.StartTransaction(doc, nameof(AddSiteLabelsAction));

            try
            {
                foreach (var geometry in _geometryBase)
                {
                    // Cancellation is checked before each item; Complete is called before
                    // returning, as on the normal path, so labels added so far go through the same
                    // completion.
                    if (_cancel)
                    {
                        OnProcessingEnded();
                        transactionContext.Complete();
                        return;
                    }

                    try
                    {
                        // Entries that are not edge wrappers still advance currentCount and the
                        // progress report.
                        if (geometry is EdgeWrapperBase edgeWrapper)
                        {
                            AddSiteErrorLabel(edgeWrapper, doc);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        logMessage.AppendLine($"Error processing site for {geometry?.GetType().Name}: {ex.Message}");
                    }

                    currentCount++;
                    // With 40 items, progress is reported at 15, 30 and 40.
                    if (currentCount % 15 == 0 || currentCount == _geometryBase.Count)
                    {
                        OnProcessingProgressed($"Processing site errors: {currentCount} of {_geometryBase.Count}");
                    }
                }

                if (logMessage.Length > 0)
                {
                    GradingFeatureLinesLogger.Debug(logMessage.ToString());
                }

                GradingFeatureLinesLogger.Debug($"\nSite error processing complete: {currentCount} processed, {errorCount} errors\n");
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nCritical error in site error processing: {ex.Message}\n");
                // Rethrown after logging, so the Complete call below is skipped and the
                // transaction is only disposed by the using declaration.
                throw;
            }
            finally
            {
                OnProcessingEnded();
            }

            // Reached only when the loop finishes without cancellation or a rethrown exception.
            transactionContext.Complete();
        }

        private void AddSiteErrorLabel(EdgeWrapperBase edgeWrapper, Document doc)
        {
            try
            {
                // If Attributes is null, the null-conditional yields null, which is not Invalid,
                // so the edge is skipped rather than throwing.
                if (edgeWrapper.Attributes?.SiteResult.ActionResultType != ActionResultType.Invalid)
                {
                    return;
                }

                // This text is used only in the log line below; the label itself is drawn from the
                // curve.
                string flagLabel = edgeWrapper.Attributes.SiteResult.Error ?? "Site validation failed";
                string labelLayer = LayerManager.InvalidSiteLayerName;

                Autodesk.AutoCAD.Colors.Color labelColor = LayerManager.InvalidSiteLineLayerColor;

                // Relies on the transaction started by AddSiteLabelsAction being the top
                // transaction; if the object is not a Curve, null is passed on to the label
                // manager.
                Curve curve = doc.Database.TransactionManager.TopTransaction.GetObject(edgeWrapper.ObjectId, OpenMode.ForWrite) as Curve;

                _labelManager.DrawCurveLabelWithLayer(curve, labelLayer, labelColor, out ObjectId ObjectId, out bool _, edgeWrapper.ObjectId, ProcessType.Site);
                GradingFeatureLinesLogger.Debug($"Added site error label for {edgeWrapper.ObjectId.Handle.Value}: {flagLabel}\n");
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here, so they never reach the caller's catch and are
                // not added to its error count.
                GradingFeatureLinesLogger.Debug($"Error adding site error label: {ex.Message}\n");
            }
        }
    }
}
