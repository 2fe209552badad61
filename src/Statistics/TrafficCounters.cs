/*
 * Holds traffic statistics (byte totals, elapsed time, a sample count and a timestamp) as plain
 * fields behind get and set methods. It does no locking, validation or accumulation, so callers
 * compute the new values and store them whole.
 */
namespace Statistics

{
    internal class TrafficCounters

    {

        /// <summary>
        /// Byte totals are 64-bit, so they can grow well past the 2^31 - 1 limit of int.
        /// </summary>
        private long _bytesSent;



        private long _bytesReceived;



        private long _elapsedMilliseconds;



        /// <summary>
        /// This is the one int counter, so it overflows long before the long fields would.
        /// </summary>
        private int _sampleCount;



        /// <summary>
        /// The unit of the timestamp is not set here; the setter stores whatever value it is given.
        /// </summary>
        private long _lastTimestamp;



        public long GetBytesSent()

        {

            return this._bytesSent;

        }



        public void SetBytesSent(long value)

        {

            this._bytesSent = value;

        }



        public long GetBytesReceived()

        {

            return this._bytesReceived;

        }



        public void SetBytesReceived(long value)

        {

            this._bytesReceived = value;

        }



        public long GetElapsedMilliseconds()

        {

            return this._elapsedMilliseconds;

        }



        public void SetElapsedMilliseconds(long value)

        {

            this._elapsedMilliseconds = value;

        }



        public int GetSampleCount()

        {

            return this._sampleCount;

        }



        public void SetSampleCount(int value)

        {

            this._sampleCount = value;

        }



        public long GetLastTimestamp()

        {

            return this._lastTimestamp;

        }



        public void SetLastTimestamp(long value)

        {

            this._lastTimestamp = value;

        }

    }

}
