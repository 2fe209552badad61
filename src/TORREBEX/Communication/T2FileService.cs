/*
 * Moves whole files between a local path and a remote service in pieces over the T2 data handler.
 * An upload hashes the file once, then reads each piece at the current offset and passes it to
 * UpLoad, which packs the piece and sends it with retries. A download asks DownLoad for the piece
 * at the current offset, parses the reply in GetDownLoadPieceInfo and writes it at that offset
 * with SaveToFile. A TransferState carries offset, size, piece length and data between these
 * steps, and the caller's callback may cancel after any piece; failed downloads delete the partial
 * target file.
 */
using System;
using System.IO;
using System.Data;
using TORREBEX.Log;
using System.Runtime.CompilerServices;
using Transfers;

namespace TORREBEX.Communication
{
    /// <summary>
    /// T2事务通讯封装类的文件服务.
    /// </summary>
    public partial class T2FileService
    {
        /// <summary>
        /// The data handler every call goes through: it hands out and takes back messages, packers
        /// and unpackers, serializes request structures and sends synchronously. Set once by the
        /// constructor.
        /// </summary>
        private IT2DataHandler t2;
        /// <summary>
        /// Bytes read from the local file per upload piece; the property setter keeps it between
        /// the MIN and MAX constants.
        /// </summary>
        private int upLoadPieceSize;
        /// <summary>
        /// Milliseconds each upload send may wait; UpLoad passes it to SyncSend on every attempt.
        /// </summary>
        private int upLoadPieceTimeout;
        /// <summary>
        /// Milliseconds each download request may wait; GetDownLoadPieceInfo passes it to SyncSend.
        /// </summary>
        private int downloadPieceTimeout;
        /// <summary>
        /// Priority written onto every piece message by both UpLoad and DownLoad.
        /// </summary>
        private byte fileServicePriority;

        /// <summary>
        /// 构造函数.
        /// </summary>
        /// <param name="t2">
        /// IT2DataHandler实例.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal T2FileService(IT2DataHandler t2)
        {
            // Defaults are assigned to the fields directly, not through the setters, so they skip
            // the clamping the properties apply.
            upLoadPieceSize = Constants.DEFAULT_UPLOADPIECESIZE;

            upLoadPieceTimeout = Constants.DEFAULT_UPLOADTIMEOUT;

            downloadPieceTimeout = Constants.DEFAULT_DOWNLOADTIMEOUT;

            fileServicePriority = Constants.DEFAULT_FILESERVICE_PRIORITY;

            this.t2 = t2;
        }

