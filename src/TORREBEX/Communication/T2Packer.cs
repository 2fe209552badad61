/*
 * Wraps a native T2 packer that builds datasets of column definitions followed by rows of values,
 * and exposes the packed bytes. There are two ways to fill it. On the typed path, columns are
 * declared with AddField or AddFieldXxx, then each value is written with AddValue straight into
 * the native packer. On the dynamic path, a name and a value go together to the value-taking
 * AddField or to AddFields: the first row's names become column definitions while their values are
 * only stored, and the first repeated name writes those stored values and from then on holds every
 * row to the same column order. BeginPack and NewDataset reset that bookkeeping, EndPack and
 * NewDataset first check that no dynamic row is left half-filled, and after Dispose any member
 * that reaches the native packer throws.
 */
using System;
using System.Collections.Generic;
using TORREBEX.Communication.Properties;
using TORREBEX.Log;

namespace TORREBEX.Communication
{
    /// <summary>
    /// T2Packer打包器类。用于将数据进行T2SDK规直的打包：如底层的字段信息、多数据集的命令等。
    /// </summary>
    public class T2Packer : IT2Packer, IDisposable
    {
        /// <summary>
        /// 构造一个指定版本的CT2Packer实例。
        /// </summary>
        public T2Packer(int packerVersion)
        {
            // Dynamic-field state starts empty: no columns registered, no row begun and nothing
            // committed.
            this.packer = null;
            this.m_currentFieldIndex = 0;
            this.m_fieldCount = 0;
            this.m_hasCommitField = false;
            this.m_fieldNames = new List<string>(10);
            // Each definition's key is the count of columns at the time it was added, which equals
            // the position of its name in m_fieldNames; the value-taking AddField relies on this
            // to find a field by name.
            this.m_fieldObject = new Dictionary<int, T2Field>(10);
            // packer was set to null just above, so every instance creates its own native packer
            // of the requested version here.
            if (this.packer == null)
                this.packer = new hundsun.t2sdk.CT2Packer(packerVersion);
        }

        /// <summary>
        /// 构造一个2.0版本的CT2Packer实例。
        /// </summary>
        public T2Packer()
            : this(T2PackerVersion.PACK_VERSION2)
        {
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Each reference is nulled after it is released, so a second Dispose does nothing;
            // after Dispose, members that use the native packer or the name list throw
            // NullReferenceException.
            if (this.packer != null)
            {
                this.packer.Dispose();
                this.packer = null;
            }
            if (this.m_fieldNames != null)
            {
                this.m_fieldNames.Clear();
                this.m_fieldNames = null;
            }
            if (this.m_fieldObject != null)
            {
                this.m_fieldObject.Clear();
                this.m_fieldObject = null;
            }
        }

        /// <summary>
        /// 获取打包后数据信息
        /// </summary>
        public byte[] PackerBuffer
        {
            // Reads the packed bytes from the native packer on every access; CopyTo and
            // BinaryCompare both go through this property.
            get { return this.packer.GetPackBufEx(); }
            internal set { }
        }

        /// <summary>
        /// 获取打包后数据信息长度
        /// </summary>
        public int PackerLength
        {
            get { return this.packer.GetPackLen(); }
        }

        /// <summary>
        /// 获取打包后数据信息Buffer长度
        /// </summary>
        public int PackerSize
        {
            get { return this.packer.GetPackBufSize(); }
        }

        /// <summary>
        /// 获取打包器的版本
        /// </summary>
        public int PackerVersion
        {
            get { return this.packer.GetVersion(); }
        }

        #region 数据打包方法

        /// <summary>
        /// 开始一个数据集
        /// </summary>
        public void BeginPack()
        {
            // Dynamic-field bookkeeping is cleared before the native dataset begins, so names
            // registered for an earlier pack cannot carry over into this one.
            this.ResetPacker();
            this.packer.BeginPack();
        }

        /// <summary>
        /// 开始一个数据集
        /// </summary>
        /// <param name="datasetName">数据集名称</param>
        public void BeginPack(string datasetName)
        {
            this.ResetPacker();
            this.packer.BeginPackEx(datasetName);
        }

        /// <summary>
        /// 结束一个数据集
        /// </summary>
        public void EndPack()
        {
            // Before the native dataset is closed, a first row still held only in memory is
            // written, and a dynamic row left incomplete raises RowAlignError.
            this.AutoCommit();
            this.packer.EndPack();
        }

