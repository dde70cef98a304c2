/*
 * Request half of an event as it is serialized to the Node process.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenbenia.Dotnet.Common.Models
{
    public class HttpEventRequest : HttpEventBase
    {
        public string Method { get; set; }
        public string Scheme{ get; set; }
        public string User{ get; set; }
        public string Password{ get; set; }
        public string Host{ get; set; }
        /// <summary>
        /// Port and Body are left out of the JSON entirely when null. The other properties are
        /// written as null under the queue's serializer settings.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Port{ get; set; }
        public string Path { get; set; }
        public List<HttpEventKeyValuePair>? Query{ get; set; }
        public string Fragment{ get; set; }
        public List<HttpEventKeyValuePair>? Headers{ get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Body { get; set; }
    }
}
