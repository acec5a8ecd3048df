using System;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using EVMENIX.Civil3D.Common.MVVM.Models;

namespace EVMENIX.Civil3D.Common.Services
{
    /// <summary>
    /// Wizard state kept per open drawing: the current wizard session, the layer configuration the
    /// 2D wizard saved for the work to pick up, and the project name it entered. Clearing the
    /// session forgets all three; whether the drawing has been through the wizard before is kept
    /// for as long as the drawing is open. A null document has no state.
    /// </summary>
    public static class WizardStateService
    {
        private static readonly object _lock = new object();
        private static readonly ConditionalWeakTable<Document, WizardState> _states =
            new ConditionalWeakTable<Document, WizardState>();

        /// <summary>
        /// Starts a new wizard session for the drawing, replacing any session id it had. The
        /// pending payload and project name are kept, so the wizard can offer the earlier choices.
        /// </summary>
        public static void StartWizardSession(Document doc)
        {
            if (doc == null)
            {
                return;
            }

            lock (_lock)
            {
                GetState(doc).SessionId = Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// The drawing's wizard session id, or null when no session is running.
        /// </summary>
        public static string GetWizardSessionId(Document doc)
        {
            if (doc == null)
            {
                return null;
            }

            lock (_lock)
            {
                return _states.TryGetValue(doc, out WizardState state) ? state.SessionId : null;
            }
        }

        /// <summary>
        /// Ends the drawing's wizard session and forgets its pending payload and project name.
        /// </summary>
        public static void ClearWizardSession(Document doc)
        {
            if (doc == null)
            {
                return;
            }

            lock (_lock)
            {
                if (_states.TryGetValue(doc, out WizardState state))
                {
                    state.SessionId = null;
                    state.PendingWizard2DPayload = null;
                    state.PendingProjectName = null;
                }
            }
        }

        /// <summary>
        /// Marks that the drawing went through the wizard, so it reopens in its returning state.
        /// </summary>
        public static void SetWizardCompleted(Document doc)
        {
            if (doc == null)
            {
                return;
            }

            lock (_lock)
            {
                GetState(doc).CompletedOnce = true;
            }
        }

        public static bool HasCompletedWizardOnce(Document doc)
        {
            if (doc == null)
            {
                return false;
            }

            lock (_lock)
            {
                return _states.TryGetValue(doc, out WizardState state) && state.CompletedOnce;
            }
        }

        /// <summary>
        /// Stores the layer configuration the 2D wizard saved, replacing the earlier one.
        /// </summary>
        public static void SetPendingWizard2DPayload(Document doc, LayerConfiguration payload)
        {
            if (doc == null)
            {
                return;
            }

            lock (_lock)
            {
                GetState(doc).PendingWizard2DPayload = payload;
            }
        }

        /// <summary>
        /// The layer configuration the wizard saved for the drawing, or null. It stays until the
        /// wizard session is cleared, so every step of the run reads the same one.
        /// </summary>
        public static LayerConfiguration GetPendingWizard2DPayload(Document doc)
        {
            if (doc == null)
            {
                return null;
            }

            lock (_lock)
            {
                return _states.TryGetValue(doc, out WizardState state) ? state.PendingWizard2DPayload : null;
            }
        }

        public static void SetPendingProjectName(Document doc, string projectName)
        {
            if (doc == null)
            {
                return;
            }

            lock (_lock)
            {
                GetState(doc).PendingProjectName = projectName;
            }
        }

        /// <summary>
        /// Returns the project name the wizard entered and forgets it, so it is applied once.
        /// </summary>
        public static string GetAndClearPendingProjectName(Document doc)
        {
            if (doc == null)
            {
                return null;
            }

            lock (_lock)
            {
                if (!_states.TryGetValue(doc, out WizardState state))
                {
                    return null;
                }

                string projectName = state.PendingProjectName;
                state.PendingProjectName = null;
                return projectName;
            }
        }

        private static WizardState GetState(Document doc)
        {
            return _states.GetValue(doc, _ => new WizardState());
        }

        private sealed class WizardState
        {
            public string SessionId;
            public bool CompletedOnce;
            public LayerConfiguration PendingWizard2DPayload;
            public string PendingProjectName;
        }
    }
}