        /// <summary>
        /// 创建新数据集
        /// </summary>
        /// <param name="datasetName">数据集/命令名称</param>
        /// <param name="returnCode">业务功能号</param>
        /// <returns>
        /// 小于0：函数调用失败
        /// 等于0：函数调用成功
        /// 大于0：函数调用成功，被设置字段值的总数（当输入包头信息为空时，会自动产生包头，输入字段值映射到包头上）
        /// 0以上：成功
        /// </returns>
        public int NewDataset(string datasetName, int returnCode)
        {
            // The current dynamic rows are finished under the same rule as EndPack, then the field
            // bookkeeping is cleared so the new dataset defines its own columns.
            this.AutoCommit();
            this.ResetPacker();
            return this.packer.NewDataset(datasetName, returnCode);
        }

        /// <summary>
        /// 将某个二进制数据复制到一个打包器中。
        /// </summary>
        /// <param name="buffer">数据缓冲区</param>
        /// <param name="totalLen">实际有效长度</param>
        public void SetBuffer(byte[] buffer, int totalLen)
        {
            // A null buffer is ignored and leaves the packer as it was.
            if (buffer == null) return;
            unsafe
            {
                // The array stays pinned only for the duration of the native call; buffer.Length
                // is passed as the buffer size and totalLen as the count of valid bytes.
                fixed (void* pbuffer = buffer)
                {
                    this.packer.SetBuffer(pbuffer, buffer.Length, totalLen);
                }
            }
        }

        /// <summary>
        /// 将当前打包器写入另一个IT2Packer打包器
        /// </summary>
        /// <param name="packer">打包器</param>
        public void CopyTo(T2Packer packer)
        {
            // The target is filled from a temporary unpacker over this packer's bytes, so it
            // receives a re-packed copy of the current dataset; the unpacker is disposed after
            // CopyFrom returns.
            T2UnPacker unpacker = new T2UnPacker(this.PackerBuffer);
            packer.CopyFrom(unpacker);
            unpacker.Dispose();
        }

        /// <summary>
        /// 将整个解包器写入到当前的打包器
        /// </summary>
        /// <param name="unpacker">解包器</param>
        public void CopyFrom(IT2UnPacker unpacker)
        {
            // 开始一个数据集
            this.packer.BeginPack();

            // 复制字段
            int colCount = unpacker.ColumnCount;
            // The native BeginPack is called directly rather than this.BeginPack, so this
            // instance's dynamic-field state is left untouched; each column keeps the source's
            // name, type, width and scale.
            for (int col = 0; col < unpacker.ColumnCount; col++)
            {
                // 取字段信息
                string colName = unpacker.GetColName(col);
                sbyte colType = unpacker.GetColType(col);
                int colWidth = unpacker.GetColWidth(col);
                int colScale = unpacker.GetColScale(col);
                // 添加字段
                this.packer.AddField(colName, colType, colWidth, colScale);
            }
            // 复制记录
            while (!unpacker.IsEOF)
            {
                for (int colIndex = 0; colIndex < colCount; colIndex++)
                {
                    // Values are re-added by column type: character and numeric columns travel as
                    // their string form, so an int column holding 42 is read as "42" and written
                    // with AddStr, while packer and raw columns are copied as byte arrays.
                    switch (unpacker.GetColType(colIndex))
                    {
                        case T2FieldType.TYPE_CHAR:    // char
                        case T2FieldType.TYPE_DOUBLE:    // double
                        case T2FieldType.TYPE_FLOAT:    // float
                        case T2FieldType.TYPE_INT:    // int
                        case T2FieldType.TYPE_LONG:    // long
                        case T2FieldType.TYPE_STRING:    // 变长字符串
                            {
                                string val = unpacker.GetStrByIndex(colIndex);
                                this.packer.AddStr(val);
                                break;
                            }
                        case T2FieldType.TYPE_PACKER:		// 可变长二进制
                        case T2FieldType.TYPE_RAW:		// LONGRAW
                            {
                                byte[] val = unpacker.GetRawByIndex(colIndex);
                                this.packer.AddRawEx(val);
                                break;
                            }
                        default:
                            {
                                // Any other column type aborts the copy with a T2PackerException
                                // before EndPack is reached.
                                throw new T2PackerException(0, "Not supportted field type. ", null);
                            }
                    }
                }
                // The loop ends when the unpacker reports EOF, so a source without records yields
                // only the column definitions.
                unpacker.Next();
            }

            // 结束数据集
            this.packer.EndPack();
        }

