/*
 * Declares control of an external node process: starting it, resetting it, reading it and its
 * start count, and queueing HttpEvent records to it.
 */
using Zenbenia.Dotnet.Common.Models;
using System.Diagnostics;

namespace Zenbenia.Dotnet.Common.Helpers
{
    public interface IProcessHelper
    {
        void StartNode(bool isTestMode = false);
        void SetFileHelper(IFileHelper fileHelper);
        void Reset();
        Process GetProcess();
        int GetProcessStartCount();
        void QueueToZenbenia(HttpEvent httpEvent);
    }
}
