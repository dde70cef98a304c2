/*
 * One observed HTTP exchange. Its metadata is fixed at construction with the current UTC time and
 * a new GUID id; Request and Response are filled in later and may stay null.
 */
using System;

namespace Zenbenia.Dotnet.Common.Models
{
    public class HttpEvent
    {
        public HttpEventMetadata Metadata { get; }
        public HttpEventRequest? Request { get; set; }
        public HttpEventResponse? Response { get; set; }

        public HttpEvent(string createdBy)
        {
            Metadata = new HttpEventMetadata(DateTime.UtcNow, Guid.NewGuid().ToString(), createdBy);
        }
    }
}
