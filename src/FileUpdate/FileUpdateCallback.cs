/*
 * Adapts the T2 file-update SDK callbacks into .NET delegates that other code subscribes to.
 * OnRecvFileList is the main path: it unpacks the received buffer into T2UpdateFileInfo records
 * (files to update, files to delete, files the server lacks), adds update and delete entries to
 * the attached T2FileUpdater's lists, and then raises the missing-list and file-list delegates in
 * that order. OnShowProcessBar and OnCancel only forward to their delegates. Subscription goes
 * through Add/Remove methods that swap delegate fields atomically, and SetUpdater must be called
 * before a file list with data arrives.
 */
using TORREBEX.Communication;
using TORREBEX.Log;
using hundsun.fileupdate;
using hundsun.t2sdk;
using System;
using System.Collections.Generic;
using System.IO;

namespace FileUpdate
{
    /// <summary>
    /// 文件更新接口回调实现类
    /// </summary>
    class FileUpdateCallback : CT2FileUpdateCallbackInterface
    {
        public FileUpdateCallback() { }

        /// <summary>
        /// Returns the updater attached with SetUpdater; OnRecvFileList dereferences it without a
        /// null check.
        /// </summary>
        internal T2FileUpdater GetUpdater() { return updater; }
        internal void SetUpdater(T2FileUpdater value) { updater = value; }

