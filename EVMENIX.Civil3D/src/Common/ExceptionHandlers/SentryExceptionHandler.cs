/*
 * Hooks three global exception sources (the WPF dispatcher, the AppDomain and unobserved tasks) so
 * each unhandled exception is reported in three ways: recorded as a crash breadcrumb by
 * RecordUnhandled, written to the WebView2 init log, then sent to Sentry. Each handler catches and
 * logs its own failures so reporting never throws back into the raising event. Every call to
 * Initialize adds another set of subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EVMENIX.Civil3D.Common.Loggers;
using EVMENIX.Civil3D.Common.Services;
using Sentry;

namespace EVMENIX.Civil3D.Common.ExceptionHandlers
{
    public static class SentryExceptionHandler
    {
        private static readonly WebView2InitLogger _logger = WebView2InitLogger.Instance;

        /// <summary>
        /// Initializes global exception handlers for WPF, .NET, and Tasks.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                _logger.LogMessage("[SENTRY] Setting up global exception handlers");

                // Dispatcher.CurrentDispatcher creates a dispatcher for the calling thread if it
                // has none, so without a WPF Application the handler binds to whichever thread
                // runs Initialize.
                var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
                if (dispatcher != null)
                {
                    dispatcher.UnhandledException += (sender, args) =>
                    {
                        try
                        {
                            // Args.Handled is left unset, so after capture the dispatcher still
                            // applies its default handling of the exception.
                            RecordUnhandled("dispatcher", args.Exception, terminating: false);
                            _logger.LogMessage("[SENTRY] Captured dispatcher unhandled exception", args.Exception);
                            SentrySdk.CaptureException(args.Exception);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogMessage("[SENTRY] Error handling dispatcher exception", ex);
                        }
                    };
                }

                AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                {
                    try
                    {
                        // ExceptionObject need not be an Exception; then ex is null, and
                        // RecordUnhandled stores empty strings and an HResult of 0.
                        var ex = args.ExceptionObject as Exception;
                        RecordUnhandled("app-domain", ex, terminating: args.IsTerminating);
                        _logger.LogMessage("[SENTRY] Captured AppDomain unhandled exception", ex);
                        SentrySdk.CaptureException(ex);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("[SENTRY] Error handling AppDomain exception", ex);
                    }
                };

                TaskScheduler.UnobservedTaskException += (sender, args) =>
                {
                    try
                    {
                        RecordUnhandled("unobserved-task", args.Exception, terminating: false);
                        _logger.LogMessage("[SENTRY] Captured unobserved task exception", args.Exception);
                        SentrySdk.CaptureException(args.Exception);
                        // Marking the exception observed keeps the runtime from escalating it
                        // under its unobserved-task policy once it has been reported.
                        args.SetObserved();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("[SENTRY] Error handling task exception", ex);
                    }
                };

                _logger.LogMessage("[SENTRY] Global exception handlers initialized successfully");
            }
            catch (Exception ex)
            {
                _logger.LogMessage("[SENTRY] Failed to initialize global exception handlers", ex);
            }
        }

        // Records the unhandled exception as a crash breadcrumb in the E2E event sink.
        // Capture-and-continue only: the exception is never rethrown or handled here.
        private static void RecordUnhandled(string source, Exception exception, bool terminating)
        {
            // Each field falls back to an empty string or 0 for a null exception, so the
            // dictionary never holds null values.
            var fields = new Dictionary<string, object>
            {
                ["source"] = source,
                ["terminating"] = terminating,
                ["exceptionType"] = exception?.GetType().FullName ?? string.Empty,
                ["hresult"] = exception?.HResult ?? 0,
                ["message"] = exception?.Message ?? string.Empty,
                ["stackTrace"] = exception?.StackTrace ?? string.Empty
            };

            Civil3dE2EEventSink.RecordCrashBreadcrumb("unhandled-managed-exception", fields, null);
        }
    }
}
