/*
 * Holds at most one MC2ReceivedData item plus an OnDataReceived handler field; SetData replaces
 * the held item without disposing the previous one, and Dispose disposes whatever is held.
 */
namespace Buffering
{
    using TORREBEX.Communication;
    using System;
    using System.Runtime.CompilerServices;

    internal class ReceivedDataHolder : IDisposable
    {
        public OnAsyncDealHandler<MC2ReceivedData> OnDataReceived;
        private MC2ReceivedData data;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (this.data != null)
            {
                this.data.Dispose();
                // Nulling the reference makes a repeated Dispose call do nothing.
                this.data = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2ReceivedData GetData()
        {
            return this.data;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetData(MC2ReceivedData value)
        {
            this.data = value;
        }
    }
}
