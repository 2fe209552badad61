// Stand-in server, in-process: the file-update service, on the catalogue folder set in UpdateCatalogue.
// An updater compares the catalogue with its scan folder (files under the update or filter folder are
// left out): catalogue files missing there or with another MD5 are to update; scan-folder files the
// catalogue withdrew (UpdateWithdrawn) are to delete; other scan-folder files are missing on the server.
// Shortly after the updater is opened the list goes to the client's OnRecvFileList (field and dataset
// names through the library's own accessors), or "nothing to update" (ERR_NOUPDATE). GetList answers
// the same list under the names T2FileUpdater reads; Update copies the listed files from the catalogue
// into the update folder on a thread of its own, checks their MD5 and reports progress, 100 once all
// are done; Cancel stops that and reports OnCancel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using hundsun.fileupdate;
using hundsun.t2sdk;
using TORREBEX.Communication;

namespace StandInServer
{
    public sealed partial class T2Server : IT2FileUpdateService
    {
        private const int UpdateAnnounceDelay = 200;

        /// <summary>Folder whose files the update service offers (sub-folders give sub paths); null: no service.</summary>
        public string UpdateCatalogue { get; set; }

        /// <summary>Paths ('\'-separated, relative to the scan folder) the catalogue withdrew.</summary>
        public List<string> UpdateWithdrawn { get; } = new List<string>();

        IT2FileUpdateSession IT2FileUpdateService.OpenFileUpdate(T2Link link, string topicName, string scanDir, string updateDir, string filterDir, uint timeout, CT2SubRouteInfo route, IT2FileUpdateSink sink, out string error)
        {
            T2Session session = Sessions.Find(s => s.Link == link);
            error = UpdateCatalogue == null ? "the server offers no file update" : session == null ? "not connected" : null;
            if (error != null) return null;
            FileUpdateSession u = new FileUpdateSession(this, session, scanDir, updateDir, filterDir, sink);
            lock (session.Items) session.Items["fileupdate:" + u.GetHashCode()] = u;
            new Thread(() => { Thread.Sleep(UpdateAnnounceDelay); u.Announce(); }) { IsBackground = true }.Start();
            return u;
        }

        [SessionClosedHandler]
        private void CloseFileUpdates(T2Session session)
        {
            List<object> items;
            lock (session.Items) items = new List<object>(session.Items.Values);
            foreach (object o in items)
                if (o is FileUpdateSession) ((FileUpdateSession)o).Close();
        }

        private sealed class UpdateRow
        {
            public string Sub, Name, Md5, LocalPath;
            public int Id, Time;
            public long Size;
        }

        private sealed class FileUpdateSession : IT2FileUpdateSession
        {
            private readonly T2Server server;
            private readonly T2Session session;
            private readonly string scanDir, updateDir, filterDir;
            private readonly IT2FileUpdateSink sink;
            private readonly object sync = new object();
            private bool running, cancel, closed;

            public FileUpdateSession(T2Server server, T2Session session, string scanDir, string updateDir, string filterDir, IT2FileUpdateSink sink)
            {
                this.server = server;
                this.session = session;
                this.scanDir = Local(scanDir, "");
                this.updateDir = Local(updateDir, "");
                this.filterDir = string.IsNullOrEmpty(filterDir) ? null : Path.IsPathRooted(filterDir) ? Local(filterDir, "") : Local(this.scanDir, filterDir);
                this.sink = sink;
            }

            public void Announce()
            {
                if (closed) return;
                List<UpdateRow>[] lists;
                try { lists = Compare(); }
                catch (Exception ex) { sink.FileList(null, CT2Connection.ERR_UPDATEFILE, ex.Message); return; }
                if (lists[0].Count + lists[1].Count + lists[2].Count == 0) sink.FileList(null, CT2Connection.ERR_NOUPDATE, null);
                else sink.FileList(Pack(lists, true), 0, null);
            }

            public byte[] GetList()
            {
                try { return Pack(Compare(), false); }
                catch (Exception) { return null; }
            }

            public int Update(byte[] list)
            {
                List<UpdateRow> rows = new List<UpdateRow>();
                CT2UnPacker u = new CT2UnPacker(list);
                for (; u.IsEOF() != 1; u.Next())
                    rows.Add(new UpdateRow { Sub = u.GetStr(T2UpdateConstants.FieldNameSubPath) ?? "", Name = u.GetStr(T2UpdateConstants.FieldNameFileName), Md5 = u.GetStr(T2UpdateConstants.FieldNameFileMD5) });
                if (rows.Count == 0) return CT2Connection.ERR_PARAM;
                lock (sync)
                {
                    if (closed) return CT2Connection.ERR_CLOSED;
                    if (running) return CT2Connection.ERR_BUSY;
                    running = true;
                    cancel = false;
                }
                new Thread(() => Fetch(rows)) { IsBackground = true, Name = "T2Server file update" }.Start();
                return 0;
            }

            public int Cancel()
            {
                lock (sync)
                {
                    if (running) { cancel = true; return 0; }
                }
                sink.Canceled();
                return 0;
            }

            public void Close()
            {
                lock (sync) { closed = true; cancel = true; }
                lock (session.Items) session.Items.Remove("fileupdate:" + GetHashCode());
            }