        /// <summary>
        /// Lock-free subscribe: reads the current delegate, builds a combined one and installs it
        /// with CompareExchange only if the field still holds the value read, retrying otherwise,
        /// so two threads subscribing at once cannot lose either handler.
        /// </summary>
        internal void AddFileListReceived(OnRecvFileListEventHandler handler)
        {
            OnRecvFileListEventHandler prev;
            OnRecvFileListEventHandler curr;
            do
            {
                prev = fileListReceived;
                OnRecvFileListEventHandler next = (OnRecvFileListEventHandler)System.Delegate.Combine(prev, handler);
                // CompareExchange returns the value it found; if another thread changed the field
                // in between, it differs from prev and the loop rebuilds from the newer delegate.
                curr = System.Threading.Interlocked.CompareExchange(ref fileListReceived, next, prev);
            } while (curr != prev);
        }
        /// <summary>
        /// Same compare-and-swap loop as AddFileListReceived but with Delegate.Remove; removing a
        /// handler that is not subscribed leaves the delegate unchanged and the loop ends after one
        /// pass.
        /// </summary>
        internal void RemoveFileListReceived(OnRecvFileListEventHandler handler)
        {
            OnRecvFileListEventHandler prev;
            OnRecvFileListEventHandler curr;
            do
            {
                prev = fileListReceived;
                OnRecvFileListEventHandler next = (OnRecvFileListEventHandler)System.Delegate.Remove(prev, handler);
                curr = System.Threading.Interlocked.CompareExchange(ref fileListReceived, next, prev);
            } while (curr != prev);
        }
        /// <summary>
        /// Subscribes to the list of files the server reports as missing, using the same retrying
        /// compare-and-swap.
        /// </summary>
        internal void AddMissingFileListReceived(OnRecvFileListEventHandler handler)
        {
            OnRecvFileListEventHandler prev;
            OnRecvFileListEventHandler curr;
            do
            {
                prev = missingFileListReceived;
                OnRecvFileListEventHandler next = (OnRecvFileListEventHandler)System.Delegate.Combine(prev, handler);
                curr = System.Threading.Interlocked.CompareExchange(ref missingFileListReceived, next, prev);
            } while (curr != prev);
        }
        /// <summary>
        /// Unsubscribes from the missing-file list with the same retrying compare-and-swap.
        /// </summary>
        internal void RemoveMissingFileListReceived(OnRecvFileListEventHandler handler)
        {
            OnRecvFileListEventHandler prev;
            OnRecvFileListEventHandler curr;
            do
            {
                prev = missingFileListReceived;
                OnRecvFileListEventHandler next = (OnRecvFileListEventHandler)System.Delegate.Remove(prev, handler);
                curr = System.Threading.Interlocked.CompareExchange(ref missingFileListReceived, next, prev);
            } while (curr != prev);
        }
        /// <summary>
        /// Subscribes to error notifications raised when the SDK passes non-empty error text with a
        /// file list.
        /// </summary>
        internal void AddUpdateError(OnUpdateErrorEventHandler handler)
        {
            OnUpdateErrorEventHandler prev;
            OnUpdateErrorEventHandler curr;
            do
            {
                prev = updateError;
                OnUpdateErrorEventHandler next = (OnUpdateErrorEventHandler)System.Delegate.Combine(prev, handler);
                curr = System.Threading.Interlocked.CompareExchange(ref updateError, next, prev);
            } while (curr != prev);
        }
        /// <summary>
        /// Unsubscribes from error notifications with the same retrying compare-and-swap.
        /// </summary>
        internal void RemoveUpdateError(OnUpdateErrorEventHandler handler)
        {
            OnUpdateErrorEventHandler prev;
            OnUpdateErrorEventHandler curr;
            do
            {
                prev = updateError;
                OnUpdateErrorEventHandler next = (OnUpdateErrorEventHandler)System.Delegate.Remove(prev, handler);
                curr = System.Threading.Interlocked.CompareExchange(ref updateError, next, prev);
            } while (curr != prev);
        }
        /// <summary>
        /// Subscribes to progress reports forwarded by OnShowProcessBar.
        /// </summary>
        internal void AddProgressChanged(OnProgressChangeEventHandler handler)
        {
            OnProgressChangeEventHandler prev;
            OnProgressChangeEventHandler curr;
            do
            {
                prev = progressChanged;
                OnProgressChangeEventHandler next = (OnProgressChangeEventHandler)System.Delegate.Combine(prev, handler);
                curr = System.Threading.Interlocked.CompareExchange(ref progressChanged, next, prev);
            } while (curr != prev);
        }
        /// <summary>
        /// Unsubscribes from progress reports with the same retrying compare-and-swap.
        /// </summary>
        internal void RemoveProgressChanged(OnProgressChangeEventHandler handler)
        {
            OnProgressChangeEventHandler prev;
            OnProgressChangeEventHandler curr;
            do
            {
                prev = progressChanged;
                OnProgressChangeEventHandler next = (OnProgressChangeEventHandler)System.Delegate.Remove(prev, handler);
                curr = System.Threading.Interlocked.CompareExchange(ref progressChanged, next, prev);
            } while (curr != prev);
        }
        /// <summary>
        /// Subscribes to the cancel notification forwarded by OnCancel.
        /// </summary>
        internal void AddCanceled(OnCanceldEventHandler handler)
        {
            OnCanceldEventHandler prev;
            OnCanceldEventHandler curr;
            do
            {
                prev = canceled;
                OnCanceldEventHandler next = (OnCanceldEventHandler)System.Delegate.Combine(prev, handler);
                curr = System.Threading.Interlocked.CompareExchange(ref canceled, next, prev);
            } while (curr != prev);
        }
        /// <summary>
        /// Unsubscribes from the cancel notification with the same retrying compare-and-swap.
        /// </summary>
        internal void RemoveCanceled(OnCanceldEventHandler handler)
        {
            OnCanceldEventHandler prev;
            OnCanceldEventHandler curr;
            do
            {
                prev = canceled;
                OnCanceldEventHandler next = (OnCanceldEventHandler)System.Delegate.Remove(prev, handler);
                curr = System.Threading.Interlocked.CompareExchange(ref canceled, next, prev);
            } while (curr != prev);
        }

