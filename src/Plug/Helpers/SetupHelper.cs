/*
 * Stores the API key and log level in static members of ObserveDelegate, so they apply
 * process-wide.
 */
using System;
using Zenbenia.Dotnet.Plug.Delegates;
using Microsoft.Extensions.Logging;

namespace Zenbenia.Dotnet.Plug.Helpers
{
    public class SetupHelper
    {
        public static void Register(string apiKey, LogLevel logLevel = LogLevel.Information)
        {
            Console.WriteLine("Registering Zenbenia.Plug");
            ObserveDelegate.ApiKeyOverride = apiKey;
            ObserveDelegate.LogLevel = logLevel;
        }
    }
}