        /// <summary>
        /// 判断当前打包器与指定打包器的内容是相同
        /// </summary>
        /// <param name="dest">目标打包器</param>
        /// <param name="compareContent">是否比较字段值，否则只比较两个打包器是否为本身。</param>
        public bool Equals(IT2Packer dest, bool compareContent)
        {
            // The one-argument Equals is object's reference equality, so the same instance always
            // matches; with compareContent, dest is cast to T2Packer, which throws
            // InvalidCastException for any other IT2Packer, while a null dest reaches
            // BinaryCompare and returns false.
            if (this.Equals(dest)) return true;
            else if (compareContent) return this.BinaryCompare((T2Packer)dest);
            else return false;
        }

        /// <summary>
        /// 设置功能号
        /// </summary>
        /// <param name="returnCode">功能号</param>
        public void SetReturnCode(uint returnCode)
        {
            this.packer.SetReturnCode(returnCode);
        }

        #endregion

        #region 添加数据操作

        /// <summary>
        /// 打包int 类型字段名
        /// </summary>
        /// <param name="fieldName">字段名</param>
        public void AddFieldInt(string fieldName)
        {
            // Column-declaring helpers feed the enum-based AddField and do not touch the
            // dynamic-field lists, so they belong to the typed path.
            this.AddField(fieldName, T2PackerFieldType.TYPE_INT, Constants.DEFAULT_FIELDWIDTH, Constants.DEFAULT_FIELDSCALE);
        }

        /// <summary>
        /// 打包Long类型字段名
        /// </summary>
        /// <param name="fieldName">字段名</param>
        public void AddFieldInt64(string fieldName)
        {
            this.AddField(fieldName, T2PackerFieldType.TYPE_INT64, Constants.DEFAULT_FIELDWIDTH, Constants.DEFAULT_FIELDSCALE);
        }

        /// <summary>
        /// 打包字符串字段名(变长)
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="fieldWidth">字段长度</param>
        public void AddFieldStr(string fieldName, int fieldWidth = 16000000)
        {
            // String and raw columns default to width 16000000 and scale 0.
            this.AddField(fieldName, T2PackerFieldType.TYPE_STRING, fieldWidth, 0);
        }

        /// <summary>
        /// 打包Double类型字段名
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="fieldScale">小数位数</param>
        public void AddFieldDouble(string fieldName, int fieldScale = 4)
        {
            // Double columns default to 4 decimal places unless a scale is given.
            this.AddField(fieldName, T2PackerFieldType.TYPE_DOUBLE, Constants.DEFAULT_FIELDWIDTH, fieldScale);
        }

        /// <summary>
        /// 打包字符型字段名
        /// </summary>
        /// <param name="fieldName">字段名</param>
        public void AddFieldChar(string fieldName)
        {
            this.AddField(fieldName, T2PackerFieldType.TYPE_CHARACTER, Constants.DEFAULT_FIELDWIDTH, Constants.DEFAULT_FIELDSCALE);
        }

        /// <summary>
        /// 打包二进制型字段名
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="fieldWidth">字段长度</param>
        public void AddFieldRaw(string fieldName, int fieldWidth = 16000000)
        {
            this.AddField(fieldName, T2PackerFieldType.TYPE_RAW, fieldWidth, 0);
        }

