/*
 * Abstracts a path existence check so that callers can supply a substitute.
 */
namespace Zenbenia.Dotnet.Common.Helpers
{
    public interface IFileHelper
    {
        bool Exists(string path);
    }
}
