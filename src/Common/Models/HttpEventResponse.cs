/*
 * Response half of an event. Body is omitted from the JSON when null, and the status code is
 * written as status_code.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenbenia.Dotnet.Common.Models
{
    public class HttpEventResponse: HttpEventBase
    {
        public List<HttpEventKeyValuePair>? Headers{ get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Body { get; set; }
        [JsonProperty("status_code")]
        public int? StatusCode { get; set; }
    }
}