        /// <summary>
        /// 添加字段信息到打包器中。
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="fieldType">字段类型</param>
        /// <param name="fieldWidth">字段长度</param>
        /// <param name="fieldScale">小数位数</param>
        public void AddField(string fieldName, T2PackerFieldType fieldType = T2PackerFieldType.TYPE_STRING, int fieldWidth = 16000000, int fieldScale = 4)
        {
            // The enum is narrowed to the sbyte type code the native packer takes, and any
            // negative return becomes a T2PackerException carrying that code; the name is not
            // recorded in m_fieldNames, so the value-taking AddField treats it as unknown.
            int retCode = this.packer.AddField(fieldName, (sbyte)fieldType, fieldWidth, fieldScale);
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString78(), null);
            }
        }

        /// <summary>
        /// 添加字符串类型数据
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(string value)
        {
            // The global UTF-8 switch decides how the text is encoded, so the same string can pack
            // to different bytes depending on T2DataHandler.IsUseUTF8.
            int retCode = 0;
            // 根据字符集，获取字符串对应的字节数
            if (T2DataHandler.IsUseUTF8)
            {
                retCode = this.packer.AddStrUTF8(value);
            }
            else
            {
                retCode = this.packer.AddStr(value);
            }

            // The typed AddValue overloads write straight to the native packer without advancing
            // m_currentFieldIndex, so their values do not count toward a dynamic row.
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加字符串类型数据（转换成UTF8编码中的字符数组）
        /// </summary>
        /// <param name="value">字段值</param>
        public void AddValueUTF8(string value)
        {
            // Unlike AddValue(string), this always encodes as UTF-8, whatever the global switch
            // says.
            int retCode = this.packer.AddStrUTF8(value);
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加int类型数据
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(int value)
        {
            int retCode = this.packer.AddInt(value);
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加long类型数据
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(long value)
        {
            int retCode = this.packer.AddInt64(value);
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加double类型数据
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(double value)
        {
            int retCode = this.packer.AddDouble(value);
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加decimal类型数据
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(decimal value)
        {
            // decimal is sent as text in the invariant format, so 1.5m is "1.5" whatever the
            // thread's culture.
            int retCode = this.packer.AddStr(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Invariant decimal text holds only a sign, digits and a point, all ASCII, so AddStr
            // is used regardless of the UTF-8 switch.
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加sbyte类型数据
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(sbyte value)
        {
            int retCode = this.packer.AddChar(value);
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加char类型数据
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(char value)
        {
            // In the default unchecked context the cast keeps only the low 8 bits: 'A' (65) stays
            // 65, 'é' (233) becomes -23, and U+4E2D becomes 0x2D, which is 45.
            int retCode = this.packer.AddChar((sbyte)value);
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加byte数组类型数据
        /// </summary>
        /// <param name="value"></param>
        public void AddValue(byte[] value)
        {
            // The byte array is written as a raw value, as opposed to AddBytesToStringField, which
            // places it in a string field.
            int retCode = this.packer.AddRawEx(value);
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加字节数组，将字节数组按基础数据类型设置到1个字符串变量
        /// </summary>
        /// <param name="value">字节数组</param>
        public void AddBytesToStringField(byte[] value)
        {
            int retCode = this.packer.AddBytesToStringField(value);
            if (retCode < 0)
            {
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
        }

        /// <summary>
        /// 添加字段名和字段值（不允许为null）
        /// </summary>
        /// <param name="fieldNames">字段名</param>
        /// <param name="fieldValues">字段值</param>
        public void AddFields(List<string> fieldNames, List<object> fieldValues)
        {
            int retCode = 0;
            string errorMsg = string.Empty;
            string logPath = "AddFields";

            // 检查记录是否有效
            if (fieldNames == null || fieldNames.Count == 0)
            {
                throw new ArgumentNullException("fieldNames", Resources.LocalizedString79());
            }
            // 检查记录是否有效
            if (fieldValues == null || fieldValues.Count == 0)
            {
                throw new ArgumentNullException("fieldValues", Resources.LocalizedString81());
            }
            // 检查字段名与字段值个数一致
            if (fieldNames.Count != fieldValues.Count)
            {
                throw new T2PackerException(0, Resources.LocalizedString13(), null);
            }

            // 上一条记录的字段值尚未全部添加时，不允许继续添加
            if (this.m_currentFieldIndex != 0)
            {
                retCode = (int)T2PackerErrorNo.CurrentRowNotDone;
                errorMsg = Resources.NoEndCommitField();
                LogHelper.LogT2.LogError(string.Format("[{0}]{1}", retCode, errorMsg), logPath);
                throw new T2PackerException(retCode, errorMsg, null);
            }
            // 如果已经提交数据时，这种情况下不应该存在已经提交的字段列表
            if ((this.m_hasCommitField == true) || (this.m_fieldCount > 0))
            {
                // 检查现阶段字段信息与之前字段信息是否一致
                if (fieldNames.Count != this.m_fieldCount)
                {
                    retCode = (int)T2PackerErrorNo.FieldCountMismatching;
                    errorMsg = Resources.NotEquFieldCountAndDefinition();
                    LogHelper.LogT2.LogError(string.Format("[{0}]{1}", retCode, errorMsg), logPath);
                    throw new T2PackerException(retCode, errorMsg, null);
                }
            }

            // 添加动态列
            for (int fieldIndex = 0; fieldIndex < fieldValues.Count; fieldIndex++)
            {
                sbyte fieldType = (sbyte)'S';
                object fieldValue = null;
                System.Type fieldValueType = null;
                // A null value is packed as an empty string with the string type code.
                if (fieldValues[fieldIndex] != null)
                {
                    fieldValueType = fieldValues[fieldIndex].GetType();
                    fieldValue = fieldValues[fieldIndex];
                }
                else
                {
                    fieldValueType = typeof(string);
                    fieldValue = string.Empty;
                }

                // The runtime type name picks the type code: string 'S', int 'I', char 'C', float
                // 'F', double 'D', byte[] 'R'; any other type, such as the long 5L, is turned into
                // the string "5" and sent under 'S'.
                switch (fieldValueType.Name)
                {
                    case "String":
                        fieldType = (sbyte)'S';
                        break;
                    case "Int32":
                        fieldType = (sbyte)'I';
                        break;
                    case "Char":
                        fieldType = (sbyte)'C';
                        break;
                    case "Single":
                        fieldType = (sbyte)'F';
                        break;
                    case "Double":
                        fieldType = (sbyte)'D';
                        break;
                    case "Byte[]":
                        fieldType = (sbyte)'R';
                        break;
                    default:
                        fieldType = (sbyte)'S';
                        fieldValue = fieldValue.ToString();
                        break;
                }
                // Each pair goes through the dynamic AddField with width 16000000 and scale 4, so
                // the first call defines the columns and later calls write rows, and the names
                // must follow the defined column order.
                this.AddField(fieldNames[fieldIndex], fieldType, 16000000, 0x4, fieldValue);
            }
        }

        /// <summary>
        /// 添加字段值(动态增加字段时)
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="fieldValue">字段值(值类型的类型必须与创建是一致---No generic type)</param>
        public void AddField(string fieldName, object fieldValue)
        {
            // For a known name, the type recorded when the column was first added is reused, so
            // later rows keep the raw or non-raw handling of the first; an unknown name defaults
            // to the string type.
            sbyte fieldType = (sbyte)T2PackerFieldType.TYPE_STRING;
            if (this.m_fieldNames.Contains(fieldName))
            {
                T2Field field = this.m_fieldObject[this.m_fieldNames.IndexOf(fieldName)];
                fieldType = field.FieldType;
            }
            this.AddField(fieldName, fieldType, 16000000, 4, fieldValue);
        }

        /// <summary>
        /// 添加字段值(动态增加字段时)
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="fieldType">字段类型</param>
        /// <param name="fieldValue">字段值</param>
        public void AddField(string fieldName, sbyte fieldType, object fieldValue)
        {
            // Shorthand that fills in width 16000000 and scale 4.
            this.AddField(fieldName, fieldType, 16000000, 4, fieldValue);
        }

        /// <summary>
        /// 添加字段值(动态增加字段时)
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="fieldType">字段类型</param>
        /// <param name="fieldWidth">字段长度</param>
        /// <param name="fieldValue">字段值</param>
        public void AddField(string fieldName, sbyte fieldType, int fieldWidth, object fieldValue)
        {
            // Shorthand that fills in scale 4.
            this.AddField(fieldName, fieldType, fieldWidth, 4, fieldValue);
        }

        /// <summary>
        /// 添加字段值(动态增加字段时)
        /// </summary>
        /// <param name="fieldName">字段名</param>
        /// <param name="fieldType">字段类型</param>
        /// <param name="fieldWidth">字段长度</param>
        /// <param name="fieldScale">小数位数</param>
        /// <param name="fieldValue">字段值</param>
        public void AddField(string fieldName, sbyte fieldType, int fieldWidth, int fieldScale, object fieldValue)
        {
            int retCode = 0;
            string errorMsg = string.Empty;
            string logPath = "AddField";

            // Raw and packer fields accept only a byte[] or null; anything else raises
            // FieldValueMismatching.
            if (fieldType == T2FieldType.TYPE_RAW || fieldType == T2FieldType.TYPE_PACKER)
            {
                if (fieldValue != null && !(fieldValue is byte[]))
                {
                    retCode = (int)T2PackerErrorNo.FieldValueMismatching;
                    errorMsg = Resources.LocalizedString08();
                    LogHelper.LogT2.LogError(string.Format("[{0}]{1}", retCode, errorMsg), logPath);
                    throw new T2PackerException(retCode, errorMsg, null);
                }
            }
            else
            {
                // Other fields accept null, any value type, string or byte[]; another reference
                // type, such as a List<int>, raises TypeValueNotMatch.
                if (fieldValue != null)
                {
                    System.Type fieldValueType = fieldValue.GetType();
                    if (fieldValueType.IsValueType == false && fieldValueType != typeof(string) && fieldValueType != typeof(byte[]))
                    {
                        retCode = (int)T2PackerErrorNo.TypeValueNotMatch;
                        errorMsg = "No support of type:";
                        LogHelper.LogT2.LogError(string.Format("[{0}]{1}", retCode, errorMsg), logPath);
                        throw new T2PackerException(retCode, errorMsg, null);
                    }
                }
            }

            // 检查字段是否不存在了
            if (this.m_fieldNames.Contains(fieldName) == false)
            {
                // 已经提交字段信息后，不允许再添加新字段
                if (this.m_hasCommitField)
                {
                    // New names are refused once the stored first row has been committed, so every
                    // column must be introduced before the second row begins.
                    retCode = (int)T2PackerErrorNo.FieldNameMismatching;
                    errorMsg = Resources.LocalizedString06();
                    LogHelper.LogT2.LogError(string.Format("[{0}]{1}", retCode, errorMsg), logPath);
                    throw new T2PackerException(retCode, errorMsg, null);
                }
                // 添加字段
                this.m_fieldNames.Add(fieldName);
                // The first row's value is only kept in the definition and reaches the native
                // packer at CommitField; m_fieldCount supplies the key and then grows by one.
                T2Field field = new T2Field(fieldName, fieldType, fieldWidth, fieldScale);
                field.FieldValue = fieldValue;
                this.m_fieldObject.Add(this.m_fieldCount++, field);

                // 添加动态列
                this.packer.AddField(fieldName, fieldType, fieldWidth, fieldScale);
            }
            else // 不是是要添加新的字段时
            {
                // 如果没有提交字段信息时，则先提交之前记录的字段信息
                if (this.m_hasCommitField == false)
                {
                    // A repeated name marks the start of the second row. With columns A and B
                    // holding 1 and 2, AddField("A", 3) writes 1 and 2 here, which moves
                    // m_currentFieldIndex 0, 1, then back to 0, and then writes 3.
                    this.CommitField();
                }
                // 必须按顺序插入各个字段
                if (this.m_fieldNames[this.m_currentFieldIndex].Equals(fieldName) == false)
                {
                    // Names must arrive in column order; after columns A and B, a row that starts
                    // with B throws FieldOrderMismatching.
                    retCode = (int)T2PackerErrorNo.FieldOrderMismatching;
                    errorMsg = Resources.LocalizedString07();
                    LogHelper.LogT2.LogError(string.Format("[{0}]{1}", retCode, errorMsg), logPath);
                    throw new T2PackerException(retCode, errorMsg, null);
                }
                // 必须在类型一致时才能调用
                this.AddValue(fieldType, fieldValue);
            }
        }

        #endregion

        #region 过时接口

        /// <summary>
        /// 将打包好的数据返回到字节数组中。当NewDataset输入包头信息为空或输入功能号为0时，当<see cref="TORREBEX.Communication.T2Packer.GetPackBuf">GetPackBuf</see>时，没有包头信息。打包器将会自动添加一个包头信息并把当前输入的字段值映射到新的包头上。
        /// </summary>
        /// <returns>返回一个字符缓冲区</returns>
        [Obsolete("建议使用PackerBuffer属性获取打包器的二进制数据流")]
        public byte[] GetPackBuf()
        {
            // Returns the same bytes as PackerBuffer.
            return this.packer.GetPackBufEx();
        }

        /// <summary>
        /// 将打包好的数据的大小返回到字节数组中。
        /// </summary>
        /// <returns>返回一个字符缓冲区</returns>
        [Obsolete("建议使用PackerLength属性获取打包结果长度")]
        public int GetPackLen()
        {
            return this.packer.GetPackLen();
        }

        /// <summary>
        /// 获取打包后的缓冲区的大小
        /// </summary>
        /// <returns>缓冲区大小</returns>
        [Obsolete("建议使用PackerSize属性获取打包结果缓冲区大小")]
        public int GetPackBufSize()
        {
            return this.packer.GetPackBufSize();
        }

        /// <summary>
        /// 获取版本
        /// </summary>
        /// <returns>版本</returns>
        [Obsolete("建议使用PackerVersion属性获取打包器的版本")]
        public int GetVersion()
        {
            return this.packer.GetVersion();
        }

        /// <summary>
        /// 把打包出来的byte类型的数据转换成一个解包对象。
        /// </summary>
        /// <returns>返回一个解包器</returns>
        public IT2UnPacker UnPack()
        {
            // The native packer produces the unpacker from its current data, and it is returned
            // wrapped in a T2UnPacker.
            hundsun.t2sdk.CT2UnPacker unpacker = this.packer.UnPack();
            return new T2UnPacker(unpacker);
        }

        /// <summary>
        /// 清空一个打包器每一次打包的时候调用，用于释放数据集的内存。(已经废弃，使用BeginPack()和EndPack()函数代替)
        /// </summary>
        public void ClearDataSet()
        {
        }
        #endregion

        #region 内部方法

        /// <summary>
        /// 二进制数据对比
        /// </summary>
        bool BinaryCompare(T2Packer dest)
        {
            T2Packer source = this;
            // source is this and so is never null; only a null dest takes effect here, and it
            // returns false.
            if (source == null && dest == null) return true;
            if (source == null || dest == null) return false;
            // 获取数据
            byte[] source_buffer = source.PackerBuffer;
            byte[] dest_buffer = dest.PackerBuffer;
            // Buffers of different lengths differ; otherwise they are compared byte by byte, so
            // {1,2,3} and {1,2,4} fail at index 2.
            if (source_buffer.Length != dest_buffer.Length) return false;
            for (int i = 0; i < source_buffer.Length; i++)
            {
                if (source_buffer[i] != dest_buffer[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// 提交动态字段
        /// </summary>
        private void AutoCommit()
        {
            // Without dynamic columns there is nothing to commit or check, so packs built on the
            // typed path pass straight through.
            if (this.m_fieldCount == 0) return;
            // 如果没有提交字段信息时，则先提交之前记录的字段信息
            if (this.m_hasCommitField == false)
            {
                // A pack with a single dynamic row never sees a repeated name, so its stored
                // values are written here.
                this.CommitField();
            }
            // 必须按顺序插入各个字段
            if (this.m_currentFieldIndex != 0)
            {
                // 应该提交所有字段信息才对
                string errorMsg = Resources.LocalizedString13();
                string logPath = "AddField";
                LogHelper.LogT2.LogError(errorMsg, logPath);
                // A non-zero index means the last dynamic row is incomplete; with three columns
                // and two values added, the index is 2 and the pack is rejected.
                throw new T2PackerException((int)T2PackerErrorNo.RowAlignError, errorMsg, null);
            }
        }

        /// <summary>
        /// 动态提交字段信息
        /// </summary>
        private void CommitField()
        {
            // Guards against writing the stored first row twice.
            if (this.m_hasCommitField) return;

            // Each stored value goes through AddValue, which advances m_currentFieldIndex once per
            // column, so the index is back at 0 after the loop.
            ICollection<T2Field> fieldValues = this.m_fieldObject.Values;
            foreach (T2Field field in fieldValues)
            {
                this.AddValue(field.FieldType, field.FieldValue);
            }

            // The flag is set only after every value is written, so if a write throws, the flag
            // remains false.
            this.m_hasCommitField = true;// 已经提交字段信息
        }

        /// <summary>
        /// 根据字段类型，添加对应数据类型值
        /// </summary>
        /// <param name="fieldType">类型</param>
        /// <param name="fieldValue">值</param>
        private void AddValue(sbyte fieldType, object fieldValue)
        {
            int retCode;
            // Raw and packer fields take the value as byte[]; the dynamic AddField has already
            // refused any other type for them, and null is passed on as null.
            if (fieldType == T2FieldType.TYPE_RAW || fieldType == T2FieldType.TYPE_PACKER)
            {
                // byte[]
                if (fieldValue != null)
                    retCode = this.packer.AddRawEx((byte[])fieldValue);
                else
                    retCode = this.packer.AddRawEx(null);
            }
            else
            {
                // A null value in any other field becomes an empty string under the current
                // encoding switch.
                if (fieldValue == null)
                {
                    if (T2DataHandler.IsUseUTF8)
                    {
                        retCode = this.packer.AddStrUTF8(string.Empty);
                    }
                    else
                    {
                        retCode = this.packer.AddStr(string.Empty);
                    }
                }
                else
                {
                    // For non-raw fields, the value's runtime type, not the declared field type,
                    // picks the native call.
                    System.Type fieldValueType = fieldValue.GetType();
                    if (fieldValueType == typeof(double) || fieldValueType == typeof(float))
                    {
                        // float is widened to double, so 1.5f is written as 1.5.
                        retCode = this.packer.AddDouble(Convert.ToDouble(fieldValue));
                    }
                    else if (fieldValueType == typeof(char) || fieldValueType == typeof(sbyte))
                    {
                        // Convert.ToSByte is checked, so a char above 127 such as 'é' throws
                        // OverflowException, unlike the public AddValue(char).
                        retCode = this.packer.AddChar(Convert.ToSByte(fieldValue));
                    }
                    else if (fieldValueType == typeof(byte))
                    {
                        // A byte is reinterpreted bit for bit, so 200 is written as -56.
                        retCode = this.packer.AddChar(unchecked((sbyte)(byte)fieldValue));
                    }
                    else if (fieldValueType == typeof(byte[]))
                    {
                        // A byte[] in a non-raw field is placed in a string field rather than
                        // written as raw data.
                        retCode = this.packer.AddBytesToStringField((byte[])fieldValue);
                    }
                    else
                    {
                        // All remaining types, such as int, long, decimal or bool, go as text from
                        // Convert.ToString, which formats with the current culture; int 42 becomes
                        // "42".
                        if (T2DataHandler.IsUseUTF8)
                        {
                            retCode = this.packer.AddStrUTF8(Convert.ToString(fieldValue));
                        }
                        else
                        {
                            retCode = this.packer.AddStr(Convert.ToString(fieldValue));
                        }
                    }
                }
            }
            // A value the SDK rejects stops the record here, as in the typed AddValue methods.
            if (retCode < 0)
            {
                // A value the SDK rejects stops here, before the column position moves.
                throw new T2PackerException(retCode, Resources.LocalizedString80(), null);
            }
            // Each written value advances the position, and reaching m_fieldCount wraps it, so
            // with three columns it runs 0, 1, 2, 0; 0 marks a row boundary for AutoCommit and
            // AddFields.
            if (++this.m_currentFieldIndex >= this.m_fieldCount)
                this.m_currentFieldIndex = 0;// 重置为0的目的：可以继续添加下一条记录
        }

        /// <summary>
        /// 数据打包重置
        /// </summary>
        private void ResetPacker()
        {
            // With no dynamic columns, the other fields are still at their start values, because
            // the commit flag and index change only after a column has been registered.
            if (this.m_fieldCount == 0) return;

            this.m_hasCommitField = false;
            this.m_currentFieldIndex = 0;
            this.m_fieldCount = 0;
            this.m_fieldNames.Clear();
            this.m_fieldObject.Clear();
        }
        #endregion

        #region 成员变量

        /// <summary>
        /// T2SDK打包类
        /// </summary>
        internal hundsun.t2sdk.CT2Packer packer;

        /// <summary>
        /// 动态字段CURR当前列
        /// </summary>
        private int m_currentFieldIndex = 0;

        /// <summary>
        /// 动态字段个数
        /// </summary>
        private int m_fieldCount = 0;

        /// <summary>
        /// 动态字段提交
        /// </summary>
        private bool m_hasCommitField = false;

        /// <summary>
        /// 动态字段名集合
        /// </summary>
        private List<string> m_fieldNames;

        /// <summary>
        /// 动态字段集合
        /// </summary>
        private Dictionary<int, T2Field> m_fieldObject;
        #endregion
    }
}
