/*
 * Builds the request and response models of an event from HttpClient messages. For a request, the
 * URI parts, the query and both the message and content headers are copied, and the content is
 * read as a string. For a response, the status code, headers and body are copied the same way. A
 * header with several values becomes one comma-joined pair, and message headers precede content
 * headers in the combined list.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Zenbenia.Dotnet.Common.Models;
using Microsoft.Extensions.Primitives;

namespace Zenbenia.Dotnet.Plug.Helpers
{
    public class HttpEventHelper
    {
        public static async Task<HttpEventRequest> CreateHttpEventRequest(HttpRequestMessage requestMessage)
        {
            // User, Password and Fragment are always empty strings here. The URI-derived fields
            // are null when the message has no RequestUri.
            var request = new HttpEventRequest
            {
                Method = requestMessage.Method.ToString(),
                Scheme = requestMessage.RequestUri?.Scheme,
                User = "",
                Password = "",
                Host = requestMessage.RequestUri?.Host,
                Port = requestMessage.RequestUri?.Port,
                Path = requestMessage.RequestUri?.LocalPath,
                Query = getQueryValues(requestMessage.RequestUri?.ParseQueryString()),
                Fragment = "",
                Headers = getKeyValuePairsFromMultiple(
                            requestMessage.Headers.ToList(),
                            requestMessage.Content?.Headers.ToList())
            };
            // With no content, Body is null, which leaves it out of the serialized request.
            request.Body = requestMessage.Content != null ? await requestMessage.Content.ReadAsStringAsync() : null;
            return request;
        }

        public static async Task<HttpEventResponse> CreateHttpEventResponse(HttpResponseMessage responseMessage)
        {
            foreach (var pair in responseMessage.Content?.Headers)
            {
                Console.WriteLine($"Key: {pair.Key}");
                Console.WriteLine($"Values: {string.Join(",", pair.Value)}");
            }
            var response = new HttpEventResponse
            {
                StatusCode = (int)responseMessage.StatusCode,
                Headers = getKeyValuePairsFromMultiple(
                            responseMessage.Headers.ToList(),
                            responseMessage.Content?.Headers.ToList())
            };
            response.Body = await responseMessage.Content.ReadAsStringAsync();
            return response;
        }

        private static List<HttpEventKeyValuePair>? getQueryValues(NameValueCollection? nameValueCollection)
        {
            // NameValueCollection.Get joins repeated keys with commas, so ?a=1&a=2 becomes a
            // single pair with key a and value 1,2.
            return nameValueCollection?.AllKeys.Select(key => new HttpEventKeyValuePair(key, nameValueCollection.Get(key))).ToList();
        }

        private static List<HttpEventKeyValuePair>? getKeyValuePairs(List<KeyValuePair<string, IEnumerable<string>>>? values)
        {
            // Each key's values are joined with commas; for example, two Accept values give one
            // pair whose value is both joined by a comma.
            return values?.Select(value => new HttpEventKeyValuePair(value.Key, string.Join(",",value.Value)))
                .ToList();
        }

        /// <summary>
        /// Never returns null: a null list contributes nothing, so two null inputs give an empty
        /// list. A key present in both lists appears as two separate pairs.
        /// </summary>
        private static List<HttpEventKeyValuePair> getKeyValuePairsFromMultiple(List<KeyValuePair<string, IEnumerable<string>>>? values, List<KeyValuePair<string, IEnumerable<string>>>? valuesAdditional)
        {
            var list = new List<HttpEventKeyValuePair>();
            var keyValuePairs = getKeyValuePairs(values);
            if (keyValuePairs != null)
            {
                list.AddRange(keyValuePairs);
            }
            keyValuePairs = getKeyValuePairs(valuesAdditional);
            if (keyValuePairs != null)
            {
                list.AddRange(keyValuePairs);
            }

            return list;
        }
    }
}
