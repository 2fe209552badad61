/*
 * Wraps one SDK CT2UnPacker, held in m_unpacker, and exposes its datasets, records and fields;
 * every read goes through that single instance. Open replaces it and Dispose sets it to null,
 * after which any member that reads it throws NullReferenceException. Index getters check bounds
 * with CheckIndex and name getters resolve names with FindColIndex, so a missing field throws
 * T2UnPackerException. The overloads that take a default go through HasValue instead, and return
 * the default for a missing field, an out-of-range index, end of data or an empty value.
 * ToDataTable, ToDataSet and EncryptFields read whole datasets without disturbing the caller's
 * position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace TORREBEX.Communication
{
    /// <summary>
    /// T2UnPacker解包器类，T2Packer的镜像：按数据集、记录和字段读取打包数据。
    /// </summary>
    public class T2UnPacker : IT2UnPacker, IDisposable
    {
        /// <summary>
        /// 构造一个空的解包器，可以之后用Open打开数据。
        /// </summary>
        public T2UnPacker()
            : this((byte[])null)
        {
        }

        /// <summary>
        /// 在一段打包数据上构造解包器；null得到一个空的解包器。
        /// </summary>
        public T2UnPacker(byte[] buffer)
        {
            // Here m_unpacker is still null, so Open skips disposing an old one. A buffer the SDK
            // rejects makes this constructor throw T2UnPackerException.
            this.Open(buffer);
        }

        /// <summary>
        /// 包装一个SDK解包器。
        /// </summary>
        public T2UnPacker(hundsun.t2sdk.CT2UnPacker unpacker)
        {
            // A null argument is replaced by an unpacker over no data, so m_unpacker is never null
            // after construction. The wrapper's Dispose will also dispose the SDK unpacker passed
            // in.
            this.m_unpacker = unpacker ?? new hundsun.t2sdk.CT2UnPacker((byte[])null);
        }

        /// <summary>
        /// 在新的数据上重新打开解包器（池中的实例复用时调用）。
        /// </summary>
        public void Open(byte[] buffer)
        {
            // The previous SDK unpacker belongs to this wrapper, so it is disposed before being
            // replaced.
            if (this.m_unpacker != null) this.m_unpacker.Dispose();
            try
            {
                this.m_unpacker = new hundsun.t2sdk.CT2UnPacker(buffer);
            }
            catch (hundsun.t2sdk.T2PackerException e)
            {
                // The field is pointed at an unpacker over no data before the rethrow, so the
                // instance is not left holding the one disposed above. The SDK's message and inner
                // exception are kept in the T2UnPackerException.
                this.m_unpacker = new hundsun.t2sdk.CT2UnPacker((byte[])null);
                throw new T2UnPackerException((int)T2UnPackerErrorNo.NullOrIllegalBuffer, e.Message, e);
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            if (this.m_unpacker != null)
            {
                this.m_unpacker.Dispose();
                // Clearing the field makes a second Dispose do nothing.
                this.m_unpacker = null;
            }
        }

        #region 解包信息

        public string DatasetName { get { return this.m_unpacker.GetDatasetName(); } }

        public byte[] PackerBuffer { get { return this.m_unpacker.GetPackBuf(); } }

        public uint PackerLength { get { return this.m_unpacker.GetPackLen(); } }

        /// <summary>
        /// 打包格式版本，读自数据的第一个字节。
        /// </summary>
        public int PackerVersion { get { return this.m_unpacker.GetVersion(); } }

        public int DatasetCount { get { return this.m_unpacker.GetDatasetCount(); } }

        public uint RowCount { get { return this.m_unpacker.GetRowCount(); } }

        /// <summary>
        /// 当前记录号，从1开始，与Go一致。
        /// </summary>
        public int RowNo { get { return this.m_unpacker.GetRowNo(); } }

        /// <summary>
        /// This counts the columns of the current dataset only. CheckIndex and HasValue read it on
        /// every call, so switching datasets changes which indexes are valid.
        /// </summary>
        public int ColumnCount { get { return this.m_unpacker.GetColCount(); } }

        /// <summary>
        /// The SDK reports these flags as integers; any nonzero value counts as true.
        /// </summary>
        public bool WasNull { get { return this.m_unpacker.WasNull() != 0; } }

        public bool IsEOF { get { return this.m_unpacker.IsEOF() != 0; } }

        public bool IsEmpty { get { return this.m_unpacker.IsEmpty() != 0; } }

        [Obsolete("建议使用PackerVersion属性取打包格式版本")]
        public int GetVersion() { return this.PackerVersion; }

        [Obsolete("建议使用DatasetCount属性获取待解包数据中结果集的个数")]
        public int GetDatasetCount() { return this.DatasetCount; }

        [Obsolete("建议使用PackerBuffer属性获取正在解包的二进制数据流")]
        public byte[] GetPackBuf() { return this.PackerBuffer; }

        [Obsolete("建议使用PackerLength属性获取正在解包数据的长度")]
        public uint GetPackLen() { return this.PackerLength; }

        [Obsolete("建议使用RowCount属性获取当前结果集的记录条数")]
        public uint GetRowCount() { return this.RowCount; }

        [Obsolete("建议使用ColumnCount属性获取结果集的字段数")]
        public int GetColCount() { return this.ColumnCount; }

        #endregion

        #region 数据集与记录

        public void SetCurrentDatasetByIndex(int index)
        {
            // Here the SDK result counts as a failure when it is nonzero. SetCurrentDataset below
            // treats zero as the failure, so the two calls read the SDK's answer in opposite
            // senses.
            if (this.m_unpacker.SetCurrentDatasetByIndex(index) != 0)
                throw new T2UnPackerException((int)T2UnPackerErrorNo.IndexOverflow, "Dataset index out of range: " + index);
        }

        /// <summary>
        /// 按名称切换数据集，不存在时抛出T2UnPackerException。
        /// </summary>
        public void SetCurrentDataset(string datasetName)
        {
            // A name that is not found throws with FieldNotExists, whereas a bad index above
            // throws with IndexOverflow.
            if (this.m_unpacker.SetCurrentDataset(datasetName) == 0)
                throw new T2UnPackerException((int)T2UnPackerErrorNo.FieldNotExists, "Dataset not found: " + datasetName);
        }

        public void First() { this.m_unpacker.First(); }

        public void Last() { this.m_unpacker.Last(); }

        /// <summary>
        /// Go is passed to the SDK without a bounds check, and the record number starts at 1, as
        /// RowNo states.
        /// </summary>
        public void Go(int row) { this.m_unpacker.Go(row); }

        public void Next() { this.m_unpacker.Next(); }

        #endregion

        #region 字段信息

        /// <summary>
        /// Valid indexes run from 0 to ColumnCount - 1. With 3 columns, for example, index 3 or -1
        /// throws IndexOverflow.
        /// </summary>
        public string GetColName(int columnNo) { return this.m_unpacker.GetColName(this.CheckIndex(columnNo)); }

        public sbyte GetColType(int columnNo) { return this.m_unpacker.GetColType(this.CheckIndex(columnNo)); }

        public int GetColScale(int columnNo) { return this.m_unpacker.GetColScale(this.CheckIndex(columnNo)); }

        public int GetColWidth(int columnNo) { return this.m_unpacker.GetColWidth(this.CheckIndex(columnNo)); }

        /// <summary>
        /// The by-name metadata getters pass true to FindColIndex, so an unknown name throws
        /// FieldNotExists instead of sending -1 to the SDK.
        /// </summary>
        public sbyte GetColTypeByName(string columnName) { return this.m_unpacker.GetColType(this.FindColIndex(columnName, true)); }

        public int GetColScaleByName(string columnName) { return this.m_unpacker.GetColScale(this.FindColIndex(columnName, true)); }

        public int GetColWidthByName(string columnName) { return this.m_unpacker.GetColWidth(this.FindColIndex(columnName, true)); }

        /// <summary>
        /// 字段不存在时返回-1。
        /// </summary>
        public int FindColIndex(string columnName)
        {
            return this.FindColIndex(columnName, false);
        }

        public int FindColIndex(string columnName, bool throwException)
        {
            // The SDK signals an unknown name with a negative index. This method throws only when
            // asked to; otherwise the negative value is returned as it stands.
            int index = this.m_unpacker.FindColIndex(columnName);
            if (index < 0 && throwException)
                throw new T2UnPackerException((int)T2UnPackerErrorNo.FieldNotExists, "Field not found: " + columnName);
            return index;
        }

        #endregion

        #region 取值：无缺省值时，字段不存在抛出T2UnPackerException；有缺省值时，字段不存在或值为空返回缺省值

        public int GetIntByIndex(int columnNo) { return this.m_unpacker.GetIntByIndex(this.CheckIndex(columnNo)); }

        public int GetInt(string columnName) { return this.m_unpacker.GetIntByIndex(this.FindColIndex(columnName, true)); }

        /// <summary>
        /// This overload skips CheckIndex because HasValue already checks the range. A zero-length
        /// value also yields the default, whereas the overload without a default passes such a
        /// value to the SDK.
        /// </summary>
        public int GetIntByIndex(int columnNo, int defaultValue) { return this.HasValue(columnNo) ? this.m_unpacker.GetIntByIndex(columnNo) : defaultValue; }

        /// <summary>
        /// An unknown name gives -1 from FindColIndex, which HasValue rejects, so the default is
        /// returned without an exception.
        /// </summary>
        public int GetInt(string columnName, int defaultValue) { return this.GetIntByIndex(this.FindColIndex(columnName), defaultValue); }

        public long GetInt64ByIndex(int columnNo) { return this.m_unpacker.GetInt64ByIndex(this.CheckIndex(columnNo)); }

        public long GetInt64(string columnName) { return this.m_unpacker.GetInt64ByIndex(this.FindColIndex(columnName, true)); }

        public long GetInt64ByIndex(int columnNo, long defaultValue) { return this.HasValue(columnNo) ? this.m_unpacker.GetInt64ByIndex(columnNo) : defaultValue; }

        public long GetInt64(string columnName, long defaultValue) { return this.GetInt64ByIndex(this.FindColIndex(columnName), defaultValue); }

        /// <summary>
        /// The cast through byte keeps only the low eight bits, so the result always lies in U+0000
        /// to U+00FF; a signed -1 from the SDK becomes U+00FF.
        /// </summary>
        public char GetCharByIndex(int columnNo) { return (char)(byte)this.m_unpacker.GetCharByIndex(this.CheckIndex(columnNo)); }

        public char GetChar(string columnName) { return this.GetCharByIndex(this.FindColIndex(columnName, true)); }

        public char GetCharByIndex(int columnNo, char defaultValue) { return this.HasValue(columnNo) ? this.GetCharByIndex(columnNo) : defaultValue; }

        public char GetChar(string columnName, char defaultValue) { return this.GetCharByIndex(this.FindColIndex(columnName), defaultValue); }

        /// <summary>
        /// 任意类型字段的文本值，按当前字符集解码。
        /// </summary>
        public string GetStrByIndex(int columnNo)
        {
            this.CheckIndex(columnNo);
            // IsUseUTF8 is a static switch on T2DataHandler that is read on every call, so
            // changing it changes how all unpackers decode text.
            return T2DataHandler.IsUseUTF8 ? this.m_unpacker.GetStrByIndexUTF8(columnNo) : this.m_unpacker.GetStrByIndex(columnNo);
        }

        public string GetStr(string columnName) { return this.GetStrByIndex(this.FindColIndex(columnName, true)); }

        public string GetStrByIndex(int columnNo, string defaultValue) { return this.HasValue(columnNo) ? this.GetStrByIndex(columnNo) : defaultValue; }

        public string GetStr(string columnName, string defaultValue) { return this.GetStrByIndex(this.FindColIndex(columnName), defaultValue); }

        /// <summary>
        /// This always decodes as UTF-8, whatever the global switch says.
        /// </summary>
        public string GetStrByIndexUTF8(int columnNo) { return this.m_unpacker.GetStrByIndexUTF8(this.CheckIndex(columnNo)); }

        public string GetStrUTF8(string columnName) { return this.m_unpacker.GetStrByIndexUTF8(this.FindColIndex(columnName, true)); }

        public double GetDoubleByIndex(int columnNo) { return this.m_unpacker.GetDoubleByIndex(this.CheckIndex(columnNo)); }

        public double GetDouble(string columnName) { return this.m_unpacker.GetDoubleByIndex(this.FindColIndex(columnName, true)); }

        public double GetDoubleByIndex(int columnNo, double defaultValue) { return this.HasValue(columnNo) ? this.m_unpacker.GetDoubleByIndex(columnNo) : defaultValue; }

        public double GetDouble(string columnName, double defaultValue) { return this.GetDoubleByIndex(this.FindColIndex(columnName), defaultValue); }

        /// <summary>
        /// decimal按文本读取（不经过double），不能识别时为0。
        /// </summary>
        public decimal GetDecimalByIndex(int columnNo)
        {
            decimal value;
            // The text is read with the non-UTF-8 getter and trimmed. Invariant culture is tried
            // first, with exponents allowed, so "1.5E3" gives 1500. The current culture is tried
            // next, so "12,5" parses as 12.5 where the comma is the decimal separator. Anything
            // else gives 0.
            string text = this.m_unpacker.GetStrByIndex(this.CheckIndex(columnNo)).Trim();
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || decimal.TryParse(text, out value))
                return value;
            return 0m;
        }

        public decimal GetDecimal(string columnName) { return this.GetDecimalByIndex(this.FindColIndex(columnName, true)); }

        /// <summary>
        /// An empty value returns the default, but a non-empty value that cannot be parsed returns
        /// 0 from the method above.
        /// </summary>
        public decimal GetDecimalByIndex(int columnNo, decimal defaultValue) { return this.HasValue(columnNo) ? this.GetDecimalByIndex(columnNo) : defaultValue; }

        public decimal GetDecimal(string columnName, decimal defaultValue) { return this.GetDecimalByIndex(this.FindColIndex(columnName), defaultValue); }

        public byte[] GetRawByIndex(int columnNo) { return this.m_unpacker.GetRawByIndexEx(this.CheckIndex(columnNo)); }

        public byte[] GetRaw(string columnName) { return this.m_unpacker.GetRawByIndexEx(this.FindColIndex(columnName, true)); }

        public byte[] GetRawByIndex(int columnNo, byte[] defaultValue) { return this.HasValue(columnNo) ? this.m_unpacker.GetRawByIndexEx(columnNo) : defaultValue; }

        public byte[] GetRaw(string columnName, byte[] defaultValue) { return this.GetRawByIndex(this.FindColIndex(columnName), defaultValue); }

        /// <summary>
        /// 字段中保存的原始字节（AddBytesToStringField的镜像）。
        /// </summary>
        public byte[] GetBytesFromStringField(string columnName) { return this.GetRaw(columnName); }

        /// <summary>
        /// GetArray and GetBytesFromStringField both return exactly what GetRaw returns.
        /// </summary>
        public byte[] GetArray(string columnName) { return this.GetRaw(columnName); }

        #endregion

        #region 转换

        public DataTable ToDataTable(List<string> captions)
        {
            // This follows the global UTF-8 switch; ToDataTableUTF8 always decodes as UTF-8.
            return this.BuildTable(captions, T2DataHandler.IsUseUTF8);
        }

        public DataTable ToDataTableUTF8(List<string> captions)
        {
            return this.BuildTable(captions, true);
        }

        /// <summary>
        /// 每个数据集一张表，captionss[i]为第i张表的列标题；当前数据集和记录位置不变。
        /// </summary>
        public DataSet ToDataSet(List<List<string>> captionss)
        {
            DataSet dataSet = new DataSet();
            // A second unpacker opened over the same bytes walks the datasets, so this instance's
            // current dataset and record stay where they were. The using block disposes it
            // afterwards.
            using (T2UnPacker all = new T2UnPacker(this.PackerBuffer))
            {
                for (int i = 0; i < all.DatasetCount; i++)
                {
                    all.SetCurrentDatasetByIndex(i);
                    // When captionss is null or shorter than the number of datasets, the remaining
                    // tables get no captions.
                    DataTable table = all.ToDataTable(captionss != null && i < captionss.Count ? captionss[i] : null);
                    // A table whose name is already in the set is renamed to an empty string
                    // before it is added. For example, a second dataset named like the first loses
                    // its name rather than being refused by Tables.Add.
                    if (dataSet.Tables.Contains(table.TableName)) table.TableName = string.Empty;
                    dataSet.Tables.Add(table);
                }
            }
            return dataSet;
        }

        /// <summary>
        /// 重新打包全部数据集，指定字段的值换成等长的'*'。
        /// </summary>
        public byte[] EncryptFields(List<string> fields)
        {
            // This works on its own SDK unpacker over PackerBuffer, so this instance is not moved.
            // The output keeps the source's packing version, dataset names, return codes and
            // column definitions.
            hundsun.t2sdk.CT2UnPacker source = new hundsun.t2sdk.CT2UnPacker(this.PackerBuffer);
            hundsun.t2sdk.CT2Packer packer = new hundsun.t2sdk.CT2Packer(source.GetVersion());
            packer.BeginPack();
            for (int set = 0; set < source.GetDatasetCount(); set++)
            {
                source.SetCurrentDatasetByIndex(set);
                packer.NewDataset(source.GetDatasetName(), source.GetDatasetReturnCode());
                int colCount = source.GetColCount();
                bool[] hidden = new bool[colCount];
                for (int col = 0; col < colCount; col++)
                {
                    packer.AddField(source.GetColName(col), source.GetColType(col), source.GetColWidth(col), source.GetColScale(col));
                    // Names are matched ordinally and case-insensitively, so "Password" in the
                    // list masks a column named "password". The flags are computed once per column
                    // for each dataset.
                    hidden[col] = fields != null && fields.Exists(f => string.Equals(f, source.GetColName(col), StringComparison.OrdinalIgnoreCase));
                }
                for (; source.IsEOF() == 0; source.Next())
                {
                    for (int col = 0; col < colCount; col++)
                    {
                        byte[] value = source.GetRawByIndexEx(col);
                        if (hidden[col] && value != null)
                            value = System.Text.Encoding.ASCII.GetBytes(new string('*', value.Length));
                        packer.AddRawEx(value);
                    }
                }
            }
            packer.EndPack();
            byte[] buffer = packer.GetPackBufEx();
            packer.Dispose();
            source.Dispose();
            return buffer;
        }

        #endregion

        #region 内部方法

        private DataTable BuildTable(List<string> captions, bool utf8)
        {
            // The table takes the current dataset's name, and each column's .NET type comes from
            // ColumnDataType.
            DataTable table = new DataTable(this.DatasetName);
            int colCount = this.ColumnCount;
            for (int col = 0; col < colCount; col++)
            {
                DataColumn column = table.Columns.Add(this.GetColName(col), ColumnDataType(this.GetColType(col)));
                if (captions != null && col < captions.Count) column.Caption = captions[col];
            }
            // The rows are read from the first one, and the record position is put back after.
            int rowNo = this.RowNo;
            for (this.First(); !this.IsEOF; this.Next())
            {
                DataRow row = table.NewRow();
                for (int col = 0; col < colCount; col++)
                {
                    Type type = table.Columns[col].DataType;
                    // Only a null raw value becomes DBNull. HasValue would also treat a
                    // zero-length value as absent, but here an empty string field becomes "" in
                    // the table.
                    if (this.m_unpacker.GetRawByIndexEx(col) == null) row[col] = DBNull.Value;
                    else if (type == typeof(int)) row[col] = this.GetIntByIndex(col);
                    else if (type == typeof(long)) row[col] = this.GetInt64ByIndex(col);
                    else if (type == typeof(double)) row[col] = this.GetDoubleByIndex(col);
                    else if (type == typeof(byte[])) row[col] = this.GetRawByIndex(col);
                    else row[col] = utf8 ? this.GetStrByIndexUTF8(col) : this.m_unpacker.GetStrByIndex(col);
                }
                table.Rows.Add(row);
            }
            // This puts the caller back on the record that was current before the loop moved
            // through the rows.
            this.Go(rowNo);
            return table;
        }

        private static Type ColumnDataType(sbyte fieldType)
        {
            // Codes 'I' and 'L' map to int and long, 'D' and 'F' to double, and 'R' and 'P' to
            // byte[]. Any other code, such as 'C', gives a string column.
            switch (fieldType)
            {
                case (sbyte)'I': return typeof(int);
                case (sbyte)'L': return typeof(long);
                case (sbyte)'D':
                case (sbyte)'F': return typeof(double);
                case (sbyte)'R':
                case (sbyte)'P': return typeof(byte[]);
                default: return typeof(string);
            }
        }

        private int CheckIndex(int columnNo)
        {
            if (columnNo < 0 || columnNo >= this.ColumnCount)
                throw new T2UnPackerException((int)T2UnPackerErrorNo.IndexOverflow, "Field index out of range: " + columnNo);
            return columnNo;
        }

        /// <summary>
        /// 字段存在、当前有记录且值不为空。
        /// </summary>
        private bool HasValue(int columnNo)
        {
            // With no current record (IsEOF), an out-of-range index, or the -1 from an unknown
            // name, this returns false before reading anything from the SDK.
            if (columnNo < 0 || columnNo >= this.ColumnCount || this.IsEOF) return false;
            byte[] value = this.m_unpacker.GetRawByIndexEx(columnNo);
            // Both null and zero-length values count as having no value, so the getters that take
            // a default return it for either.
            return value != null && value.Length != 0;
        }

        #endregion

        #region 成员变量

        /// <summary>
        /// T2SDK解包类
        /// </summary>
        internal hundsun.t2sdk.CT2UnPacker m_unpacker;

        #endregion
    }
}
