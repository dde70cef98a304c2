/*
 * Checks the JSON line that BlockingCollectionQueue writes to a process's standard input for one
 * HttpEvent. It covers the snake_case field names, the metadata block with its schema, creator,
 * UTC timestamp and GUID id, and the omission of fields that were never set. The cat command
 * serves as the process, so the line written to its input can be read back from its output.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Zenbenia.Dotnet.Common.Helpers;
using Zenbenia.Dotnet.Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zenbenia.Dotnet.Tests
{
    public class HttpEventTests
    {
        [Fact]
        public void QueueWritesTheWireFormat()
        {
            // cat echoes the line the queue writes to its standard input.
            using var process = Process.Start(new ProcessStartInfo("cat")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // The queue writes to the standard input of the process it is given. ReadLine below
            // blocks until that line comes back through cat.
            var queue = new BlockingCollectionQueue(process, new ListLogger());
            var httpEvent = new HttpEvent("tests")
            {
                Request = new HttpEventRequest { Method = "GET", Host = "example.test", Path = "/" },
                Response = new HttpEventResponse { StatusCode = 204 }
            };

            queue.Enqueue(httpEvent);
            // DateParseHandling.None keeps created_at as the raw string, so ParseExact checks the
            // exact seven-digit fraction format.
            var json = JsonConvert.DeserializeObject<JObject>(process.StandardOutput.ReadLine(),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            process.Kill();

            var metadata = (JObject)json["metadata"];
            Assert.Equal("http-event", (string)metadata["schema_type"]);
            Assert.Equal(1, (int)metadata["schema_version"]);
            Assert.Equal("tests", (string)metadata["created_by"]);
            var createdAt = DateTime.ParseExact((string)metadata["created_at"], "yyyy-MM-ddTHH:mm:ss.fffffff",
                CultureInfo.InvariantCulture);
            // The timestamp must be within a minute of UtcNow, so a local-time stamp on a machine
            // with a UTC offset fails here.
            Assert.True(Math.Abs((DateTime.UtcNow - createdAt).TotalMinutes) < 1);
            Assert.True(Guid.TryParse((string)metadata["id"], out _));
            var request = (JObject)json["request"];
            Assert.Equal("example.test", (string)request["host"]);
            // Port and both bodies were never set, and the serializer leaves them out instead of
            // writing null.
            Assert.False(request.ContainsKey("port"));
            Assert.False(request.ContainsKey("body"));
            var response = (JObject)json["response"];
            Assert.Equal(204, (int)response["status_code"]);
            Assert.False(response.ContainsKey("body"));
        }
    }
}
