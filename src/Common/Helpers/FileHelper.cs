/*
 * Default IFileHelper that delegates to File.Exists, so another implementation can be substituted.
 */
using System.IO;

namespace Zenbenia.Dotnet.Common.Helpers
{
    public class FileHelper : IFileHelper
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }
    }
}
