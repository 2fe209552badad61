// Stand-in for the vendor SDK's packer and unpacker (CT2Packer, CT2UnPacker, T2PackerException):
// named datasets of typed columns and rows, kept in one byte format of our own. A packed buffer is
// a 20-byte header (version in byte 0, "PKD", total length, dataset count, 8 reserved bytes)
// followed by the datasets: name, return code, columns (name, type, width, scale), rows of cells
// (length-prefixed bytes, -1 for null). Numbers are kept as invariant text, a char cell as one byte.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace hundsun.t2sdk
{
    public class T2PackerException : Exception
    {
        public int ErrorNo { get; private set; }

        public T2PackerException(int errorNo, string errorInfo) : base(errorInfo) { ErrorNo = errorNo; }

        public string ToShortString() { return "[" + ErrorNo + "]" + Message; }
    }

    internal sealed class PackColumn
    {
        public string Name; public sbyte Type; public int Width; public int Scale;
    }

    internal sealed class PackDataset
    {
        public string Name = ""; public int ReturnCode;
        public List<PackColumn> Columns = new List<PackColumn>();
        public List<byte[][]> Rows = new List<byte[][]>();

        public int Find(string name)
        {
            for (int i = 0; i < Columns.Count; i++)
                if (string.Equals(Columns[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
    }

    internal static class PackFormat
    {
        public const int HeaderSize = 20;

        public static int NormalizeVersion(int v)
        {
            if (v >= 1 && v <= 3) return v;
            if (v == 32 || (v >= 48 && v <= 63)) return 1;
            if (v >= 33 && v <= 47) return 2;
            if (v >= 65 && v <= 79) return 3;
            return 2;
        }

        public static byte[] Write(int version, List<PackDataset> sets)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)version); w.Write((byte)'P'); w.Write((byte)'K'); w.Write((byte)'D');
            w.Write(0); w.Write(sets.Count); w.Write(0L);
            foreach (PackDataset ds in sets)
            {
                WriteBytes(w, Encoding.UTF8.GetBytes(ds.Name ?? ""));
                w.Write(ds.ReturnCode);
                w.Write(ds.Columns.Count);
                foreach (PackColumn c in ds.Columns)
                {
                    WriteBytes(w, Encoding.UTF8.GetBytes(c.Name ?? ""));
                    w.Write(c.Type); w.Write(c.Width); w.Write(c.Scale);
                }
                w.Write(ds.Rows.Count);
                foreach (byte[][] row in ds.Rows)
                    foreach (byte[] cell in row) WriteBytes(w, cell);
            }
            w.Flush();
            byte[] buf = ms.ToArray();
            BitConverter.GetBytes(buf.Length).CopyTo(buf, 4);
            return buf;
        }

        /// <summary>Parses the first len bytes; null when they are not a packed buffer.</summary>
        public static List<PackDataset> Read(byte[] buf, int len, out int version)
        {
            version = 0;
            if (buf == null || len < HeaderSize || len > buf.Length || buf[1] != 'P' || buf[2] != 'K' || buf[3] != 'D')
                return null;
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(buf, 0, len));
                version = r.ReadByte(); r.ReadBytes(3);
                int total = r.ReadInt32(), count = r.ReadInt32(); r.ReadInt64();
                if (total != len || count < 0) return null;
                List<PackDataset> sets = new List<PackDataset>(count);
                for (int d = 0; d < count; d++)
                {
                    PackDataset ds = new PackDataset();
                    ds.Name = Encoding.UTF8.GetString(ReadBytes(r));
                    ds.ReturnCode = r.ReadInt32();
                    int cols = r.ReadInt32();
                    for (int c = 0; c < cols; c++)
                        ds.Columns.Add(new PackColumn { Name = Encoding.UTF8.GetString(ReadBytes(r)), Type = r.ReadSByte(), Width = r.ReadInt32(), Scale = r.ReadInt32() });
                    int rows = r.ReadInt32();
                    for (int i = 0; i < rows; i++)
                    {
                        byte[][] row = new byte[cols][];
                        for (int c = 0; c < cols; c++) row[c] = ReadBytes(r);
                        ds.Rows.Add(row);
                    }
                    sets.Add(ds);
                }
                return r.BaseStream.Position == len ? sets : null;
            }
            catch (EndOfStreamException) { return null; }
            catch (ArgumentException) { return null; }
        }

        static void WriteBytes(BinaryWriter w, byte[] b)
        {
            if (b == null) { w.Write(-1); return; }
            w.Write(b.Length); w.Write(b);
        }

        static byte[] ReadBytes(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0) return null;
            byte[] b = r.ReadBytes(n);
            if (b.Length != n) throw new EndOfStreamException();
            return b;
        }

        public static bool IsKnownType(sbyte t)
        {
            return t == 'S' || t == 'I' || t == 'L' || t == 'D' || t == 'F' || t == 'C' || t == 'R' || t == 'P';
        }
    }

    public class CT2Packer : IDisposable
    {
        private int m_version;
        private List<PackDataset> m_sets = new List<PackDataset>();
        private PackDataset m_current;
        private int m_column;
        private byte[] m_buffer;
        private int m_size;

        public CT2Packer(int version)
        {
            m_version = PackFormat.NormalizeVersion(version);
        }

        public void Dispose()
        {
            m_sets.Clear();
            m_current = null;
            m_buffer = null;
        }

        public void BeginPack()
        {
            m_sets.Clear();
            m_current = new PackDataset();
            m_sets.Add(m_current);
            m_column = 0;
            m_buffer = null;
        }

        public void BeginPackEx(string datasetName)
        {
            BeginPack();
            m_current.Name = datasetName ?? "";
        }

        /// <summary>Starts another dataset; an untouched, unnamed current dataset (as BeginPack leaves it) is reused.</summary>
        public int NewDataset(string datasetName, int returnCode)
        {
            if (m_current == null) BeginPack();
            if (m_column != 0) return -1;
            if (m_current.Columns.Count != 0 || m_current.Rows.Count != 0 || m_current.Name.Length != 0)
            {
                m_current = new PackDataset();
                m_sets.Add(m_current);
            }
            m_current.Name = datasetName ?? "";
            m_current.ReturnCode = returnCode;
            m_buffer = null;
            return 0;
        }

        public void EndPack()
        {
            if (m_column != 0)
                throw new T2PackerException(-1, "record not complete: " + m_column + " of " + m_current.Columns.Count + " values");
            m_buffer = null;
        }

        public void SetReturnCode(uint returnCode)
        {
            if (m_current == null) BeginPack();
            m_current.ReturnCode = (int)returnCode;
            m_buffer = null;
        }

        public int AddField(string fieldName, sbyte fieldType, int fieldWidth, int fieldScale)
        {
            if (m_current == null) BeginPack();
            if (m_current.Rows.Count != 0) return -1;
            if (string.IsNullOrEmpty(fieldName) || m_current.Find(fieldName) >= 0) return -2;
            if (!PackFormat.IsKnownType(fieldType)) return -3;
            m_current.Columns.Add(new PackColumn { Name = fieldName, Type = fieldType, Width = fieldWidth, Scale = fieldScale });
            m_buffer = null;
            return 0;
        }

        public int AddStr(string value) { return AddText(value, Encoding.Default); }

        public int AddStrUTF8(string value) { return AddText(value, Encoding.UTF8); }

        public int AddInt(int value) { return AddNumber(value.ToString(CultureInfo.InvariantCulture), value); }

        public int AddInt64(long value) { return AddNumber(value.ToString(CultureInfo.InvariantCulture), value); }

        public int AddDouble(double value) { return AddNumber(value.ToString("R", CultureInfo.InvariantCulture), (long)value); }

        public int AddChar(sbyte value) { return Put(new byte[] { (byte)value }); }

        public int AddRawEx(byte[] value) { return Put(value == null ? null : (byte[])value.Clone()); }

        /// <summary>Stores the bytes as they are in the current (string) column.</summary>
        public int AddBytesToStringField(byte[] value) { return Put(value == null ? new byte[0] : (byte[])value.Clone()); }

        public unsafe int SetBuffer(void* buffer, int size, int length)
        {
            if (buffer == null || length < 0 || length > size) return -1;
            byte[] copy = new byte[length];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)buffer, copy, 0, length);
            int version;
            List<PackDataset> sets = PackFormat.Read(copy, length, out version);
            if (sets == null) return -1;
            m_sets = sets;
            m_current = sets.Count == 0 ? null : sets[sets.Count - 1];
            m_version = PackFormat.NormalizeVersion(version);
            m_column = 0;
            m_buffer = null;
            m_size = size;
            return 0;
        }

        /// <summary>A new copy on every call, so later packing never changes a buffer already handed out.</summary>
        public byte[] GetPackBufEx() { return (byte[])Build().Clone(); }

        public int GetPackLen() { return Build().Length; }

        public int GetPackBufSize() { return Math.Max(m_size, (Build().Length + 1023) / 1024 * 1024); }

        public int GetVersion() { return m_version; }

        public CT2UnPacker UnPack() { return new CT2UnPacker(Build()); }

        private byte[] Build()
        {
            if (m_buffer == null) m_buffer = PackFormat.Write(m_version, m_sets);
            return m_buffer;
        }

        private int AddText(string value, Encoding encoding)
        {
            if (value == null) return Put(null);
            byte[] bytes = encoding.GetBytes(value);
            // A char cell keeps one byte: the code of a one-byte char (as GetStr gives it back), else the first byte.
            if (CurrentType() == 'C') bytes = value.Length == 0 ? bytes : new byte[] { value[0] < 256 ? (byte)value[0] : bytes[0] };
            return Put(bytes);
        }

        private int AddNumber(string text, long number)
        {
            if (CurrentType() == 'C') return Put(new byte[] { (byte)number });
            return Put(Encoding.ASCII.GetBytes(text));
        }

        private sbyte CurrentType()
        {
            if (m_current == null || m_current.Columns.Count == 0) return 0;
            return m_current.Columns[m_column].Type;
        }

        private int Put(byte[] cell)
        {
            if (m_current == null || m_current.Columns.Count == 0) return -1;
            if (m_column == 0) m_current.Rows.Add(new byte[m_current.Columns.Count][]);
            m_current.Rows[m_current.Rows.Count - 1][m_column] = cell;
            m_column = (m_column + 1) % m_current.Columns.Count;
            m_buffer = null;
            return 0;
        }
    }

    public class CT2UnPacker : IDisposable
    {
        private byte[] m_buffer;
        private int m_version;
        private List<PackDataset> m_sets;
        private PackDataset m_current;
        private int m_row;
        private bool m_wasNull;

        /// <summary>A null or empty buffer gives an unpacker with no dataset.</summary>
        public CT2UnPacker(byte[] buffer)
        {
            Open(buffer, buffer == null ? 0 : buffer.Length);
        }

        public unsafe CT2UnPacker(void* buffer, uint length)
        {
            byte[] copy = new byte[buffer == null ? 0 : length];
            if (copy.Length > 0) System.Runtime.InteropServices.Marshal.Copy((IntPtr)buffer, copy, 0, copy.Length);
            Open(copy, copy.Length);
        }

        private void Open(byte[] buffer, int length)
        {
            m_sets = new List<PackDataset>();
            m_version = 2;
            m_buffer = new byte[length];
            if (length > 0)
            {
                Array.Copy(buffer, m_buffer, length);
                m_sets = PackFormat.Read(m_buffer, length, out m_version);
                if (m_sets == null) throw new T2PackerException(-1, "not a packed buffer");
                m_version = PackFormat.NormalizeVersion(m_version);
            }
            SetCurrentDatasetByIndex(0);
        }

        public void Dispose()
        {
            m_sets = new List<PackDataset>();
            m_current = null;
            m_buffer = new byte[0];
        }

        public int GetVersion() { return m_version; }

        public byte[] GetPackBuf() { return (byte[])m_buffer.Clone(); }

        public uint GetPackLen() { return (uint)m_buffer.Length; }

        public int GetDatasetCount() { return m_sets.Count; }

        public int SetCurrentDatasetByIndex(int index)
        {
            if (index < 0 || index >= m_sets.Count) return -1;
            m_current = m_sets[index];
            m_row = 0;
            return 0;
        }

        /// <summary>1 when the dataset exists and is now current, 0 when there is none of that name.</summary>
        public int SetCurrentDataset(string datasetName)
        {
            for (int i = 0; i < m_sets.Count; i++)
                if (m_sets[i].Name == datasetName) return SetCurrentDatasetByIndex(i) == 0 ? 1 : 0;
            return 0;
        }

        public string GetDatasetName() { return m_current == null ? "" : m_current.Name; }

        public int GetDatasetReturnCode() { return m_current == null ? 0 : m_current.ReturnCode; }

        public uint GetRowCount() { return m_current == null ? 0u : (uint)m_current.Rows.Count; }

        /// <summary>Row numbers start at 1, as in Go.</summary>
        public int GetRowNo() { return m_row + 1; }

        public void First() { m_row = 0; }

        public void Last() { m_row = Math.Max(0, (int)GetRowCount() - 1); }

        public void Go(int row) { m_row = Math.Max(0, row - 1); }

        public void Next() { if (m_row < GetRowCount()) m_row++; }

        public int IsEOF() { return m_row >= GetRowCount() ? 1 : 0; }

        public int IsEmpty() { return GetRowCount() == 0 ? 1 : 0; }

        public int WasNull() { return m_wasNull ? 1 : 0; }

        public int GetColCount() { return m_current == null ? 0 : m_current.Columns.Count; }

        public string GetColName(int column) { PackColumn c = Column(column); return c == null ? null : c.Name; }

        public sbyte GetColType(int column) { PackColumn c = Column(column); return c == null ? (sbyte)0 : c.Type; }

        public int GetColWidth(int column) { PackColumn c = Column(column); return c == null ? 0 : c.Width; }

        public int GetColScale(int column) { PackColumn c = Column(column); return c == null ? 0 : c.Scale; }

        public int FindColIndex(string columnName) { return m_current == null ? -1 : m_current.Find(columnName); }

        public string GetStrByIndex(int column) { return Text(Cell(column), column, Encoding.Default); }

        public string GetStrByIndexUTF8(int column) { return Text(Cell(column), column, Encoding.UTF8); }

        public int GetIntByIndex(int column) { return (int)Integer(column); }

        public long GetInt64ByIndex(int column) { return Integer(column); }

        public double GetDoubleByIndex(int column) { return Number(column); }

        public sbyte GetCharByIndex(int column)
        {
            byte[] cell = Cell(column);
            return cell == null || cell.Length == 0 ? (sbyte)0 : (sbyte)cell[0];
        }

        public byte[] GetRawByIndexEx(int column)
        {
            byte[] cell = Cell(column);
            return cell == null ? null : (byte[])cell.Clone();
        }

        public string GetStr(string columnName) { return GetStrByIndex(FindColIndex(columnName)); }

        public int GetInt(string columnName) { return GetIntByIndex(FindColIndex(columnName)); }

        public double GetDouble(string columnName) { return GetDoubleByIndex(FindColIndex(columnName)); }

        private PackColumn Column(int column)
        {
            return m_current == null || column < 0 || column >= m_current.Columns.Count ? null : m_current.Columns[column];
        }

        private byte[] Cell(int column)
        {
            byte[] cell = Column(column) == null || IsEOF() == 1 ? null : m_current.Rows[m_row][column];
            m_wasNull = cell == null;
            return cell;
        }

        private string Text(byte[] cell, int column, Encoding encoding)
        {
            if (cell == null) return "";
            if (GetColType(column) == 'C') return cell.Length == 0 ? "" : ((char)cell[0]).ToString();
            return encoding.GetString(cell);
        }

        private long Integer(int column)
        {
            byte[] cell = Cell(column);
            long l;
            if (cell != null && GetColType(column) != 'C' && long.TryParse(Encoding.Default.GetString(cell).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            double d = Number(column);
            return d >= long.MaxValue ? long.MaxValue : d <= long.MinValue ? long.MinValue : (long)d;
        }

        /// <summary>The cell as a number: a char cell gives its code, text that is no number gives 0.</summary>
        private double Number(int column)
        {
            byte[] cell = Cell(column);
            if (cell == null || cell.Length == 0) return 0;
            if (GetColType(column) == 'C') return cell[0];
            string s = Encoding.Default.GetString(cell).Trim();
            long l;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && !double.IsNaN(d)) return d;
            return 0;
        }
    }
}
