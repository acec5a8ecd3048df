/*
 * Starts the desktop companion as a single-instance WPF application. OnStartup does one of three
 * things: runs the crash-capture enable command and exits, forwards its arguments to an already
 * running instance and exits, or creates and starts the controller. Any startup failure is logged,
 * shown in a message box, and ends with exit code 1. OnExit disposes the controller, then releases
 * the mutex only if this process owns it, and disposes it.
 */
using System;
using System.Text.Json;
using EVMENIX.Civil3D.Common.Configuration;
using EVMENIX.Civil3D.Common.Loggers;
using Microsoft.Win32;

namespace EVMENIX.Civil3D.DesktopHost;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so instances in other sessions do
    /// not block one another.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\LORDETEC.Civil3D.DesktopHost";
    private System.Threading.Mutex? _singleInstanceMutex;
    /// <summary>
    /// Ownership is tracked separately because a second instance also holds a Mutex object without
    /// owning it, and releasing an unowned mutex throws.
    /// </summary>
    private bool _ownsSingleInstanceMutex;
    private DesktopCompanionController? _controller;

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // This flag is checked before the single-instance check, so the command runs even
            // while another instance is open.
            if (DesktopCommandLine.HasFlag(e.Args, "--enable-wer"))
            {
                RunWerEnableCommandAndExit();
                return;
            }

            // A second instance passes its arguments, or an empty array, to the first instance and
            // exits with code 0 without creating a controller.
            if (!TryAcquireSingleInstance())
            {
                DesktopSingleInstanceCommandRelay.TrySendToRunningInstance(e.Args ?? Array.Empty<string>());
                Shutdown(0);
                return;
            }

            _controller = new DesktopCompanionController(this);
            _controller.Start(e.Args ?? Array.Empty<string>());
        }
        catch (Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] Startup failed", ex);
            System.Windows.MessageBox.Show(
                "The LORDETEC desktop companion could not start.\n\n" + ex.Message,
                "LORDETEC Desktop Companion",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        try
        {
            _controller?.Dispose();
            _controller = null;
        }
        finally
        {
            // Mutex cleanup sits in finally so it still runs if controller disposal throws;
            // base.OnExit is called last.
            if (_singleInstanceMutex is not null)
            {
                if (_ownsSingleInstanceMutex)
                {
                    _singleInstanceMutex.ReleaseMutex();
                }

                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                _ownsSingleInstanceMutex = false;
            }

            base.OnExit(e);
        }
    }

    /// <summary>
    /// Requests initial ownership at creation. isNewInstance is true only when this call created
    /// the mutex, and only in that case does this process own it.
    /// </summary>
    private bool TryAcquireSingleInstance()
    {
        _singleInstanceMutex = new System.Threading.Mutex(
            initiallyOwned: true,
            SingleInstanceMutexName,
            out var isNewInstance);
        _ownsSingleInstanceMutex = isNewInstance;
        return isNewInstance;
    }

    /// <summary>
    /// Requires administrator rights; without them a warning is shown and the app exits with code
    /// 1. Success exits with code 0, and any failure is logged, shown, and exits with code 1.
    /// </summary>
    private void RunWerEnableCommandAndExit()
    {
        try
        {
            if (!DesktopCrashDumpConfigurator.IsAdministrator())
            {
                System.Windows.MessageBox.Show(
                    "Administrator permissions are required to enable Civil 3D crash capture.",
                    "LORDETEC Desktop Companion",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                Shutdown(1);
                return;
            }

            DesktopCrashDumpConfigurator.EnableForAcad();
            System.Windows.MessageBox.Show(
                "Civil 3D crash capture has been enabled.",
                "LORDETEC Desktop Companion",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            Shutdown(0);
        }
        catch (Exception ex)
        {
            WebView2InitLogger.Instance.LogMessage("[DesktopHost] Failed to enable WER dumps", ex);
            System.Windows.MessageBox.Show(
                "Failed to enable Civil 3D crash capture.\n\n" + ex.Message,
                "LORDETEC Desktop Companion",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
