// Stand-in for the vendor SDK's file-update interfaces, written from the library's calls
// (T2DataHandler.InitFileUpdater, T2FileUpdater, FileUpdate/FileUpdateCallback, T2FileUpdateCallback).
// Updates come from the server the connection reaches; until a server offers a file-update service,
// creating an updater fails with ERR_NOSERVICE.
using System;
using hundsun.t2sdk;

namespace hundsun.fileupdate
{
    public unsafe abstract class CT2FileUpdateCallbackInterface
    {
        public abstract void OnRecvFileList(void* lpData, int nLength, string errorInfo);
        public abstract void OnShowProcessBar(int iOneFileProcessBar, int iTotalProcessBar, string errorInfo);
        public abstract void OnCancel();
    }

    /// <summary>One file updater on a connection.</summary>
    public class CT2FileUpdateInterface : IDisposable
    {
        /// <summary>Fetches the files listed in the (ended) packer into the update folder.</summary>
        public int UpdateFile(CT2Packer fileList) { return CT2Connection.ERR_NOSERVICE; }
        public int CancelUpdateFile() { return CT2Connection.ERR_NOSERVICE; }
        /// <summary>The current update list; null when there is none.</summary>
        public CT2UnPacker GetFileUpdateList() { return null; }
        public void Dispose() { }
    }
}

namespace hundsun.t2sdk
{
    using hundsun.fileupdate;

    public partial class CT2Connection
    {
        private string fileUpdateLastError = "";

        public CT2FileUpdateInterface NewFileUpdate(string topicName, CT2FileUpdateCallbackInterface callback, string scanDir, string updateDir, uint timeout, string filterDir)
        {
            return NewFileUpdateEx(topicName, callback, scanDir, updateDir, timeout, filterDir, null);
        }

        public CT2FileUpdateInterface NewFileUpdateEx(string topicName, CT2FileUpdateCallbackInterface callback, string scanDir, string updateDir, uint timeout, string filterDir, CT2SubRouteInfo route)
        {
            fileUpdateLastError = GetErrorMsg(Link == null ? ERR_NOTCONNECTED : ERR_NOSERVICE);
            return null;
        }

        public string GetFileUpdateLastError()
        {
            return fileUpdateLastError;
        }
    }
}
