// Stand-in for the vendor SDK's file-update interfaces, written from the library's calls
// (T2DataHandler.InitFileUpdater, T2FileUpdater, FileUpdate/FileUpdateCallback, T2FileUpdateCallback).
// Updates come from the server the connection reaches: a server offers them by implementing
// IT2FileUpdateService on its listener. Lists and requests travel as packed buffers; the server's
// reports reach the library's callback on the connection's callback thread, in order.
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

    /// <summary>A server offering file update implements this on its listener.</summary>
    public interface IT2FileUpdateService
    {
        /// <summary>Opens an updater for the link; it reports through sink, never inside this call.
        /// Null (with error set) to refuse.</summary>
        IT2FileUpdateSession OpenFileUpdate(T2Link link, string topicName, string scanDir, string updateDir, string filterDir, uint timeout, CT2SubRouteInfo route, IT2FileUpdateSink sink, out string error);
    }

    /// <summary>The server's end of one updater.</summary>
    public interface IT2FileUpdateSession
    {
        /// <summary>The current list, packed; null when it cannot be made.</summary>
        byte[] GetList();
        /// <summary>Starts fetching the files of the packed list; 0 or an error code.</summary>
        int Update(byte[] list);
        int Cancel();
        void Close();
    }

    /// <summary>What a server reports to an updater.</summary>
    public interface IT2FileUpdateSink
    {
        /// <summary>A packed list, or (list null) a code: ERR_NOUPDATE, or an error with its text.</summary>
        void FileList(byte[] list, int code, string errorInfo);
        void Progress(int oneFile, int total, string info);
        void Canceled();
    }

    /// <summary>One file updater on a connection.</summary>
    public unsafe class CT2FileUpdateInterface : IDisposable, IT2FileUpdateSink
    {
        private readonly T2Link link;
        private readonly CT2FileUpdateCallbackInterface callback;
        internal IT2FileUpdateSession session;

        internal CT2FileUpdateInterface(T2Link link, CT2FileUpdateCallbackInterface callback)
        {
            this.link = link;
            this.callback = callback;
        }

        /// <summary>Fetches the files listed in the (ended) packer into the update folder.</summary>
        public int UpdateFile(CT2Packer fileList)
        {
            IT2FileUpdateSession s = session;
            if (s == null) return CT2Connection.ERR_CLOSED;
            if (fileList == null) return CT2Connection.ERR_PARAM;
            return s.Update(fileList.GetPackBufEx());
        }

        public int CancelUpdateFile()
        {
            IT2FileUpdateSession s = session;
            return s == null ? CT2Connection.ERR_CLOSED : s.Cancel();
        }

        /// <summary>The current update list; null when there is none.</summary>
        public CT2UnPacker GetFileUpdateList()
        {
            IT2FileUpdateSession s = session;
            byte[] list = s == null ? null : s.GetList();
            return list == null ? null : new CT2UnPacker(list);
        }

        public void Dispose()
        {
            IT2FileUpdateSession s = session;
            session = null;
            if (s != null) s.Close();
        }

        void IT2FileUpdateSink.FileList(byte[] list, int code, string errorInfo)
        {
            link.Post(() =>
            {
                if (session == null) return;
                fixed (byte* d = list) callback.OnRecvFileList(d, list == null ? code : list.Length, errorInfo);
            });
        }

        void IT2FileUpdateSink.Progress(int oneFile, int total, string info)
        {
            link.Post(() => { if (session != null) callback.OnShowProcessBar(oneFile, total, info); });
        }

        void IT2FileUpdateSink.Canceled()
        {
            link.Post(() => { if (session != null) callback.OnCancel(); });
        }
    }
}

namespace hundsun.t2sdk
{
    using hundsun.fileupdate;

    public partial class CT2Connection
    {
        /// <summary>File update: the list says there is nothing to update.</summary>
        public const int ERR_NOUPDATE = -181;
        /// <summary>File update: an update is already running.</summary>
        public const int ERR_BUSY = -182;
        /// <summary>File update: a listed file could not be fetched or failed its MD5 check.</summary>
        public const int ERR_UPDATEFILE = -183;

        private string fileUpdateLastError = "";

        public CT2FileUpdateInterface NewFileUpdate(string topicName, CT2FileUpdateCallbackInterface callback, string scanDir, string updateDir, uint timeout, string filterDir)
        {
            return NewFileUpdateEx(topicName, callback, scanDir, updateDir, timeout, filterDir, null);
        }

        public CT2FileUpdateInterface NewFileUpdateEx(string topicName, CT2FileUpdateCallbackInterface callback, string scanDir, string updateDir, uint timeout, string filterDir, CT2SubRouteInfo route)
        {
            T2Link l = Link;
            IT2FileUpdateService service = l == null || !l.IsOpen ? null : l.Listener as IT2FileUpdateService;
            if (service == null || callback == null)
            {
                fileUpdateLastError = GetErrorMsg(l == null ? ERR_NOTCONNECTED : callback == null ? ERR_PARAM : ERR_NOSERVICE);
                return null;
            }
            CT2FileUpdateInterface updater = new CT2FileUpdateInterface(l, callback);
            string error;
            updater.session = service.OpenFileUpdate(l, topicName, scanDir, updateDir, filterDir, timeout, route, updater, out error);
            if (updater.session == null)
            {
                fileUpdateLastError = error ?? GetErrorMsg(ERR_NOSERVICE);
                return null;
            }
            return updater;
        }

        public string GetFileUpdateLastError()
        {
            return fileUpdateLastError;
        }
    }
}