            private void Fetch(List<UpdateRow> rows)
            {
                string error = null;
                try
                {
                    long total = 0, done = 0;
                    foreach (UpdateRow r in rows)
                    {
                        FileInfo f = new FileInfo(Local(server.UpdateCatalogue, r.Sub + r.Name));
                        if (!f.Exists) { error = "not in the catalogue: " + r.Sub + r.Name; return; }
                        total += f.Length;
                    }
                    byte[] buffer = new byte[64 * 1024];
                    foreach (UpdateRow r in rows)
                    {
                        string target = Local(updateDir, r.Sub + r.Name);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (FileStream from = File.OpenRead(Local(server.UpdateCatalogue, r.Sub + r.Name)))
                        using (FileStream to = File.Create(target))
                        {
                            long length = from.Length, copied = 0;
                            do
                            {
                                lock (sync) if (cancel) break;
                                int n = from.Read(buffer, 0, buffer.Length);
                                to.Write(buffer, 0, n);
                                copied += n;
                                done += n;
                                int all = total == 0 ? 100 : (int)(done * 100 / total);
                                if (all < 100) sink.Progress(length == 0 ? 100 : (int)(copied * 100 / length), all, "");
                            } while (copied < length);
                        }
                        lock (sync) if (cancel) { File.Delete(target); return; }
                        if (!string.Equals(HashHelper.ComputeMD5(target), r.Md5, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(target);
                            error = "MD5 check failed: " + r.Sub + r.Name;
                            return;
                        }
                    }
                    // 100 only once every file is written, closed and checked.
                    sink.Progress(100, 100, "");
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                finally
                {
                    bool canceled;
                    lock (sync) { running = false; canceled = cancel && !closed; }
                    if (canceled) sink.Canceled();
                    else if (error != null) sink.FileList(null, CT2Connection.ERR_UPDATEFILE, error);
                }
            }

            /// <summary>[0] to update, [1] to delete, [2] missing on the server.</summary>
            private List<UpdateRow>[] Compare()
            {
                List<UpdateRow>[] lists = { new List<UpdateRow>(), new List<UpdateRow>(), new List<UpdateRow>() };
                List<string> offered = Files(Local(server.UpdateCatalogue, ""), null);
                for (int i = 0; i < offered.Count; i++)
                {
                    UpdateRow r = Row(Local(server.UpdateCatalogue, offered[i]), offered[i], i + 1);
                    string local = Local(scanDir, offered[i]);
                    if (!File.Exists(local) || HashHelper.ComputeMD5(local) != r.Md5) lists[0].Add(r);
                }
                int id = offered.Count;
                foreach (string rel in Files(scanDir, new[] { updateDir, filterDir }))
                {
                    if (offered.Contains(rel)) continue;
                    UpdateRow r = Row(Local(scanDir, rel), rel, ++id);
                    r.Sub = Local(scanDir, r.Sub);
                    lists[server.UpdateWithdrawn.Contains(rel) ? 1 : 2].Add(r);
                }
                return lists;
            }

            private static UpdateRow Row(string path, string rel, int id)
            {
                FileInfo f = new FileInfo(path);
                int slash = rel.LastIndexOf('\\') + 1;
                return new UpdateRow
                {
                    Id = id, Sub = rel.Substring(0, slash), Name = rel.Substring(slash), LocalPath = rel, Size = f.Length,
                    Time = (int)(f.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds, Md5 = HashHelper.ComputeMD5(path)
                };
            }

            /// <summary>Hidden: the names FileUpdateCallback reads (through the same accessor); else T2FileUpdater's.</summary>
            private static byte[] Pack(List<UpdateRow>[] lists, bool hidden)
            {
                string[] names = hidden
                    ? new[] { H(3866), H(3888), H(1868), H(3906), H(3918), H(3940), H(3962), H(3986) }
                    : new[] { T2UpdateConstants.FieldNameFilelist, T2UpdateConstants.FieldNameFileId, T2UpdateConstants.FieldNameFileSize, T2UpdateConstants.FieldNameFileTime,
                              T2UpdateConstants.FieldNameFileName, T2UpdateConstants.FieldNameSubPath, T2UpdateConstants.FieldNameFilePath, T2UpdateConstants.FieldNameFileMD5 };
                string[] sets = hidden ? new[] { H(4006), H(4054) } : new[] { "DeleteFileList" };
                CT2Packer p = new CT2Packer(2);
                p.BeginPack();
                for (int set = 0; set <= sets.Length; set++)
                {
                    if (set > 0) p.NewDataset(sets[set - 1], 0);
                    for (int c = 0; c < names.Length; c++) p.AddField(names[c], (sbyte)(c < 4 ? 'I' : 'S'), 255, 0);
                    foreach (UpdateRow r in lists[set])
                    {
                        p.AddInt(1); p.AddInt(r.Id); p.AddInt((int)r.Size); p.AddInt(r.Time);
                        p.AddStr(r.Name); p.AddStr(r.Sub); p.AddStr(r.LocalPath); p.AddStr(r.Md5);
                    }
                }
                p.EndPack();
                return p.GetPackBufEx();
            }

            private static string H(int n) { return StringTable.StringResources.AVynxQFSHo(n); }

            /// <summary>Files under root as '\'-separated relative paths, sorted, leaving out the excluded folders.</summary>
            private static List<string> Files(string root, string[] excluded)
            {
                List<string> list = new List<string>();
                string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (string f in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                {
                    bool skip = false;
                    foreach (string e in excluded ?? new string[0])
                        if (e != null && f.StartsWith(Path.GetFullPath(e).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)) skip = true;
                    if (!skip) list.Add(f.Substring(full.Length).Replace(Path.DirectorySeparatorChar, '\\'));
                }
                list.Sort(StringComparer.Ordinal);
                return list;
            }

            private static string Local(string root, string rel)
            {
                return Path.Combine(root.Replace('\\', Path.DirectorySeparatorChar), rel.Replace('\\', Path.DirectorySeparatorChar));
            }
        }
    }
}
