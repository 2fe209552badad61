// Stand-in for the vendor SDK's service-bus message (CT2Esbmsg) and its tag items (CT2TagItem):
// numbered tags, each holding a list of values, kept in one byte format of our own. A message's
// bytes are: 'E', format 1, flags (bit 0: a response is expected), 'M', total length, tag count,
// then per present tag in ascending order: tag, value count, values (length-prefixed bytes).
// Integers are kept as invariant text, so a tag reads back as text or number alike.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace hundsun.t2sdk
{
    public class CT2TagItem
    {
        private readonly List<byte[]> m_values = new List<byte[]>();

        internal int Tag { get; private set; }

        internal CT2TagItem(int tag) { Tag = tag; }

        internal List<byte[]> Values { get { return m_values; } }

        public int GetCount() { return m_values.Count; }

        public bool IsExist(int index) { return index >= 0 && index < m_values.Count; }

        public string GetString(int index) { return IsExist(index) ? Encoding.Default.GetString(m_values[index]) : ""; }

        public string GetStringUTF8(int index) { return IsExist(index) ? Encoding.UTF8.GetString(m_values[index]) : ""; }

        public int GetInt(int index)
        {
            long l;
            if (!IsExist(index) || !long.TryParse(Encoding.ASCII.GetString(m_values[index]).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                return 0;
            return unchecked((int)l);
        }

        public byte[] GetRawDataEx(int index) { return IsExist(index) ? (byte[])m_values[index].Clone() : null; }

        public int GetRawDataLen(int index) { return IsExist(index) ? m_values[index].Length : 0; }

        public void SetString(string value, int index) { Set(Encoding.Default.GetBytes(value ?? ""), index); }

        public void SetInt(int value, int index) { Set(Encoding.ASCII.GetBytes(value.ToString(CultureInfo.InvariantCulture)), index); }

        /// <summary>Raw data is the tag's first value.</summary>
        public void SetRawDataEx(byte[] value) { Set(value == null ? new byte[0] : (byte[])value.Clone(), 0); }

        public void SetStringAtTail(string value) { Set(Encoding.Default.GetBytes(value ?? ""), m_values.Count); }

        private void Set(byte[] value, int index)
        {
            if (index < 0) index = 0;
            while (m_values.Count <= index) m_values.Add(new byte[0]);
            m_values[index] = value;
        }
    }

    public class CT2Esbmsg : IDisposable
    {
        private const int TagPacketType = 3, TagFunctionId = 5, TagCompressId = 43, TagTimestamp = 52;

        private SortedDictionary<int, CT2TagItem> m_items = new SortedDictionary<int, CT2TagItem>();
        private bool m_expectResponse = true;
        private List<int> m_tour = new List<int>();
        private int m_tourIndex;

        public void Dispose() { m_items.Clear(); m_tour.Clear(); }

        /// <summary>The item of a tag, created empty when absent; a tag exists once it holds a value.</summary>
        public CT2TagItem GetItem(int tag)
        {
            CT2TagItem item;
            if (!m_items.TryGetValue(tag, out item)) m_items[tag] = item = new CT2TagItem(tag);
            return item;
        }

        public int IsExist(int tag)
        {
            CT2TagItem item;
            return m_items.TryGetValue(tag, out item) && item.GetCount() > 0 ? 1 : 0;
        }

        public bool IsExpectResponse() { return m_expectResponse; }

        public void BeginTour()
        {
            m_tour.Clear();
            foreach (KeyValuePair<int, CT2TagItem> kv in m_items)
                if (kv.Value.GetCount() > 0) m_tour.Add(kv.Key);
            m_tourIndex = 0;
        }

        /// <summary>The tag under the tour cursor, -1 past the last one.</summary>
        public int GetItemTag() { return m_tourIndex < m_tour.Count ? m_tour[m_tourIndex] : -1; }

        public int NextItem()
        {
            if (m_tourIndex < m_tour.Count) m_tourIndex++;
            return GetItemTag();
        }

        /// <summary>Clears the message and starts one of the given packet type and function.</summary>
        public int Prepare(int packetType, int funcID)
        {
            m_items.Clear();
            m_tour.Clear();
            m_expectResponse = true;
            GetItem(TagPacketType).SetInt(packetType, 0);
            GetItem(TagFunctionId).SetInt(funcID, 0);
            return 0;
        }

        /// <summary>Turns a request (packet type 0 or 2) into its answer (1 or 3); anything else is refused.</summary>
        public int ChangeReq2AnsMessage()
        {
            int type = GetItem(TagPacketType).GetInt(0);
            if (IsExist(TagPacketType) == 0 || (type != 0 && type != 2)) return -1;
            GetItem(TagPacketType).SetInt(type + 1, 0);
            m_expectResponse = false;
            return 0;
        }

        public int ExpectResponse(bool needResponse)
        {
            m_expectResponse = needResponse;
            return 0;
        }

        public int RemoveTag(int tag)
        {
            m_items.Remove(tag);
            return 0;
        }

        public int SetCompressID(int compressID)
        {
            GetItem(TagCompressId).SetInt(compressID, 0);
            return 0;
        }

        public int AddTimeStamp(string text)
        {
            GetItem(TagTimestamp).SetStringAtTail((text ?? "") + "@" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
            return 0;
        }

        /// <summary>The whole message as bytes, a new array on every call.</summary>
        public byte[] GetBuffer()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            int count = 0;
            foreach (CT2TagItem item in m_items.Values) if (item.GetCount() > 0) count++;
            w.Write((byte)'E'); w.Write((byte)1); w.Write((byte)(m_expectResponse ? 1 : 0)); w.Write((byte)'M');
            w.Write(0); w.Write(count);
            foreach (CT2TagItem item in m_items.Values)
            {
                if (item.GetCount() == 0) continue;
                w.Write(item.Tag); w.Write(item.GetCount());
                foreach (byte[] v in item.Values) { w.Write(v.Length); w.Write(v); }
            }
            w.Flush();
            byte[] buf = ms.ToArray();
            BitConverter.GetBytes(buf.Length).CopyTo(buf, 4);
            return buf;
        }

        public int SetBuffer(byte[] buffer) { return SetBuffer(buffer, buffer == null ? 0 : buffer.Length); }

        public unsafe int SetBuffer(void* buffer, int length)
        {
            if (buffer == null || length < 0) return -1;
            byte[] copy = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)buffer, copy, 0, length);
            return SetBuffer(copy, length);
        }

        /// <summary>Replaces the message with the one in the bytes; on bad bytes returns -1 and keeps the message.</summary>
        private int SetBuffer(byte[] buf, int length)
        {
            if (buf == null || length < 12 || buf[0] != 'E' || buf[1] != 1 || buf[3] != 'M') return -1;
            SortedDictionary<int, CT2TagItem> items = new SortedDictionary<int, CT2TagItem>();
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(buf, 0, length));
                r.ReadBytes(4);
                if (r.ReadInt32() != length) return -1;
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    CT2TagItem item = new CT2TagItem(r.ReadInt32());
                    int values = r.ReadInt32();
                    if (values <= 0 || items.ContainsKey(item.Tag)) return -1;
                    for (int v = 0; v < values; v++)
                    {
                        int n = r.ReadInt32();
                        byte[] b = r.ReadBytes(n < 0 ? -1 : n);
                        if (b.Length != n) return -1;
                        item.Values.Add(b);
                    }
                    items[item.Tag] = item;
                }
                if (r.BaseStream.Position != length) return -1;
            }
            catch (EndOfStreamException) { return -1; }
            catch (ArgumentException) { return -1; }
            m_items = items;
            m_expectResponse = (buf[2] & 1) != 0;
            m_tour.Clear();
            return 0;
        }
    }
}
