/*
 * Builds the add-in's own ribbon tab and its command buttons, and lets other code later relabel,
 * re-icon, show or hide buttons and panels by command parameter. Buttons made here go into a
 * static registry along with their icon file names, so a theme change can reload their icons for
 * the new theme. The update and theme methods run through RunOnRibbonThread. That needs
 * CaptureRibbonDispatcher to have been called first on the ribbon's own thread; until then their
 * work is logged and dropped. Creating a tab clears the registry, and removing the tab clears it
 * too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.Windows;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Theme;

namespace EVMENIX.Civil3D.Common
{
    internal class AddinRibbonServices
    {
        /// <summary>
        /// Identifier given to the add-in's tab; lookups compare it ordinally with each tab's Id to
        /// find the tab, remove it, or limit panel changes to it.
        /// </summary>
        internal const string TabId = "CA3D4BBE-905C-468D-8C5C-7EAE96F097B8";
        private static readonly string _addinPath = typeof(AddinRibbonServices)
            .Assembly.Location;
        /// <summary>
        /// Icon names passed to this class are resolved against this folder, an Images subfolder
        /// next to the add-in assembly.
        /// </summary>
        private static readonly string _buttonIconsFolder =
            Path.GetDirectoryName(_addinPath) + "\\Images\\";
        private const string _command = "NETLOAD";
        /// <summary>
        /// Guards every read and write of _registeredButtons, which can be reached from whichever
        /// thread calls into this class.
        /// </summary>
        private static readonly object _registryLock = new object();
        /// <summary>
        /// Maps each button created or updated here to the icon file names it last received, so
        /// OnThemeChanged can reload the same icons for another theme.
        /// </summary>
        private static readonly Dictionary<RibbonButton, RibbonIconSet> _registeredButtons =
            new Dictionary<RibbonButton, RibbonIconSet>();
        /// <summary>
        /// Dispatcher of the thread that owns the ribbon. It is null until CaptureRibbonDispatcher
        /// succeeds, and it is written and read with Volatile so a value stored on one thread is
        /// seen on others.
        /// </summary>
        private static Dispatcher _ribbonDispatcher;

        /// <summary>
        /// Subscribes on the first use of the class, so theme changes reach the registry from then
        /// on; nothing here unsubscribes.
        /// </summary>
        static AddinRibbonServices()
        {
            ThemeService.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Stores the dispatcher only when called on that dispatcher's own thread; a null
        /// dispatcher or a call from another thread is logged and leaves any earlier capture in
        /// place.
        /// </summary>
        internal static void CaptureRibbonDispatcher(Dispatcher dispatcher)
        {
            if (dispatcher == null || !dispatcher.CheckAccess())
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[RIBBON] Ignored dispatcher capture outside the ribbon owner thread"
                );
                return;
            }

            Volatile.Write(ref _ribbonDispatcher, dispatcher);
        }

        /// <summary>
        /// Returns true only if a live ribbon palette set has a tab whose Id equals TabId. A
        /// missing or disposed palette set, a missing ribbon control or any exception all give
        /// false.
        /// </summary>
        internal static bool CustomTabExistsOnCurrentRibbon()
        {
            try
            {
                if (
                    RibbonServices.RibbonPaletteSet == null
                    || RibbonServices.RibbonPaletteSet.IsDisposed
                )
                {
                    return false;
                }

                RibbonControl ribbonControl = RibbonServices.RibbonPaletteSet.RibbonControl;
                if (ribbonControl == null)
                {
                    return false;
                }

                for (int i = 0; i < ribbonControl.Tabs.Count; i++)
                {
                    if (
                        string.Equals(
                            ribbonControl.Tabs[i].Id,
                            TabId,
                            StringComparison.Ordinal
                        )
                    )
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Removes the first tab with TabId from the live ribbon and clears the registry; breaking
        /// right after the removal keeps the loop from reading shifted indexes.
        /// </summary>
        public void DeleteRibbon()
        {
            RibbonControl ribbonControl =
                RibbonServices.RibbonPaletteSet != null && !RibbonServices.RibbonPaletteSet.IsDisposed
                    ? RibbonServices.RibbonPaletteSet.RibbonControl
                    : null;
            // When ribbonControl is null, Tabs.Count is a null int?, so i < null is false and the
            // loop never runs; without a live palette set nothing happens.
            for (int i = 0; i < ribbonControl?.Tabs.Count; i++)
            {
                if (string.Equals(ribbonControl.Tabs[i].Id, TabId, StringComparison.Ordinal))
                {
                    ribbonControl?.Tabs.Remove(ribbonControl.Tabs[i]);
                    ClearRegisteredButtons();
                    break;
                }
            }
        }

        /// <summary>
        /// Requires an existing ribbon palette set. The registry is cleared first, so buttons from
        /// a tab built earlier stop getting theme updates; the new tab takes TabId and becomes the
        /// active tab.
        /// </summary>
        public RibbonTab CreateTab(string tabTitle)
        {
            ClearRegisteredButtons();
            RibbonControl ribbonControl = RibbonServices.RibbonPaletteSet.RibbonControl;
            RibbonTab rbnTab = new RibbonTab { Title = tabTitle, Id = TabId };
            ribbonControl.Tabs.Add(rbnTab);
            rbnTab.IsActive = true;
            return rbnTab;
        }

        public RibbonPanelSource CreateRibbonPanelSource(RibbonTab rbnTab, string panelTitle)
        {
            //using a ribbon panel source makes for easier creation
            RibbonPanelSource rpSource = new RibbonPanelSource { Title = panelTitle };
            RibbonPanel rPanel = new RibbonPanel();
            rPanel.Source = rpSource;
            rbnTab.Panels.Add(rPanel);
            return rpSource;
        }

        /// <summary>
        /// Builds a button that shows both image and text, with the command parameter that the
        /// update and visibility methods later match on. Icon arguments are file names under the
        /// Images folder, loaded for the current theme at 16 and 32 pixels and then registered so a
        /// theme change reloads them.
        /// </summary>
        public RibbonButton CreateCommandRibbonButton(
            string title,
            string commandParameter,
            string content,
            string expandedContent,
            string smallImage,
            string largeImage,
            RibbonItemSize size
        )
        {
            RibbonButton rbnButton = new RibbonButton
            {
                ShowImage = true,
                Orientation = Orientation.Vertical,
                Size = size,
                Text = title,
                CommandParameter = commandParameter,
                ShowText = true,
                CommandHandler = new CommandHandler()
            };

            ApplyThemeToButton(
                rbnButton,
                new RibbonIconSet(smallImage, largeImage),
                ThemeService.CurrentTheme
            );

            RibbonToolTip rbnToolTip = new RibbonToolTip
            {
                Command = _command,
                Title = title,
                Content = content,
                ExpandedContent = expandedContent
            };
            rbnButton.ToolTip = rbnToolTip;

            RegisterRibbonButton(
                rbnButton,
                smallImage,
                largeImage
            );

            return rbnButton;
        }

        /// <summary>
        /// Relabels and re-icons every button whose trimmed command parameter ordinally equals the
        /// given one, across all panels of all ribbon tabs and not only this add-in's tab, and then
        /// does the same in the registry. Off the ribbon thread the work is queued, so it may not
        /// be done when this method returns.
        /// </summary>
        internal static void UpdateRibbonButtonInfo(
            string commandParameter,
            string newLabel,
            string newContent,
            string newExpandedContent,
            string newSmallIcon,
            string newLargeIcon
        )
        {
            RunOnRibbonThread(() =>
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon != null)
                {
                    foreach (RibbonTab tab in ribbon.Tabs)
                    {
                        // Panels without a source or items are skipped, and a tab with no Panels
                        // collection yields an empty sequence instead of a null dereference.
                        foreach (
                            RibbonPanel panel in tab.Panels?.Where(p => p?.Source?.Items != null)
                                ?? System.Linq.Enumerable.Empty<RibbonPanel>()
                        )
                        {
                            UpdateButtonsRecursive(
                                panel.Source.Items,
                                commandParameter,
                                newLabel,
                                newContent,
                                newExpandedContent,
                                newSmallIcon,
                                newLargeIcon
                            );
                        }
                    }
                }

                // Registered buttons are updated as well, which reaches buttons created here even
                // when they are not found through ComponentManager.Ribbon.
                UpdateRegisteredButtons(
                    commandParameter,
                    newLabel,
                    newContent,
                    newExpandedContent,
                    newSmallIcon,
                    newLargeIcon
                );

                return;
            });
        }

        /// <summary>
        /// Finds buttons the same way UpdateRibbonButtonInfo does: every tab, nested row panels,
        /// then the registry. A null command parameter matches only buttons whose parameter is null
        /// or not a string.
        /// </summary>
        internal static void UpdateCommandRibbonButtonVisibility(
            string commandParameter,
            bool isVisible
        )
        {
            RunOnRibbonThread(() =>
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon != null)
                {
                    foreach (RibbonTab tab in ribbon.Tabs)
                    {
                        foreach (
                            RibbonPanel panel in tab.Panels?.Where(p => p?.Source?.Items != null)
                                ?? System.Linq.Enumerable.Empty<RibbonPanel>()
                        )
                        {
                            UpdateButtonVisibilityRecursive(
                                panel.Source.Items,
                                commandParameter,
                                isVisible
                            );
                        }
                    }
                }

                UpdateRegisteredButtonVisibility(commandParameter, isVisible);

                return;
            });
        }

        /// <summary>
        /// Sets IsVisible on panels of this add-in's tab whose source title equals panelTitle
        /// exactly. Unlike the button methods it does no trimming, so "Tools " does not match
        /// "Tools".
        /// </summary>
        internal static void UpdateRibbonPanelVisibility(string panelTitle, bool isVisible)
        {
            RunOnRibbonThread(() =>
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon is null)
                    return;

                var tabs = ribbon.Tabs.Where(t => string.Equals(t.Id, TabId, StringComparison.Ordinal));
                foreach (var tab in tabs)
                {
                    foreach (var panel in tab.Panels ?? System.Linq.Enumerable.Empty<RibbonPanel>())
                    {
                        if (panel?.Source == null)
                            continue;

                        if (string.Equals(panel.Source.Title, panelTitle, StringComparison.Ordinal))
                        {
                            panel.IsVisible = isVisible;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs the action inline when already on the ribbon thread; otherwise it queues the action
        /// with BeginInvoke and returns at once. With no captured dispatcher, or one that is
        /// shutting down, the action is logged and dropped.
        /// </summary>
        private static void RunOnRibbonThread(Action action)
        {
            if (action == null)
            {
                return;
            }

            Dispatcher dispatcher = Volatile.Read(ref _ribbonDispatcher);
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                WebView2InitLogger.Instance.LogMessage(
                    "[RIBBON] Skipped ribbon action because its owner dispatcher is unavailable"
                );
                return;
            }

            // The shutdown check is repeated inside the wrapper because a queued action can run
            // after shutdown has begun; non-fatal exceptions are logged instead of escaping onto
            // the dispatcher.
            Action wrapped = () =>
            {
                if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                {
                    return;
                }

                try
                {
                    action();
                }
                catch (Exception ex) when (IsNonFatalRibbonException(ex))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[RIBBON] Failed to run ribbon action",
                        ex
                    );
                }
            };

            if (dispatcher.CheckAccess())
            {
                wrapped();
            }
            else
            {
                try
                {
                    dispatcher.BeginInvoke(wrapped);
                }
                catch (Exception ex) when (IsNonFatalRibbonException(ex))
                {
                    WebView2InitLogger.Instance.LogMessage(
                        "[RIBBON] Failed to schedule ribbon action",
                        ex
                    );
                }
            }
        }

        /// <summary>
        /// Decides which exceptions the catch filters may log and swallow. Out-of-memory, stack
        /// overflow, access violation and insufficient stack fail the filters and keep propagating,
        /// and a null exception also counts as fatal here.
        /// </summary>
        private static bool IsNonFatalRibbonException(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }

            return ex is not OutOfMemoryException
                && ex is not StackOverflowException
                && ex is not AccessViolationException
                && ex is not InsufficientExecutionStackException;
        }

        /// <summary>
        /// Walks an item collection, updating matching buttons and recursing into row panels, and
        /// returns how many buttons were updated. Both sides are trimmed, so a parameter " CMD "
        /// matches "CMD"; a button with a non-string parameter never matches.
        /// </summary>
        private static int UpdateButtonsRecursive(
            RibbonItemCollection items,
            string commandParameter,
            string newLabel,
            string newContent,
            string newExpandedContent,
            string newSmallIcon,
            string newLargeIcon
        )
        {
            int updatedCount = 0;

            foreach (RibbonItem item in items)
            {
                if (item is RibbonButton button)
                {
                    var cmd = button.CommandParameter as string;
                    if (string.Equals(cmd?.Trim(), commandParameter.Trim(), StringComparison.Ordinal))
                    {
                        ApplyUpdatedButtonInfo(
                            button,
                            newLabel,
                            newContent,
                            newExpandedContent,
                            newSmallIcon,
                            newLargeIcon
                        );
                        updatedCount++;
                    }
                }

                if (item is RibbonRowPanel folder)
                {
                    updatedCount += UpdateButtonsRecursive(
                        folder.Items,
                        commandParameter,
                        newLabel,
                        newContent,
                        newExpandedContent,
                        newSmallIcon,
                        newLargeIcon
                    );
                }
            }

            return updatedCount;
        }

        private static int UpdateButtonVisibilityRecursive(
            RibbonItemCollection items,
            string commandParameter,
            bool isVisible
        )
        {
            int updatedCount = 0;

            foreach (RibbonItem item in items)
            {
                if (item is RibbonButton button)
                {
                    var cmd = button.CommandParameter as string;
                    if (string.Equals(cmd?.Trim(), commandParameter?.Trim(), StringComparison.Ordinal))
                    {
                        button.IsVisible = isVisible;
                        updatedCount++;
                    }
                }

                if (item is RibbonRowPanel folder)
                {
                    updatedCount += UpdateButtonVisibilityRecursive(
                        folder.Items,
                        commandParameter,
                        isVisible
                    );
                }
            }

            return updatedCount;
        }

        private static int UpdateRegisteredButtons(
            string commandParameter,
            string newLabel,
            string newContent,
            string newExpandedContent,
            string newSmallIcon,
            string newLargeIcon
        )
        {
            int updatedCount = 0;
            List<RibbonButton> registeredButtons;
            lock (_registryLock)
            {
                // Keys are copied under the lock and the loop then runs without it, since
                // ApplyUpdatedButtonInfo writes back into the registry for each match.
                registeredButtons = _registeredButtons.Keys.ToList();
            }

            foreach (RibbonButton button in registeredButtons)
            {
                if (button == null)
                {
                    continue;
                }

                var cmd = button.CommandParameter as string;
                if (
                    !string.Equals(
                        cmd?.Trim(),
                        commandParameter?.Trim(),
                        StringComparison.Ordinal
                    )
                )
                {
                    continue;
                }

                ApplyUpdatedButtonInfo(
                    button,
                    newLabel,
                    newContent,
                    newExpandedContent,
                    newSmallIcon,
                    newLargeIcon
                );

                updatedCount++;
            }

            return updatedCount;
        }

        private static int UpdateRegisteredButtonVisibility(
            string commandParameter,
            bool isVisible
        )
        {
            int updatedCount = 0;
            List<RibbonButton> registeredButtons;
            lock (_registryLock)
            {
                registeredButtons = _registeredButtons.Keys.ToList();
            }

            foreach (RibbonButton button in registeredButtons)
            {
                if (button == null)
                {
                    continue;
                }

                var cmd = button.CommandParameter as string;
                if (
                    !string.Equals(
                        cmd?.Trim(),
                        commandParameter?.Trim(),
                        StringComparison.Ordinal
                    )
                )
                {
                    continue;
                }

                button.IsVisible = isVisible;
                updatedCount++;
            }

            return updatedCount;
        }


        /// <summary>
        /// Sets both the label and the tooltip title to newLabel, and replaces the content only
        /// when the tooltip is a RibbonToolTip. It then switches the button to horizontal
        /// orientation, loads the new icons for the current theme and re-registers the button with
        /// them, so later theme changes use the new icons.
        /// </summary>
        private static void ApplyUpdatedButtonInfo(
            RibbonButton button,
            string newLabel,
            string newContent,
            string newExpandedContent,
            string newSmallIcon,
            string newLargeIcon
        )
        {
            button.Text = newLabel;

            if (button.ToolTip is RibbonToolTip tooltip)
            {
                tooltip.Title = newLabel;
                tooltip.Content = newContent;
                tooltip.ExpandedContent = newExpandedContent;
            }

            button.ShowImage = true;
            button.Orientation = Orientation.Horizontal;

            var icons = new RibbonIconSet(newSmallIcon, newLargeIcon);
            ApplyThemeToButton(button, icons, ThemeService.CurrentTheme);
            RegisterRibbonButton(button, newSmallIcon, newLargeIcon);
        }

        /// <summary>
        /// Resolves both icon names inside the Images folder; as with Path.Combine, a rooted name
        /// replaces the folder. Icons load at 16 and 32 pixels for the given theme, and when a load
        /// returns null the button keeps its previous image.
        /// </summary>
        private static void ApplyThemeToButton(
            RibbonButton button,
            RibbonIconSet icons,
            CivilThemeVariant theme
        )
        {
            string smallPath = Path.Combine(_buttonIconsFolder, icons.SmallIcon);
            string largePath = Path.Combine(_buttonIconsFolder, icons.LargeIcon);

            BitmapImage image = ImageServices.LoadIcon(smallPath, theme, 16);
            if (image != null)
            {
                button.Image = image;
            }

            BitmapImage largeImage = ImageServices.LoadIcon(largePath, theme, 32);
            if (largeImage != null)
            {
                button.LargeImage = largeImage;
            }
        }

        /// <summary>
        /// Adds the button or overwrites its entry, so a button appears once however often it is
        /// registered.
        /// </summary>
        private static void RegisterRibbonButton(RibbonButton button, string smallIcon, string largeIcon)
        {
            lock (_registryLock)
            {
                _registeredButtons[button] = new RibbonIconSet(smallIcon, largeIcon);
            }
        }

        private static void ClearRegisteredButtons()
        {
            lock (_registryLock)
            {
                _registeredButtons.Clear();
            }
        }

        /// <summary>
        /// Reapplies every registered button's icons on the ribbon thread, using the theme from the
        /// event rather than ThemeService.CurrentTheme. The lock is held while icons load, so
        /// registry calls from other threads wait.
        /// </summary>
        private static void OnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            RunOnRibbonThread(() =>
            {
                lock (_registryLock)
                {
                    foreach (var entry in _registeredButtons.ToList())
                    {
                        ApplyThemeToButton(entry.Key, entry.Value, e.Theme);
                    }
                }
            });
        }

        /// <summary>
        /// Holds icon file names rather than loaded images, so the icons can be loaded again for
        /// each theme.
        /// </summary>
        private class RibbonIconSet
        {
            public RibbonIconSet(string smallIcon, string largeIcon)
            {
                SmallIcon = smallIcon;
                LargeIcon = largeIcon;
            }

            public string SmallIcon { get; }

            public string LargeIcon { get; }
        }
    }
}
