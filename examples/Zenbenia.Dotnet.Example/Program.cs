using System;
using System.Net.Http;
using System.Threading.Tasks;
using Zenbenia.Dotnet.Common.Models;
using Zenbenia.Dotnet.Plug.Delegates;
using Zenbenia.Dotnet.Plug.Helpers;
using Microsoft.Extensions.Logging;

namespace Zenbenia.Dotnet.Example
{
    /// <summary>
    /// Gets each URL given as an argument through an observed HttpClient.
    /// </summary>
    public class Program
    {
        public static async Task Main(string[] args)
        {
            SetupHelper.Register(Environment.GetEnvironmentVariable("ZENBENIA_API_KEY"));
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            ObserveDelegate.Logger = loggerFactory.CreateLogger<HttpEvent>();

            using var client = new HttpClient(new ObserveDelegate { InnerHandler = new HttpClientHandler() });
            foreach (var url in args)
            {
                var response = await client.GetAsync(url);
                Console.WriteLine($"{url}: {(int)response.StatusCode}");
            }

            // Gives the queue and Node time to send the events before the program exits.
            await Task.Delay(2000);
        }
    }
}