        /// <summary>
        /// 获取T2.
        /// </summary>
        public IT2DataHandler DataHandler
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return t2;
            }
        }

        /// <summary>
        /// 获取或设置文件数据包大小(单位:字节).
        /// </summary>
        public int UpLoadPieceSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return upLoadPieceSize;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Out-of-range values are clamped rather than rejected, so the getter can return
                // something other than what was set: a value below MIN_UPLOADPIECESIZE stores
                // MIN_UPLOADPIECESIZE. UpLoadFile copies the size once when it starts, so a new
                // value affects only later uploads.
                if (value < Constants.MIN_UPLOADPIECESIZE)
                {
                    upLoadPieceSize = Constants.MIN_UPLOADPIECESIZE;
                }
                else if (value > Constants.MAX_UPLOADPIECESIZE)
                {
                    upLoadPieceSize = Constants.MAX_UPLOADPIECESIZE;
                }
                else
                {
                    upLoadPieceSize = value;
                }
            }
        }

        /// <summary>
        /// 获取或设置程序开始上传时的块超时时间(单位:ms).
        /// </summary>
        /// <remarks>
        /// 如果块超时则返回超时错误
        /// </remarks>
        public int UpLoadPieceTimeout
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return upLoadPieceTimeout;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Same clamping as the piece size; UpLoad reads the property again on each send
                // attempt.
                if (value < Constants.MIN_UPLOADTIMEOUT)
                {
                    upLoadPieceTimeout = Constants.MIN_UPLOADTIMEOUT;
                }
                else if (value > Constants.MAX_UPLOADTIMEOUT)
                {
                    upLoadPieceTimeout = Constants.MAX_UPLOADTIMEOUT;
                }
                else
                {
                    upLoadPieceTimeout = value;
                }
            }
        }

        /// <summary>
        /// 获取或设置下载时的块超时时间(单位:ms).
        /// </summary>
        /// <remarks>
        /// 如果块超时则返回超时错误
        /// </remarks>
        public int DownloadPieceTimeout
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return downloadPieceTimeout;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Clamped to MIN_DOWNLOADTIMEOUT through MAX_DOWNLOADTIMEOUTT;
                // GetDownLoadPieceInfo reads it for each request it sends.
                if (value < Constants.MIN_DOWNLOADTIMEOUT)
                {
                    downloadPieceTimeout = Constants.MIN_DOWNLOADTIMEOUT;
                }
                else if (value > Constants.MAX_DOWNLOADTIMEOUTT)
                {
                    downloadPieceTimeout = Constants.MAX_DOWNLOADTIMEOUTT;
                }
                else
                {
                    downloadPieceTimeout = value;
                }
            }
        }

        /// <summary>
        /// 获取或设置文件服务消息优先级(范围:4-13).
        /// </summary>
        public byte FileServicePriority
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return fileServicePriority;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The bounds come from the MIN and MAX constants, not from the range in the
                // summary; a value outside them is replaced by the nearer bound.
                if (value < Constants.MIN_FILESERVICE_PRIORITY)
                {
                    fileServicePriority = Constants.MIN_FILESERVICE_PRIORITY;
                }
                else if (value > Constants.MAX_FILESERVICE_PRIORITY)
                {
                    fileServicePriority = Constants.MAX_FILESERVICE_PRIORITY;
                }
                else
                {
                    fileServicePriority = value;
                }
            }
        }

        /// <summary>
        /// 上传文件.
        /// </summary>
        /// <typeparam name="T">
        /// ulFileReq的类型.
        /// </typeparam>
        /// <param name="functionNo">
        /// 文件服务上传接口的功能号.
        /// </param>
        /// <param name="ulFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="fileName">
        /// 文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpLoadFile<T>(int functionNo, T ulFileReq, string fileName, OnFilePieceDoneDelegate pieceDoneCallback)
        {
            // Delegates with DEFAULT_UPLOADRETRYTIME as the number of send attempts per piece.
            UpLoadFile<T>(functionNo, ulFileReq, fileName, pieceDoneCallback, Constants.DEFAULT_UPLOADRETRYTIME);
        }

        /// <summary>
        /// 上传文件.
        /// </summary>
        /// <typeparam name="T">
        /// ulFileReq的类型.
        /// </typeparam>
        /// <param name="functionNo">
        /// 文件服务上传接口的功能号.
        /// </param>
        /// <param name="ulFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="fileName">
        /// 文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <param name="retryTime">
        /// 块传输失败后重传次数.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpLoadFile<T>(int functionNo, T ulFileReq, string fileName, OnFilePieceDoneDelegate pieceDoneCallback, uint retryTime)
        {
            // Gets a message for the given function number, with the -1 arguments passed
            // unchanged; every piece send copies this message's buffer before attaching its own
            // body.
            IT2ESBMessage esbmsg = t2.GetT2Esbmsg(functionNo, -1,-1,-1,-1);

            try
            {
                UpLoadFile<T>(esbmsg, ulFileReq, fileName, pieceDoneCallback, retryTime);
            }
            finally
            {
                // Released in finally, so the message goes back to the handler whether the upload
                // finishes, is cancelled by the callback or throws.
                if (esbmsg != null)
                {
                    t2.ReleaseT2Esbmsg(esbmsg);
                }
            }
        }

        /// <summary>
        /// 上传文件.
        /// </summary>
        /// <typeparam name="T">
        /// ulFileReq的类型.
        /// </typeparam>
        /// <param name="esbmsg">
        /// IT2ESBMessage实例.
        /// </param>
        /// <param name="ulFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="fileName">
        /// 文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpLoadFile<T>(IT2ESBMessage esbmsg, T ulFileReq, string fileName, OnFilePieceDoneDelegate pieceDoneCallback)
        {
            // Delegates with DEFAULT_UPLOADRETRYTIME as the number of send attempts per piece.
            UpLoadFile<T>(esbmsg, ulFileReq, fileName, pieceDoneCallback, Constants.DEFAULT_UPLOADRETRYTIME);
        }

        /// <summary>
        /// 上传文件.
        /// </summary>
        /// <typeparam name="T">
        /// ulFileReq的类型.
        /// </typeparam>
        /// <param name="esbmsg">
        /// IT2ESBMessage实例.
        /// </param>
        /// <param name="ulFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="fileName">
        /// 文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <param name="retryTime">
        /// 块传输失败后重传次数.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpLoadFile<T>(IT2ESBMessage esbmsg, T ulFileReq, string fileName, OnFilePieceDoneDelegate pieceDoneCallback, uint retryTime)
        {
            // The upload loop. Each step either succeeds or ends the upload with a logged
            // FileServiceException, so a caller sees one error number per failure cause.
            string errInfo = string.Empty;
            string errLog = string.Empty;
            string logTitle = this.logTitlePrefix + "UpLoadFile<T>"; 

            // The existence check comes before any hashing or reading and fails with
            // FileNotExistsError.
            if (!File.Exists(fileName))
            {
                errInfo = Properties.Resources.LocalizedString59();
                errLog = string.Format(Properties.Resources.OtswFormat3, errInfo, fileName);
                LogHelper.LogT2.LogError(errLog, logTitle);
                throw new FileServiceException((int)FileServiceErrorNo.FileNotExistsError, errInfo);
            }

            string md5 = string.Empty;

            try
            {
                // The MD5 of the whole file is computed once, before any piece is sent, and
                // travels as the label in every piece request; any hashing error becomes
                // ComputeMD5Error.
                md5 = HashHelper.ComputeMD5(fileName);
            }
            catch (Exception ex)
            {
                errInfo = string.Format(Properties.Resources.OtswFormat1, Properties.Resources.LocalizedString49(), ex.Message);
                errLog = string.Format(Properties.Resources.OtswFormat3, errInfo, fileName);
                LogHelper.LogT2.LogError(errLog, logTitle);
                throw new FileServiceException((int)FileServiceErrorNo.ComputeMD5Error, errInfo);
            }

            // FileInfo supplies the bare name sent with each piece and the length that decides
            // where the loop stops.
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);

            TransferState req = new TransferState();
            req.SetFileName(fileInfo.Name);
            req.SetFileSize(fileInfo.Length);
            req.SetLabel(md5); 
            
            // 用户应用进行传输文件进度的委托.
            
            PieceDoneInfo pieceDoneInfo = new PieceDoneInfo();
            // One progress object is reused for every callback: FileName and FileSize are set once
            // here, DoneLength and AllPieceDone after each piece.
            pieceDoneInfo.FileName = fileInfo.Name;
            pieceDoneInfo.FileSize = req.GetFileSize();
            
            // The piece size is copied once, so the buffer allocated next has one fixed size that
            // is reused for every piece of this upload.
            int pieceSize = UpLoadPieceSize;

            byte[] pieceData = new byte[pieceSize];

            // Unlike the property setters, an out-of-range count is replaced by the default rather
            // than by the nearer bound.
            if (retryTime < Constants.MIN_UPLOADRETRYTIME || retryTime > Constants.MAX_UPLOADRETRYTIME)
            {
                retryTime = Constants.DEFAULT_UPLOADRETRYTIME;
            }

            // One piece per pass. With a 10,000-byte file and a 4096-byte piece size, pieces of
            // 4096, 4096 and 1808 bytes go at offsets 0, 4096 and 8192; the offset then reaches
            // 10,000 and the loop ends. A zero-length file sends one empty piece and stops.
            while (true)
            {
                try
                {
                    // The file is reopened and seeked for each piece, so no handle stays open
                    // while a piece is sent; any open, seek or read error becomes
                    // ReadFilePieceError.
                    using(System.IO.FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        fs.Seek(req.GetOffset(), System.IO.SeekOrigin.Begin);
                        // The piece length of TransferState is the number of bytes read
                        // for this piece. UpLoad sends it as the piece length,
                        // and the offset is advanced by it. No read goes past the recorded size,
                        // so the last piece is shorter than pieceSize; a zero-length file reads 0.
                        req.SetPieceLength(fs.Read(pieceData, 0, (int)Math.Min(pieceSize, req.GetFileSize() - req.GetOffset())));
                        req.SetData(pieceData);
                        fs.Close();
                    }
                }
                catch (Exception ex)
                {
                    errInfo = string.Format(Properties.Resources.OtswFormat1, Properties.Resources.LocalizedString53(), ex.Message);
                    errLog = string.Format(Properties.Resources.OtswFormat3, errInfo, fileName);
                    LogHelper.LogT2.LogError(errLog, logTitle);
                    throw new FileServiceException((int)FileServiceErrorNo.ReadFilePieceError, errInfo);
                }

                try
                {
                    // UpLoad tries the piece up to retryTime times; when it gives up, its
                    // exception is logged here with the local path and passed on, ending the
                    // upload.
                    UpLoad<T>(esbmsg, ulFileReq, ref req, retryTime);
                }
                catch (FileServiceException ex)
                {
                    errLog = string.Format(Properties.Resources.OtswFormat3, ex.ErrorInfo, fileName);
                    LogHelper.LogT2.LogError(errLog, logTitle);
                    throw ex;
                }

                // The offset advances only after the send succeeded, so it counts bytes the server
                // acknowledged.
                req.SetOffset(req.GetOffset() + req.GetPieceLength());

                // Progress is reported after each acknowledged piece; any non-zero return from the
                // callback cancels with UploadCanceled, logged as a warning, and the piece just
                // sent stays sent.
                if (pieceDoneCallback != null)
                {
                    pieceDoneInfo.DoneLength = req.GetOffset();
                    pieceDoneInfo.AllPieceDone = req.GetOffset() == pieceDoneInfo.FileSize;

                    int ret = pieceDoneCallback(pieceDoneInfo);

                    if (ret != 0)
                    {
                        errInfo = string.Format(Properties.Resources.OtswFormat2
                                                , Properties.Resources.LocalizedString69(), fileInfo.Name
                                                , pieceDoneInfo.FileSize, pieceDoneInfo.DoneLength);

                        errLog = string.Format(Properties.Resources.OtswFormat3, errInfo, fileName);
                        LogHelper.LogT2.LogWarn(errLog, logTitle);

                        throw new FileServiceException((int)FileServiceErrorNo.UploadCanceled, errInfo);
                    }
                }

                // Exact equality ends the loop; because each read is capped at size minus offset,
                // the offset lands exactly on the recorded size.
                if (req.GetOffset() == req.GetFileSize())
                {
                    break;
                }

                // Per-piece fields are cleared, so the next pass carries over only the offset,
                // name, size and label.
                req.SetFilePath(string.Empty);
                req.SetData(null);
                req.SetPieceLength(0);
            }
        }

        /// <summary>
        /// 上传文件.
        /// </summary>
        /// <typeparam name="TReq">
        /// ulFileReq的类型.
        /// </typeparam>
        /// <typeparam name="TResp">
        /// 成功上传后返回结构体的类型，不提取已成功上传的附属信息，返回null.
        /// </typeparam>
        /// <param name="functionNo">
        /// 文件服务上传接口的功能号.
        /// </param>
        /// <param name="ulFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="fileName">
        /// 文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <returns>
        /// 返回服务端响应的附属信息.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TResp UpLoadFile<TReq, TResp>(int functionNo, TReq ulFileReq, string fileName, OnFilePieceDoneDelegate pieceDoneCallback) where TResp : new()
        {
            // Delegates with DEFAULT_UPLOADRETRYTIME as the number of send attempts per piece.
            return UpLoadFile<TReq, TResp>(functionNo, ulFileReq, fileName, pieceDoneCallback, Constants.DEFAULT_UPLOADRETRYTIME);
        }

        /// <summary>
        /// 上传文件.
        /// </summary>
        /// <typeparam name="TReq">
        /// ulFileReq的类型.
        /// </typeparam>
        /// <typeparam name="TResp">
        /// 成功上传后返回结构体的类型，不提取已成功上传的附属信息，返回null.
        /// </typeparam>
        /// <param name="functionNo">
        /// 文件服务上传接口的功能号.
        /// </param>
        /// <param name="ulFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="fileName">
        /// 文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <param name="retryTime">
        /// 块传输失败后重传次数.
        /// </param>
        /// <returns>
        /// 返回服务端响应的附属信息.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TResp UpLoadFile<TReq, TResp>(int functionNo, TReq ulFileReq, string fileName, OnFilePieceDoneDelegate pieceDoneCallback, uint retryTime) where TResp : new()
        {
            // Gets a message for the function number; the final piece's reply body is copied into
            // it by UpLoad and read back by the overload called next.
            IT2ESBMessage esbmsg = t2.GetT2Esbmsg(functionNo, -1,-1,-1,-1);

            try
            {
                return UpLoadFile<TReq, TResp>(esbmsg, ulFileReq, fileName, pieceDoneCallback, retryTime);
            }
            finally
            {
                // Released only after the inner call returns, by which point the reply has already
                // been deserialized into the result.
                if (esbmsg != null)
                {
                    t2.ReleaseT2Esbmsg(esbmsg);
                }
            }
        }

        /// <summary>
        /// 上传文件.
        /// </summary>
        /// <typeparam name="TReq">
        /// ulFileReq的类型.
        /// </typeparam>
        /// <typeparam name="TResp">
        /// 成功上传后返回结构体的类型，不提取已成功上传的附属信息，返回null.
        /// </typeparam>
        /// <param name="esbmsg">
        /// IT2ESBMessage实例.
        /// </param>
        /// <param name="ulFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="fileName">
        /// 文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <returns>
        /// 返回服务端响应的附属信息.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TResp UpLoadFile<TReq, TResp>(IT2ESBMessage esbmsg, TReq ulFileReq, string fileName, OnFilePieceDoneDelegate pieceDoneCallback) where TResp : new()
        {
            // Delegates with DEFAULT_UPLOADRETRYTIME as the number of send attempts per piece.
            return UpLoadFile<TReq, TResp>(esbmsg, ulFileReq, fileName, pieceDoneCallback, Constants.DEFAULT_UPLOADRETRYTIME);
        }

        /// <summary>
        /// 上传文件.
        /// </summary>
        /// <typeparam name="TReq">
        /// ulFileReq的类型.
        /// </typeparam>
        /// <typeparam name="TResp">
        /// 成功上传后返回结构体的类型，不提取已成功上传的附属信息，返回null.
        /// </typeparam>
        /// <param name="esbmsg">
        /// IT2ESBMessage实例.
        /// </param>
        /// <param name="ulFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="fileName">
        /// 文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <param name="retryTime">
        /// 块传输失败后重传次数.
        /// </param>
        /// <returns>
        /// 返回服务端响应的附属信息.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TResp UpLoadFile<TReq, TResp>(IT2ESBMessage esbmsg, TReq ulFileReq, string fileName, OnFilePieceDoneDelegate pieceDoneCallback, uint retryTime) where TResp : new()
        {
            // Runs the plain upload first, then reads the server's reply to the final piece, which
            // UpLoad copied into esbmsg when that reply carried the Block_Message tag.
            string errInfo = string.Empty;
            string errLog = string.Empty;
            string logTitle = this.logTitlePrefix + "UpLoadFile<TReq, TResp>";

            UpLoadFile<TReq>(esbmsg, ulFileReq, fileName, pieceDoneCallback, retryTime);

            // default(TResp) is what both failure paths below return: null for reference types, a
            // zeroed value for value types.
            TResp resp = default(TResp);

            // A missing tag is logged with the return code, error number, error info and serial
            // number but is not thrown, since the upload itself already succeeded.
            if (!esbmsg.IsExist((int)T2ESBTag.Block_Message))
            {
                errInfo = string.Format(Properties.Resources.OtswFormat4
                                        , Properties.Resources.FileOutParamsEmpty
                                        , esbmsg.ReturnCode, esbmsg.ErrorNo, esbmsg.ErrorInfo);
                
                errLog = string.Format(Properties.Resources.OtswFormat5, errInfo, esbmsg.SerialNumber, fileName);

                LogHelper.LogT2.LogError(errLog, logTitle);

                return resp;
            }

            try
            {
                // A deserialization failure is also only logged, with the full exception text, and
                // the default value is returned.
                resp = this.DataHandler.DeserializeFromPacker<TResp>(esbmsg.MsgBody);
            }
            catch (Exception ex)
            {
                errInfo = string.Format(Properties.Resources.OtswFormat4
                                        , ex.ToString()
                                        , esbmsg.ReturnCode, esbmsg.ErrorNo, esbmsg.ErrorInfo);

                errLog = string.Format(Properties.Resources.OtswFormat6, errInfo, esbmsg.SerialNumber, fileName);

                LogHelper.LogT2.LogError(errLog, logTitle);
            }
            
            return resp;
        }

        /// <summary>
        /// 下载文件.
        /// </summary>
        /// <typeparam name="T">
        /// dlFileReq的类型.
        /// </typeparam>
        /// <param name="functionNo">
        /// 文件服务下载接口的功能号.
        /// </param>
        /// <param name="dlFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="saveAsFileName">
        ///要保存的文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <param name="fileMD5">
        /// 文件的md5值, 当想直接检查传输结果的可靠性时指定,
        /// 若忽略, 传输结果仍然会自动检查自身出错情况.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DownLoadFile<T>(int functionNo, T dlFileReq, string saveAsFileName, OnFilePieceDoneDelegate pieceDoneCallback, string fileMD5)
        {
            // Delegates with DEFAULT_DOWNLOADRETRYTIME as the number of request attempts per
            // piece.
            DownLoadFile<T>(functionNo, dlFileReq, saveAsFileName, pieceDoneCallback, fileMD5, Constants.DEFAULT_DOWNLOADRETRYTIME);
        }

        /// <summary>
        /// 下载文件.
        /// </summary>
        /// <typeparam name="T">
        /// dlFileReq的类型.
        /// </typeparam>
        /// <param name="functionNo">
        /// 文件服务下载接口的功能号.
        /// </param>
        /// <param name="dlFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="saveAsFileName">
        ///要保存的文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <param name="fileMD5">
        /// 文件的md5值, 当想直接检查传输结果的可靠性时指定,
        /// 若忽略, 传输结果仍然会自动检查自身出错情况.
        /// </param>
        /// <param name="retryTime">
        /// 块传输失败后重传次数.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DownLoadFile<T>(int functionNo, T dlFileReq, string saveAsFileName, OnFilePieceDoneDelegate pieceDoneCallback, string fileMD5, uint retryTime)
        {
            // Gets a message for the function number; each piece request copies its buffer before
            // attaching its own body.
            IT2ESBMessage esbmsg = t2.GetT2Esbmsg(functionNo, -1,-1,-1,-1);

            try
            {
                DownLoadFile<T>(esbmsg, dlFileReq, saveAsFileName, pieceDoneCallback, fileMD5, retryTime);
            }
            finally
            {
                // Released in finally, whether the download completes, is cancelled or throws.
                if (esbmsg != null)
                {
                    t2.ReleaseT2Esbmsg(esbmsg);
                }
            }
        }

        /// <summary>
        /// 下载文件.
        /// </summary>
        /// <typeparam name="T">
        /// dlFileReq的类型.
        /// </typeparam>
        /// <param name="esbmsg">
        /// IT2ESBMessage实例.
        /// </param>
        /// <param name="dlFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="saveAsFileName">
        ///要保存的文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <param name="fileMD5">
        /// 文件的md5值, 当想直接检查传输结果的可靠性时指定,
        /// 若忽略, 传输结果仍然会自动检查自身出错情况.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DownLoadFile<T>(IT2ESBMessage esbmsg, T dlFileReq, string saveAsFileName, OnFilePieceDoneDelegate pieceDoneCallback, string fileMD5)
        {
            // Delegates with DEFAULT_DOWNLOADRETRYTIME as the number of request attempts per
            // piece.
            DownLoadFile<T>(esbmsg, dlFileReq, saveAsFileName, pieceDoneCallback, fileMD5, Constants.DEFAULT_DOWNLOADRETRYTIME);
        }

        /// <summary>
        /// 下载文件.
        /// </summary>
        /// <typeparam name="T">
        /// dlFileReq的类型.
        /// </typeparam>
        /// <param name="esbmsg">
        /// IT2ESBMessage实例.
        /// </param>
        /// <param name="dlFileReq">
        /// 请求附属信息.
        /// </param>
        /// <param name="saveAsFileName">
        ///要保存的文件名(全路径).
        /// </param>
        /// <param name="pieceDoneCallback">
        /// 指句柄.
        /// </param>
        /// <param name="fileMD5">
        /// 文件的md5值, 当想直接检查传输结果的可靠性时指定,
        /// 若忽略, 传输结果仍然会自动检查自身出错情况.
        /// </param>
        /// <param name="retryTime">
        /// 块传输失败后重传次数.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DownLoadFile<T>(IT2ESBMessage esbmsg, T dlFileReq, string saveAsFileName, OnFilePieceDoneDelegate pieceDoneCallback, string fileMD5, uint retryTime)
        {
            // The download loop. Every failure after validation deletes the target file before
            // throwing, so a failed call leaves no partial file at the path.
            string errInfo = string.Empty;
            string errLog = string.Empty;
            string logTitle = this.logTitlePrefix + "DownLoadFile<T>";

            // The name is validated before anything on disk is touched; an invalid name throws
            // SaveAsFileNameError.
            if (!CommonFunction.IsValidFileName(saveAsFileName))
            {
                errInfo = Properties.Resources.LocalizedString57();
                errLog = string.Format(Properties.Resources.OtswFormat8, errInfo, saveAsFileName);
                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new FileServiceException((int)FileServiceErrorNo.SaveAsFileNameError, errInfo);
            }

            // An existing file at the target is deleted first, so pieces written at their offsets
            // never mix with older content; a failed delete throws from PreDownLoad.
            PreDownLoad(saveAsFileName);

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(saveAsFileName);

            // Only the name is set here; the offset starts at 0 and the file size comes from the
            // first reply.
            TransferState req = new TransferState();
            req.SetFileName(fileInfo.Name);

            // 用户应用进行传输文件进度的委托.

            PieceDoneInfo pieceDoneInfo = new PieceDoneInfo();
            pieceDoneInfo.FileName = fileInfo.Name;

            // Running total of received bytes, checked against the server-reported size after each
            // piece; it equals the request offset plus the current piece length.
            long allDoneLen = 0;

            // An out-of-range count is replaced by the default rather than by the nearer bound.
            if (retryTime < Constants.MIN_DOWNLOADRETRYTIME || retryTime > Constants.MAX_DOWNLOADRETRYTIME)
            {
                retryTime = Constants.DEFAULT_DOWNLOADRETRYTIME;
            }

            // One piece per pass, with the piece size decided by the server's replies. For a
            // 10,000-byte remote file sent in 4096-byte pieces, requests at offsets 0, 4096 and
            // 8192 return 4096, 4096 and 1808 bytes, and the total reaches 10,000 on the third
            // pass.
            while (true)
            {
                try
                {
                    // DownLoad fills the size, piece length and data from the reply; if it throws,
                    // the partial file is removed here before the exception is passed on.
                    DownLoad<T>(esbmsg, dlFileReq, ref req, retryTime);
                }
                catch (FileServiceException ex)
                {
                    // 下载失败后文件不做保留.
                    PreDownLoad(saveAsFileName);

                    errLog = string.Format(Properties.Resources.OtswFormat8, ex.ToShortString(), saveAsFileName);
                    LogHelper.LogT2.LogError(errLog, logTitle);

                    throw ex;
                }

                // An empty piece while bytes remain would leave the offset unchanged and request
                // the same piece again, so it is treated as an error; for a zero-size file it is
                // the expected single reply.
                if (req.GetPieceLength() == 0 && req.GetFileSize() != 0)
                {
                    PreDownLoad(saveAsFileName);

                    errInfo = string.Format(Properties.Resources.OtswFormat7, Properties.Resources.LocalizedString55());
                    errLog = string.Format(Properties.Resources.OtswFormat8, errInfo, saveAsFileName);

                    LogHelper.LogT2.LogError(errLog, logTitle);

                    throw new FileServiceException((int)FileServiceErrorNo.RecvedEmptyPiece, errInfo);
                }

                allDoneLen += req.GetPieceLength();

                // Guards against the server sending more than it announced: with a size of 10,000,
                // a total of 8192 plus a 4096-byte piece gives 12,288 and fails with
                // ReceivedDataLenError.
                if (allDoneLen > req.GetFileSize())
                {
                    PreDownLoad(saveAsFileName);

                    errInfo = string.Format(Properties.Resources.OtswFormat9, Properties.Resources.LocalizedString54(), req.GetFileSize(), allDoneLen);
                    errLog = string.Format(Properties.Resources.OtswFormat8, errInfo, saveAsFileName);

                    LogHelper.LogT2.LogError(errLog, logTitle);

                    throw new FileServiceException((int)FileServiceErrorNo.ReceivedDataLenError, errInfo);
                }

                // The callback runs before the piece is written to disk; a non-zero return deletes
                // the partial file and throws DownloadCanceled. FileSize is only set on the
                // progress object when a callback exists.
                if (pieceDoneCallback != null)
                {
                    pieceDoneInfo.FileSize = req.GetFileSize();
                    pieceDoneInfo.DoneLength = allDoneLen;
                    pieceDoneInfo.AllPieceDone = allDoneLen == pieceDoneInfo.FileSize;

                    int ret = pieceDoneCallback(pieceDoneInfo);
                    
                    if (ret != 0)
                    {
                        PreDownLoad(saveAsFileName);

                        errInfo = string.Format(Properties.Resources.OtswFormat2
                                                , Properties.Resources.LocalizedString68(), fileInfo.Name
                                                , pieceDoneInfo.FileSize, pieceDoneInfo.DoneLength);

                        errLog = string.Format(Properties.Resources.OtswFormat8, errInfo, saveAsFileName);
                        LogHelper.LogT2.LogWarn(errLog, logTitle);
             
                        throw new FileServiceException((int)FileServiceErrorNo.DownloadCanceled, errInfo);
                    }
                }

                try
                {
                    // Writes at the offset this piece was requested for, using the array length,
                    // which GetDownLoadPieceInfo checked against the reported piece length; the
                    // data is then dropped from the transfer.
                    SaveToFile(saveAsFileName, req.GetData(), req.GetData() != null ? req.GetData().Length : 0, req.GetOffset());
                    req.SetData(null);
                }
                catch (Exception ex)
                {
                    PreDownLoad(saveAsFileName);

                    errInfo = string.Format(Properties.Resources.OtswFormat1, Properties.Resources.LocalizedString58(), ex.Message);
                    errLog = string.Format(Properties.Resources.OtswFormat8, errInfo, saveAsFileName);

                    LogHelper.LogT2.LogError(errLog, logTitle);

                    throw new FileServiceException((int)FileServiceErrorNo.SaveFileDataError, errInfo);
                }

                // Completion is exact equality with the reported size; the MD5 is compared only
                // when the caller supplied one, and a mismatch deletes the finished file.
                if (allDoneLen == req.GetFileSize())
                {
                    if (!string.IsNullOrEmpty(fileMD5) && !IsFileOk(saveAsFileName, fileMD5))
                    {
                        PreDownLoad(saveAsFileName);

                        errInfo = Properties.Resources.LocalizedString51();
                        errLog = string.Format(Properties.Resources.OtswFormat8, errInfo, saveAsFileName);

                        LogHelper.LogT2.LogError(errLog, logTitle);

                        throw new FileServiceException((int)FileServiceErrorNo.FileMD5UnmatchedError, errInfo);
                    }

                    break;
                }

                // The offset advances after the write, so the next request asks for the bytes that
                // follow this piece.
                req.SetOffset(req.GetOffset() + req.GetPieceLength());

                req.SetFilePath(string.Empty);
                req.SetData(null);
                req.SetPieceLength(0);
            }
        }

        /// <summary> 
        /// 上传.
        /// </summary>
        /// <typeparam name="T">
        /// 需要序列化的结构体类型.
        /// </typeparam>
        /// <param name="esbmsg">
        /// IT2ESBMessage实例.
        /// </param>
        /// <param name="req">
        /// 请求附属信息.
        /// </param>
        /// <param name="transfer">
        /// TransferState实例.
        /// </param>
        /// <param name="retryTime">
        /// 块传输失败后重传次数.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpLoad<T>(IT2ESBMessage esbmsg, T req, ref TransferState transfer, uint retryTime)
        {
            // Builds one request packer for the piece, then sends it up to retryTime times. The
            // packer and the send message go back to the handler on every exit: packing failure,
            // error reply, success or exhausted attempts.
            string errInfo = string.Empty;
            string errLog = string.Empty;
            string logTitle = this.logTitlePrefix + "UpLoad";

            IT2Packer packer = t2.GetT2Packer();

            try
            {
                // Request layout: the caller's structure is serialized first, then a file dataset
                // with one row.
                packer.BeginPack(Fields.ES_REQ);
                this.t2.SerializeToPacker<T>(req, ref packer);

                packer.NewDataset(Fields.DATASET_FILE, 0);
                // The values added below follow the order of these fields: size, MD5 label,
                // offset, piece length, piece bytes. The binary field is declared with the current
                // piece length.
                packer.AddField(Fields.FILESIZE, T2PackerFieldType.LONG_FIELD, 16000000, 4);
                packer.AddField(Fields.FILEMD5, T2PackerFieldType.LONG_FIELD, 16000000, 4);

                packer.AddField(Fields.DONELENGTH, T2PackerFieldType.LONG_FIELD, 16000000, 4);
                packer.AddField(Fields.PIECELEN, T2PackerFieldType.LONG_FIELD, 16000000, 4);
                packer.AddField(Fields.PIECEDATA, T2PackerFieldType.BIN_FIELD, transfer.GetPieceLength(), 4);

                packer.AddValue(transfer.GetFileSize().ToString());
                packer.AddValue(transfer.GetLabel());

                packer.AddValue(transfer.GetOffset().ToString());
                packer.AddValue(transfer.GetPieceLength().ToString());
                packer.AddValue(transfer.GetData());


                packer.EndPack();
            }
            catch (T2PackerException ex)
            {
                t2.ReleaseT2Packer(packer);

                errInfo = string.Format(Properties.Resources.OtswFormat10, Properties.Resources.LocalizedString62(), ex.ToShortString());

                errLog = string.Format(Properties.Resources.OtswFormat11, errInfo, transfer.GetFileName());

                LogHelper.LogT2.LogError(errLog, logTitle);
                
                throw new FileServiceException((int)FileServiceErrorNo.BuildUpLoadReqFail, errInfo);
            }

            // A separate message is used for sending, so the caller's esbmsg keeps its buffer
            // across attempts and only receives the final reply body below.
            IT2ESBMessage msg = t2.GetT2Esbmsg(0,-1,-1,-1,-1);

            // Kept for the final error text, because retryTime counts down: with 3, up to three
            // sends are made, and after three communication failures the message reports 3.
            uint totalAttempts = retryTime;

            while (retryTime != 0)
            {
                // Each attempt resets the message, from the caller's buffer or by Prepare with
                // fixed arguments when there is no caller message, and reattaches the packed body,
                // because the reply is read back from msg.
                if (esbmsg == null)
                {
                    msg.Prepare(0, 909997);
                }
                else
                {
                    msg.MsgBuffer = esbmsg.MsgBuffer;
                }
                
                msg.MsgBody = packer.PackerBuffer;
                msg.Priority = this.FileServicePriority;

                try
                {
                    // Only a T2CommunicationException from the send is retried; it is logged with
                    // the remaining count and uses up one attempt.
                    t2.SyncSend(ref msg, (uint)this.UpLoadPieceTimeout);
                }
                catch (T2CommunicationException ex)
                {
                    errInfo = string.Format(Properties.Resources.OtswFormat14, Properties.Resources.LocalizedString60(), retryTime, ex.ToShortString());
                    errLog = string.Format(Properties.Resources.OtswFormat15, errInfo, msg.SerialNumber, transfer.GetFileName(), transfer.GetOffset());
                    LogHelper.LogT2.LogError(errLog, logTitle);
                    retryTime--;
                    continue;
                }

                // A non-zero return code or error number, or non-empty error info, ends the upload
                // at once with UpLoadPieceFail; errors reported by the server are not retried.
                if (msg.ReturnCode != 0 || msg.ErrorNo != 0 || msg.ErrorInfo != "")
                {
                    errInfo = string.Format(Properties.Resources.OtswFormat4, Properties.Resources.LocalizedString67(), msg.ReturnCode, msg.ErrorNo, msg.ErrorInfo);
                    errLog = string.Format(Properties.Resources.OtswFormat15, errInfo, msg.SerialNumber, transfer.GetFileName(), transfer.GetOffset());

                    LogHelper.LogT2.LogError(errLog, logTitle);
                    t2.ReleaseT2Packer(packer);

                    t2.ReleaseT2Esbmsg(msg);
                    throw new FileServiceException((int)FileServiceErrorNo.UpLoadPieceFail, errInfo);
                }

                // Only the reply to the final piece is copied back, and only when a caller message
                // exists and the reply holds Block_Message; UpLoadFile<TReq, TResp> deserializes
                // it from there.
                if ((transfer.GetOffset() + transfer.GetPieceLength()) == transfer.GetFileSize())
                {
                    if (esbmsg != null && msg.IsExist((int)T2ESBTag.Block_Message))
                    {
                        esbmsg.MsgBody = msg.MsgBody;
                    }
                }

                t2.ReleaseT2Packer(packer);
                t2.ReleaseT2Esbmsg(msg);

                return;
            }

            // Reached only when every attempt ended in a communication exception.
            t2.ReleaseT2Packer(packer);
            t2.ReleaseT2Esbmsg(msg);

            // 请求块重传次数.

            errInfo = string.Format(Properties.Resources.OtswFormat16, Properties.Resources.LocalizedString67(), totalAttempts);
            errLog = string.Format(Properties.Resources.OtswFormat11, errInfo, transfer.GetFileName());
            LogHelper.LogT2.LogError(errLog, logTitle);

            throw new FileServiceException((int)FileServiceErrorNo.UpLoadPieceFail, errInfo);  
        }

        /// <summary>
        /// 下载.
        /// </summary>
        /// <typeparam name="T">
        /// 需要序列化的结构体类型.
        /// </typeparam>
        /// <param name="esbmsg">
        /// IT2ESBMessage实例.
        /// </param>
        /// <param name="req">
        /// 请求附属信息.
        /// </param>
        /// <param name="transfer">
        /// TransferState实例.
        /// </param>
        /// <param name="retryTime">
        /// 块传输失败后重传次数.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DownLoad<T>(IT2ESBMessage esbmsg, T req, ref TransferState transfer, uint retryTime)
        {
            // Requests one piece starting at the transfer's offset, retrying on communication
            // failures; the request holds the caller's structure plus only the offset in the file
            // dataset.
            string errInfo = string.Empty;
            string errLog = string.Empty;
            string logTitle = this.logTitlePrefix + "DownLoad";

            IT2Packer packer = t2.GetT2Packer();

            try
            {
                packer.BeginPack(Fields.ES_REQ);
                this.t2.SerializeToPacker<T>(req, ref packer);
                packer.NewDataset(Fields.DATASET_FILE, 0);
                packer.AddField(Fields.DONELENGTH, T2PackerFieldType.LONG_FIELD, 16000000, 4);
                packer.AddValue(transfer.GetOffset().ToString());
                packer.EndPack();
            }
            catch (T2PackerException ex)
            {
                t2.ReleaseT2Packer(packer);

                errInfo = string.Format(Properties.Resources.OtswFormat10, Properties.Resources.LocalizedString61(), ex.ToShortString());
                errLog = string.Format(Properties.Resources.OtswFormat18, errInfo, transfer.GetFileName(), transfer.GetOffset());
                LogHelper.LogT2.LogError(errLog, logTitle);
                throw new FileServiceException((int)FileServiceErrorNo.BuildDownloadReqFail, errInfo);
            }

            // A separate message is used, so the caller's esbmsg keeps its buffer for every
            // attempt and every later piece.
            IT2ESBMessage msg = t2.GetT2Esbmsg(0,-1,-1,-1,-1);

            uint totalAttempts = retryTime;

            while (retryTime != 0)
            {
                // Reset on each attempt, from the caller's buffer or by Prepare with fixed
                // arguments, then the packed request is reattached.
                if (esbmsg == null)
                {
                    msg.Prepare(0, 909999);
                }
                else
                {
                    msg.MsgBuffer = esbmsg.MsgBuffer;
                }

                msg.MsgBody = packer.PackerBuffer;
                msg.Priority = this.FileServicePriority;

                try
                {
                    // T2CommunicationException covers both a failed send and an error reply, since
                    // GetDownLoadPieceInfo raises that type for non-zero codes; both use up an
                    // attempt. A FileServiceException from parsing is not retried and becomes
                    // DownloadPieceFail.
                    GetDownLoadPieceInfo(ref msg, ref transfer);
                }
                catch (T2CommunicationException)
                {
                    errInfo = string.Format(Properties.Resources.OtswFormat14, Properties.Resources.LocalizedString50(), retryTime);
                    errLog = string.Format(Properties.Resources.OtswFormat18, errInfo, transfer.GetFileName(), transfer.GetOffset());
                    LogHelper.LogT2.LogError(errLog, logTitle);
                    retryTime--;
                    continue;
                }
                catch (FileServiceException ex)
                {
                    t2.ReleaseT2Packer(packer);
                    t2.ReleaseT2Esbmsg(msg);

                    errInfo = string.Format(Properties.Resources.OtswFormat19, Properties.Resources.LocalizedString63(), ex.ToShortString());
                    errLog = string.Format(Properties.Resources.OtswFormat18, errInfo, transfer.GetFileName(), transfer.GetOffset());
                    
                    LogHelper.LogT2.LogError(errLog, logTitle);

                    throw new FileServiceException((int)FileServiceErrorNo.DownloadPieceFail, errInfo);
                }

                // Success leaves the loop with retryTime still non-zero, which is how the test
                // after the release tells success from exhaustion.
                break;
            }

            t2.ReleaseT2Packer(packer);
            t2.ReleaseT2Esbmsg(msg);

            // Zero here means every attempt failed: with 2, two failed attempts end the download
            // with DownloadPieceFail, reporting 2.
            if (retryTime == 0)
            {
                errInfo = string.Format(Properties.Resources.OtswFormat20, Properties.Resources.LocalizedString63(), totalAttempts);
                errLog = string.Format(Properties.Resources.OtswFormat18, errInfo, transfer.GetFileName(), transfer.GetOffset());
                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new FileServiceException((int)FileServiceErrorNo.DownloadPieceFail, errInfo);
            }
        }

        /// <summary>
        /// 获取块数据.
        /// </summary>
        /// <param name="esbmsg">
        /// IT2ESBMessage实例.
        /// </param>
        /// <param name="transfer">
        /// TransferState实例.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void GetDownLoadPieceInfo(ref IT2ESBMessage esbmsg, ref TransferState transfer)
        {
            // Sends the prepared message, checks the reply and copies its size, piece length and
            // data into transfer; the offset is left for DownLoadFile to advance.
            string errInfo = string.Empty;
            string errLog = string.Empty;
            string logTitle = this.logTitlePrefix + "GetDownLoadPieceInfo";

            // The reply's codes and body are read from esbmsg after this send.
            t2.SyncSend(ref esbmsg, (uint)this.DownloadPieceTimeout);

            // Error replies are raised as T2CommunicationException, so DownLoad retries them the
            // same way as send failures.
            if (esbmsg.ReturnCode != 0 || esbmsg.ErrorNo != 0 || esbmsg.ErrorInfo != "")
            {
                errInfo = string.Format(Properties.Resources.OtswFormat4, Properties.Resources.LocalizedString63(), esbmsg.ReturnCode, esbmsg.ErrorNo, esbmsg.ErrorInfo);

                errLog = string.Format(Properties.Resources.OtswFormat18, errInfo, transfer.GetFileName(), transfer.GetOffset());

                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new T2CommunicationException(esbmsg.FunctionID, esbmsg.ReturnCode, esbmsg.ErrorNo, esbmsg.ErrorInfo);
            }

            // A reply without a body fails with RespBodyEmpty, which DownLoad does not retry.
            if (esbmsg.MsgBody == null)
            {
                errInfo = Properties.Resources.LocalizedString56();
                errLog = string.Format(Properties.Resources.OtswFormat21, errInfo, esbmsg.SerialNumber, transfer.GetFileName(), transfer.GetOffset());

                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new FileServiceException((int)FileServiceErrorNo.RespBodyEmpty, errInfo);
            }

            IT2UnPacker unpacker = t2.GetT2UnPacker(esbmsg.MsgBody);
            // An empty or exhausted reply means there is no file dataset to read. The unpacker is
            // released on this and on every path below.
            if (unpacker.IsEmpty || unpacker.IsEOF)
            {
                t2.ReleaseT2UnPacker(unpacker);

                errInfo = Properties.Resources.LocalizedString70();
                errLog = string.Format(Properties.Resources.OtswFormat21, errInfo, esbmsg.SerialNumber, transfer.GetFileName(), transfer.GetOffset());
                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new FileServiceException((int)FileServiceErrorNo.RespResolveFail, errInfo);
            }

            try
            {
                // All fields below are read from the file dataset; a reply without it fails with
                // SetCurrentDatasetError.
                unpacker.SetCurrentDataset(Fields.DATASET_FILE);
            }
            catch (T2UnPackerException ex)
            {
                t2.ReleaseT2UnPacker(unpacker);

                errInfo = ex.ToShortString();
                errLog = string.Format(Properties.Resources.OtswFormat21, errInfo, esbmsg.SerialNumber, transfer.GetFileName(), transfer.GetOffset());
                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new FileServiceException((int)FileServiceErrorNo.SetCurrentDatasetError, errInfo);
            }

            byte[] pieceData = null;
            try
            {
                // Raw piece bytes may come back null; the length check below applies only when
                // data is present.
                pieceData = unpacker.GetRaw(Fields.PIECEDATA);
            }
            catch (T2UnPackerException ex)
            {
                t2.ReleaseT2UnPacker(unpacker);

                errInfo = string.Format(Properties.Resources.OtswFormat22, Properties.Resources.LocalizedString65(), ex.ToShortString());
                errLog = string.Format(Properties.Resources.OtswFormat21, errInfo, esbmsg.SerialNumber, transfer.GetFileName(), transfer.GetOffset());
                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new FileServiceException((int)FileServiceErrorNo.GetPieceDataFail, errInfo);
            }

            int pieceLength = 0;
            try
            {
                pieceLength = unpacker.GetInt(Fields.PIECELEN);
            }
            catch (T2UnPackerException ex)
            {
                t2.ReleaseT2UnPacker(unpacker);

                errInfo = string.Format(Properties.Resources.OtswFormat22, Properties.Resources.LocalizedString66(), ex.ToShortString());
                errLog = string.Format(Properties.Resources.OtswFormat21, errInfo, esbmsg.SerialNumber, transfer.GetFileName(), transfer.GetOffset());
                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new FileServiceException((int)FileServiceErrorNo.GetPieceSizeFail, errInfo);
            }
            // The data length must match the reported piece length: 4000 bytes against a PIECELEN
            // of 4096 fails with PieceDataAsWrongSize, and DownLoadFile then deletes the partial
            // file.
            if (pieceData != null && pieceData.Length != pieceLength)
            {
                t2.ReleaseT2UnPacker(unpacker);
                
                errInfo = Properties.Resources.LocalizedString52();
                errLog = string.Format(Properties.Resources.OtswFormat21, errInfo, esbmsg.SerialNumber, transfer.GetFileName(), transfer.GetOffset());
                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new FileServiceException((int)FileServiceErrorNo.PieceDataAsWrongSize, errInfo);
            }

            long fileSize = 0;
            try
            {
                // The size is read through GetInt and widened to long.
                fileSize = unpacker.GetInt(Fields.FILESIZE);
            }
            catch (T2UnPackerException ex)
            {
                t2.ReleaseT2UnPacker(unpacker);

                errInfo = string.Format(Properties.Resources.OtswFormat22, Properties.Resources.LocalizedString64(), ex.ToShortString());
                errLog = string.Format(Properties.Resources.OtswFormat21, errInfo, esbmsg.SerialNumber, transfer.GetFileName(), transfer.GetOffset());
                LogHelper.LogT2.LogError(errLog, logTitle);

                throw new FileServiceException((int)FileServiceErrorNo.GetFileSizeFail, errInfo);
            }

            // The transfer is updated only after every field was read and checked, so a failure
            // above leaves its previous values in place.
            transfer.SetFileSize(fileSize);
            transfer.SetPieceLength(pieceLength);
            transfer.SetData(pieceData);
            t2.ReleaseT2UnPacker(unpacker);
        }

        /// <summary>
        /// 文件合法性检查.
        /// </summary>
        /// <param name="filePath">
        /// 文件全路径.
        /// </param>
        /// <param name="md5">
        /// md5值.
        /// </param>
        /// <returns>
        /// 如果合法返回true，否则返回false.
        /// </returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IsFileOk(string filePath, string md5)
        {
            // The whole file is hashed again; string.Equals compares ordinally and is
            // case-sensitive, so the caller's MD5 must match HashHelper.ComputeMD5's output in
            // letter case and format.
            string rcdMd5 = HashHelper.ComputeMD5(filePath);
            return string.Equals(rcdMd5, md5);
        }

        /// <summary>
        /// 保存文件.
        /// </summary>
        /// <param name="data">
        /// 数据.
        /// </param>
        /// <param name="filePath">
        /// 文件保存全路径.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SaveToFile(string filePath, byte[] data, int length, long doneLength)
        {
            // Creates any missing parent directory, then opens the file without truncating, so
            // each piece lands at its offset and earlier pieces stay in place.
            System.IO.FileInfo fi = new FileInfo(filePath);
            
            if (!Directory.Exists(fi.Directory.FullName)) Directory.CreateDirectory(fi.Directory.FullName);

            // The file is opened, and created if missing, before data is tested, so a reply
            // without data still leaves a file: a zero-size download ends with a zero-byte file.
            // The early return below still closes the stream through using.
            using (FileStream fs = new FileStream(filePath, FileMode.OpenOrCreate))
            {
                // 断点续传时没有数据.
                if (data != null)
                {
                    // Pieces arrive in offset order, so this seek normally points at the current
                    // end of the file.
                    fs.Seek(doneLength, SeekOrigin.Begin);
                    fs.Write(data, 0, length);

                    // 立刻写入磁盘.
                    fs.Flush();
                }
                else
                {
                    return;
                }

                fs.Close();
            }
        }

        /// <summary>
        /// 预下载动作.
        /// </summary>
        /// <param name="filePath">
        /// 文件保存全路径.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void PreDownLoad(string filePath)
        {
            // Deletes the target when present; DownLoadFile calls it before starting and on each
            // failure path. A failed delete is logged and thrown as a plain Exception with the
            // path and reason, which replaces the FileServiceException a failure path was about to
            // throw.
            if (System.IO.File.Exists(filePath))
            {
                try
                {
                    System.IO.File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    string errInfo = string.Format(Properties.Resources.PreDownLoadDeleteFileException, filePath, ex.Message);
                    LogHelper.LogT2.LogError(errInfo, T2FileServiceLogTitle);
                    throw new Exception(errInfo);
                }
            }
        }
    }
}
