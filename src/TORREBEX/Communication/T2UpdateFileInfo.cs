/*
 * Describes one file entry in an update list: its list and file numbers, size, time, name, paths,
 * MD5 and the action to take on it. Clone returns a separate object with the same values.
 * CompareTo orders entries by FileId alone, so sorting a collection of them puts the files in
 * file-number order regardless of name or path.
 */
using System;

namespace TORREBEX.Communication
{
    public class T2UpdateFileInfo : System.IComparable
    {
        //系统序号
        public int FilelistId { get; set; }
        //文件序号
        public int FileId { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public uint FileSize { get; set; }
        /// <summary>
        /// 文件时间
        /// </summary>
        public int FileTime { get; set; }
        //文件名
        public string FileName { get; set; }
        //文件子目录
        public string SubPath { get; set; }
        //文件相对路径
        public string FilePath { get; set; }
        //文件MD5
        public string FileMD5 { get; set; }
        //文件的加载动作
        public FileStatus Status { get; set; }

        public T2UpdateFileInfo Clone()
        {
            T2UpdateFileInfo info = new T2UpdateFileInfo();
            info.FilelistId = this.FilelistId;
            info.FileId = this.FileId;
            info.FileSize = this.FileSize;
            info.FileTime = this.FileTime;
            // A null string field is skipped, so it stays null in the copy. A non-null field gets
            // a new string instance through String.Copy.
            if (FileName != null)
            info.FileName = String.Copy(FileName);

            if (SubPath != null)
            info.SubPath = String.Copy(SubPath);

            if (FilePath != null)
            info.FilePath = String.Copy(FilePath) ;

            if (FileMD5 != null)
            info.FileMD5 = String.Copy(FileMD5);

            info.Status = this.Status;

            return info;
        }

        /// <summary>
        /// 实现IComparable接口的成员函数CompareTo
        /// </summary>
        /// <param name="obj">比较对象</param>
        /// <returns>按文件序号比较的结果</returns>
        public int CompareTo(object obj)
        {
            // Any other argument, including null, goes to the throw below instead of returning a
            // value. For two entries, FileId 3 compared with FileId 7 returns a negative number,
            // so the first entry sorts ahead.
            if (obj is T2UpdateFileInfo)
            {
                T2UpdateFileInfo other = obj as T2UpdateFileInfo;
                return this.FileId.CompareTo(other.FileId);
            }
            else
                throw new NotImplementedException("obj is not a TUpdateFileInfo");
        }

        /// <summary>
        /// The action attached to an entry is Update, Delete or NotExists, with numeric values
        /// fixed at 0, 1 and 2.
        /// </summary>
        public enum FileStatus
        {
            Update = 0,
            Delete = 1,
            NotExists = 2
        }
    }
}
