/*
 * Shared helpers for the request and response models. One turns header-like collections into
 * key/value lists; the other rewinds a body stream to its start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Primitives;

namespace Zenbenia.Dotnet.Common.Models
{
    public class HttpEventBase
    {
        protected static List<HttpEventKeyValuePair>? GetKeyValuePairs(IEnumerable<KeyValuePair<string, StringValues>>? values)
        {
            // Several values under one key are joined into one comma-separated string by
            // StringValues.ToString. A null input yields null rather than an empty list.
            return values?.Select(value => new HttpEventKeyValuePair(value.Key, value.Value.ToString()))
                .ToList();
        }

        protected static void SetBodySeek(Stream body)
        {
            try
            {
                body.Seek(0, SeekOrigin.Begin);
            }
            catch
            {
                // Any seek failure, such as on a stream that cannot seek, is rethrown as a plain
                // Exception asking for request buffering.
                throw new Exception("DS201: Please ensure the EnableBuffering step has been completed in Program.cs (or equivalent)");
            }
        }
    }
}
