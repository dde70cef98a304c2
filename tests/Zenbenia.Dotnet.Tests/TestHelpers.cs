using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Zenbenia.Dotnet.Common.Helpers;
using Zenbenia.Dotnet.Common.Models;
using Microsoft.Extensions.Logging;

namespace Zenbenia.Dotnet.Tests
{
    /// <summary>
    /// Keeps every logged message so tests can look for the DS codes.
    /// </summary>
    public class ListLogger : ILogger<HttpEvent>
    {
        public List<string> Messages { get; } = new List<string>();

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            lock (Messages)
            {
                Messages.Add(formatter(state, exception));
            }
        }

        public int Count(string code)
        {
            lock (Messages)
            {
                return Messages.FindAll(message => message.StartsWith(code)).Count;
            }
        }
    }

    /// <summary>
    /// A file probe that finds only the one path it is given.
    /// </summary>
    public class OnePathFileHelper : IFileHelper
    {
        private readonly string _path;

        public OnePathFileHelper(string path)
        {
            _path = path;
        }

        public bool Exists(string path)
        {
            return path == _path;
        }
    }

    /// <summary>
    /// The inner handler: answers every request with the response it is given.
    /// </summary>
    public class FixedResponseHandler : HttpMessageHandler
    {
        private readonly HttpResponseMessage _response;

        public FixedResponseHandler(HttpResponseMessage response)
        {
            _response = response;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(_response);
        }
    }
}