        /// <summary>
        /// Called by the SDK with a packed result buffer; checks run in order (the special length
        /// -181, then error text, then a null buffer), and each returns early, so only a buffer
        /// that passes all three is unpacked.
        /// </summary>
        public unsafe override void OnRecvFileList(void* data, int length, string errorInfo)
        {
            // For this length no buffer is read at all: subscribers receive an empty list and
            // nothing is added to the updater's lists.
            if (length == -181)
            {
                if (fileListReceived != null)
                {
                    try
                    {
                        fileListReceived(this, new List<T2UpdateFileInfo>());
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown by subscribers are logged here and not rethrown, so a
                        // failing handler never propagates back into the SDK callback.
                        LogHelper.LogT2.LogException(ex, StringTable.StringResources.AVynxQFSHo(3654), default(HSLogLevel));
                    }
                }
                LogHelper.LogT2.LogInfo(StringTable.StringResources.AVynxQFSHo(3728), StringTable.StringResources.AVynxQFSHo(3654));
                return;
            }
            // Error text takes precedence over any data: the buffer is ignored and length is
            // passed to the error handlers as their second argument.
            if (!string.IsNullOrEmpty(errorInfo))
            {
                LogHelper.LogT2.LogError(string.Format(StringTable.StringResources.AVynxQFSHo(3748), length, errorInfo), StringTable.StringResources.AVynxQFSHo(3654));
                if (updateError != null)
                {
                    try
                    {
                        updateError(this, length, errorInfo);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogT2.LogException(ex, StringTable.StringResources.AVynxQFSHo(3654), default(HSLogLevel));
                    }
                }
                return;
            }
            if (data == null)
            {
                LogHelper.LogT2.LogError(StringTable.StringResources.AVynxQFSHo(3770), StringTable.StringResources.AVynxQFSHo(3654));
                return;
            }
            // The unpacker wraps the raw buffer with length cast to uint; it is disposed after all
            // three datasets are read.
            CT2UnPacker unPacker = new CT2UnPacker(data, (uint)length);
            if (unPacker == null)
            {
                LogHelper.LogT2.LogError(StringTable.StringResources.AVynxQFSHo(3810), StringTable.StringResources.AVynxQFSHo(3654));
                return;
            }
            // Pre-sizes the result list from the row count of the first dataset; rows from the
            // delete dataset are appended to this same list.
            List<T2UpdateFileInfo> fileList = new List<T2UpdateFileInfo>((int)unPacker.GetRowCount());
            // Tracks the largest FileId seen among update rows so that delete rows can be given
            // ids that continue after it.
            int lastFileId = 0;
            // Reads every row of the first dataset; each becomes an Update entry, added both to
            // the updater's LastUpdateFilelist and to the list passed to subscribers.
            while (unPacker.IsEOF() != 1)
            {
                T2UpdateFileInfo fileInfo = new T2UpdateFileInfo();
                fileInfo.FilelistId = unPacker.GetInt(StringTable.StringResources.AVynxQFSHo(3866));
                fileInfo.FileId = unPacker.GetInt(StringTable.StringResources.AVynxQFSHo(3888));
                fileInfo.FileSize = (uint)unPacker.GetInt(StringTable.StringResources.AVynxQFSHo(1868));
                fileInfo.FileTime = unPacker.GetInt(StringTable.StringResources.AVynxQFSHo(3906));
                fileInfo.FileName = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3918));
                fileInfo.SubPath = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3940));
                fileInfo.FilePath = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3962));
                fileInfo.FileMD5 = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3986));
                fileInfo.Status = T2UpdateFileInfo.FileStatus.Update;
                // Example: update rows with FileIds 3, 7 and 5 leave lastFileId at 7, so the first
                // two delete rows get ids 8 and 9.
                if (fileInfo.FileId > lastFileId) lastFileId = fileInfo.FileId;
                // The updater's list is appended to and never cleared in this class, so entries
                // accumulate across calls unless cleared elsewhere.
                GetUpdater().LastUpdateFilelist.Add(fileInfo);
                fileList.Add(fileInfo);
                unPacker.Next();
            }
            // The delete dataset is read only when SetCurrentDataset returns nonzero; otherwise
            // the list holds update entries alone.
            if (unPacker.SetCurrentDataset(StringTable.StringResources.AVynxQFSHo(4006)) != 0)
            {
                while (unPacker.IsEOF() != 1)
                {
                    T2UpdateFileInfo fileInfo = new T2UpdateFileInfo();
                    fileInfo.FilelistId = unPacker.GetInt(StringTable.StringResources.AVynxQFSHo(3866));
                    // Delete rows carry no id from the packet; they are numbered sequentially
                    // after the highest update id.
                    fileInfo.FileId = ++lastFileId;
                    fileInfo.FileTime = unPacker.GetInt(StringTable.StringResources.AVynxQFSHo(3906));
                    fileInfo.FileName = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3918));
                    string subPath = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3940));
                    // The sub-path is normalised before use as a local path prefix: separators may
                    // be converted, a pattern is collapsed repeatedly, and a trailing terminator
                    // is ensured so SubPath + FileName forms a path.
                    if (!string.IsNullOrEmpty(subPath))
                    {
                        if (subPath.Contains(StringTable.StringResources.AVynxQFSHo(4034)))
                        {
                            subPath = subPath.Replace('/', '\\');
                        }
                        // A loop instead of a single Replace, because one pass can leave new
                        // occurrences of the pattern where replacements meet.
                        while (subPath.Contains(StringTable.StringResources.AVynxQFSHo(4040)))
                        {
                            subPath = subPath.Replace(StringTable.StringResources.AVynxQFSHo(4040), StringTable.StringResources.AVynxQFSHo(4048));
                        }
                        if (!subPath.EndsWith(StringTable.StringResources.AVynxQFSHo(4048)))
                        {
                            subPath = subPath + StringTable.StringResources.AVynxQFSHo(4048);
                        }
                    }
                    fileInfo.SubPath = subPath;
                    fileInfo.FilePath = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3962));
                    fileInfo.FileMD5 = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3986));
                    fileInfo.Status = T2UpdateFileInfo.FileStatus.Delete;
                    // For a file marked for deletion, size and time are taken from the local copy,
                    // overwriting the packet's time; the path is SubPath + FileName, resolved
                    // against the current directory if relative.
                    try
                    {
                        // If the local file cannot be read (for example it does not exist), the
                        // exception is swallowed: FileSize stays at its default and FileTime keeps
                        // the packet value.
                        FileInfo localFile = new FileInfo(fileInfo.SubPath + fileInfo.FileName);
                        fileInfo.FileSize = (uint)localFile.Length;
                        fileInfo.FileTime = (int)CommonFunction.DateTimeToTimeT(localFile.LastWriteTime);
                    }
                    catch
                    {
                    }
                    // Delete entries go to the updater's LastDeleteFilelist as well as to the
                    // combined list for subscribers.
                    GetUpdater().LastDeleteFilelist.Add(fileInfo);
                    fileList.Add(fileInfo);
                    unPacker.Next();
                }
            }
            // Stays null when the missing-file dataset is absent, which suppresses the
            // missing-file notification below.
            List<T2UpdateFileInfo> missingFileList = null;
            // Ids for missing files restart from zero, so they are numbered 1, 2, 3 independently
            // of the update and delete ids.
            lastFileId = 0;
            if (unPacker.SetCurrentDataset(StringTable.StringResources.AVynxQFSHo(4054)) != 0)
            {
                // Missing files go to their own list only; they are not added to the updater or to
                // the list passed to fileListReceived.
                missingFileList = new List<T2UpdateFileInfo>((int)unPacker.GetRowCount());
                while (unPacker.IsEOF() != 1)
                {
                    T2UpdateFileInfo fileInfo = new T2UpdateFileInfo();
                    fileInfo.Status = T2UpdateFileInfo.FileStatus.NotExists;
                    fileInfo.FilelistId = unPacker.GetInt(StringTable.StringResources.AVynxQFSHo(3866));
                    fileInfo.FileId = ++lastFileId;
                    fileInfo.FileName = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3918));
                    string subPath = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3940));
                    // Same sub-path normalisation as for delete rows; missing files get no local
                    // size or time lookup.
                    if (!string.IsNullOrEmpty(subPath))
                    {
                        if (subPath.Contains(StringTable.StringResources.AVynxQFSHo(4034)))
                        {
                            subPath = subPath.Replace('/', '\\');
                        }
                        while (subPath.Contains(StringTable.StringResources.AVynxQFSHo(4040)))
                        {
                            subPath = subPath.Replace(StringTable.StringResources.AVynxQFSHo(4040), StringTable.StringResources.AVynxQFSHo(4048));
                        }
                        if (!subPath.EndsWith(StringTable.StringResources.AVynxQFSHo(4048)))
                        {
                            subPath = subPath + StringTable.StringResources.AVynxQFSHo(4048);
                        }
                    }
                    fileInfo.SubPath = subPath;
                    fileInfo.FilePath = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3962));
                    fileInfo.FileMD5 = unPacker.GetStr(StringTable.StringResources.AVynxQFSHo(3986));
                    missingFileList.Add(fileInfo);
                    unPacker.Next();
                }
            }
            // Disposed only after all datasets are read, since every row access goes through this
            // unpacker.
            unPacker.Dispose();
            // Both lists are ordered by the default comparer of T2UpdateFileInfo before
            // subscribers see them.
            fileList.Sort();
            GetUpdater().LastUpdateFilelist.Sort();
            // Missing files are announced first and only when at least one exists; the combined
            // update/delete list follows regardless of its size.
            if (missingFileList != null && missingFileList.Count > 0 && missingFileListReceived != null)
            {
                try
                {
                    missingFileListReceived(this, missingFileList);
                }
                catch (Exception ex)
                {
                    LogHelper.LogT2.LogException(ex, StringTable.StringResources.AVynxQFSHo(3654), default(HSLogLevel));
                }
            }
            if (fileListReceived != null)
            {
                try
                {
                    fileListReceived(this, fileList);
                }
                catch (Exception ex)
                {
                    LogHelper.LogT2.LogException(ex, StringTable.StringResources.AVynxQFSHo(3654), default(HSLogLevel));
                }
            }
        }
        /// <summary>
        /// Forwards SDK progress (progress out of total, with a message) to the subscriber;
        /// exceptions from the handler are discarded so the SDK call always returns normally.
        /// </summary>
        public override void OnShowProcessBar(int progress, int total, string message)
        {
            if (progressChanged != null)
            {
                try
                {
                    progressChanged(progress, total, message);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Forwards the SDK cancel notification; handler exceptions are discarded in the same way.
        /// </summary>
        public override void OnCancel()
        {
            if (canceled != null)
            {
                try
                {
                    canceled();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The updater whose LastUpdateFilelist and LastDeleteFilelist are filled by
        /// OnRecvFileList; set through SetUpdater.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private T2FileUpdater updater;
        /// <summary>
        /// Receives the combined update and delete list, or an empty list for the special length
        /// -181; changed only through the compare-and-swap Add/Remove methods.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private OnRecvFileListEventHandler fileListReceived;
        /// <summary>
        /// Receives the separate list of files the server reports as missing, raised only when that
        /// list is non-empty.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private OnRecvFileListEventHandler missingFileListReceived;
        /// <summary>
        /// Receives the length and error text when OnRecvFileList is called with non-empty error
        /// information.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private OnUpdateErrorEventHandler updateError;
        /// <summary>
        /// Receives progress values forwarded from OnShowProcessBar.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private OnProgressChangeEventHandler progressChanged;
        /// <summary>
        /// Invoked without arguments when the SDK calls OnCancel.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private OnCanceldEventHandler canceled;
    }
}
