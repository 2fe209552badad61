/*
 * Holds one message's routing and content fields as plain get/set properties with no validation or
 * conversion.
 */
namespace Messaging
{
    internal class MessageEnvelope
    {
        /// <summary>
        /// Topic and Sender start as empty strings, Label and Payload start null, and the numeric
        /// fields start at zero.
        /// </summary>
        private string topic = string.Empty;
        private long timestamp;
        private int priority;
        private byte[] payload;
        private string sender = string.Empty;
        private long sequence;
        private string label;

        public string Topic
        {
            get { return topic; }
            set { topic = value; }
        }

        public long Timestamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        public int Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        /// <summary>
        /// Payload stores and returns the caller's array reference itself, so later changes to that
        /// array show through the envelope.
        /// </summary>
        public byte[] Payload
        {
            get { return payload; }
            set { payload = value; }
        }

        public string Sender
        {
            get { return sender; }
            set { sender = value; }
        }

        public long Sequence
        {
            get { return sequence; }
            set { sequence = value; }
        }

        public string Label
        {
            get { return label; }
            set { label = value; }
        }
    }
}
