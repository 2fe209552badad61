/*
 * Defines an exception type for file service errors, static helpers that hash a byte array or a
 * file's contents, and a data holder for piece transfer progress. The exception passes its code
 * and message to T2Exception, using code 0 when none is given. The hash helpers run MD5, CRC32 or
 * SHA1 over the input and turn each result byte into two lowercase hex digits. The file variants
 * open the file read-only and stream it through the hash. The helpers keep no state between calls.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 文件服务异常类
    /// </summary>
    public class FileServiceException : T2Exception
    {
        /// <summary>
        ///  初始化一个文件服务异常类
        /// </summary>
        public FileServiceException(string errorInfo, Exception innerException = null)
            : base(0, errorInfo, innerException)
        {
        }

        /// <summary>
        ///  初始化一个文件服务异常类
        /// </summary>
        public FileServiceException(int errorNo, string errorInfo, Exception innerException = null)
            : base(errorNo, errorInfo, innerException)
        {
        }

        /// <summary>
        /// 返回只有详细信息的字符串
        /// </summary>
        public string ToShortString()
        {
            // Uses only the inherited ErrorNo and ErrorInfo, so the inner exception and stack
            // trace are left out of this text.
            return string.Format("错误编码：{0}， 错误详细信息：{1}", ErrorNo, ErrorInfo);
        }
    }

    /// <summary>
    /// 计算md5哈希编码
    /// </summary>
    public sealed class HashHelper
    {
        /// <summary>
        /// 计算字节数组的MD5值
        /// </summary>
        /// <param name="buffer">要计算的数据</param>
        /// <returns>MD5值</returns>
        public static string ComputeMD5(byte[] buffer)
        {
            MD5 md5Hash = MD5.Create();

            // The hash is computed over the whole array in one call.
            byte[] data = md5Hash.ComputeHash(buffer);
            // Clear releases the hasher's resources; the digest already sits in data, so it is not
            // affected.
            md5Hash.Clear();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" pads each byte to two lowercase hex digits, for example 10 becomes "0a" and
                // 255 becomes "ff". A 16-byte MD5 digest therefore gives 32 characters.
                sb.Append(data[i].ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// MD5加密方法
        /// </summary>
        /// <param name="fileName">要加密文件的物理路径</param>
        /// <returns>MD5值</returns>
        public static string ComputeMD5(string fileName)
        {
            string filemd5 = string.Empty;

            // FileMode.Open throws if the file does not exist, so a missing file raises an
            // exception instead of returning the empty string.
            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                MD5 md5Hash = MD5.Create();

                // Passing the stream lets the hash read the file in chunks rather than loading it
                // into memory at once.
                byte[] data = md5Hash.ComputeHash(file);
                md5Hash.Clear();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append(data[i].ToString("x2"));
                }

                filemd5 = sb.ToString();
            }

            return filemd5;
        }

        /// <summary>
        /// Same steps as the file MD5 helper, but hashes with the Crc32 type. The hex length
        /// follows from however many bytes that type returns.
        /// </summary>
        public static string ComputeCRC32(string fileName)
        {
            // The empty value is only returned if no assignment happens. Any failure while opening
            // or reading throws out of the method instead.
            string crc32 = string.Empty;

            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                Crc32 crc32Hash = new Crc32();

                byte[] data = crc32Hash.ComputeHash(file);
                crc32Hash.Clear();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append(data[i].ToString("x2"));
                }

                crc32 = sb.ToString();
            }

            return crc32;
        }

        /// <summary>
        /// SHA1加密方法
        /// </summary>
        /// <param name="fileName">要加密文件的物理路径</param>
        /// <returns>SHA1值</returns>
        public static string ComputeSHA1(string fileName)
        {
            string sha1 = string.Empty;

            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                SHA1 sha1Hash = SHA1.Create();

                // SHA1 yields 20 bytes, so the hex string built below is 40 characters long.
                byte[] data = sha1Hash.ComputeHash(file);
                sha1Hash.Clear();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append(data[i].ToString("x2"));
                }

                sha1 = sb.ToString();

                // The using block also disposes the stream when it ends, so this call only closes
                // it slightly earlier.
                file.Close();
            }

            return sha1;
        }

        /// <summary>
        /// 哈希helper
        /// </summary>
        public HashHelper()
        {
        }
    }

    /// <summary>
    /// 分片传输信息
    /// </summary>
    public class PieceDoneInfo
    {
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { set; get; }

        /// <summary>
        /// 文件总大小
        /// </summary>
        public long FileSize { set; get; }

        /// <summary>
        /// 文件已成功传输的大小
        /// </summary>
        public long DoneLength { set; get; }

        /// <summary>
        /// 所有文件分片都传输完成
        /// </summary>
        public bool AllPieceDone { set; get; }
    }
}
