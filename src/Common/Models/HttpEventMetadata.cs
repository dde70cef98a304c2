/*
 * Identifying data stamped on each event: a fixed schema type and version, the creator, a creation
 * time string and an id.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Zenbenia.Dotnet.Common.Models
{
    public class HttpEventMetadata
    {
        [JsonProperty("schema_type")]
        public string SchemaType { get; }
        [JsonProperty("schema_version")]
        public short SchemaVersion { get; }
        [JsonProperty("created_by")]
        public string CreatedBy { get; set; }
        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }
        /// <summary>
        /// Has no JsonProperty attribute, so its JSON name comes from the serializer's contract
        /// resolver.
        /// </summary>
        public string Id { get; set; }
        
        public HttpEventMetadata(DateTime date, string id, string createdBy)
        {
            SchemaType = "http-event";
            SchemaVersion = 1;
            // Writes seven fractional-second digits and no time-zone suffix. HttpEvent passes UTC,
            // so the zone is implied rather than written; the escaped colons are emitted
            // literally.
            CreatedAt = date.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffff", CultureInfo.InvariantCulture);
            Id = id;
            CreatedBy = createdBy;
        }
    }
}
