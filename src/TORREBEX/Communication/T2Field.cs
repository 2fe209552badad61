/*
 * Describes one T2 field by its name, a one-character type code, a width, a scale and a value, and
 * lists the allowed type codes as sbyte constants. Each constructor overload calls the one with
 * one fewer parameter and then overrides a single setting. A field built with a name only is a
 * string field with the default width and scale.
 */
namespace TORREBEX.Communication
{
    /// <summary>
    /// 描述一个T2字段
    /// </summary>
    public class T2Field
    {
        /// <summary>
        /// Every overload starts here, so values not passed keep these defaults: a string type and
        /// the Constants default width and scale.
        /// </summary>
        public T2Field(string fieldName)
        {
            m_strName = fieldName;
            m_chrType = T2FieldType.TYPE_STRING;
            m_intWidth = Constants.DEFAULT_FIELDWIDTH;
            m_intScale = Constants.DEFAULT_FIELDSCALE;
        }

        /// <summary>
        /// For example, T2Field("x", T2FieldType.TYPE_INT) gets the int type but keeps the default
        /// width and scale.
        /// </summary>
        public T2Field(string fieldName, sbyte fieldType)
            : this(fieldName)
        {
            m_chrType = fieldType;
        }

        public T2Field(string fieldName, sbyte fieldType, int fieldWidth)
            : this(fieldName, fieldType)
        {
            m_intWidth = fieldWidth;
        }


        public T2Field(string fieldName, sbyte fieldType, int fieldWidth, int fieldScale)
            : this(fieldName, fieldType, fieldWidth)
        {
            m_intScale = fieldScale;
        }


        private string m_strName;

        /// <summary>
        /// 字段名称
        /// </summary>
        public string FieldName
        {
            get
            {
                return m_strName;
            }
            set
            {
                m_strName = value;
            }
        }


        /// <summary>
        /// Holds a character code cast to sbyte, normally one of the T2FieldType constants; the
        /// setter accepts any value without checking it.
        /// </summary>
        private sbyte m_chrType;

        /// <summary>
        /// 字段类型 ( ’S’='String’，’I’=‘integer’  ’L’=’long’ ’D’=’double’ ’C’=’char’ ’R’=’raw’)
        /// </summary>
        public sbyte FieldType
        {
            get
            {
                return m_chrType;
            }
            set
            {
                m_chrType = value;
            }
        }

        private int m_intWidth;

        /// <summary>
        /// 字段宽度
        /// </summary>
        public int FieldWidth
        {
            get
            {
                return m_intWidth;
            }
            set
            {
                m_intWidth = value;
            }
        }

        private int m_intScale;
        /// <summary>
        /// 字段精度
        /// </summary>
        public int FieldScale
        {
            get
            {
                return m_intScale;
            }
            set
            {
                m_intScale = value;
            }
        }

        /// <summary>
        /// Holds any object; nothing here checks that it matches FieldType, FieldWidth or
        /// FieldScale.
        /// </summary>
        private object m_objFieldValue;
        public object FieldValue
        {
            get => m_objFieldValue;
            set => m_objFieldValue = value;
        }
    }

    /// <summary>
    /// 描述T2字段中的字段类型
    /// </summary>
    public class T2FieldType
    {
        /// <summary>
        /// 字符串类型
        /// </summary>
        public const sbyte TYPE_STRING = (sbyte)'S';
        /// <summary>
        /// 整型
        /// </summary>
        public const sbyte TYPE_INT = (sbyte)'I';
        /// <summary>
        /// 长整型
        /// </summary>
        public const sbyte TYPE_LONG = (sbyte)'L';
        /// <summary>
        /// 双精度浮点类型
        /// </summary>
        public const sbyte TYPE_DOUBLE = (sbyte)'D';
        /// <summary>
        /// 字符类型
        /// </summary>
        public const sbyte TYPE_CHAR = (sbyte)'C';
        public const sbyte TYPE_RAW = (sbyte)'R';
        /// <summary>
        /// 浮点型
        /// </summary>
        public const sbyte TYPE_FLOAT = (sbyte)'F';
        public const sbyte TYPE_PACKER = (sbyte)'P';
    }

}
