/*
 * Implements a command that lets the user pick one drawing entity and sends its layer name to
 * WebSocket clients. A caller can stage context in the static Pending properties before the
 * command runs. Once a pick succeeds, the command copies and clears that context, may validate the
 * entity as a property line, and broadcasts the results. On cancel, a failed layer read or an
 * exception, the context is cleared and a pick-cancelled message is broadcast. With no active
 * document, the context is cleared silently. Because the context is static, staging again before a
 * pick finishes overwrites the earlier values.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using EVMENIX.Civil3D.Common.Dtos;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Services;
using Core;
using System;
using System.Collections.Generic;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Command to pick a single entity and retrieve its layer name.
    /// Usage: Type 'GETSELECTEDLAYER' in AutoCAD command line, then select an entity to get its layer.
    /// </summary>
    public class GetSelectedLayerCommand : BaseCommand
    {
        #region Constants

        /// <summary>
        /// Serves both as the AutoCAD command name in the CommandMethod attribute and as the
        /// Command value in the layer broadcast.
        /// </summary>
        public const string Parameter = "GETSELECTEDLAYER";
        public const string Title = "Get Selected Layer";
        public const string Content = "Select an entity to retrieve its layer and broadcast it.";
        public const string ExpandedContent = "Lets users pick any drawing entity, sends the layer name to connected WebSocket clients.";

        /// <summary>
        /// Pick context staged before the command runs. It is read once and then reset to null or
        /// false by ClearPendingPickContext.
        /// </summary>
        public static string? PendingLayerType { get; set; }

        public static int? PendingLayerIndex { get; set; }

        public static int? PendingNameIndex { get; set; }

        /// <summary>
        /// Validation runs only when this is true and the pending layer type is eligible.
        /// </summary>
        public static bool PendingEnablePropertyLineEntityValidation { get; set; }

        public static string? PendingWizardSiteName { get; set; }

        #endregion

        #region Command Metadata Properties

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandParameter => Parameter;
        public override string CommandLargeIcon => string.Empty;
        public override string CommandSmallIcon => string.Empty;

        #endregion

        #region Settings Initialization

        /// <summary>
        /// The command has no settings.
        /// </summary>
        protected override List<SettingModel> InitializeSettings()
        {
            return new List<SettingModel>();
        }

        protected override void Run(Document doc)
        {
            ExecuteCommand(doc);
        }

        #endregion

        #region Main Command Execution

        /// <summary>
        /// Command method invoked by AutoCAD when user types 'GETSELECTEDLAYER'
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod(Parameter)]
        public void ExecuteGetSelectedLayerCommand()
        {
            // Without an active document the staged context is cleared with no broadcast.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                ClearPendingPickContext();
                return;
            }

            Run(document);
        }

        #endregion

        #region Command Implementation

        private void ExecuteCommand(Document doc)
        {
            var editor = doc.Editor;

            GradingFeatureLinesLogger.Debug("\n[Get Selected Layer] Started...");

            try
            {
                // Let user select a single entity
                var pso = editor.GetEntity("\nSelect an entity to get its layer:");

                // Any status but OK, including a user cancel, broadcasts a pick-cancelled message
                // that carries the staged context.
                if (pso.Status != PromptStatus.OK)
                {
                    GradingFeatureLinesLogger.Debug("\nCommand canceled by user.");
                    NotifyPickCancelled();
                    return;
                }

                // Get the layer name from the selected entity
                string layerName = GetEntityLayerName(doc, pso.ObjectId);

                if (string.IsNullOrEmpty(layerName))
                {
                    GradingFeatureLinesLogger.Debug("\nFailed to retrieve layer name.");
                    NotifyPickCancelled();
                    return;
                }

                // The context is copied into locals before clearing. Validation and broadcasts
                // below still see it, while the static properties are already reset for the next
                // pick.
                var layerType = PendingLayerType;
                var layerIndex = PendingLayerIndex;
                var nameIndex = PendingNameIndex;
                var validateEntity = PendingEnablePropertyLineEntityValidation;
                var wizardSiteName = PendingWizardSiteName;
                ClearPendingPickContext();

                // Both validation outcomes broadcast the validation result and then the layer
                // name. A failed check only returns early, which skips the success log.
                if (validateEntity && BoundaryLayer3DProfiles.IsBoundaryValidationEligibleJsonName(layerType))
                {
                    var validation = PropertyLineLayerValidator.ValidateSelectedEntity(
                        doc, pso.ObjectId, layerType, wizardSiteName);

                    if (!validation.IsValid)
                    {
                        GradingFeatureLinesLogger.Debug($"\nProperty line layer validation failed: {validation.Message}");
                        PropertyLineValidationMessenger.BroadcastResult(
                            layerName, layerType, validation, layerIndex, nameIndex);
                        BroadcastLayerInfo(layerName);
                        return;
                    }

                    PropertyLineValidationMessenger.BroadcastResult(
                        layerName, layerType, validation, layerIndex, nameIndex);
                }

                GradingFeatureLinesLogger.Debug($"\nLayer '{layerName}' selected successfully.");
                BroadcastLayerInfo(layerName);
            }
            catch (System.Exception ex)
            {
                // If the exception came after the context was cleared, NotifyPickCancelled reads
                // the reset properties and sends null type and indexes.
                NotifyPickCancelled();
                HandleError(doc, ex);
            }
        }

        public static void ClearPendingPickContext()
        {
            PendingLayerType = null;
            PendingLayerIndex = null;
            PendingNameIndex = null;
            PendingEnablePropertyLineEntityValidation = false;
            PendingWizardSiteName = null;
        }

        /// <summary>
        /// The values are read before the clear; in the other order the message would always carry
        /// nulls.
        /// </summary>
        private static void NotifyPickCancelled()
        {
            var layerType = PendingLayerType;
            var layerIndex = PendingLayerIndex;
            var nameIndex = PendingNameIndex;
            ClearPendingPickContext();
            PropertyLineValidationMessenger.BroadcastPickCancelled(layerType, layerIndex, nameIndex);
        }

        #endregion

        #region Entity Layer Retrieval

        /// <summary>
        /// Retrieves the layer name from a selected entity
        /// </summary>
        private static string? GetEntityLayerName(Document doc, ObjectId objectId)
        {
            // Returns null when the id is not an Entity or opening it throws. The transaction is
            // opened for read only and is committed only on the success path.
            try
            {
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    var entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                    if (entity == null)
                    {
                        return null;
                    }

                    string layerName = entity.Layer;
                    tr.Commit();
                    return layerName;
                }
            }
            catch (System.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError reading entity layer: {ex.Message}");
                return null;
            }
        }

        #endregion

        #region Broadcasting

        /// <summary>
        /// Broadcasts the layer name via WebSocket to connected clients
        /// </summary>
        void BroadcastLayerInfo(string layerName)
        {
            // With no server, nothing is sent and no error is raised.
            if (WebSocketServerManager.Server == null)
                return;

            // Sent as a finished progress event at 100, with a one-element Layers array.
            WebSocketServerManager.Server.SendProgress(
                "ProjectLayersUpdate",
                100,
                new Dictionary<string, object>
                {
                    { "Command", Parameter },
                    { "Layers", new string[] { layerName } },
                    { "status", "done" }
                });
        }

        #endregion

        #region Error Handling

        /// <summary>
        /// Handles errors during command execution
        /// </summary>
        private void HandleError(Document doc, System.Exception ex)
        {
            GradingFeatureLinesLogger.Debug($"\nError in Get Selected Layer: {ex.Message}");

            if (WebSocketServerManager.Server != null)
            {
                // The event name is the command's runtime type name, progress is 0, and the
                // payload carries the message and stack trace.
                WebSocketServerManager.Server.SendProgress(
                    this.GetType().Name,
                    0,
                    new Dictionary<string, object>
                    {
                        { "status", "Error" },
                        { "Message", ex.Message },
                        { "StackTrace", ex.StackTrace }
                    }
                );
            }
        }

        #endregion
    }
}
