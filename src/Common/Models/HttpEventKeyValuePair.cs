/*
 * A named string pair used for header and query entries in serialized events.
 */
namespace Zenbenia.Dotnet.Common.Models
{
    public class HttpEventKeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }

        public HttpEventKeyValuePair(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
