using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using Autodesk.AutoCAD.Windows;
using Commands.Production;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.MVVM.Views;

namespace EVMENIX.Civil3D.Common
{
    /// <summary>
    /// Owns the plug-in's palette set in the host: one tab per title (a drawing's form title, or
    /// the progress tab), shown, activated, closed and cleared from the commands and web screens.
    /// </summary>
    public static class PaletteSetServices
    {
        private const string PaletteSetName = "EVMENIX";
        private static readonly Guid PaletteSetId = new Guid("5b0e3a52-7d1c-4f63-9d2e-8a41c6f0b7d3");
        private static readonly object _sync = new object();

        /// <summary>
        /// Tab titles in the order of the palette set's tabs, with the control each tab shows.
        /// </summary>
        private static readonly List<KeyValuePair<string, UserControl>> _tabs = new List<KeyValuePair<string, UserControl>>();

        /// <summary>
        /// The host palette set; null until the first palette is shown.
        /// </summary>
        public static PaletteSet? Palette { get; private set; }

        /// <summary>
        /// Shows <paramref name="control"/> in the tab named <paramref name="title"/>, replacing
        /// what that tab showed before, and makes the palette set visible.
        /// </summary>
        /// <param name="title">Tab title; one tab exists per title.</param>
        /// <param name="control">The view the tab shows.</param>
        /// <param name="keepFocus">Whether the palette keeps the keyboard focus.</param>
        /// <param name="opacity">Palette opacity in percent.</param>
        /// <param name="visible">Whether the palette set is shown.</param>
        /// <param name="activate">Whether the tab becomes the active one.</param>
        public static void ShowProgressPalette(
            string title,
            UserControl control,
            bool keepFocus = true,
            int opacity = 100,
            bool visible = true,
            bool activate = true)
        {
            if (control == null)
            {
                throw new ArgumentNullException(nameof(control));
            }

            string tabName = string.IsNullOrWhiteSpace(title) ? PaletteSetName : title;
            UserControl? replaced = null;
            lock (_sync)
            {
                var palette = EnsurePalette();
                int index = IndexOf(tabName);
                if (index >= 0)
                {
                    replaced = _tabs[index].Value;
                    palette.Remove(index);
                    _tabs.RemoveAt(index);
                }

                if (control is Web2ViewControl webControl)
                {
                    webControl.TabName = tabName;
                    if (webControl.ViewModel != null)
                    {
                        webControl.ViewModel.TabName = tabName;
                    }
                }

                palette.AddVisual(tabName, control);
                _tabs.Add(new KeyValuePair<string, UserControl>(tabName, control));
                palette.KeepFocus = keepFocus;
                palette.Opacity = opacity;
                palette.Visible = visible;
                if (visible)
                {
                    GradingStateManager.EntirePanelClosed = false;
                }

                if (activate)
                {
                    palette.Activate(_tabs.Count - 1);
                }
            }

            if (replaced != null && !ReferenceEquals(replaced, control))
            {
                ReleaseView(replaced);
            }
        }

        /// <summary>
        /// Closes the named tab, or the active tab when no name is given. The palette set is
        /// hidden once its last tab is closed.
        /// </summary>
        public static Task CloseActiveTab(string? tabName = null)
        {
            UserControl? closed = null;
            lock (_sync)
            {
                var palette = Palette;
                if (palette == null || _tabs.Count == 0)
                {
                    return Task.CompletedTask;
                }

                int index = string.IsNullOrEmpty(tabName) ? palette.ActiveIndex : IndexOf(tabName!);
                if (index < 0 || index >= _tabs.Count)
                {
                    return Task.CompletedTask;
                }

                closed = _tabs[index].Value;
                palette.Remove(index);
                _tabs.RemoveAt(index);
                if (_tabs.Count == 0)
                {
                    palette.Visible = false;
                }
            }

            ReleaseView(closed);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Makes the named tab the active one and shows the palette set. Does nothing when no
        /// tab has that name.
        /// </summary>
        public static void ActivateTab(string tabName)
        {
            lock (_sync)
            {
                var palette = Palette;
                int index = string.IsNullOrEmpty(tabName) ? -1 : IndexOf(tabName);
                if (palette == null || index < 0)
                {
                    return;
                }

                palette.Activate(index);
                palette.Visible = true;
                GradingStateManager.EntirePanelClosed = false;
            }
        }

        /// <summary>
        /// True when the palette set has a tab with this title.
        /// </summary>
        public static bool TabExistsInPalette(string tabName)
        {
            if (string.IsNullOrEmpty(tabName))
            {
                return false;
            }

            lock (_sync)
            {
                return Palette != null && IndexOf(tabName) >= 0;
            }
        }

        /// <summary>
        /// Removes every tab (used while the palette set is hidden, so it keeps no stale tabs).
        /// </summary>
        public static void RemoveAllTabsTemp()
        {
            var removed = new List<UserControl>();
            lock (_sync)
            {
                var palette = Palette;
                if (palette == null)
                {
                    _tabs.Clear();
                    return;
                }

                for (int index = _tabs.Count - 1; index >= 0; index--)
                {
                    removed.Add(_tabs[index].Value);
                    palette.Remove(index);
                }

                _tabs.Clear();
            }

            foreach (var view in removed)
            {
                ReleaseView(view);
            }
        }

        private static PaletteSet EnsurePalette()
        {
            if (Palette == null)
            {
                Palette = new PaletteSet(PaletteSetName, PaletteSetId);
                Palette.StateChanged += OnPaletteStateChanged;
                _tabs.Clear();
            }

            return Palette;
        }

        /// <summary>
        /// Hiding the palette set closes the whole panel, until a command starts or a tab is shown
        /// again.
        /// </summary>
        private static void OnPaletteStateChanged(object sender, PaletteSetStateEventArgs e)
        {
            if (e.NewState == StateEventIndex.Hide)
            {
                GradingStateManager.EntirePanelClosed = true;
            }
        }

        private static int IndexOf(string tabName)
        {
            return _tabs.FindIndex(tab => string.Equals(tab.Key, tabName, StringComparison.Ordinal));
        }

        /// <summary>
        /// A web view that left the palette is disposed once the current message has been
        /// handled, since it may be the view whose message closed the tab.
        /// </summary>
        private static void ReleaseView(UserControl? view)
        {
            if (view is not Web2ViewControl webControl || webControl.ViewModel == null)
            {
                return;
            }

            try
            {
                var viewModel = webControl.ViewModel;
                webControl.Dispatcher.BeginInvoke(new Action(() => viewModel.Dispose()));
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage($"Palette tab release failed: {ex.Message}", LogLevel.Warning);
            }
        }
    }
}
