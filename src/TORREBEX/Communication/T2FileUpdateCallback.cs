/*
 * Receives callbacks from the file update library and turns them into events for its Owner
 * updater. OnRecvFileList unpacks the reply in three passes: files to update, files to delete, and
 * files the server reports missing. It records update and delete entries in the owner's last
 * lists, sorts, then raises OnReceiveInvalidFileList and OnReceiveFileList. An error text
 * short-circuits to OnUpdateError. Progress and cancel callbacks are forwarded, and every handler
 * call is wrapped so its exceptions are logged or swallowed instead of reaching the library.
 */
using System;
using System.IO;

using TORREBEX.Log;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 通用更新所需回调
    /// </summary>
    internal class T2FileUpdateCallback : hundsun.fileupdate.CT2FileUpdateCallbackInterface
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public T2FileUpdateCallback()
        {

        }

        /// <summary>
        /// Must be set before a file list arrives; OnRecvFileList appends to its LastUpdateFilelist
        /// and LastDeleteFilelist.
        /// </summary>
        internal T2FileUpdater Owner { get; set; }

        public override unsafe void OnRecvFileList(void* lpData, int nLength, string errorInfo)
        {
            // A non-empty error text wins over any data; nLength is logged with it and passed on
            // to OnUpdateError.
            if (!string.IsNullOrEmpty(errorInfo))
            {
                LogHelper.LogT2.LogError(string.Format("[{0}] {1}", nLength, errorInfo), "T2FileUpdateCallback.OnRecvFileList");

                if (OnUpdateError != null)
                {
                    try
                    {
                        OnUpdateError(this, nLength, errorInfo);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogT2.LogException(ex, "T2FileUpdateCallback.OnRecvFileList");
                    }
                }

                return;
            }

            if ((IntPtr)lpData == IntPtr.Zero)
            {
                LogHelper.LogT2.LogError("Received null data", "T2FileUpdateCallback.OnRecvFileList");
                return;
            }

            // Reads nLength bytes at lpData, starting on the first dataset, which holds the files
            // to update; it is disposed once all three datasets are read.
            hundsun.t2sdk.CT2UnPacker unpacker = new hundsun.t2sdk.CT2UnPacker(lpData, (uint)nLength);
            if (unpacker == null)
            {
                LogHelper.LogT2.LogError("Received data unpack error", "T2FileUpdateCallback.OnRecvFileList");
                return;
            }

            // 文件列表
            System.Collections.Generic.List<T2UpdateFileInfo> updateList = new System.Collections.Generic.List<T2UpdateFileInfo>((int)unpacker.GetRowCount());

            // Tracks the largest FileId among update rows so that delete rows can be numbered
            // after it.
            int fileId = 0;

            // 取得更新文件列表
            while (unpacker.IsEOF() != 1)
            {
                T2UpdateFileInfo fileInfo = new T2UpdateFileInfo();

                fileInfo.FilelistId = unpacker.GetInt("file_list");
                fileInfo.FileId = unpacker.GetInt("file_id");
                fileInfo.FileSize = (uint)unpacker.GetInt("file_size");
                fileInfo.FileTime = unpacker.GetInt("time");
                fileInfo.FileName = unpacker.GetStr("file_name");
                fileInfo.SubPath = unpacker.GetStr("file_path");
                fileInfo.FilePath = unpacker.GetStr("local_path");
                fileInfo.FileMD5 = unpacker.GetStr("md5_code");
                fileInfo.Status = T2UpdateFileInfo.FileStatus.Update;

                if (fileInfo.FileId > fileId)
                {
                    fileId = fileInfo.FileId;
                }

                // 添加到列表
                Owner.LastUpdateFilelist.Add(fileInfo);
                // 返回列表
                updateList.Add(fileInfo);

                unpacker.Next();
            }

            // 再取得删除文件列表
            if (unpacker.SetCurrentDataset("del_file_set") != 0)
            {
                while (unpacker.IsEOF() != 1)
                {
                    T2UpdateFileInfo fileInfo = new T2UpdateFileInfo();

                    fileInfo.FilelistId = unpacker.GetInt("file_list");
                    // Delete rows carry no id of their own; with update ids up to 7, they get 8, 9
                    // and so on.
                    fileInfo.FileId = ++fileId;
                    fileInfo.FileTime = unpacker.GetInt("time");
                    fileInfo.FileName = unpacker.GetStr("file_name");

                    string path = unpacker.GetStr("file_path");

                    // Normalises the server path to backslashes ending in exactly one backslash:
                    // "a//b/c" becomes "a\\b\c", then "a\b\c", then "a\b\c\". An empty or null
                    // path is left as it is.
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (path.Contains("/"))
                        {
                            path = path.Replace('/', '\\');
                        }

                        while (path.Contains("\\\\"))
                        {
                            path = path.Replace("\\\\", "\\");
                        }

                        if (!path.EndsWith("\\"))
                        {
                            path += "\\";
                        }
                    }

                    fileInfo.SubPath = path;
                    fileInfo.FilePath = unpacker.GetStr("local_path");
                    fileInfo.FileMD5 = unpacker.GetStr("md5_code");
                    fileInfo.Status = T2UpdateFileInfo.FileStatus.Delete;

                    // Size and time come from the local file at SubPath + FileName, replacing the
                    // server time read above. If the file cannot be read, the exception is
                    // ignored, FileSize stays unset and the server time is kept.
                    try
                    {
                        FileInfo fi = new FileInfo(fileInfo.SubPath + fileInfo.FileName);

                        fileInfo.FileSize = (uint)fi.Length;
                        fileInfo.FileTime = (int)CommonFunction.DateTimeToTimeT(fi.LastWriteTime);
                    }
                    catch
                    {
                    }

                    // 添加到删除列表
                    Owner.LastDeleteFilelist.Add(fileInfo);
                    // 返回列表
                    updateList.Add(fileInfo);

                    unpacker.Next();
                }
            }

            System.Collections.Generic.List<T2UpdateFileInfo> invalidFileList = null;

            // 取得服务端不存在的记录列表
            fileId = 0;
            if (unpacker.SetCurrentDataset("file_not_exist_set") != 0)
            {
                invalidFileList = new System.Collections.Generic.List<T2UpdateFileInfo>((int)unpacker.GetRowCount());
                while (unpacker.IsEOF() != 1)
                {
                    T2UpdateFileInfo fileInfo = new T2UpdateFileInfo();

                    fileInfo.Status = T2UpdateFileInfo.FileStatus.NotExists;
                    fileInfo.FilelistId = unpacker.GetInt("file_list");
                    fileInfo.FileId = ++fileId;
                    fileInfo.FileName = unpacker.GetStr("file_name");

                    string path = unpacker.GetStr("file_path");

                    if (!string.IsNullOrEmpty(path))
                    {
                        if (path.Contains("/"))
                        {
                            path = path.Replace('/', '\\');
                        }

                        while (path.Contains("\\\\"))
                        {
                            path = path.Replace("\\\\", "\\");
                        }

                        if (!path.EndsWith("\\"))
                        {
                            path += "\\";
                        }
                    }

                    fileInfo.SubPath = path;
                    fileInfo.FilePath = unpacker.GetStr("local_path");
                    fileInfo.FileMD5 = unpacker.GetStr("md5_code");

                    invalidFileList.Add(fileInfo);
                    unpacker.Next();
                }
            }

            unpacker.Dispose();

            // Both lists are sorted with the element type's default comparer before being handed
            // out; the owner's delete list is not sorted here.
            updateList.Sort();   // 排序
            Owner.LastUpdateFilelist.Sort();

            // The invalid list goes out before the main list, and only when it has rows.
            if (invalidFileList != null && invalidFileList.Count > 0 && OnReceiveInvalidFileList != null)
            {
                try
                {
                    OnReceiveInvalidFileList(this, invalidFileList);
                }
                catch (Exception ex)
                {
                    LogHelper.LogT2.LogException(ex, "T2FileUpdateCallback.OnRecvFileList");
                }
            }

            if (OnReceiveFileList != null)
            {
                try
                {
                    OnReceiveFileList(this, updateList);
                }
                catch (Exception ex)
                {
                    LogHelper.LogT2.LogException(ex, "T2FileUpdateCallback.OnRecvFileList");
                }
            }
        }

        internal event OnRecvFileListEventHandler OnReceiveFileList;

        internal event OnRecvFileListEventHandler OnReceiveInvalidFileList;

        internal event OnUpdateErrorEventHandler OnUpdateError;

        /// <summary>
        /// Forwards progress; an exception from the handler is swallowed and this call simply ends.
        /// </summary>
        public override void OnShowProcessBar(int iOneFileProcessBar, int iTotalProcessBar, string errorInfo)
        {
            if (OnProgressChange != null)
            {
                try
                {
                    OnProgressChange(iOneFileProcessBar, iTotalProcessBar, errorInfo);
                }
                catch
                {
                    return;
                }
            }
        }

        internal event OnProgressChangeEventHandler OnProgressChange;

        public override void OnCancel()
        {
            if (OnCanceld != null)
            {
                try
                {
                    OnCanceld();
                }
                catch { }
            }
        }

        internal event OnCanceldEventHandler OnCanceld;
    }
}
