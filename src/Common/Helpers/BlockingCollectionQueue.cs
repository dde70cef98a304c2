/*
 * Feeds HTTP events into the standard input of a running Node process as camel-cased JSON, one
 * event per line, from a single dedicated consumer thread. Callers can hand events to Enqueue from
 * any thread. The thread started in the constructor blocks on the collection, then serializes and
 * writes each event. Any failure is logged and the loop moves on to the next event. Events taken
 * after the process has exited are dropped without a log entry.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Zenbenia.Dotnet.Common.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Zenbenia.Dotnet.Common.Helpers
{
    public class BlockingCollectionQueue
    {
        private readonly Process _nodeProcess;
        /// <summary>
        /// This collection is unbounded, so Add never blocks producers. The consumer thread is its
        /// only reader.
        /// </summary>
        private readonly BlockingCollection<HttpEvent> _jobs = new BlockingCollection<HttpEvent>();
        private readonly Thread _thread;
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private readonly ILogger<HttpEvent> _logger;
        
        public BlockingCollectionQueue(Process nodeProcess, ILogger<HttpEvent> logger)
        {
            _nodeProcess = nodeProcess;
            _logger = logger;
            // Properties are written in camel case, so for example Metadata appears as metadata in
            // the JSON.
            _jsonSerializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            // A background thread so it never keeps the host process alive; the loop ends only
            // once CompleteAdding is called and the collection drains.
            _thread = new Thread(onStart) {IsBackground = true};
            _thread.Start();
        }

        public void Enqueue(HttpEvent job)
        {
            // Throws InvalidOperationException once CompleteAdding has been called on this
            // instance.
            _jobs.Add(job);
        }

        public void CompleteAdding()
        {
            _jobs.CompleteAdding();
        }

        private void onStart()
        {
            // Blocks while the collection is empty. The loop ends only after adding is completed
            // and the last item has been taken.
            foreach (var httpEvent in _jobs.GetConsumingEnumerable())
            {
                try
                {
                    if (_nodeProcess.HasExited) continue;
                    var json = JsonConvert.SerializeObject(httpEvent, _jsonSerializerSettings);
                    _logger.LogDebug($"DS100: Calling Zenbenia: {json}");
                    // Default serializer formatting puts no line breaks inside the JSON, so each
                    // newline marks the end of exactly one event.
                    _nodeProcess.StandardInput.WriteLine(json);
                    _logger.LogDebug("DS101: Zenbenia called");
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "DS102: Issue calling Zenbenia");
                }
            }
        }
    }
}
