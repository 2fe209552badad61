/*
 * Wraps a native file-update interface and its callback object. The constructor hooks five
 * callback notifications to private handlers that re-raise them as this class's public events,
 * with this instance as sender. GetUpdateFileList reads the server's update and delete lists into
 * two cached lists, which the LastUpdateFilelist and LastDeleteFilelist properties also expose.
 * UpdateFile packs a chosen list into a request for the native interface. Nonzero native return
 * codes become a T2FileUpdateException carrying text from the connection's error lookup, while
 * GetTotalSize and GetFileTime format a list for display.
 */
namespace TORREBEX.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.IO;
    using TORREBEX.Log;
    using hundsun.fileupdate;
    using hundsun.t2sdk;

    /// <summary>
    /// 钻石平台2.0在线升级组件，无需安装，提供文件检查更新的功能.
    /// </summary>
    public class T2FileUpdater : IDisposable
    {
        private T2DataHandler m_t2;
        private CT2FileUpdateInterface m_MgrFileUpdate;
        private FileUpdate.FileUpdateCallback m_callback;

        /// <summary>
        /// 接收到更新文件列表事件.
        /// </summary>
        public event OnRecvFileListEventHandler OnReceiveFileList;

        /// <summary>
        /// 接收到无效的更新文件列表事件.
        /// </summary>
        public event OnRecvFileListEventHandler OnReceiveInvalidFileList;

        /// <summary>
        /// 升级发生错误事件.
        /// </summary>
        public event OnUpdateErrorEventHandler OnUpdateError;

        /// <summary>
        /// 文件升级进度变化事件.
        /// </summary>
        public event OnProgressChangeEventHandler OnProgressChange;

        /// <summary>
        /// 接收到取消升级事件.
        /// </summary>
        public event OnCanceldEventHandler OnCanceld;

        /// <summary>
        /// 最近升级文件列表.
        /// </summary>
        public List<T2UpdateFileInfo> LastUpdateFilelist
        {
            // Creates the list on first read; GetUpdateFileList clears and refills this same
            // instance, so a caller holding the reference sees later refreshes.
            get
            {
                if (m_updateFilelist == null)
                    m_updateFilelist = new List<T2UpdateFileInfo>();

                return m_updateFilelist;
            }
        }

        /// <summary>
        /// 最近删除文件清单.
        /// </summary>
        public List<T2UpdateFileInfo> LastDeleteFilelist
        {
            // Created on first read and emptied, then refilled in place, by each GetUpdateFileList
            // call that gets a list back from the native interface.
            get
            {
                if (m_deleteFilelist == null)
                    m_deleteFilelist = new List<T2UpdateFileInfo>();

                return m_deleteFilelist;
            }
        }

        private List<T2UpdateFileInfo> m_updateFilelist;
        private List<T2UpdateFileInfo> m_deleteFilelist;

        /// <summary>
        /// 更新文件的扫描目录.
        /// </summary>
        public string ScanPath { get; internal set; }

        /// <summary>
        /// 更新文件的存放目录.
        /// </summary>
        public string SavePath { get; internal set; }

        /// <summary>
        /// Each subscription routes a native notification to a private relay below; the public
        /// events stay null until clients attach, and most relays check for that.
        /// </summary>
        internal T2FileUpdater(T2DataHandler t2, CT2FileUpdateInterface mgrFileUpdate, FileUpdate.FileUpdateCallback callback)
        {
            m_t2 = t2;
            m_MgrFileUpdate = mgrFileUpdate;
            m_callback = callback;

            m_callback.AddFileListReceived(new OnRecvFileListEventHandler(OnRecvFileListEventHandler));
            m_callback.AddMissingFileListReceived(new OnRecvFileListEventHandler(OnRecvInvalidFileListEventHandler));
            m_callback.AddProgressChanged(new OnProgressChangeEventHandler(OnProgressChangeEventHandler));
            m_callback.AddCanceled(new OnCanceldEventHandler(OnCanceldEventHandler));
            m_callback.AddUpdateError(new OnUpdateErrorEventHandler(OnUpdateErrorEventHandler));
        }

        /// <summary>
        /// 销毁文件更新接口
        /// </summary>
        public void Dispose()
        {
            // Only the native interface is released and then nulled, so a second Dispose does
            // nothing; UpdateFile, CancelUpdateFile and GetUpdateFileList use this field without a
            // null check, so they must not be called afterwards.
            if (m_MgrFileUpdate != null)
            {
                m_MgrFileUpdate.Dispose();
                m_MgrFileUpdate = null;
            }
        }

        /// <summary>
        /// 发送文件更新请求.<see cref="T2UpdateFileInfo"> OnReceiveFileList</see>.
        /// </summary>
        /// <param name="updateFiles">需要更新的文件列表<see cref="ICollection&lt;T2UpdateFileInfo&gt;"/>.</param>
        public void UpdateFile(List<T2UpdateFileInfo> updateFiles)
        {
            // A null or empty list is rejected before any packing or native call.
            if (updateFiles == null || updateFiles.Count == 0)
            {
                throw new T2FileUpdateException((int)T2FileUpdateErrorNo.UpdateListEmpty, TORREBEX.Communication.Properties.Resources.LocalizedString86());
            }

            CT2Packer request = new CT2Packer(33);
            request.BeginPack();

            // These eight columns must stay in the same order as the AddInt and AddStr calls for
            // each row below, because values are added by position, not by name.
            request.AddField(T2UpdateConstants.FieldNameFilelist, (sbyte)'I', 255, 0);
            request.AddField(T2UpdateConstants.FieldNameFileId, (sbyte)'I', 255, 0);
            request.AddField(T2UpdateConstants.FieldNameFileSize, (sbyte)'I', 255, 0);
            request.AddField(T2UpdateConstants.FieldNameFileTime, (sbyte)'I', 255, 0);
            request.AddField(T2UpdateConstants.FieldNameFileName, (sbyte)'S', 255, 0);
            request.AddField(T2UpdateConstants.FieldNameSubPath, (sbyte)'S', 255, 0);
            request.AddField(T2UpdateConstants.FieldNameFilePath, (sbyte)'S', 255, 0);
            request.AddField(T2UpdateConstants.FieldNameFileMD5, (sbyte)'S', 255, 0);

            // One packed row per file, in list order.
            foreach (T2UpdateFileInfo fileInfo in updateFiles)
            {
                request.AddInt(fileInfo.FilelistId);
                request.AddInt(fileInfo.FileId);
                request.AddInt((int)fileInfo.FileSize);
                request.AddInt(fileInfo.FileTime);
                request.AddStr(fileInfo.FileName);
                request.AddStr(fileInfo.SubPath);
                request.AddStr(fileInfo.FilePath);
                request.AddStr(fileInfo.FileMD5);
            }

            request.EndPack();

            int ret = m_MgrFileUpdate.UpdateFile(request);
            // The packer is disposed after the native call returns and before the return code is
            // checked.
            request.Dispose();

            if (ret != 0)
            {
                throw new T2FileUpdateException(ret, m_t2.Connection.GetErrorMsg(ret));
            }
        }

        /// <summary>
        /// 取消文件更新
        /// </summary>
        public void CancelUpdateFile()
        {
            // A nonzero code becomes an exception with the connection's message for that code.
            int ret = m_MgrFileUpdate.CancelUpdateFile();

            if (ret != 0)
            {
                throw new T2FileUpdateException(ret, m_t2.Connection.GetErrorMsg(ret));
            }
        }

        /// <summary>
        /// 取文件更新列表.
        /// </summary>
        /// <returns>返回文件列表.</returns>
        public List<T2UpdateFileInfo> GetUpdateFileList()
        {
            // The cached list is reused and emptied first, so on a null native result the method
            // returns null and LastUpdateFilelist is left empty.
            if (m_updateFilelist == null)
                m_updateFilelist = new List<T2UpdateFileInfo>(10);
            else
                m_updateFilelist.Clear();

            CT2UnPacker fileList = m_MgrFileUpdate.GetFileUpdateList();

            if (fileList == null)
                return null;

            //获取文件序号
            int maxFileId = 0;
            // Reads each row of the current dataset into an entry marked Update while tracking the
            // highest FileId, e.g. ids 3, 7 and 5 leave 7.
            while (fileList.IsEOF() != 1)
            {
                T2UpdateFileInfo fileInfo = new T2UpdateFileInfo();

                fileInfo.FilelistId = fileList.GetInt(T2UpdateConstants.FieldNameFilelist);
                fileInfo.FileId = fileList.GetInt(T2UpdateConstants.FieldNameFileId);
                fileInfo.FileSize = (uint)fileList.GetInt(T2UpdateConstants.FieldNameFileSize);
                fileInfo.FileTime = fileList.GetInt(T2UpdateConstants.FieldNameFileTime);
                fileInfo.FileName = fileList.GetStr(T2UpdateConstants.FieldNameFileName);
                fileInfo.SubPath = fileList.GetStr(T2UpdateConstants.FieldNameSubPath);
                fileInfo.FilePath = fileList.GetStr(T2UpdateConstants.FieldNameFilePath);
                fileInfo.FileMD5 = fileList.GetStr(T2UpdateConstants.FieldNameFileMD5);
                fileInfo.Status = T2UpdateFileInfo.FileStatus.Update;

                if (fileInfo.FileId > maxFileId)
                    maxFileId = fileInfo.FileId;

                m_updateFilelist.Add(fileInfo);
                fileList.Next();
            }
            // Ordering comes from T2UpdateFileInfo's own comparison.
            m_updateFilelist.Sort();

            if (m_deleteFilelist == null)
                m_deleteFilelist = new List<T2UpdateFileInfo>();
            m_deleteFilelist.Clear();

            // Delete records are read only when switching to the DeleteFileList dataset returns a
            // nonzero value; otherwise the delete list stays empty.
            int setDatasetRet = fileList.SetCurrentDataset("DeleteFileList");
            if (setDatasetRet != 0)
            {
                while (fileList.IsEOF() != 1)
                {
                    T2UpdateFileInfo fileInfo = new T2UpdateFileInfo();
                    fileInfo.FilelistId = fileList.GetInt(T2UpdateConstants.FieldNameFilelist);
                    // Delete entries are numbered after the update entries: with a highest id of 7
                    // they get 8, 9 and so on.
                    fileInfo.FileId = ++maxFileId;
                    fileInfo.FileTime = fileList.GetInt(T2UpdateConstants.FieldNameFileTime);
                    fileInfo.FileName = fileList.GetStr(T2UpdateConstants.FieldNameFileName);
                    fileInfo.SubPath = fileList.GetStr(T2UpdateConstants.FieldNameSubPath);
                    fileInfo.FilePath = fileList.GetStr(T2UpdateConstants.FieldNameFilePath);
                    fileInfo.FileMD5 = fileList.GetStr(T2UpdateConstants.FieldNameFileMD5);
                    fileInfo.Status = T2UpdateFileInfo.FileStatus.Delete;

                    // Size is taken from the local file whose path is SubPath and FileName joined
                    // with no separator, and is 0 when that file does not exist.
                    FileInfo info = new FileInfo(fileInfo.SubPath + fileInfo.FileName);
                    fileInfo.FileSize = info.Exists ? (uint)info.Length : 0;
                    m_deleteFilelist.Add(fileInfo);
                    fileList.Next();
                }
            }

            return m_updateFilelist;
        }

        /// <summary>
        /// 获取升级时的详细错误信息.
        /// </summary>
        /// <param name="errorNo">错误号</param>
        /// <returns>返回错误号对应的错误信息</returns>
        public string GetErrorInfo(int errorNo)
        {
            return m_t2.Connection.GetErrorMsg(errorNo);
        }

        /// <summary>
        /// 情况文件更新目录和升级文件，客户端可以此方法来清空升级文件.
        /// </summary>
        public void ClearFiles()
        {
            // Removes SavePath with its contents and recreates it empty; any exception, including
            // one from a null SavePath, is swallowed, so a failure goes unreported.
            try
            {
                if (Directory.Exists(this.SavePath))
                {
                    Directory.Delete(this.SavePath, true);
                }
                Directory.CreateDirectory(this.SavePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取更新信息列表的总大小.
        /// </summary>
        /// <param name="filelist">文件列表.</param>
        /// <returns>文件总大小.</returns>
        public string GetTotalSize(List<T2UpdateFileInfo> filelist)
        {
            // Sums sizes in a ulong, then picks a binary unit: 500 gives "500B", 1536 gives
            // "1.5K", 3145728 gives "3M"; a null list throws from the foreach.
            ulong size = 0;
            foreach (T2UpdateFileInfo info in filelist)
            {
                size += info.FileSize;
            }

            if (size < 1024)
                return size + "B";
            double unit = 1024;
            double scaledSize = size / unit;
            if (scaledSize < 1024)
            {
                return scaledSize.ToString("0.##") + "K";
            }
            else
            {
                scaledSize /= 1024;
                if (scaledSize < 1024)
                {
                    return scaledSize.ToString("0.##") + "M";
                }
                else
                {
                    scaledSize /= 1024;
                    return scaledSize.ToString("0.##") + "G";
                }
            }
        }

        /// <summary>
        /// 获取更新信息列表中最晚时间.
        /// </summary>
        /// <param name="filelist">文件列表.</param>
        /// <returns>最新文件修改时间.</returns>
        public string GetFileTime(List<T2UpdateFileInfo> filelist)
        {
            // Takes the largest FileTime as seconds since 1970 and shifts it by eight hours; an
            // empty list, or values all at or below 0, leave 0 and give 1970年1月1日 8时0分0秒.
            int time = 0;
            foreach (T2UpdateFileInfo info in filelist)
            {
                if (info.FileTime > time)
                    time = info.FileTime;
            }

            double fileTime = time + 28800; // 8 * 3600s = 8 hours
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified).AddSeconds(fileTime);

            return dt.ToString("yyyy年M月d日 H时m分s秒");
        }

        /// <summary>
        /// Subscriber exceptions are swallowed here and in the error relay, and written to the
        /// console in the progress relay, while the two file-list relays let them propagate to the
        /// native callback.
        /// </summary>
        private void OnCanceldEventHandler()
        {
            if (OnCanceld != null)
            {
                try
                {
                    OnCanceld();
                }
                catch
                { }
            }
        }

        private void OnProgressChangeEventHandler(int totalcount, int finishedcount, string detail)
        {
            if (OnProgressChange != null)
            {
                try
                {
                    OnProgressChange(totalcount, finishedcount, detail);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.ToString());
                }
            }
        }

        private void OnRecvFileListEventHandler(object sender, List<T2UpdateFileInfo> filelist)
        {
            // Waits 50 ms on the callback's thread before raising OnReceiveFileList.
            Thread.Sleep(50);
            if (OnReceiveFileList != null)
            {
                OnReceiveFileList(this, filelist);
            }
        }

        private void OnRecvInvalidFileListEventHandler(object sender, List<T2UpdateFileInfo> filelist)
        {
            if (OnReceiveInvalidFileList != null)
            {
                OnReceiveInvalidFileList(this, filelist);
            }
        }

        private void OnUpdateErrorEventHandler(object sender, int errorno, string errmsg)
        {
            if (OnUpdateError != null)
            {
                try
                {
                    OnUpdateError(this, errorno, errmsg);
                }
                catch
                { }
            }
        }
    }
}
