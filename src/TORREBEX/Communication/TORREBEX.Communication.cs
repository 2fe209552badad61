/*
 * Bridges T2SDK connection callbacks to .NET events. Register and close notifications are
 * forwarded to subscribers, and each received native buffer is copied into a managed message taken
 * from the attached T2DataHandler. SetDataHandler must be called before data arrives whenever a
 * receive subscriber exists, since OnReceived uses the handler to create, dispatch or release
 * messages. In multi-threaded receive mode, messages go to the handler's dispatcher instead of the
 * event.
 */
using System;
using System.Runtime.InteropServices;
using hundsun.t2sdk;
using TORREBEX.Log;

namespace TORREBEX.Communication
{
    public class ConnectErrorEventArgs : EventArgs
    {

        /// <summary>
        /// Setters are internal, so only this assembly fills in the error details.
        /// </summary>
        public int ErrorNo { get; internal set; }

        public string ErrorInfo { get; internal set; }

        public string Server { get; internal set; }

        public string Servers { get; internal set; }
    }

    public class T2Callback : CT2CallbackInterface
    {
        public event OnCloseEventHandler OnCloseEvents;
        public event OnRegisterEventHandler OnRegisterEvents;
        public event OnReceivedEventHandler OnReceivedEvents;

        private T2DataHandler _t2dataHandle;
        internal T2DataHandler T2DataHandle
        {
            get { return _t2dataHandle; }
        }

        internal void SetDataHandler(T2DataHandler value)
        {
            _t2dataHandle = value;
        }

        public override void OnConnect(CT2Connection lpConnection)
        {
        }

        public override void OnSafeConnect(CT2Connection lpConnection)
        {
        }

        public override void OnRegister(CT2Connection lpConnection)
        {
            if (OnRegisterEvents != null)
            {
                // Subscribers get a null sender and null arguments, so they cannot tell which
                // connection registered.
                OnRegisterEvents(null, null);
            }
        }

        public override void OnClose(CT2Connection lpConnection)
        {
            if (OnCloseEvents != null)
            {
                OnCloseEvents(null, null);
            }
        }

        /// <summary>
        /// 收到异步消息
        /// </summary>
        public unsafe override void OnReceived(CT2Connection lpConnection, int hSend, void* lpData, int nLength)
        {
            try
            {
                if (OnReceivedEvents != null)
                {
                    IT2ESBMessage esbMsg = null;
                    // A null pointer or zero length leaves esbMsg null, and that null is still
                    // dispatched or passed to subscribers.
                    if ((lpData != null) && (nLength != 0))
                    {
                        esbMsg = this.T2DataHandle.GetT2Esbmsg(0, -1, -1, -1, -1);
                        byte[] buffer = new byte[nLength];
                        IntPtr iDataPtr = new IntPtr(lpData);
                        // Copies the native bytes into a managed array before SetBuffer; for
                        // example, nLength 128 copies 128 bytes starting at lpData.
                        Marshal.Copy(iDataPtr, buffer, 0, nLength);
                        esbMsg.SetBuffer(buffer);
                        buffer = null;
                    }

                    if (this.T2DataHandle.AsyncRecvMultiThread)
                    {
                        this.T2DataHandle.DispatchMessage(esbMsg);
                        // Returning here skips the release below, leaving the message's lifetime
                        // to the handler's dispatch.
                        return;
                    }

                    OnReceivedEvents(null, esbMsg);

                    // After synchronous subscribers return, the message goes back to the handler
                    // unless it is null or a subscriber already disposed it.
                    if ((esbMsg != null) && (!esbMsg.IsDisposed))
                    {
                        T2DataHandle.ReleaseT2Esbmsg(esbMsg);
                    }
                }
            }
            catch (T2EsbMessageException ex)
            {
                // Only message parse errors are caught and logged here; any other exception
                // propagates out of the callback.
                LogHelper.LogT2.LogError(string.Format("数据包解析出错! 错误编号:{0} 错误信息:{1}", ex.ErrorNo, ex.ErrorInfo), "T2SDK Rsp数据包");
            }
        }

        public unsafe override void OnSent(CT2Connection lpConnection, int hSend, void* lpData, int nLength, int nQueuingData) { }
    }


}
