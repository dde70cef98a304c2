/*
 * Launches and tracks the Node process that receives HTTP events, and routes events to it through
 * a BlockingCollectionQueue. StartNode runs under a lock and resolves the executable, script and
 * API key from a ConfigurationHelper. It then builds a new process and a new queue bound to it,
 * and starts the process unless in test mode. QueueToZenbenia passes events to whichever queue is
 * current; before any queue exists it only logs. Output, error and exit events from the process
 * are forwarded to the logger.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Zenbenia.Dotnet.Common.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Zenbenia.Dotnet.Common.Helpers
{
    public class ProcessHelper : IProcessHelper
    {
        private readonly IConfigurationHelper _configurationHelper;
        private BlockingCollectionQueue _blockingCollectionQueue;
        private readonly ILogger<HttpEvent> _logger;
        private Process _process;
        /// <summary>
        /// Counts every StartNode call, including failed and test-mode calls. Reset sets it back to
        /// zero.
        /// </summary>
        private int _processStartCount = 0;
        /// <summary>
        /// Serializes whole StartNode calls, so two starts cannot interleave creating the process
        /// and the queue.
        /// </summary>
        private readonly object _processLock = new object();

        public ProcessHelper(ILogger<HttpEvent> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configurationHelper = new ConfigurationHelper(logger, configuration);
        }
        
        public ProcessHelper(ILogger<HttpEvent> logger, string apiKey, string nodeLocation = null, string scriptLocation = null)
        {
            _logger = logger;
            _configurationHelper = new ConfigurationHelper(logger, apiKey, nodeLocation, scriptLocation);
        }

        public void StartNode(bool isTestMode = false)
        {
            lock (_processLock)
            {
                // Incremented before anything can fail, so attempts that end in an error still
                // raise the count.
                _processStartCount++;

                try
                {
                    // Each call replaces the previous process without stopping it.
                    _process = new Process();
                    _process.StartInfo.FileName = _configurationHelper.GetNodeLocation();
                    string scriptLocation = _configurationHelper.DetermineScriptLocation();
                    // A missing script clears _process and returns before a new queue is made. Any
                    // earlier queue therefore stays current, bound to the earlier process.
                    if (scriptLocation == null)
                    {
                        _logger.LogError($"DS011 Unable to find script location from configured location: {_configurationHelper.GetScriptLocation()} - No observations will be possible");
                        _process = null;
                        return;
                    }
                    // The API key travels as a plain command-line argument after the script path.
                    _process.StartInfo.Arguments = $"\"{Path.GetFullPath(scriptLocation)}\" {_configurationHelper.GetApiKey()}";
                    // Logs only whether the key is non-empty, never its value.
                    _logger.LogInformation($"DS004: Running node: {_process.StartInfo.FileName} with script: {scriptLocation} and api key present: {!string.IsNullOrEmpty(_configurationHelper.GetApiKey())}");
                    // The queue is created before the process starts; until then it drops events
                    // because HasExited throws and the error is logged.
                    // The queue being replaced is completed, so its consumer thread ends once it drains.
                    _blockingCollectionQueue?.CompleteAdding();
                    _blockingCollectionQueue = new BlockingCollectionQueue(_process, _logger);
                    // In test mode the new queue is bound to a configured Process that was never
                    // started, and GetProcess returns that object.
                    if (isTestMode) 
                        return;
                    startNodeProcess();
                }
                catch (Exception exception)
                {
                    // If Process.Start throws, the queue created above stays current and keeps its
                    // own reference to the failed process.
                    _process = null;
                    _logger.LogError(exception, $"DS005: Issue starting node: {exception.Message}");
                }
            }
        }

        public void SetFileHelper(IFileHelper fileHelper) 
        {
            _configurationHelper.SetFileHelper(fileHelper);
        }

        /// <summary>
        /// Clears only the process reference and the counter. The current queue and any running
        /// process are left as they are.
        /// </summary>
        public void Reset()
        {
            _process = null;
            _processStartCount = 0;
        }

        public Process GetProcess()
        {
            return _process;
        }

        public int GetProcessStartCount()
        {
            return _processStartCount;
        }

        public void QueueToZenbenia(HttpEvent httpEvent)
        {
            if (_blockingCollectionQueue != null)
            {
                _blockingCollectionQueue.Enqueue(httpEvent);
            }
            else
            {
                _logger.LogInformation("DS009: Blocking collection not present when attempting to queue event");
            }
        }
        
        [ExcludeFromCodeCoverage]
        private void startNodeProcess()
        {
            // Only reached from StartNode, right after _process has been assigned.
            if (_process != null)
            {
                // Runs Node from the host executable's directory.
                _process.StartInfo.WorkingDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
                // UseShellExecute must be false for the standard streams to be redirected.
                _process.StartInfo.UseShellExecute = false;
                _process.StartInfo.RedirectStandardInput = true;
                _process.StartInfo.RedirectStandardOutput = true;
                _process.StartInfo.RedirectStandardError = true;
                _process.ErrorDataReceived += _process_ErrorDataReceived;
                // Required for the Exited event to be raised.
                _process.EnableRaisingEvents = true;
                _process.Exited += _process_Exited;
                _process.OutputDataReceived += _process_OutputDataReceived;
                _process.StartInfo.CreateNoWindow = true;
                _process.Start();
                // The asynchronous reads can only begin after Start. They keep the output and
                // error pipes drained into the handlers below.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }
        }

        private void _process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // e.Data is null when the output stream closes, so that final call logs an empty
            // value.
            _logger.LogDebug($"DS006: Output data received: {e.Data}");
        }

        [ExcludeFromCodeCoverage]
        private void _process_Exited(object sender, EventArgs e)
        {
            _logger.LogInformation("DS007: Process exited.");
        }

        [ExcludeFromCodeCoverage]
        private void _process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            _logger.LogError($"DS008: Error data received: {e.Data}");
        }
    }
}
