/*
 * Tests ObserveDelegate as an HttpClient handler after SetupHelper.Register. The delegate must
 * return the inner response unchanged while capturing an HttpEvent. It must send events in call
 * order to the ZENBENIA_URL endpoint with the API key header. Without a key, calls must pass
 * through unobserved, and after three failed Node starts it must stop observing.
 * FixedResponseHandler answers every request, so no real network call is made. Because the
 * delegate keeps its state in statics, the constructor clears those fields by reflection before
 * each test. ProcessHelperInUse reads the private process helper the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Zenbenia.Dotnet.Common.Helpers;
using Zenbenia.Dotnet.Plug.Delegates;
using Zenbenia.Dotnet.Plug.Helpers;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zenbenia.Dotnet.Tests
{
    /// <summary>
    /// ObserveDelegate keeps its state in private static fields, so its tests share this class,
    /// which resets those fields before each test.
    /// </summary>
    public class ObserveDelegateTests
    {
        private readonly ListLogger _logger = new ListLogger();

        public ObserveDelegateTests()
        {
            // Value-type fields such as the disabled flag get their default from
            // Activator.CreateInstance, and reference fields get null. A renamed field makes
            // GetField return null, and SetValue then throws.
            foreach (var name in new[] { "_processHelper", "_lastHttpEvent", "_fileHelperOverride", "_disabled" })
            {
                var field = typeof(ObserveDelegate).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
            ObserveDelegate.ApiKeyOverride = null;
            ObserveDelegate.Logger = _logger;
        }

        /// <summary>
        /// Gives tests the helper the delegate created, so they can inspect its process and start
        /// count.
        /// </summary>
        private static IProcessHelper ProcessHelperInUse()
        {
            return (IProcessHelper)typeof(ObserveDelegate)
                .GetField("_processHelper", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static ObserveDelegate Observe(bool isTestMode = false)
        {
            return new ObserveDelegate
            {
                IsTestMode = isTestMode,
                InnerHandler = new FixedResponseHandler(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("done") })
            };
        }

        [Fact]
        public async Task RegisterPutsKeyAndLogLevelInForce()
        {
            // Register prints to the console, so output is captured in a StringWriter and the real
            // writer is restored in finally even if Register throws.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                SetupHelper.Register("key-1", LogLevel.Warning);
            }
            finally
            {
                Console.SetOut(console);
            }
            var observe = Observe(true);
            // In test mode the call is still captured, so LastHttpEvent shows the registered key
            // is in force.
            await new HttpClient(observe).GetAsync("https://example.test/");

            Assert.Contains("Registering Zenbenia.Plug", output.ToString());
            Assert.Equal(LogLevel.Warning, ObserveDelegate.LogLevel);
            Assert.NotNull(observe.LastHttpEvent);
        }

        [Fact]
        public async Task ObservedCallReturnsTheInnerResponseAndCapturesTheEvent()
        {
            SetupHelper.Register("key-2");
            var inner = new HttpResponseMessage(HttpStatusCode.Created) { Content = new StringContent("{\"ok\":true}") };
            inner.Headers.Add("X-Answer", "a1");
            var observe = new ObserveDelegate { IsTestMode = true, InnerHandler = new FixedResponseHandler(inner) };
            // Port 8443 and a two-pair query show that the captured Path excludes the query and
            // that the pairs keep their order.
            var request = new HttpRequestMessage(HttpMethod.Post, "https://example.test:8443/items?a=1&b=two")
            {
                Content = new StringContent("hello")
            };
            request.Headers.Add("X-Trace", "t1");

            var response = await new HttpClient(observe).SendAsync(request);

            // The same response object comes back, and its body is still readable afterwards, so
            // capturing the body does not consume it.
            Assert.Same(inner, response);
            Assert.Equal("{\"ok\":true}", await response.Content.ReadAsStringAsync());
            var captured = observe.LastHttpEvent;
            Assert.Equal("POST", captured.Request.Method);
            Assert.Equal("https", captured.Request.Scheme);
            Assert.Equal("example.test", captured.Request.Host);
            Assert.Equal(8443, captured.Request.Port);
            Assert.Equal("/items", captured.Request.Path);
            Assert.Equal(new[] { "a=1", "b=two" }, captured.Request.Query.Select(pair => $"{pair.Key}={pair.Value}"));
            // Content-Type comes from the StringContent's content headers and is listed after the
            // request's own headers.
            Assert.Equal(new[] { "X-Trace", "Content-Type" }, captured.Request.Headers.Select(pair => pair.Key));
            Assert.Equal("hello", captured.Request.Body);
            Assert.Equal(201, captured.Response.StatusCode);
            Assert.Equal(new[] { "X-Answer", "Content-Type" }, captured.Response.Headers.Select(pair => pair.Key));
            Assert.Equal("{\"ok\":true}", captured.Response.Body);
        }

        [Fact]
        public async Task EventsReachZenbeniaWithTheKeyInOrder()
        {
            // Binding to port 0 gets a free port from the system. The listener is stopped so
            // HttpListener can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The endpoint is set before Register and the first call, and it is cleared in finally
            // so later tests do not pick it up.
            Environment.SetEnvironmentVariable("ZENBENIA_URL", url + "events");
            SetupHelper.Register("key-3");
            // No test mode here, so a real Node process is started, and the finally block kills
            // it.
            var client = new HttpClient(Observe());
            try
            {
                await client.GetAsync("https://example.test/first");
                await client.GetAsync("https://example.test/second");

                foreach (var path in new[] { "/first", "/second" })
                {
                    // WaitAsync bounds each wait at 30 seconds, so a missing event fails the test
                    // instead of hanging it. Receiving /first before /second checks the sending
                    // order.
                    var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
                    var json = JObject.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                    // Closing the response ends the request so the sender can go on to the next
                    // event.
                    context.Response.Close();
                    Assert.Equal("/events", context.Request.Url.AbsolutePath);
                    Assert.Equal("key-3", context.Request.Headers["x-api-key"]);
                    Assert.Equal(path, (string)json["request"]["path"]);
                    Assert.Equal("done", (string)json["response"]["body"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("ZENBENIA_URL", null);
                ProcessHelperInUse()?.GetProcess()?.Kill();
            }
        }

        [Fact]
        public async Task WithoutAKeyTheCallPassesUnobserved()
        {
            // No Register call here, and the constructor cleared ApiKeyOverride, so there is no
            // key.
            var observe = Observe();

            var response = await new HttpClient(observe).GetAsync("https://example.test/");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(1, _logger.Count("DS102"));
            Assert.Null(observe.LastHttpEvent);
        }

        [Fact]
        public async Task ThreeStartsWithoutAScriptDisableObservation()
        {
            SetupHelper.Register("key-5");
            // The probe finds only a path outside the script candidates, so every start attempt
            // fails.
            ObserveDelegate.FileHelperOverride = new OnePathFileHelper("/nowhere/zenbenia_core.js");
            var client = new HttpClient(Observe());

            // Each of the first three calls retries the start: DS011 rises to 1, 2, then 3, the
            // process stays null, and the response is still OK.
            for (var call = 1; call <= 3; call++)
            {
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("https://example.test/")).StatusCode);
                Assert.Equal(call, _logger.Count("DS011"));
                Assert.Null(ProcessHelperInUse().GetProcess());
            }
            Assert.Equal(0, _logger.Count("DS101"));
            // After three failures the fourth and fifth calls do not start Node again: together
            // they log one DS101, and DS011 and the start count stay at 3.
            await client.GetAsync("https://example.test/");
            await client.GetAsync("https://example.test/");

            Assert.Equal(1, _logger.Count("DS101"));
            Assert.Equal(3, _logger.Count("DS011"));
            Assert.Equal(3, ProcessHelperInUse().GetProcessStartCount());
        }

        [Fact]
        public async Task TestModeCapturesWithoutLaunchingNode()
        {
            SetupHelper.Register("key-7");
            var observe = Observe(true);

            await new HttpClient(observe).GetAsync("https://example.test/");

            Assert.NotNull(observe.LastHttpEvent);
            var process = ProcessHelperInUse().GetProcess();
            Assert.NotNull(process);
            // Test mode creates a Process object but never starts it, so reading Id throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => process.Id);
        }
    }
}
