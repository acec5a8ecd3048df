/*
 * Declares the fixed catalogue of modal descriptors, each pairing a display name with a route path
 * and dimensions, and opens a modal by hosting a view model in a web view shown in the progress
 * palette. Most descriptors are shared readonly instances, and All lists them. InitializeModal
 * validates its inputs, creates the web control and keeps it in WebviewViewModal. It then picks a
 * palette title for the active drawing and passes both title and control to the palette service.
 */
using System;
using System.Collections.Generic;

using EVMENIX.Civil3D.Common.Frontend;
using EVMENIX.Civil3D.Common.MVVM.Views;
using Commands.Production;

namespace EVMENIX.Civil3D.Common.Managers
{
    public class ModalManager
    {
        public static readonly Modal Intro = new Modal
        {
            Name = "Introduction",
            Path = "intro",
            Dimensions = new ModalDimensions(1280, 840, 900, 600)
        };

        public static readonly Modal Settings = new Modal
        {
            Name = "Settings",
            Path = "settings",
            Dimensions = new ModalDimensions(1280, 840, 900, 600)
        };

        public static readonly Modal LayerReview = new Modal
        {
            Name = "Layer Review",
            Path = "layer-review",
            Dimensions = new ModalDimensions(531, 840, 400, 600)
        };

        public static readonly Modal LotBlockGrading = new Modal
        {
            Name = "Lot Block Grading",
            Path = "lot-block-v2",
            Dimensions = new ModalDimensions(1280, 840, 900, 600)
        };

        /// <summary>
        /// Dimensions come from HostedRouteDimensions for this route rather than from fixed
        /// numbers, as with Login and Account.
        /// </summary>
        public static readonly Modal BugReport = new Modal
        {
            Name = "Bug Report",
            Path = "bug-report",
            Dimensions = HostedRouteDimensions.ForRoute("bug-report")
        };

        public static readonly Modal TestReport = new Modal
        {
            Name = "Test Report",
            Path = "test-report",
            Dimensions = new ModalDimensions(531, 840, 400, 600)
        };

        public static readonly Modal Login = new Modal
        {
            Name = "Login",
            Path = "login",
            Dimensions = HostedRouteDimensions.ForRoute("login")
        };

        public static readonly Modal Account = new Modal
        {
            Name = "Account",
            Path = "account",
            Dimensions = HostedRouteDimensions.ForRoute("account")
        };

        public static readonly Modal ValidateFeatureLine = new Modal
        {
            Name = "Validate Feature Line Tool",
            Path = "validate-feat-line-tool",
            Dimensions = new ModalDimensions(531, 840, 400, 600)
        };

        public static readonly Modal ProgressBar = new Modal
        {
            Name = "Progress Bar",
            Path = "progress",
            Dimensions = new ModalDimensions(840, 531, 600, 400)
        };

        /// <summary>
        /// Unlike the other descriptors this field is not readonly, so it can be replaced; All
        /// reads its current value on each access.
        /// </summary>
        public static Modal GradingPreparationReview = new Modal
        {
            Name = "Grading Preparation Review",
            Path = "grading-prep-review",
            Dimensions = new ModalDimensions(531, 840, 400, 600)
        };
        public static readonly Modal HoldUp2D = new Modal
        {
            Name = "2D Hold Up",
            Path = "2d-hold-up",
            Dimensions = new ModalDimensions(700, 600, 700, 600)
        };
        public static readonly Modal HoldUp2D3D = new Modal
        {
            Name = "2D/3D Hold Up",
            Path = "2d-3d-hold-up",
            Dimensions = new ModalDimensions(700, 800, 700, 800)
        };
        public static readonly Modal Pre2DHoldUp = new Modal
        {
            Name = "Pre-2D Hold Up",
            Path = "pre-2d-hold-up",
            Dimensions = new ModalDimensions(700, 600, 700, 600)
        };
        public static readonly Modal Wizard = new Modal
        {
            Name = "Wizard",
            Path = "wizard",
            Dimensions = new ModalDimensions(1280, 840, 900, 600)
        };

        /// <summary>
        /// A new list is built on every read, so changes to it do not reach other callers, but the
        /// Modal objects inside are shared.
        /// </summary>
        public static List<Modal> All => new List<Modal>
        {
            Intro,
            Settings,
            LayerReview,
            LotBlockGrading,
            BugReport,
            TestReport,
            Login,
            Account,
            ValidateFeatureLine,
            GradingPreparationReview,
            ProgressBar,
            HoldUp2D,
            HoldUp2D3D,
            Pre2DHoldUp,
            Wizard
        };

        /// <summary>
        /// Holds the control created by the most recent InitializeModal call; each call replaces
        /// it.
        /// </summary>
        public static Web2ViewControl? WebviewViewModal;

        /// <summary>
        /// Throws for a null view model or a blank path before anything is created, so
        /// WebviewViewModal is left unchanged on bad input.
        /// </summary>
        public static void InitializeModal(ViewModelBase? modalView, string path)
        {
            if (modalView == null)
            {
                throw new ArgumentNullException(nameof(modalView));
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Path cannot be null or empty.", nameof(path));
            }

            WebviewViewModal = new Web2ViewControl(modalView, path);
            string? activeFile = WindowFocusHelper.GetC3DFileName();
            // The title defaults to GradingStateManager.FormTitle and is replaced only when the
            // active file name is non-blank and maps to a non-blank title in FormTitlesByFile; a
            // missing or blank entry keeps the default.
            string paletteTitle = GradingStateManager.FormTitle;
            if (!string.IsNullOrWhiteSpace(activeFile)
                && GradingStateManager.FormTitlesByFile.TryGetValue(activeFile!, out string? activeTitle)
                && !string.IsNullOrWhiteSpace(activeTitle))
            {
                paletteTitle = activeTitle!;
            }
            // The palette receives the control just stored in WebviewViewModal.
            PaletteSetServices.ShowProgressPalette(paletteTitle, WebviewViewModal);
        }
    }
}
