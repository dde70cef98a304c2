/*
 * Wraps outgoing HTTP calls so that each request and response is copied into an HttpEvent and
 * queued through a shared IProcessHelper. SendAsync first runs EnsureDependencySetup, which lazily
 * builds a debug logger and the process helper from static settings. NodePresent then decides
 * whether capture happens for the call. Dependencies and the disabled flag are static, so every
 * handler instance shares them. ApiKeyOverride must be set before the first call, or capture is
 * switched off for every later request.
 */
using Zenbenia.Dotnet.Common.Helpers;
using Zenbenia.Dotnet.Common.Models;
using Zenbenia.Dotnet.Plug.Helpers;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zenbenia.Dotnet.Plug.Delegates
{
    /// <summary>
    /// Observes each outgoing call and hands the request/response pair to the Zenbenia process; any
    /// failure in capture is logged, never thrown, so the real call always proceeds.
    /// </summary>
    public class ObserveDelegate : DelegatingHandler
    {
        /// <summary>
        /// Read only while the process helper is being created; if it is empty at that point,
        /// capture is disabled.
        /// </summary>
        public static string ApiKeyOverride { get; set; }

        // default configs
        private static LogLevel _logLevel = LogLevel.Information;
        /// <summary>
        /// Only read when the default logger is first built, so changing it afterwards leaves the
        /// existing logger unchanged.
        /// </summary>
        public static LogLevel LogLevel
        {
            set => _logLevel = value;
            get => _logLevel;
        }
        /// <summary>
        /// Per-instance, unlike the static settings; passed to StartNode whenever this instance
        /// starts the node.
        /// </summary>
        public bool IsTestMode { get; set; }

        /// <summary>
        /// Backed by a static field, so it returns the last event queued by any instance, not
        /// necessarily this one.
        /// </summary>
        public HttpEvent LastHttpEvent => _lastHttpEvent;

        private static object _loggerLock = new object();
        /// <summary>
        /// A logger assigned here before the first call replaces the debug logger that
        /// EnsureDependencySetup would otherwise build.
        /// </summary>
        public static ILogger<HttpEvent> Logger
        {
            set => _logger = value;
            get => _logger;
        }

        /// <summary>
        /// Applied only when the process helper is created, so it must be assigned before the first
        /// request to take effect.
        /// </summary>
        public static IFileHelper FileHelperOverride
        {
            set => _fileHelperOverride = value;
        }

        private static object _processLock = new object();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Must run first because NodePresent and both catch blocks use _logger and
            // _processHelper.
            EnsureDependencySetup(request);

            // Short-circuits, so NodePresent is never reached once setup has disabled capture and
            // left _processHelper null.
            var processForZenbenia = !_disabled && NodePresent();

            // Created on every call but filled and queued only when processForZenbenia is true.
            var httpEvent = new HttpEvent("zenbenia-dotnet");

            if (processForZenbenia)
            {
                try
                {
                    httpEvent.Request = await HttpEventHelper.CreateHttpEventRequest(request);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "DS100: Issue generating httpEvent.Request");
                }
            }

            // Exceptions from the real send are not caught here, so they reach the caller
            // unchanged.
            var response = await base.SendAsync(request, cancellationToken);

            if (processForZenbenia)
            {
                try
                {
                    // Runs even if request capture failed, so a queued event may lack its Request;
                    // a failure here skips queueing.
                    httpEvent.Response = await HttpEventHelper.CreateHttpEventResponse(response);
                    QueueToZenbenia(httpEvent);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "DS100: Issue generating httpEvent.Response");
                }
            }

            return response;
        }

        /// <summary>
        /// Attempts at most one start per call. For example, if the helper reports 3 starts and
        /// still has no process, it logs DS101 and disables capture.
        /// </summary>
        private bool NodePresent()
        {
            if (_processHelper.GetProcess() == null)
            {
                if (_processHelper.GetProcessStartCount() >= 3)
                {
                    _logger.LogError("DS101: Unable to start Zenbenia node process after 3 attempts");
                    lock (_disabledLock)
                    {
                        _disabled = true;
                    }
                    return false;
                }
                else
                {
                    _processHelper.StartNode(IsTestMode);
                    // The start did not yield a process, so this call is not captured and a later
                    // call may retry.
                    if (_processHelper.GetProcess() == null) return false;
                }
            }

            return true;
        }

        private void QueueToZenbenia(HttpEvent httpEvent)
        {
            // Recorded before handing off, so LastHttpEvent is set even if the helper's queueing
            // throws.
            _lastHttpEvent = httpEvent;
            _processHelper.QueueToZenbenia(httpEvent);
        }

        private void EnsureDependencySetup(HttpRequestMessage request)
        {
            if (_logger == null)
            {
                lock (_loggerLock)
                {
                    var loggerFactory = LoggerFactory.Create(builder =>
                    {
                        builder.SetMinimumLevel(_logLevel);
                        builder.AddDebug();
                    });
                    _logger = loggerFactory.CreateLogger<HttpEvent>();
                }
            }

            if (_processHelper == null)
            {
                lock (_processLock)
                {
                    // Another call may have created the helper while this one waited for the lock.
                    if (_processHelper != null) return;
                    // Disables capture without creating the helper. Later calls re-enter this
                    // branch, but _disabled keeps capture off even if a key is set afterwards.
                    if (string.IsNullOrEmpty(ApiKeyOverride))
                    {
                        _logger.LogError("DS102: ApiKey must be specified using a call to Zenbenia.Dotnet.Plug.Helpers.SetupHelper.Register");
                        lock (_disabledLock)
                        {
                            _disabled = true;
                        }
                        return;
                    }

                    // Created once and shared by all handler instances.
                    _processHelper = new ProcessHelper(_logger, ApiKeyOverride, null, null);
                    if (_fileHelperOverride != null)
                    {
                        _processHelper.SetFileHelper(_fileHelperOverride);
                    }
                }
            }
        }

        private static ILogger<HttpEvent> _logger;
        private static IProcessHelper _processHelper;
        private static readonly object _disabledLock = new object();
        private static HttpEvent _lastHttpEvent;
        private static IFileHelper _fileHelperOverride;
        /// <summary>
        /// Set only under _disabledLock by the DS101 and DS102 paths; nothing here clears it.
        /// </summary>
        private static bool _disabled;
    }
}
