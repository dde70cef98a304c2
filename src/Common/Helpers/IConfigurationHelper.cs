/*
 * Declares lookups for node, script and key settings, plus an injectable file helper.
 */
namespace Zenbenia.Dotnet.Common.Helpers
{
    public interface IConfigurationHelper
    {
        string GetNodeLocation();
        string GetScriptLocation();
        string GetApiKey();
        string DetermineScriptLocation();
        void SetFileHelper(IFileHelper fileHelper);
    }
}
