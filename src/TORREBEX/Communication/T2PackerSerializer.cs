/*
 * Converts objects to and from T2 packer messages by reflecting over their public properties. Each
 * property becomes a named field whose type code follows its .NET type. Nested classes, arrays and
 * generic lists are packed into a sub-message and stored as one raw field, recursing through
 * PushObject and PopObject. PretreatFromType or PretreatFromAssembly can classify a type's
 * properties ahead of time and cache them in _objTypes; uncached types are classified by name on
 * every call. A bool property named X plus "Specified" decides whether X is sent with a value.
 * Packers and unpackers come from static pools shared by every instance and are returned after
 * use.
 */
using System;
using System.IO;
using TORREBEX.Log;
using System.Data;
using System.Linq;
using System.Threading;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pooling;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 消息结构体序列化/反序列化类，只对公共属性进行序列化，非公共属性将不进行序列化
    /// 支持结构体字段支持基本类型、常用可序列化类型（概如：string,Guid）、数组、自定义类、泛型（目前支持泛型IList(T)，其他泛型暂不支持）
    /// </summary>
    public class T2PackerSerializer : IDisposable
    {
        /// <summary>
        /// 属性序列化类型枚举
        /// </summary>
        public enum ProType : byte
        {
            #region 基本类型
            #region 整型
            /// <summary>
            /// 整型类型
            /// </summary>
            Int32 = 0x00,
            /// <summary>
            /// 无符号整型类型
            /// </summary>
            UInt32 = 0x01,
            /// <summary>
            /// 短整形类型
            /// </summary>
            Int16 = 0x02,
            /// <summary>
            /// 无符号短整型类型
            /// </summary>
            UInt16 = 0x03,
            /// <summary>
            /// 长整形类型
            /// </summary>
            Int64 = 0x10,
            /// <summary>
            /// 无符号长整形类型
            /// </summary>
            UInt64 = 0x11,
            #endregion
            #region 浮点型
            /// <summary>
            /// 双精度浮点型类型
            /// </summary>
            Double = 0x20,
            /// <summary>
            /// 小数类型
            /// </summary>
            Decimal = 0x21,
            /// <summary>
            /// 单精度浮点型类型
            /// </summary>
            Single = 0x22,
            #endregion
            #region 字符类型
            /// <summary>
            /// 字节类型
            /// </summary>
            Byte = 0x30,
            /// <summary>
            /// 有符号字节类型
            /// </summary>
            SByte = 0x31,
            /// <summary>
            /// 字符类型
            /// </summary>
            Char = 0x32,
            #endregion

            /// <summary>
            /// 时间类型
            /// </summary>
            DateTime = 0x40,

            /// <summary>
            /// 布尔型
            /// </summary>
            Boolean = 0x41,
            #endregion
            #region 扩展类型
            /// <summary>
            /// 自定义类
            /// </summary>
            Class = 0x50,
            /// <summary>
            /// 非泛型的数组(强制指定类型)
            /// </summary>
            Array = 0x51,
            /// <summary>
            /// 泛型
            /// </summary>
            Generic = 0x52,
            /// <summary>
            /// string
            /// </summary>
            String = 0x53,
            /// <summary>
            /// Guid
            /// </summary>
            Guid = 0x54,
            /// <summary>
            /// Object类型，不支持序列化
            /// </summary>
            Object = 0x55,
            #endregion
            #region 常用数组
            /// <summary>
            /// Byte[]
            /// </summary>
            Bytes = 0x60,
            /// <summary>
            /// string[]
            /// </summary>
            Strings = 0x61,
            /// <summary>
            /// Int32[]
            /// </summary>
            Int32s = 0x62,
            /// <summary>
            /// Int64[]
            /// </summary>
            Int64s = 0x63,
            /// <summary>
            /// Double[]
            /// </summary>
            Doubles = 0x64,
            /// <summary>
            /// Int16[]
            /// </summary>
            Int16s = 0x65,
            /// <summary>
            /// UInt32[]
            /// </summary>
            UInt32s = 0x66,
            /// <summary>
            /// UInt64[]
            /// </summary>
            UInt64s = 0x67,
            /// <summary>
            /// UInt16[]
            /// </summary>
            UInt16s = 0x68,
            /// <summary>
            /// Decimal[]
            /// </summary>
            Decimals = 0x69,
            /// <summary>
            /// Single[]
            /// </summary>
            Singles = 0x6A,
            #endregion


            /// <summary>
            /// Upper bound for the range checks in PushObject and PopObject, with the common array
            /// kinds Bytes through Singles below it. The numeric order of every member above is
            /// part of the encoding logic and must be kept when members are added.
            /// </summary>
            UnKnown = 0x6B,
        }

        #region 字段类型
        /// <summary>
        /// Field type codes passed to the packer's AddField. Each ProType maps onto one of these
        /// seven, so several .NET types share a code and are told apart on reading by the
        /// property's own type.
        /// </summary>
        private const sbyte T2_INT32 = 73;
        /// <summary>
        /// Carries Int64 and UInt64. PopObject and the array readers take these back through their
        /// string form and Convert, not through an integer getter.
        /// </summary>
        private const sbyte T2_INT64 = 76;
        /// <summary>
        /// Carries Byte, SByte and Char. The readers get a char and cast it to the target type.
        /// </summary>
        private const sbyte T2_CHAR = 67;
        /// <summary>
        /// Carries Double and Decimal, and Single in the scalar writers. Only double values are
        /// read back through GetDoubleByIndex; the others go through their string form.
        /// </summary>
        private const sbyte T2_DOUBLE = 68;
        /// <summary>
        /// Used only for Single elements of arrays and lists.
        /// </summary>
        private const sbyte T2_FLOAT = 70;
        /// <summary>
        /// Carries strings, Guids and other values tagged String, plus DateTime as formatted text
        /// and bool as "1" or "0".
        /// </summary>
        private const sbyte T2_STRING = 83;
        /// <summary>
        /// Carries byte[] values and every nested sub-message, each passed together with its byte
        /// length.
        /// </summary>
        private const sbyte T2_RAW = 82;
        #endregion

        /// <summary>
        /// 类型对应数组缓存
        /// </summary>
        private readonly Dictionary<Type, List<ProType>> _types = new Dictionary<Type, List<ProType>>();
        /// <summary>
        /// 内置数组类型缓存
        /// </summary>
        private readonly Dictionary<Type, PreObjectInfo> _arrTypes = new Dictionary<Type, PreObjectInfo>();
        /// <summary>
        /// 预处理过的对象开始属性的缓存
        /// </summary>
        private readonly Dictionary<Type, List<PrePropertyInfo>> _objTypes = new Dictionary<Type, List<PrePropertyInfo>>();
        /// <summary>
        /// 非预处理对象自动执行预处理
        /// </summary>
        private bool m_AutoPreprocObject = false;

        /// <summary>
        /// Static, so every serializer instance shares the same packer pool. The first constructor
        /// call creates it and later instances reuse it.
        /// </summary>
        private static ObjectPool<T2Packer> _packerPool = null;
        /// <summary>
        /// Unpacker pool, shared and created the same way. RentT2UnPacker reopens pooled unpackers
        /// on each new buffer.
        /// </summary>
        private static ObjectPool<T2UnPacker> _unpackerPool = null;

        /// <summary>
        /// Creates the shared pools if they do not exist yet, then runs one warm-up cycle through
        /// them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T2PackerSerializer()
        {
            if (_packerPool == null)
            {
                _packerPool = new ObjectPool<T2Packer>();
            }
            if (_unpackerPool == null)
            {
                _unpackerPool = new ObjectPool<T2UnPacker>();
            }
            // Runs on every construction, not only the first, so each new instance passes packers
            // and unpackers through the pools once more.
            WarmUpPools();
        }

        /// <summary>
        /// Exercises both pools with two items of each kind held at the same time, then releases
        /// them all before any real serialization takes place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WarmUpPools()
        {
            T2Packer firstPacker = RentT2Packer();
            // An empty BeginPack/EndPack pair gives firstPacker a finished buffer that both
            // unpackers below can be opened on.
            firstPacker.BeginPack();
            firstPacker.EndPack();

            // Rented while firstPacker is still out, so the pool has to supply a second, distinct
            // packer.
            T2Packer secondPacker = RentT2Packer();

            IT2UnPacker firstUnpacker = RentT2UnPacker(firstPacker.PackerBuffer);

            // Opened on the same empty buffer as the first unpacker; nothing is read from either
            // one.
            IT2UnPacker secondUnpacker = RentT2UnPacker(firstPacker.PackerBuffer);

            // All four items go back only after all four were rented, so up to two of each kind
            // are then held by the pools.
            ReturnT2Packer(firstPacker);
            ReturnT2Packer(secondPacker);
            ReturnT2UnPacker(firstUnpacker);
            ReturnT2UnPacker(secondUnpacker);
        }

        /// <summary>
        /// Holds no per-instance resources. The pools are static and stay available to other
        /// instances.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
        }
        /// <summary>
        /// 将结构体对象序列化为byte[]，null/IList类型将返回null
        /// </summary>
        /// <typeparam name="T">消息结构体的类型</typeparam>
        /// <param name="obj">消息结构体类型对象</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] SerializeToPacker<T>(T obj)
        {
            // Null, and any argument that is an IList, produce no buffer. A list whose static type
            // is List<T> binds to the list overload instead; passed here as IList or object, it
            // returns null.
            if (obj == null || (obj is IList))
            {
                return null;
            }

            // Rented before the try, so the finally block always has a packer to give back.
            T2Packer bPacker = RentT2Packer();
            try
            {
                // BeginPack, the property fields and EndPack must come in this order. PackerBuffer
                // is read only after EndPack has closed the message.
                bPacker.BeginPack();
                PushObject(obj, ref bPacker);
                bPacker.EndPack();

                // The buffer reference is taken before the finally block returns the packer to the
                // pool.
                return bPacker.PackerBuffer;
            }
            finally
            {
                // Runs on success and on any exception from PushObject, so the pooled packer is
                // not lost.
                ReturnT2Packer(bPacker);
            }
        }
        /// <summary>
        /// 将结构体对象序列化为byte[]，null/IList类型序列化将不会继续进行[编码]
        /// </summary>
        /// <typeparam name="T">消息能否序列化的类型</typeparam>
        /// <param name="obj">消息结构体类型对象</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SerializeToPacker<T>(T obj, ref IT2Packer packer)
        {
            // Null or IList values add nothing to the caller's packer.
            if (obj == null || (obj is IList))
            {
                return;
            }
            // The caller keeps control of BeginPack and EndPack; this overload only appends
            // fields. The packer must be a T2Packer for the cast to yield a usable object.
            T2Packer msgPacker = packer as T2Packer;
            PushObject(obj, ref msgPacker);
        }

        /// <summary>
        /// 将结构体集合对象序列化为byte[]，IList类型将返回null
        /// </summary>
        /// <typeparam name="T">消息协议的类型</typeparam>
        /// <param name="objs">消息协议类型的集合</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] SerializeToPacker<T>(List<T> objs)
        {
            // A null or empty list produces null rather than an empty message.
            if (objs == null || objs.Count < 1)
            {
                return null;
            }

            T2Packer msgPacker = RentT2Packer();
            try
            {
                // All elements go into one message, one PushObject call per element in list order,
                // with a single BeginPack before them and a single EndPack after.
                msgPacker.BeginPack();
                foreach (T obj in objs)
                {
                    // Each element is classified by its own runtime type, so a list of a base type
                    // may mix elements of different shapes.
                    PushObject(obj, ref msgPacker);
                }
                msgPacker.EndPack();

                // Read after EndPack and before the finally block returns the packer.
                return msgPacker.PackerBuffer;
            }
            finally
            {
                ReturnT2Packer(msgPacker);
            }
        }
        /// <summary>
        /// 将byte[]反序化为结构体对象，给定的参数为null/根标识字段标识列表类型将返回null
        /// </summary>
        /// <typeparam name="T">消息协议的类型</typeparam>
        /// <param name="buffer">消息字节数组</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T DeserializeFromPacker<T>(byte[] buffer) where T : new()
        {
            // A null buffer, or one shorter than 20 bytes, throws a plain Exception without a
            // message before any unpacker is rented.
            if (buffer == null || buffer.Length < 20)
            {
                throw new Exception();
            }

            IT2UnPacker unpacker = null;
            try
            {
                unpacker = RentT2UnPacker(buffer);
                // T needs a public parameterless constructor. The fresh instance is filled by the
                // ref overload, which rents its own unpacker on the same buffer.
                T obj = new T();
                DeserializeFromPacker(ref obj, buffer);
                return obj;
            }
            finally
            {
                // Returned only if renting succeeded.
                if(unpacker != null) ReturnT2UnPacker(unpacker);
            }
        }
        /// <summary>
        /// 将byte[]反序化为结构体对象，当访问到的缓冲区尾部时将会终止当前解码
        /// </summary>
        /// <typeparam name="T">消息协议的类型</typeparam>
        /// <param name="buffer">消息字节数组</param>
        /// <param name="obj">消息协议</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeserializeFromPacker<T>(ref T obj, byte[] buffer)
        {
            // Same length rule as the other overload: fewer than 20 bytes throws.
            if (buffer == null || buffer.Length < 20)
            {
                throw new Exception();
            }
            IT2UnPacker unpacker = null;
            try
            {
                // Rented for the whole top-level read. Nested readers rent their own unpackers for
                // the sub-messages they open.
                unpacker = RentT2UnPacker(buffer);
                // Boxed into object so PopObject can fill it by reference. For a struct T, the
                // filled box is unboxed back into obj at the end.
                object outObj = obj;
                // A generic IList target is filled one element per row. Each row becomes a new
                // instance of the first generic argument, is populated by PopObject and appended;
                // Next then moves to the following row until IsEOF.
                if (outObj is IList && outObj.GetType().IsGenericType)
                {
                    // 泛型类型
                    Type columnType = outObj.GetType().GetGenericArguments()[0];

                    while (!unpacker.IsEOF)
                    {
                        // The element type needs a public parameterless constructor for
                        // Activator.CreateInstance.
                        object tmpObj = Activator.CreateInstance(columnType);
                        PopObject(ref tmpObj, unpacker);
                        (outObj as IList).Add(tmpObj);
                        // Without Next the loop would keep reading the same row and never reach
                        // EOF.
                        unpacker.Next();
                    }
                }
                else if (outObj is Array && outObj.GetType().IsArray)
                {
                    // Array targets cannot grow, so the rows are gathered into a new array sized
                    // by RowCount and then copied into the caller's array from index 0.
                    int i = 0;
                    Array arrResult = null;
                    // 非泛型数组类型
                    Type columnType = outObj.GetType().GetElementType();
                    while (!unpacker.IsEOF)
                    {
                        object tmpObj = Activator.CreateInstance(columnType);

                        // Created on the first row only. If there are no rows it stays null and
                        // the caller's array is left unchanged.
                        if (arrResult == null) arrResult = Array.CreateInstance(tmpObj.GetType(),unpacker.RowCount);
                        PopObject(ref tmpObj, unpacker);
                        // i counts rows, so with RowCount 3 the elements land at indexes 0, 1 and
                        // 2.
                        arrResult.SetValue(tmpObj, i);
                        ++i;
                        unpacker.Next();
                    }

                    // CopyTo requires the caller's array to be at least RowCount long; a shorter
                    // array makes it throw.
                    if (arrResult != null) arrResult.CopyTo((Array) outObj, 0);
                }
                else
                    PopObject(ref outObj, unpacker);

                // Writes the result back through ref. For reference types this is the same object
                // that was filled.
                obj = (T)outObj;
            }
            finally
            {
                if (unpacker != null) ReturnT2UnPacker(unpacker);
            }
        }

        /// <summary>
        /// Number of types whose property classification is cached in _objTypes.
        /// </summary>
        public int PreObjectCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // _objTypes is readonly and created with the instance, so the zero fallback is not
                // reached in practice.
                if (_objTypes != null)return _objTypes.Count;

                return 0;
            }
        }

        /// <summary>
        /// 从程序集中解析所有可序列化类，并缓存，以提升首次序列化的性能，重复加载将自动忽略
        /// </summary>
        /// <param name="path">程序集路径，为空时将在当前路径中查找</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PretreatFromAssembly(string path)
        {
            // A relative path is resolved against the application base directory, else against
            // the working directory. Path.Combine returns the second argument unchanged when it is
            // absolute, so absolute paths also work. A path that exists in neither place is
            // ignored without error.
            string basePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            // Neither the path as given nor its base-directory form exists, so the method returns
            // without loading anything.
            if (!File.Exists(path) && !File.Exists(basePath))
                return;
            // The base-directory form wins when both exist. Otherwise the given path is made
            // absolute, because Assembly.LoadFile needs an absolute path.
            Assembly assemble = Assembly.LoadFile(
                                        File.Exists(basePath) ? basePath : System.IO.Path.GetFullPath(path));
            // GetTypes can throw ReflectionTypeLoadException when some types cannot be loaded;
            // here that exception reaches the caller.
            Type[] classes = assemble.GetTypes();
            foreach (Type type in classes)
            {
                //非Serializable类型不做处理
                if (!type.IsDefined(typeof(SerializableAttribute), true))
                {
                    // Only types marked [Serializable], directly or through inheritance, are
                    // classified.
                    continue;
                }
                //非Class类型不做处理
                if (!type.IsClass)
                {
                    // Structs, interfaces and other non-class types are skipped, even when they
                    // are serializable.
                    continue;
                }
                // Skips types present in _arrTypes, a separate cache from the _objTypes one that
                // PretreatFromType fills.
                if (_arrTypes.ContainsKey(type))
                {
                    continue;
                }

                // PretreatFromType keeps the first cached classification of a type, so loading the
                // same assembly twice adds nothing.
                PretreatFromType(type);
            }
        }

        /// <summary>
        /// 异步预处理对象类型属性
        /// </summary>
        /// <param name="state"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PretreatQueuedType(object state)
        {
            // Thread-pool callback queued by PushObject and PopObject. The state object is the
            // Type to classify; any other state is ignored.
            Type objType = state as Type;
            if (objType != null)
            {
                PretreatFromType(objType);
            }
        }

        /// <summary>
        /// 解析指定类型的类型，并缓存，以提升首次序列化的性能，重复加载将自动忽略
        /// </summary>
        /// <param name="type">待解析的类型</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PretreatFromType(Type type)
        {
            // GetProperties() returns public instance and static properties. The Specified pairing
            // below depends on an XSpecified property coming directly after X in this array.
            PropertyInfo[] propertys = type.GetProperties();

            // Built completely before it is published under the lock, so readers never see a
            // half-filled list.
            List<PrePropertyInfo> arrPropertys = new List<PrePropertyInfo>();
            PrePropertyInfo propertyInfo = null;
            Type proType = null;
            string proTypeName = string.Empty;
            foreach (PropertyInfo pro in propertys)
            {
                // A new PrePropertyInfo starts with Type equal to Int32, the enum's zero value. A
                // property that matches none of the branches below, such as a non-generic
                // interface, keeps that value.
                propertyInfo = new PrePropertyInfo();
                propertyInfo.ProInfo = pro;
                // Added before it is classified, so in the Boolean case the current property is
                // the last entry and the one before it sits at Count - 2.
                arrPropertys.Add(propertyInfo);

                proType = pro.PropertyType;

                #region 值类型
                // Classification uses the short type name, so any type with a matching name takes
                // the same path whatever its namespace.
                proTypeName = proType.Name;
                // Value types are tested first. Guid, enums, Nullable<T> and user structs are
                // value types too and reach the default case.
                if (proType.IsValueType)
                {
                    switch (proTypeName)
                    {
                        #region int
                        case "Int32":
                            propertyInfo.Type = ProType.Int32;
                            break;
                        #endregion
                        #region uint
                        case "UInt32":
                            propertyInfo.Type = ProType.UInt32;
                            break;
                        #endregion
                        #region short
                        case "Int16":
                            propertyInfo.Type = ProType.Int16;
                            break;
                        #endregion
                        #region ushort
                        case "UInt16":
                            propertyInfo.Type = ProType.UInt16;
                            break;
                        #endregion
                        #region long
                        case "Int64":
                            propertyInfo.Type = ProType.Int64;
                            break;
                        #endregion
                        #region ulong
                        case "UInt64":
                            propertyInfo.Type = ProType.UInt64;
                            break;
                        #endregion
                        #region double
                        case "Double":
                            propertyInfo.Type = ProType.Double;
                            break;
                        #endregion
                        #region decimal
                        case "Decimal":
                            propertyInfo.Type = ProType.Decimal;
                            break;
                        #endregion
                        #region single
                        case "Single":
                            propertyInfo.Type = ProType.Single;
                            break;
                        #endregion
                        #region bool
                        case "Boolean":
                            // A bool is encoded as the text "1" or "0", which is why
                            // GetSerializerType maps it to the text code.
                            propertyInfo.Type = ProType.Boolean;
                            // A length above 9 excludes a property named just "Specified". For
                            // Amount followed by AmountSpecified, Count is 2 here and entry 0 is
                            // Amount, so Amount gets NeedSpecified and AmountSpecified gets
                            // IsSpecified.
                            if (pro.Name.Length > 9 && pro.Name.EndsWith("Specified"))
                            {
                                int count = arrPropertys.Count;
                                // Needs at least one earlier property, since the first property of
                                // a type has no partner.
                                if (count > 1)
                                {
                                    // Only the property immediately before is checked, so an
                                    // AmountSpecified that follows some other property is treated
                                    // as a plain bool.
                                    if (pro.Name.Equals(arrPropertys[count - 2].ProInfo.Name + "Specified"))
                                    {//上个属性需要指定，并且还为真
                                        arrPropertys[count - 2].NeedSpecified = true;
                                        // Marks the flag itself, so the writers and readers skip
                                        // it as a field of its own.
                                        propertyInfo.IsSpecified = true;
                                    }
                                }
                            }

                            break;
                        #endregion
                        #region char
                        case "Char":
                            propertyInfo.Type = ProType.Char;
                            break;
                        #endregion
                        #region byte
                        case "Byte":
                            propertyInfo.Type = ProType.Byte;
                            break;
                        #endregion
                        #region sbyte
                        case "SByte":
                            propertyInfo.Type = ProType.SByte;
                            break;
                        #endregion
                        #region datetime
                        case "DateTime":
                            propertyInfo.Type = ProType.DateTime;
                            break;
                        #endregion
                        default:
                            // Enums, Guid, Nullable<T> and any other unlisted value types are
                            // tagged String. They are written through Convert.ToString and read
                            // back through the type's TypeDescriptor converter.
                            propertyInfo.Type = ProType.String;
                            break;
                    }
                }
                #endregion

                #region 数组类型
                else if (proType.IsArray)
                {
                    // Array type names carry the brackets, for example "Int32[]". A
                    // multi-dimensional "Int32[,]" or a jagged "Int32[][]" matches no case here.
                    switch (proTypeName)
                    {
                        #region byte[]
                        case "Byte[]":
                            propertyInfo.Type = ProType.Bytes;
                            break;
                        #endregion
                        #region string[]
                        case "String[]":
                            propertyInfo.Type = ProType.Strings;
                            break;
                        #endregion
                        #region short[]
                        case "Int16[]":
                            propertyInfo.Type = ProType.Int16s;
                            break;
                        #endregion
                        #region int[]
                        case "Int32[]":
                            propertyInfo.Type = ProType.Int32s;
                            break;
                        #endregion
                        #region long[]
                        case "Int64[]":
                            propertyInfo.Type = ProType.Int64s;
                            break;
                        #endregion
                        #region ushort[]
                        case "UInt16[]":
                            propertyInfo.Type = ProType.UInt16s;
                            break;
                        #endregion
                        #region uint[]
                        case "UInt32[]":
                            propertyInfo.Type = ProType.UInt32s;
                            break;
                        #endregion
                        #region ulong[]
                        case "UInt64[]":
                            propertyInfo.Type = ProType.UInt64s;
                            break;
                        #endregion
                        #region double[]
                        case "Double[]":
                            propertyInfo.Type = ProType.Doubles;
                            break;
                        #endregion
                        #region decimal[]
                        case "Decimal[]":
                            propertyInfo.Type = ProType.Decimals;
                            break;
                        #endregion
                        #region single[]
                        case "Single[]":
                            propertyInfo.Type = ProType.Singles;
                            break;
                        #endregion
                        default:
                            // Arrays of classes, bool, char, DateTime and any other unlisted
                            // element type are written by PushObjArray and read by ReadArrayType.
                            propertyInfo.Type = ProType.Array;
                            break;
                    }
                }
                #endregion

                #region 泛型类型
                else if (proType.IsGenericType)
                {
                    // Any generic type that is not a value type or an array, including generics
                    // that are not lists. PushObjList writes nothing for a value that is not an
                    // IList.
                    propertyInfo.Type = ProType.Generic;
                }
                #endregion
                #region 类类型
                else if (proType.IsClass)
                {
                    // Only non-generic reference types reach this point; System.Guid is a struct
                    // and was already handled above.
                    switch (proTypeName)
                    {
                        #region string
                        case "String":
                            propertyInfo.Type = ProType.String;
                            break;
                        #endregion
                        #region Guid
                        case "Guid":
                            // Matches only a class whose short name is Guid.
                            propertyInfo.Type = ProType.Guid;
                            break;
                        #endregion
                        #region Object
                        case "Object":
                            // Tagged so that PushObject and PopObject reject it with an exception.
                            propertyInfo.Type = ProType.Object;
                            break;
                        #endregion
                        default:
                            // Any other class is written as a nested sub-message by
                            // PushClassObject and read back by ReadClassType.
                            propertyInfo.Type = ProType.Class;
                            break;
                    }
                }
                #endregion
            }

            // Only the insert is locked. Two threads may build the same type at once, and
            // whichever adds first keeps its list.
            lock (_objTypes)
            {
                if (!_objTypes.ContainsKey(type))
                {
                    _objTypes.Add(type, arrPropertys);
                }
                else
                {
                    // A later build of an already cached type is dropped, so the first
                    // classification stays in effect.
                    arrPropertys.Clear();
                    arrPropertys = null;
                }
            }
        }

        /// <summary>
        /// 对数组属性进行编码
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="proInfo">属性</param>
        /// <param name="gType">元素类型对应的数据类型</param>
        /// <param name="packer">存储</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushArray(object obj, PropertyInfo proInfo, sbyte gType, T2Packer packer)
        {
            // A null array writes no field. On reading, the column is then missing and the
            // property keeps its current value.
            if (obj == null)
                return;

            Array arrObj = (Array)obj;

            // Each element becomes one field under the property name with the given code, in a
            // separate rented packer. Its finished buffer is then stored as a single raw field.
            T2Packer tmpPacker =RentT2Packer();
            tmpPacker.BeginPack();

            foreach (object tmp in arrObj)
            {
                // The foreach over Array boxes each element, so AddField receives object values.
                tmpPacker.AddField(proInfo.Name, gType, tmp);
            }
            tmpPacker.EndPack();
            byte[] buffer = tmpPacker.PackerBuffer;
            // The byte length is passed with the raw buffer, so the reader can open it as a
            // message of its own.
            packer.AddField(proInfo.Name, T2_RAW, buffer.Length, buffer);
            // Returned after the outer AddField call has received the buffer.
            ReturnT2Packer(tmpPacker);
        }

        /// <summary>
        /// 获取指定上一个属性是否签入（字段名+Specified）
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="strName">属性名成（字段名）</param>
        /// <param name="specifiedInfo">绑定的属性Specified</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasLastProSpecified(object obj, string strName, out PropertyInfo specifiedInfo)
        {
            // Looks on the object's runtime type for a public instance property named strName plus
            // "Specified".
            specifiedInfo = obj.GetType().GetProperty(strName + "Specified", BindingFlags.Public | BindingFlags.Instance);
            if (specifiedInfo != null)
            {
                object objValue = specifiedInfo.GetValue(obj, null);

                // The found property's value decides: true sends the field normally, while false
                // or null sends it without a value. The cast requires that property to be bool.
                if (objValue != null)
                    return (bool)objValue;
                return false;
            }

            // No such property means the value is always sent.
            return true;
        }


        /// <summary>
        /// 将属性类型转换为字段的类型
        /// </summary>
        /// <param name="type">属性类型</param>
        /// <returns>字段类型</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private sbyte GetSerializerType(ProType type)
        {
            // Relies on the numeric order of ProType. Int16 (0x02) is below Int64 and gives
            // T2_INT32; UInt64 (0x11) gives T2_INT64; Decimal (0x21) is below Byte and gives
            // T2_DOUBLE; Char (0x32) gives T2_CHAR; DateTime and Boolean give T2_STRING.
            if (type < ProType.Class)
            {
                if (type < ProType.Double)
                {
                    if (type < ProType.Int64)
                    {
                        return T2_INT32; //整型类型
                    }
                    else
                    {
                        return T2_INT64; //长整型类型
                    }

                }
                else if (type < ProType.Byte)
                {
                    return T2_DOUBLE;//浮点型类型
                }
                else if (type < ProType.DateTime)
                {
                    return T2_CHAR;//字符类型
                }
                else
                {
                    return T2_STRING;//时间、布尔类型
                }
            }
            else if (type == ProType.String || type == ProType.Guid)
            {
                // String and Guid share the text code with DateTime and Boolean.
                return T2_STRING;
            }

            // Class, Array, Generic, Object and the common array kinds Bytes through Singles all
            // map to the raw code.
            return T2_RAW;
        }

        /// <summary>
        /// 将结构体进行序列化，[编码]
        /// </summary>
        /// <param name="obj">结构体对象</param>
        /// <param name="packer"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushObject(object obj, ref T2Packer packer)
        {
            // The lookup uses the runtime type, so a derived object is classified separately from
            // its declared base type.
            Type columnType = obj.GetType();
            List<PrePropertyInfo> properties = GetObjInfo(columnType);
            // With auto preprocessing on, the first sight of an uncached type queues its
            // classification on the thread pool. This call still takes the reflection branch,
            // because properties is null.
            if (m_AutoPreprocObject && properties == null)//自动处理
            {
                ThreadPool.QueueUserWorkItem(PretreatQueuedType, columnType);
            }
            if (properties != null)
            {
                PrePropertyInfo preInfo = null;
                PropertyInfo info = null;
                PropertyInfo specifiedInfo = null;
                // i is also advanced inside the loop when a Specified flag is consumed together
                // with its partner.
                for (int i = 0; i < properties.Count; i++)
                {
                    preInfo = properties[i];

                    // A Specified flag is not a field of its own; it is handled together with the
                    // property before it.
                    if (preInfo.IsSpecified)//是否指定，忽略
                        continue;

                    info = preInfo.ProInfo;

                    ProType proType = preInfo.Type;
                    // The bound on i keeps the ++i below from stepping past the end of the list.
                    if (preInfo.NeedSpecified && i < properties.Count - 1)//需要判断
                    {
                        // ++i consumes the partner so the loop continues after it. The cached
                        // pairing guarantees that this is the matching XSpecified entry.
                        specifiedInfo = properties[++i].ProInfo;
                        object tmpObj = specifiedInfo.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null);
                        // Only an explicit false suppresses the value. The field is still added,
                        // with null and the code the value would have had, and the loop moves on;
                        // true or null goes on to encode the value normally.
                        if (tmpObj != null && !(bool)tmpObj)//不需要编码直接添加
                        {
                            packer.AddField(info.Name, GetSerializerType(proType), int.MaxValue, null);
                            continue;
                        }
                    }
                    // Range chain over ProType values: scalars lie below Class, the reference
                    // kinds run from Class up to Bytes, and the common arrays run from Bytes up to
                    // UnKnown.
                    if (proType < ProType.Class)
                    {
                        if (proType < ProType.Double)
                        {
                            #region int,uint,short,ushort

                            // Int32, UInt32, Int16 and UInt16 all go out with the 32-bit code and
                            // the boxed value as read.
                            if (proType < ProType.Int64)
                            {
                                packer.AddField(info.Name, T2_INT32,
                                                info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance,
                                                              null, null, null));
                            }
                            #endregion
                            #region long,ulong

                            else
                            {
                                // Int64 and UInt64 share the 64-bit code.
                                packer.AddField(info.Name, T2_INT64,
                                                info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance,
                                                              null, null, null));
                            }
                            #endregion
                        }
                        else if (proType < ProType.Byte)
                        {
                            #region double,decimal,single

                            // Double, Decimal and Single share the double code here.
                            packer.AddField(info.Name, T2_DOUBLE,
                                            info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance,
                                                          null, null, null));
                            #endregion
                        }
                        else if (proType < ProType.DateTime)
                        {
                            #region byte,sbyte,char

                            // Byte, SByte and Char share the char code.
                            packer.AddField(info.Name, T2_CHAR,
                                            info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance,
                                                          null, null, null));
                            #endregion
                        }
                        else if (proType == ProType.DateTime)
                        {
                            #region DateTime

                            // DateTime travels as text to millisecond precision, so ticks below a
                            // millisecond and the DateTimeKind are not kept. PopObject parses it
                            // back with Convert.ToDateTime.
                            packer.AddField(info.Name, T2_STRING,
                                            ((DateTime)info.GetValue(obj,
                                                                     BindingFlags.Public | BindingFlags.Instance, null,
                                                                     null, null))
                                                .ToString("yyyy-MM-dd HH:mm:ss.fff"));
                            #endregion
                        }
                        else
                        {
                            #region bool

                            // Only Boolean remains in this range, and the unbox cast expects a
                            // bool value.
                            bool boolValue = (bool)info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance,
                                               null, null, null);
                            // Readers map "1" to true and any other non-empty text to false.
                            packer.AddField(info.Name, T2_STRING,
                                                boolValue ? "1" : "0");
                            #endregion
                        }

                    }
                    else if (proType < ProType.Bytes)
                    {
                        // The switch covers the six kinds from Class to Object.
                        switch (proType)
                        {
                            #region String/Guid
                            case ProType.String:
                            case ProType.Guid:
                                {
                                    // A null and an empty string are both sent as "". The reader
                                    // cannot tell them apart and returns "". An enum, Guid or other
                                    // value type tagged String is sent as its text.
                                    string proValue = Convert.ToString(info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null));
                                    if (!string.IsNullOrEmpty(proValue))
                                        packer.AddField(info.Name, T2_STRING, int.MaxValue, proValue);
                                    else
                                        packer.AddField(info.Name, T2_STRING, int.MaxValue, "");
                                }
                                break;
                            #endregion
                            #region 内部类型
                            // A nested class value becomes its own sub-message through
                            // PushClassObject; a null value writes no field.
                            case ProType.Class:
                                PushClassObject(obj, info, packer);
                                break;
                            #endregion
                            #region 泛型
                            // Generic values are written by PushObjList, which writes nothing for
                            // null, empty or non-IList values.
                            case ProType.Generic:
                                PushObjList(obj, info, packer);
                                break;
                            #endregion
                            #region 泛型数组
                            // Arrays with unlisted element types go through PushObjArray.
                            case ProType.Array:
                                PushObjArray(obj, info, packer);
                                break;
                            #endregion
                            #region Object
                            // Object-typed properties cannot be classified further, so
                            // serialization stops with an exception.
                            case ProType.Object:
                                throw new Exception("序列化不支持Object类型属性");
                            #endregion
                            default:
                                throw new Exception(string.Format("序列化不能处理{0}类型属性:{1}", info.PropertyType.Name,
                                                              info.Name));
                        }
                    }
                    else if (proType < ProType.UnKnown)
                    {
                        #region Byte[]

                        // Byte arrays are stored directly as a raw field; a null array is still
                        // written, with a null value.
                        if (proType == ProType.Bytes)
                        {
                            // Byte[] 类型
                            byte[] proValue = (byte[])info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null);//不做优化，可能外部为null的时候需要清空
                            if (proValue != null)
                                packer.AddField(info.Name, T2_RAW, int.MaxValue, proValue);
                            else
                                packer.AddField(info.Name, T2_RAW, int.MaxValue, null);
                        }
                        #endregion
                        #region int[]

                        else if (proType == ProType.Int32s)
                        {
                            // Each element goes into a sub-message with the 32-bit code, and
                            // PopObjArray reads them back row by row.
                            PushArray(info.GetValue(obj, null), info, T2_INT32, packer);
                        }
                        #endregion
                        #region string[]
                        else if (proType == ProType.Strings)
                        {
                            // String elements take the text code.
                            PushArray(info.GetValue(obj, null), info, T2_STRING, packer);
                        }
                        #endregion
                        #region uint[],short[],ushort[]
                        else if (proType == ProType.UInt32s || proType == ProType.Int16s ||
                                 proType == ProType.UInt16s)
                        {
                            // UInt32, Int16 and UInt16 elements also use the 32-bit code;
                            // PopObjArray casts each one back to the element type.
                            PushArray(info.GetValue(obj, null), info, T2_INT32, packer);
                        }
                        #endregion
                        #region ulong[],long[],

                        else if (proType == ProType.Int64s || proType == ProType.UInt64s)
                        {
                            // Both 64-bit element types use the 64-bit code and are read back
                            // through their string form.
                            PushArray(info.GetValue(obj, null), info, T2_INT64, packer);
                        }
                        #endregion
                        #region double[]
                        else if (proType == ProType.Doubles)
                        {
                            //double
                            PushArray(info.GetValue(obj, null), info, T2_DOUBLE, packer);
                        }
                        #endregion
                        #region decimal[]
                        else if (proType == ProType.Decimals)
                        {
                            // decimal
                            PushArray(info.GetValue(obj, null), info, T2_DOUBLE, packer);
                        }
                        #endregion
                        #region single[]
                        else if (proType == ProType.Singles)
                        {
                            //single
                            PushArray(info.GetValue(obj, null), info, T2_FLOAT, packer);
                        }
                        #endregion
                    }
                    else
                    {
                        // Reached only by UnKnown or a value outside the enum.
                        throw new Exception(string.Format("序列化不能处理{0}类型属性:{1}", info.PropertyType.Name,
                                                          info.Name));
                    }

                }
            }
            else//非预处理直接反射类
            {
                // Reflection branch for uncached types. Each property is classified by its name
                // and type name on every call, and nothing is cached.
                string proTypeName = string.Empty;
                string proName = string.Empty;
                Type proType = null;
                PropertyInfo specifiedInfo = null;
                PropertyInfo[] reflectedProperties = obj.GetType().GetProperties();
                foreach (PropertyInfo info in reflectedProperties)
                {
                    proName = info.Name;
                    #region 值类型
                    // Value-type properties whose names end in Specified and are longer than 9
                    // characters are never written themselves. An X property, if present, reads
                    // them through HasLastProSpecified.
                    if (proName.Length > 9 && info.PropertyType.IsValueType && proName.EndsWith("Specified"))
                    {//需要连带lastPro一起特殊处理
                        continue;
                    }

                    // Example: Price with PriceSpecified false writes Price with a null value and
                    // the code that GetSerializerType(Type) gives for Price's type.
                    if (!HasLastProSpecified(obj, proName, out specifiedInfo))
                    {
                        packer.AddField(proName, GetSerializerType(info.PropertyType), int.MaxValue, null);
                        continue;
                    }

                    proType = info.PropertyType;
                    proTypeName = proType.Name;
                    // The cached branch tags unknown value types as String, but here only the
                    // listed type names are accepted.
                    if (proType.IsValueType)
                    {
                        #region 整型
                        // Prefix matching on the type name means "Int16", "Int32", "UInt16" and
                        // "UInt32" go out through the 32-bit field, "Int64" and "UInt64" through the
                        // 64-bit field, as in the cached path.
                        if (StartsWith(proTypeName, "Int32") || StartsWith(proTypeName, "Int16") || StartsWith(proTypeName, "UInt32") || StartsWith(proTypeName, "UInt16"))
                        {
                            packer.AddField(proName, T2_INT32, info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null));
                        }
                        else if (StartsWith(proTypeName, "Int64") || StartsWith(proTypeName, "UInt64"))
                        {
                            packer.AddField(proName, T2_INT64, info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null));
                        }
                        #endregion
                        #region DateTime
                        else if (StartsWith(proTypeName, "DateTime"))
                        {
                            // Same millisecond text format as the cached branch.
                            packer.AddField(proName, T2_STRING, ((DateTime)info.GetValue(obj, null)).ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        }
                        #endregion
                        #region 浮点型
                        else if (StartsWith(proTypeName, "Double") || StartsWith(proTypeName, "Decimal"))
                        {
                            // Double and Decimal share the double code.
                            packer.AddField(proName, T2_DOUBLE, info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null));
                        }
                        #endregion
                        else if (StartsWith(proTypeName, "Boolean"))
                        {
                            // bool goes out as "1" or "0", as in the cached branch.
                            bool isOk = (bool) info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            packer.AddField(proName, T2_STRING, isOk ? "1" : "0");
                        }
                        #region 字符类型
                        else if (StartsWith(proTypeName, "Byte") || StartsWith(proTypeName, "SByte"))
                        {
                            // SByte is tested by its own name because it does not begin with Byte.
                            packer.AddField(proName, T2_CHAR, info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null));
                        }
                        else if (StartsWith(proTypeName, "Char"))
                        {
                            // The value is unboxed to char and passed on as a char.
                            packer.AddField(proName, T2_CHAR, (char)info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null));
                        }
                        #endregion
                        else if (StartsWith(proTypeName, "Single"))
                        {
                            // Single goes out with the double code, not T2_FLOAT.
                            packer.AddField(proName, T2_DOUBLE, info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null));
                        }
                        else
                        {
                            // Guid, enums, Nullable<T> and user structs end here and throw,
                            // whereas the cached branch would have sent them as text.
                            throw new Exception(string.Format("序列化不能处理{0}类型属性:{1}", proTypeName,
                                                          info.Name));
                        }
                    }
                    #endregion
                    #region 基本数组
                    else if (proType.IsArray)
                    {
                        #region byte[]
                        // Only byte[] is stored directly; null is written as a raw field with a
                        // null value.
                        if (proTypeName == "Byte[]")
                        {
                            // Byte[] 类型
                            byte[] proValue =
                                (byte[])
                                info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null,
                                                                                                      null);
                            if (proValue != null)
                                packer.AddField(proName, T2_RAW,
                                                int.MaxValue, proValue);
                            else
                                packer.AddField(proName, T2_RAW, int.MaxValue, null);
                            // Skips PushObjArray, which would otherwise write the same property a
                            // second time.
                            continue;
                        }
                        #endregion
                        // All other arrays, including int[] and string[], go through PushObjArray.
                        // It picks codes from each element's runtime type rather than from a
                        // ProType.
                        PushObjArray(obj, info, packer);
                    }
                    #endregion
                    #region 泛型类型
                    else if (proType.IsGenericType)
                    {
                        // List<T> and other generic classes go through PushObjList.
                        PushObjList(obj, info, packer);
                    }
                    #endregion
                    #region 内部类(obj)
                    else if (proType.IsClass)
                    {
                        // Prefix test: class names not beginning with String or Guid, Object
                        // included, are packed as nested objects.
                        if (!StartsWith(proTypeName, "String") && !StartsWith(proTypeName, "Guid"))
                        {
                            PushClassObject(obj, info, packer);
                        }
                        else if (proTypeName == "String")
                        {
                            // Exactly string. Null and empty values both go out as "", as in the
                            // cached branch.
                            string proValue = (string)info.GetValue(obj, BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            if (!string.IsNullOrEmpty(proValue))
                                packer.AddField(proName, T2_STRING, int.MaxValue, proValue);
                            else
                                packer.AddField(proName, T2_STRING, int.MaxValue, "");
                        }
                        else if (proTypeName == "Object")
                        {
                            throw new Exception("序列化不支持Object类型属性");
                        }
                        else
                        {
                            // Other classes whose names begin with String or Guid, such as a class
                            // named Guid, are also packed as nested objects.
                            PushClassObject(obj, info, packer);
                        }
                    }
                    #endregion
                    else
                    {
                        // Non-generic interfaces and pointer types throw.
                        throw new Exception(string.Format("序列化不能处理{0}类型属性:{1}", proTypeName,
                                                          info.Name));
                    }

                }
            }
        }

        /// <summary>
        /// 对数组属性进行编码
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="proInfo">属性</param>
        /// <param name="packer">存储</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushObjArray(object obj, PropertyInfo proInfo, T2Packer packer)
        {
            // Declared before the try so the finally block can return it even when an exception
            // occurs after renting.
            T2Packer tmpPacker =null;
            try
            {
                //复杂类型
                Array objs = proInfo.GetValue(obj, null) as Array;
                // A null or empty array writes no field.
                if (objs == null || objs.Length==0)
                {
                    return;
                }
                // The element kind comes from the first element's runtime type. A null first
                // element makes GetType throw, and the catch rewraps that exception.
                Type columnType = objs.GetValue(0).GetType();
                tmpPacker =RentT2Packer();
                tmpPacker.BeginPack();
                // Reference elements: strings become text fields, and other classes are flattened
                // into the same sub-message.
                if (columnType.IsClass)
                {
                    if (columnType.Name.Equals("String"))
                    {
                        foreach (object tmp in objs)
                        {
                            string strTmp = tmp as string;
                            // Null and empty strings both go out as "".
                            if (!string.IsNullOrEmpty(strTmp))
                                tmpPacker.AddField(proInfo.Name, T2_STRING, int.MaxValue, tmp);
                            else
                                tmpPacker.AddField(proInfo.Name, T2_STRING, int.MaxValue, "");
                        }
                    }
                    else
                    {
                        foreach (object tmpObj in objs)
                        {
                            // Null elements are skipped and leave nothing in the sub-message.
                            if (tmpObj != null)
                            {
                                // Recursion: each element's properties are added to tmpPacker
                                // through PushObject, and ReadArrayType later rebuilds one element
                                // per row.
                                PushObject(tmpObj, ref tmpPacker);
                            }
                        }
                    }

                }
                else if (columnType.IsValueType)
                {
                    // Value elements are switched on each element's type name. Bool, char, byte,
                    // DateTime and other unlisted types match no case and add nothing.
                    foreach (object tmp in objs)
                    {
                        switch (tmp.GetType().Name)
                        {
                            #region int,uint,short,ushort
                            case "Int32":
                            case "UInt32":
                            case "Int16":
                            case "UInt16":
                                tmpPacker.AddField(proInfo.Name, T2_INT32, tmp);
                                break;
                            #endregion
                            #region long,ulong
                            case "Int64":
                            case "UInt64":
                                tmpPacker.AddField(proInfo.Name, T2_INT64, tmp);
                                break;
                            #endregion
                            #region double,decimal
                            case "Double":
                            case "Decimal":
                                tmpPacker.AddField(proInfo.Name, T2_DOUBLE, tmp);
                                break;
                            #endregion
                            #region single
                            case "Single":
                                // Single elements use T2_FLOAT here, unlike scalar Single
                                // properties.
                                tmpPacker.AddField(proInfo.Name, T2_FLOAT, tmp);
                                break;
                            #endregion
                        }
                    }
                }

                tmpPacker.EndPack();
                byte[] buffer = tmpPacker.PackerBuffer;
                // The finished sub-message is stored as one raw field together with its length.
                packer.AddField(proInfo.Name, T2_RAW, buffer.Length, buffer);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception naming the property type and name.
                // The inner exception survives only as text in the message.
                throw new Exception(string.Format("序列化属性对象出错类型为:{0}属性名为:{1},message:{2}",
                                              proInfo.PropertyType.Name, proInfo.Name, ex.ToString()));
            }
            finally
            {
                // Skipped when the method returned before renting, as it does for a null or empty
                // array.
                if (tmpPacker != null) ReturnT2Packer(tmpPacker);
            }
        }

        /// <summary>
        /// 对泛型属性进行编码
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="proInfo">属性</param>
        /// <param name="packer">存储</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushObjList(object obj, PropertyInfo proInfo, T2Packer packer)
        {
            T2Packer tmpPacker = null;
            try
            {
                //复杂类型
                IList objs = proInfo.GetValue(obj, null) as IList;
                // Null values, empty lists and non-IList values (for which the as cast gives null)
                // write no field.
                if (objs == null || objs.Count == 0)
                {
                    return;
                }
                // The first element decides the kind, as in PushObjArray; a null first element
                // throws and the catch rewraps it.
                Type columnType = objs[0].GetType();
                tmpPacker = RentT2Packer();
                tmpPacker.BeginPack();

                if (columnType.IsClass)
                {
                    if (columnType.Name.Equals("String"))
                    {
                        foreach (object tmp in objs)
                        {
                            string strTmp = tmp as string;
                            // Null and empty strings are both written as "".
                            if (!string.IsNullOrEmpty(strTmp))
                                tmpPacker.AddField(proInfo.Name, T2_STRING, int.MaxValue, strTmp);
                            else
                                tmpPacker.AddField(proInfo.Name, T2_STRING, "");
                        }
                    }
                    else
                    {
                        foreach (object tmpObj in objs)
                        {
                            if (tmpObj != null)
                            {
                                // Non-null class elements are flattened into the same sub-message,
                                // and ReadIListType later builds one element per row.
                                PushObject(tmpObj, ref tmpPacker);
                            }
                        }
                    }

                }
                else if (columnType.IsValueType)
                {
                    foreach (object tmp in objs)
                    {
                        // Switches on each element's runtime type name, as in PushObjArray;
                        // unlisted value types add nothing.
                        switch (tmp.GetType().Name)
                        {
                            #region int,uint,short,ushort
                            case "Int32":
                            case "UInt32":
                            case "Int16":
                            case "UInt16":
                                tmpPacker.AddField(proInfo.Name, T2_INT32, tmp);
                                break;
                            #endregion
                            #region long,ulong
                            case "Int64":
                            case "UInt64":
                                tmpPacker.AddField(proInfo.Name, T2_INT64, tmp);
                                break;
                            #endregion
                            #region double,decimal
                            case "Double":
                            case "Decimal":
                                tmpPacker.AddField(proInfo.Name, T2_DOUBLE, tmp);
                                break;
                            #endregion
                            #region single
                            case "Single":
                                tmpPacker.AddField(proInfo.Name, T2_FLOAT, tmp);
                                break;
                            #endregion
                        }
                    }
                }

                tmpPacker.EndPack();
                byte[] buffer = tmpPacker.PackerBuffer;
                // Stored as one raw field under the property name.
                packer.AddField(proInfo.Name, T2_RAW, buffer.Length, buffer);
            }
            catch (Exception ex)
            {
                // Rewrapped the same way as in PushObjArray.
                throw new Exception(string.Format("序列化属性对象出错类型为:{0}属性名为:{1},message:{2}",
                                              proInfo.PropertyType.Name, proInfo.Name, ex.ToString()));
            }
            finally
            {
                if (tmpPacker != null) ReturnT2Packer(tmpPacker);
            }
        }

        /// <summary>
        /// 对类属性进行编码：解析属性字段为byte[]数组，以T2_RAW类型存储
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="proInfo">属性</param>
        /// <param name="packer">存储</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushClassObject(object obj, PropertyInfo proInfo, T2Packer packer)
        {
            // Declared outside the try so the finally block returns it once it has been rented.
            T2Packer tmpPacker = null;
            try
            {
                object propertyValue = proInfo.GetValue(obj, null);
                // A null nested object writes no field, so the reader's property keeps its current
                // value.
                if (propertyValue == null)
                    return;

                tmpPacker = RentT2Packer();
                tmpPacker.BeginPack();
                // The nested object is written into its own message, which PopObject later reads
                // back through ReadClassType.
                PushObject(propertyValue, ref tmpPacker);
                tmpPacker.EndPack();

                byte[] buffer = tmpPacker.PackerBuffer;
                // The finished sub-message becomes one raw field together with its length.
                packer.AddField(proInfo.Name, T2_RAW, buffer.Length, buffer);
            }
            catch (Exception ex)
            {
                // Each nesting level wraps again, so a failure deep inside nested objects carries
                // the type and name of every enclosing property written through these helpers.
                throw new Exception(string.Format("序列化属性对象出错类型为:{0}属性名为:{1},message:{2}",
                                              proInfo.PropertyType.Name, proInfo.Name, ex.ToString()));
            }
            finally
            {
                if (tmpPacker != null) ReturnT2Packer(tmpPacker);
            }
        }

        /// <summary>
        /// Reads a common-array field (Int32s to Singles, except Bytes) at index. Its raw bytes are
        /// opened as a sub-message, column 0 of each row becomes one element, and the new array
        /// replaces the property.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopObjArray(object obj, PropertyInfo proInfo,int index, ProType proType, IT2UnPacker unpacker)
        {
            Array arrObj = null;
            int count = 0;
            object tmpObj = null;

            // Raw bytes of the sub-message that PushArray wrote.
            byte[] buff = unpacker.GetRawByIndex(index);
            IT2UnPacker subUnpacker = RentT2UnPacker(buff);

            // 泛型数组类型
            Type columnType = proInfo.PropertyType.GetElementType();
            // string has no parameterless constructor, so its array is created directly.
            if (columnType.Name.Equals("String"))
            {
                arrObj = Array.CreateInstance(typeof (string), subUnpacker.RowCount);
            }
            else
            {
                // For value element types, a default instance supplies the exact element type for
                // the array.
                tmpObj = Activator.CreateInstance(columnType);
                arrObj = Array.CreateInstance(tmpObj.GetType(), subUnpacker.RowCount);
            }

            // RowCount sized the array, so the loop fills indexes 0 to RowCount - 1 in row order.
            while (!subUnpacker.IsEOF)
            {
                switch (proType)
                {
                    #region int[]
                    case ProType.Int32s:
                        arrObj.SetValue(subUnpacker.GetIntByIndex(0), count);
                        break;
                    #endregion
                    #region long[]
                    case ProType.Int64s:
                        {
                            // 64-bit, decimal and single values are parsed from their string form;
                            // an empty string stores zero.
                            string strValue = subUnpacker.GetStrByIndex(0);
                            if (!string.IsNullOrEmpty(strValue))
                                arrObj.SetValue(Convert.ToInt64(strValue), count);
                            else
                                arrObj.SetValue(0, count);
                        }
                        break;
                    #endregion
                    #region string[]
                    case ProType.Strings:
                        arrObj.SetValue(subUnpacker.GetStrByIndex(0), count);
                        break;
                    #endregion
                    #region double[]
                    case ProType.Doubles:
                        arrObj.SetValue(subUnpacker.GetDoubleByIndex(0), count);
                        break;
                    #endregion
                    #region decimal[]
                    case ProType.Decimals:
                        {
                            string strValue = subUnpacker.GetStrByIndex(0);
                            if (!string.IsNullOrEmpty(strValue))
                                arrObj.SetValue(Convert.ToDecimal(strValue), count);
                            else
                                arrObj.SetValue(0m, count);
                        }
                        break;
                    #endregion
                    #region single[]
                    case ProType.Singles:
                        {
                            string strValue = subUnpacker.GetStrByIndex(0);
                            if (!string.IsNullOrEmpty(strValue))
                                arrObj.SetValue(Convert.ToSingle(strValue), count);
                            else
                                arrObj.SetValue(0, count);
                        }

                        break;
                    #endregion
                    #region short[]
                    case ProType.Int16s:
                        {
                            // Unchecked narrowing, so a wire value of 70000 becomes 4464 (70000 -
                            // 65536).
                            arrObj.SetValue((short)subUnpacker.GetIntByIndex(0), count);
                        }
                        break;
                    #endregion
                    #region uint[]
                    case ProType.UInt32s:
                        {
                            // Unchecked cast, so -1 on the wire becomes 4294967295.
                            arrObj.SetValue((uint)subUnpacker.GetIntByIndex(0), count);
                        }
                        break;
                    #endregion
                    #region ulong[]
                    case ProType.UInt64s:
                        {
                            string strValue = subUnpacker.GetStrByIndex(0);
                            if (!string.IsNullOrEmpty(strValue))
                                arrObj.SetValue(Convert.ToUInt64(strValue), count);
                            else
                                arrObj.SetValue(0UL, count);
                        }
                        break;
                    #endregion
                    #region ushort[]
                    case ProType.UInt16s:
                        // Narrowed the same way as short, so -1 becomes 65535.
                        arrObj.SetValue((ushort)subUnpacker.GetIntByIndex(0), count);
                        break;
                    #endregion
                }
                ++count;
                // Next must follow each element, or IsEOF is never reached.
                subUnpacker.Next();
            }
            // The sub-unpacker goes back to the pool before the array is assigned.
            ReturnT2UnPacker(subUnpacker);

            // The property receives a new array, so its previous contents are replaced, not
            // merged.
            proInfo.SetValue(obj, arrObj, null);
        }
        /// <summary>
        /// 将结构体反序列化为结构体对象
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="unpacker">解析器对象</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PopObject(ref object obj, IT2UnPacker unpacker)
        {

            // Same runtime-type lookup and optional background classification as in PushObject.
            Type columnType = obj.GetType();
            List<PrePropertyInfo> properties = GetObjInfo(columnType);
            if (m_AutoPreprocObject && properties == null)//自动处理
            {
                ThreadPool.QueueUserWorkItem(PretreatQueuedType, columnType);
            }

            if (properties != null)
            {
                PrePropertyInfo preInfo = null;
                PropertyInfo info = null;
                PropertyInfo specifiedInfo = null;
                // Column index in the current row of unpacker, looked up by property name.
                int index = 0;
                for (int i = 0; i < properties.Count; i++)
                {
                    preInfo = properties[i];

                    // Specified flags are set together with their partner below rather than read
                    // as fields of their own.
                    if (preInfo.IsSpecified)//是否指定，可以直接忽略
                        continue;

                    info = preInfo.ProInfo;
                    // Missing columns are skipped, so properties absent from the message keep the
                    // values the object already had.
                    index = unpacker.FindColIndex(info.Name, false);
                    if (index < 0) continue;

                    var proType = preInfo.Type;

                    // A paired flag is set true when the partner field's text is non-empty and
                    // false when it is empty. This matches the writer, which sends a null value
                    // when the flag was false; the value itself is still decoded below.
                    if (preInfo.NeedSpecified && i < properties.Count - 1)//需要判断
                    {
                        // ++i consumes the flag so the loop does not visit it again.
                        specifiedInfo = properties[++i].ProInfo;
                        string strValue = unpacker.GetStrByIndex(index);
                        if (!String.IsNullOrEmpty(strValue))
                            specifiedInfo.SetValue(obj, true, null);
                        else
                            specifiedInfo.SetValue(obj, false, null);

                    }

                    // Range chain ordered differently from PushObject: integer and floating types
                    // first, then Byte through Boolean, then the reference kinds, then the common
                    // arrays.
                    if (proType < ProType.Byte)
                    {
                        if (proType < ProType.Double)
                        {
                            #region int
                            // 32-bit values come back through GetIntByIndex.
                            if (proType == ProType.Int32)
                            {
                                info.SetValue(obj, unpacker.GetIntByIndex(index),
                                                  BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            }
                            #endregion
                            #region long
                            else if (proType == ProType.Int64)
                            {
                                // 64-bit values are parsed from text; an empty string leaves the
                                // property unchanged.
                                string strValue = unpacker.GetStrByIndex(index);
                                if (!string.IsNullOrEmpty(strValue))
                                    info.SetValue(obj, Convert.ToInt64(strValue),
                                                  BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            }
                            #endregion
                            #region uint
                            else if (proType == ProType.UInt32)
                            {
                                // Unchecked cast, so a wire value of -1 becomes 4294967295.
                                info.SetValue(
                                    obj,
                                    (uint)unpacker.GetIntByIndex(index),
                                    BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            }
                            #endregion
                            #region ulong
                            else if (proType == ProType.UInt64)
                            {
                                string strValue = unpacker.GetStrByIndex(index);
                                if (!string.IsNullOrEmpty(strValue))
                                    info.SetValue(obj, Convert.ToUInt64(strValue),
                                                  BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            }
                            #endregion
                            #region short
                            else if (proType == ProType.Int16)
                            {
                                // Narrowing cast, so 70000 would become 4464.
                                info.SetValue(
                                    obj,
                                    (short)unpacker.GetIntByIndex(index),
                                    BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            }
                            #endregion
                            #region ushort
                            else
                            {
                                // UInt16 is the only kind left below Double once the five above
                                // are ruled out.
                                info.SetValue(
                                    obj,
                                    (ushort)unpacker.GetIntByIndex(index),
                                    BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            }
                            #endregion
                        }
                        else
                        {
                            #region double
                            if (proType == ProType.Double)
                            {
                                // Doubles come back through GetDoubleByIndex.
                                info.SetValue(obj, unpacker.GetDoubleByIndex(index),
                                                  BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            }
                            #endregion
                            #region decimal
                            else if (proType == ProType.Decimal)
                            {
                                // Decimal is parsed from the field's text with Convert.ToDecimal,
                                // which uses the current culture; an empty string leaves the
                                // property unchanged.
                                string strValue = unpacker.GetStrByIndex(index);
                                if (!string.IsNullOrEmpty(strValue))
                                    info.SetValue(obj, Convert.ToDecimal(strValue),
                                                  BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            }
                            #endregion
                            #region single
                            else if (proType == ProType.Single)
                            {
                                // Single is parsed from text the same way.
                                string strValue = unpacker.GetStrByIndex(index);
                                if (!string.IsNullOrEmpty(strValue))
                                    info.SetValue(obj, Convert.ToSingle(strValue),
                                                  BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            }
                            #endregion
                        }

                    }
                    else if (proType < ProType.Class)
                    {
                        // Byte, SByte and Char lie between Byte and DateTime in the enum.
                        if (proType < ProType.DateTime)
                        {
                            #region sbyte
                            if (proType == ProType.SByte)
                            {
                                // The char from the wire is cast unchecked, so char 255 becomes
                                // sbyte -1.
                                info.SetValue(obj, (sbyte)unpacker.GetCharByIndex(index),
                                                               BindingFlags.Public | BindingFlags.Instance, null, null,
                                                               null);
                            }
                            #endregion
                            #region byte
                            else if (proType == ProType.Byte)
                            {
                                info.SetValue(obj, (byte)unpacker.GetCharByIndex(index),
                                                               BindingFlags.Public | BindingFlags.Instance, null, null,
                                                               null);
                            }
                            #endregion
                            #region char
                            else
                            {
                                // Only Char remains here.
                                info.SetValue(obj, unpacker.GetCharByIndex(index),
                                                               BindingFlags.Public | BindingFlags.Instance, null, null,
                                                               null);
                            }
                            #endregion

                        }
                        else if (proType == ProType.DateTime)
                        {
                            #region DateTime
                            // Parsed with Convert.ToDateTime from the text PushObject wrote; empty
                            // text leaves the property unchanged.
                            string strValue = unpacker.GetStrByIndex(index);
                            if (!string.IsNullOrEmpty(strValue))
                                info.SetValue(obj, Convert.ToDateTime(strValue),
                                              BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            #endregion
                        }
                        else
                        {
                            #region bool
                            // Boolean: "1" is true, any other non-empty text is false, and empty
                            // text leaves the property unchanged.
                            string strValue = unpacker.GetStrByIndex(index);
                            if (!string.IsNullOrEmpty(strValue))
                                info.SetValue(obj, strValue.Equals("1"),
                                              BindingFlags.Public | BindingFlags.Instance, null, null, null);
                            #endregion
                        }

                    }
                    else if (proType < ProType.Bytes)
                    {
                        // Reference kinds from Class to Object.
                        switch (proType)
                        {
                            #region string/Guid
                            case ProType.String:
                            case ProType.Guid:
                                // A string property takes the raw string. An enum, Guid or other
                                // value type tagged String is converted from it, and an empty
                                // string leaves that property unchanged.
                                {
                                    string strValue = unpacker.GetStrByIndex(index);
                                    if (info.PropertyType == typeof(string))
                                        info.SetValue(obj, strValue,
                                                               BindingFlags.Public | BindingFlags.Instance, null, null,
                                                               null);
                                    else if (!string.IsNullOrEmpty(strValue))
                                        info.SetValue(obj, System.ComponentModel.TypeDescriptor.GetConverter(info.PropertyType).ConvertFromInvariantString(strValue),
                                                               BindingFlags.Public | BindingFlags.Instance, null, null,
                                                               null);
                                }
                                break;
                            #endregion
                            #region 内部类型
                            // The raw field is a sub-message, from which ReadClassType builds a
                            // new instance of the declared type.
                            case ProType.Class:
                                {
                                    //T2_RAW类型解析为类属性
                                    byte[] buff = unpacker.GetRawByIndex(index);
                                    ReadClassType(obj, info, buff);
                                }
                                break;
                            #endregion
                            #region 泛型
                            // The raw field is read into a new list by ReadIListType.
                            case ProType.Generic:
                                {
                                    //T2_RAW类型解析为IList属性
                                    byte[] buff = unpacker.GetRawByIndex(index);
                                    ReadIListType(obj, info, buff);
                                }
                                break;
                            #endregion
                            #region 泛型数组
                            // Arrays with unlisted element types are rebuilt by ReadArrayType.
                            case ProType.Array:
                                {
                                    //T2_RAW类型解析为数组属性
                                    byte[] buff = unpacker.GetRawByIndex(index);
                                    ReadArrayType(obj, info, buff);
                                }
                                break;
                            #endregion
                            #region Object
                            // Object properties are rejected here, as they are in PushObject.
                            case ProType.Object:
                                throw new Exception("反序列化不支持Object类型属性");
                            #endregion
                            default:
                                throw new Exception(string.Format("反序列化不能处理{0}类型属性:{1}",
                                                                  info.PropertyType.Name, info.Name));
                        }
                    }
                    else if (proType < ProType.UnKnown)
                    {
                        #region Byte[]
                        // byte[] takes the raw field's bytes with no conversion.
                        if (proType == ProType.Bytes)
                        {
                            info.SetValue(
                                obj,
                                unpacker.GetRawByIndex(index),
                                BindingFlags.Public | BindingFlags.Instance, null, null, null);
                        }
                        #endregion
                        #region 基本类型数组
                        else
                        {
                            // The other common arrays are rebuilt element by element in
                            // PopObjArray.
                            PopObjArray(obj, info, index, proType, unpacker);
                        }
                        #endregion
                    }
                    else
                    {
                        // Reached only by UnKnown or values outside the enum.
                        throw new Exception(string.Format("序列化不能处理{0}类型属性:{1}", info.PropertyType.Name, info.Name));
                    }

                }
            }
            else//非预处理直接反射类
            {
                // Reflection branch for uncached types. Like the writer, it classifies each
                // property by name and type name on every call.
                int index = 0;
                Type proType = null;
                string lastProName = null;
                string proTypeName = string.Empty;
                PropertyInfo[] reflectedProperties = obj.GetType().GetProperties();
                foreach (PropertyInfo info in reflectedProperties)
                {
                    #region 值类型
                    // Holds the current property's name; for a flag, it is used to derive the
                    // partner's column name.
                    lastProName = info.Name;
                    if (lastProName.Length > 9 && info.PropertyType.IsValueType && lastProName.EndsWith("Specified"))
                    {

                        // Example: PriceSpecified looks up the column Price and becomes true when
                        // its text is non-empty and false when it is empty. With no Price column
                        // the flag is left alone.
                        index = unpacker.FindColIndex(lastProName.Replace("Specified", ""), false);
                        if (index >= 0)
                        {
                            string strValue = unpacker.GetStrByIndex(index);
                            if (!String.IsNullOrEmpty(strValue))
                                info.SetValue(obj, true, null);
                            else
                                info.SetValue(obj, false, null);
                        }
                        // The flag itself is never read as a column.
                        continue;
                    }

                    // Absent columns leave the property at its current value.
                    index = unpacker.FindColIndex(info.Name, false);
                    if (index < 0)
                        continue;
                    proType = info.PropertyType;
                    proTypeName = proType.Name;

                    if (proType.IsValueType)
                    {
                        // Prefix test first, exact names second: a value type such as IntPtr
                        // passes the prefix test and then throws in the default case.
                        if (StartsWith(proTypeName, "Int") || StartsWith(proTypeName, "UInt"))
                        {
                            switch (proTypeName)
                            {
                                #region 整型
                                case "Int32":
                                    info.SetValue(obj, unpacker.GetIntByIndex(index), BindingFlags.Public | BindingFlags.Instance,
                                                  null, null, null);
                                    break;
                                case "Int64":
                                    {
                                        // 64-bit values are parsed from text; empty text leaves
                                        // the property unchanged.
                                        string strValue = unpacker.GetStrByIndex(index);
                                        if (!string.IsNullOrEmpty(strValue))
                                            info.SetValue(obj, Convert.ToInt64(strValue), null);
                                    }
                                    break;
                                case "UInt32":
                                    info.SetValue(obj, (uint)unpacker.GetIntByIndex(index), BindingFlags.Public | BindingFlags.Instance,
                                                  null, null, null);
                                    break;
                                case "UInt64":
                                    {
                                        string strValue = unpacker.GetStrByIndex(index);
                                        if (!string.IsNullOrEmpty(strValue))
                                            info.SetValue(obj, Convert.ToUInt64(strValue), BindingFlags.Public | BindingFlags.Instance,
                                                          null, null, null);
                                    }
                                    break;
                                case "Int16":
                                    // Unchecked narrowing, as in the cached branch.
                                    info.SetValue(obj, (short)unpacker.GetIntByIndex(index), BindingFlags.Public | BindingFlags.Instance,
                                                  null, null, null);
                                    break;
                                case "UInt16":
                                    info.SetValue(obj, (ushort)unpacker.GetIntByIndex(index), BindingFlags.Public | BindingFlags.Instance,
                                                  null, null, null);
                                    break;
                                #endregion
                                default:
                                    throw new Exception(string.Format("反序列化不能处理{0}类型属性:{1}", proTypeName,
                                                                      info.Name));
                            }
                        }
                        else if (StartsWith(proTypeName, "Boolean") || StartsWith(proTypeName, "Char") || StartsWith(proTypeName, "SByte") || StartsWith(proTypeName, "Byte"))
                        {
                            switch (proTypeName)
                            {
                                case "Boolean":
                                    {
                                        // Unlike the cached branch, only null is skipped, so an
                                        // empty string sets false.
                                        string strValue = unpacker.GetStrByIndex(index);
                                        if (strValue != null)
                                            info.SetValue(obj, strValue.Equals("1"),
                                                          BindingFlags.Public | BindingFlags.Instance, null, null, null);
                                    }
                                    break;
                                #region 字符类型
                                case "SByte":
                                    // The char from the wire is cast unchecked to the property
                                    // type.
                                    info.SetValue(obj, (sbyte)unpacker.GetCharByIndex(index), BindingFlags.Public | BindingFlags.Instance,
                                                  null, null, null);
                                    break;
                                case "Byte":
                                    info.SetValue(obj, (byte)unpacker.GetCharByIndex(index), BindingFlags.Public | BindingFlags.Instance,
                                                  null, null, null);
                                    break;
                                case "Char":
                                    info.SetValue(obj, unpacker.GetCharByIndex(index), BindingFlags.Public | BindingFlags.Instance,
                                                  null, null, null);
                                    break;
                                #endregion
                                default:
                                    throw new Exception(string.Format("反序列化不能处理{0}类型属性:{1}", proTypeName,
                                                                      info.Name));
                            }
                        }
                        else
                        {
                            // Remaining value types: Double, DateTime, Single and Decimal are
                            // accepted, while Guid, enums, Nullable<T> and other structs throw.
                            switch (proTypeName)
                            {
                                #region 浮点型
                                case "Double":
                                    info.SetValue(obj, unpacker.GetDoubleByIndex(index), BindingFlags.Public | BindingFlags.Instance,
                                              null, null, null);
                                    break;
                                #endregion
                                #region DateTime
                                case "DateTime":
                                    {
                                        // Empty text leaves the DateTime unchanged.
                                        string strValue = unpacker.GetStrByIndex(index);
                                        if (!string.IsNullOrEmpty(strValue))
                                            info.SetValue(obj, Convert.ToDateTime(strValue),
                                                          BindingFlags.Public | BindingFlags.Instance, null, null, null);
                                    }
                                    break;
                                #endregion
                                case "Single":
                                    {
                                        // Single and Decimal are parsed from text; empty text
                                        // leaves them unchanged.
                                        string strValue = unpacker.GetStrByIndex(index);
                                        if (!string.IsNullOrEmpty(strValue))
                                            info.SetValue(obj, Convert.ToSingle(strValue), BindingFlags.Public | BindingFlags.Instance,
                                                          null, null, null);
                                    }
                                    break;
                                case "Decimal":
                                    {
                                        string strValue = unpacker.GetStrByIndex(index);
                                        if (!string.IsNullOrEmpty(strValue))
                                            info.SetValue(obj, Convert.ToDecimal(strValue), BindingFlags.Public | BindingFlags.Instance,
                                                          null, null, null);
                                    }
                                    break;
                                default:
                                    throw new Exception(string.Format("反序列化不能处理{0}类型属性:{1}", proTypeName,
                                                                      info.Name));
                            }
                        }
                    }
                    #endregion
                    #region 基本数组
                    else if (proType.IsArray)
                    {
                        #region byte[]
                        // byte[] is taken directly from the raw field.
                        if (proTypeName == "Byte[]")
                        {
                            info.SetValue(obj, unpacker.GetRawByIndex(index),
                                          BindingFlags.Public | BindingFlags.Instance,
                                          null, null, null);
                            // Skips ReadArrayType, which would otherwise read the same column
                            // again.
                            continue;
                        }
                        #endregion

                        //再处理特定类型
                        byte[] buff = unpacker.GetRawByIndex(index);
                        // Other arrays come from a sub-message through ReadArrayType, matching
                        // PushObjArray on the writing side.
                        ReadArrayType(obj, info, buff);

                    }
                    #endregion
                    #region 泛型类型
                    else if (proType.IsGenericType)
                    {
                        //T2_RAW类型解析为IList属性
                        byte[] buff = unpacker.GetRawByIndex(index);
                        // Generic types are read as lists by ReadIListType.
                        ReadIListType(obj, info, buff);

                    }
                    #endregion
                    #region 内部类
                    else if (proType.IsClass)
                    {
                        // Exactly string is read as text. Other class names beginning with String
                        // or Guid fall through to the nested-object path.
                        if (StartsWith(proTypeName, "String") || StartsWith(proTypeName, "Guid"))
                        {
                            if (proTypeName == "String")
                            {
                                info.SetValue(obj, unpacker.GetStrByIndex(index),
                                               BindingFlags.Public | BindingFlags.Instance,
                                               null, null, null);
                                continue;
                            }
                        }
                        //T2_RAW类型解析为类属性
                        byte[] buff = unpacker.GetRawByIndex(index);
                        // Other classes, Object included, are read as nested objects.
                        ReadClassType(obj, info, buff);

                    }
                    #endregion
                    else
                    {
                        // Non-generic interfaces and pointer types throw.
                        throw new Exception(string.Format("反序列化不能处理{0}类型属性:{1}", proTypeName,
                                                          info.Name));
                    }
                }
            }
        }


        /// <summary>
        /// 对数组的反序列化处理
        /// </summary>
        /// <param name="obj">结构体对象</param>
        /// <param name="proInfo">一个属性对象</param>
        /// <param name="buff">属性的Byte[]数组表达形式</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadArrayType(object obj, PropertyInfo proInfo, byte[] buff)
        {
            // No raw bytes, so the property keeps its current value.
            if (buff == null)
                return;

            // Buffers under 20 bytes are also ignored, the same minimum the public Deserialize
            // methods enforce.
            if (buff.Length < 20) return;
            IT2UnPacker subUnpacker = null;
            Array arrObj = null;
            int count = 0;
            try
            {
                // Rented inside the try so the finally block returns it even when a conversion
                // fails.
                subUnpacker = RentT2UnPacker(buff);

#region 数组
                // 泛型数组类型
                Type columnType = proInfo.PropertyType.GetElementType();
                // The element type comes from the property's declared array type, not from the
                // data.
                if (columnType.Name.Equals("String"))
                {
                    // arrObj is null on entry, so the array is always created here with one slot
                    // per row.
                    if (arrObj == null) arrObj = Array.CreateInstance(typeof (string), subUnpacker.RowCount);
                    while (!subUnpacker.IsEOF)
                    {
                        arrObj.SetValue(subUnpacker.GetStrByIndex(0), count++);

                        subUnpacker.Next();
                    }
                }
                else
                {
                    // Sized by RowCount. Element types missing from the switch below keep their
                    // default values, but the array is still assigned.
                    if (arrObj == null) arrObj = Array.CreateInstance(columnType, subUnpacker.RowCount);
                    if (columnType.IsValueType)
                    {
                        switch (columnType.Name)
                        {
                            #region int[]
                            case "Int32":
                                while (!subUnpacker.IsEOF)
                                {
                                    // Column 0 of each row holds one element.
                                    int value = subUnpacker.GetIntByIndex(0);
                                    arrObj.SetValue(value, count++);

                                    subUnpacker.Next();
                                }
                                break;
                            #endregion
                            #region long[]
                            case "Int64":
                                {
                                    // value lives outside the loop, so a row with empty text
                                    // repeats the previous element's value, or gives 0 if it is
                                    // the first row.
                                    long value = 0;
                                    string strValue;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        strValue = subUnpacker.GetStrByIndex(0);
                                        if (!string.IsNullOrEmpty(strValue)) value = Convert.ToInt64(strValue);
                                        arrObj.SetValue(value, count++);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region double[]
                            case "Double":
                                {
                                    // Doubles come back through GetDoubleByIndex with no
                                    // empty-text check.
                                    double value = 0f;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        value = subUnpacker.GetDoubleByIndex(0);
                                        arrObj.SetValue(value, count++);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region single[]
                            // Parsed from text like Int64, with the same carry-over for rows with
                            // empty text.
                            case "Single":
                                {
                                    float value = 0;
                                    string strValue;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        strValue = subUnpacker.GetStrByIndex(0);
                                        if (!string.IsNullOrEmpty(strValue)) value = Convert.ToSingle(strValue);
                                        arrObj.SetValue(value, count++);

                                        subUnpacker.Next();
                                    }
                                }

                                break;
                            #endregion
                            #region uint[]
                            case "UInt32":
                                {
                                    uint value = 0;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        // Unchecked cast from int, so -1 becomes 4294967295.
                                        value = (uint)subUnpacker.GetIntByIndex(0);
                                        arrObj.SetValue(value, count++);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region ulong[]
                            case "UInt64":
                                {
                                    ulong value = 0;
                                    string strValue;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        strValue = subUnpacker.GetStrByIndex(0);
                                        if (!string.IsNullOrEmpty(strValue)) value = Convert.ToUInt64(strValue);
                                        arrObj.SetValue(value, count++);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region short[]
                            case "Int16":
                                {
                                    short value = 0;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        // Unchecked narrowing, so 70000 becomes 4464.
                                        value = (short)subUnpacker.GetIntByIndex(0);
                                        arrObj.SetValue(value, count++);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region ushort[]
                            case "UInt16":
                                {
                                    ushort value = 0;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        value = (ushort)subUnpacker.GetIntByIndex(0);
                                        arrObj.SetValue(value, count++);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region decimal[]
                            case "Decimal":
                                {
                                    decimal value = 0;
                                    string strValue;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        strValue = subUnpacker.GetStrByIndex(0);
                                        // Decimal is parsed from text with Convert.ToDecimal and
                                        // the current culture.
                                        if (!string.IsNullOrEmpty(strValue)) value = Convert.ToDecimal(strValue);
                                        arrObj.SetValue(value, count++);

                                        subUnpacker.Next();
                                    }
                                }
                                break;

                                #endregion
                        }
                    }
                    else if (columnType.IsGenericType)
                    {
                        // Generic elements: a new instance per row, filled by PopObject from that
                        // row.
                        while (!subUnpacker.IsEOF)
                        {
                            // Requires a public parameterless constructor on the element type.
                            object tmpObj = Activator.CreateInstance(columnType);

                            PopObject(ref tmpObj, subUnpacker);
                            arrObj.SetValue(tmpObj, count++);
                            subUnpacker.Next();
                        }
                    }
                    else if (columnType.IsClass)
                    {
                        // Class elements are rebuilt one per row, matching PushObjArray, which
                        // flattened each non-null element into the same sub-message.
                        while (!subUnpacker.IsEOF)
                        {
                            object tmpObj = Activator.CreateInstance(columnType);

                            PopObject(ref tmpObj, subUnpacker);
                            arrObj.SetValue(tmpObj, count++);
                            subUnpacker.Next();
                        }
                    }

                }
                // Replaces the property with the new array.
                proInfo.SetValue(obj, arrObj, null);
#endregion
            }
            catch (Exception ex)
            {
                // Rethrown as a plain Exception naming the property; the inner exception is kept
                // only as text.
                throw new Exception(string.Format("反序列化属性数组出错类型为:{0}属性名为:{1},message:{2}", proInfo.PropertyType.Name, proInfo.Name, ex.ToString()));
            }
            finally
            {
                if (subUnpacker != null) ReturnT2UnPacker(subUnpacker);
            }
        }

        /// <summary>
        /// 对泛型的反序列化处理
        /// </summary>
        /// <param name="obj">结构体对象</param>
        /// <param name="proInfo">一个属性对象</param>
        /// <param name="buff">属性的Byte[]数组表达形式</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadIListType(object obj, PropertyInfo proInfo, byte[] buff)
        {
            // A null buffer, or one shorter than 20 bytes, leaves the property unchanged.
            if (buff == null)
                return;

            if (buff.Length < 20) return;
            IT2UnPacker subUnpacker = null;
            try
            {
                subUnpacker = RentT2UnPacker(buff);

#region 泛型
                // Creates a new instance of the declared property type, so that type must be
                // concrete and have a public parameterless constructor. An interface type makes
                // CreateInstance throw, and the exception is rewrapped below.
                object tmpObj = Activator.CreateInstance(proInfo.PropertyType);
                IList objs = tmpObj as IList;

                // IList类型
                Type columnType = proInfo.PropertyType.GetGenericArguments()[0];
                // The element type is the first generic argument. String lists take each row's
                // text as it is, empty strings included.
                if (columnType.Name.Equals("String"))
                {
                    while (!subUnpacker.IsEOF)
                    {
                        objs.Add(subUnpacker.GetStrByIndex(0));
                        subUnpacker.Next();
                    }
                }
                else
                {
                    if (columnType.IsValueType)
                    {
                        switch (columnType.Name)
                        {
                            #region int
                            case "Int32":
                                {
                                    int value = 0;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        value = subUnpacker.GetIntByIndex(0);
                                        objs.Add(value);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region long
                            case "Int64":
                                {
                                    long value = 0;
                                    string strValue;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        strValue = subUnpacker.GetStrByIndex(0);
                                        // Empty text repeats the previous value, as in
                                        // ReadArrayType.
                                        if (!string.IsNullOrEmpty(strValue)) value = Convert.ToInt64(strValue);
                                        objs.Add(value);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region double
                            case "Double":
                                {
                                    double value = 0;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        value = subUnpacker.GetDoubleByIndex(0);
                                        objs.Add(value);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region single
                            case "Single":
                                {
                                    Single value = 0;
                                    string strValue;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        strValue = subUnpacker.GetStrByIndex(0);
                                        if (!string.IsNullOrEmpty(strValue)) value = Convert.ToSingle(strValue);
                                        objs.Add(value);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region uint
                            case "UInt32":
                                {
                                    uint value = 0;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        // Unchecked casts, as in ReadArrayType.
                                        value = (uint)subUnpacker.GetIntByIndex(0);
                                        objs.Add(value);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region ulong
                            case "UInt64":
                                {
                                    ulong value = 0;
                                    string strValue;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        strValue = subUnpacker.GetStrByIndex(0);
                                        if (!string.IsNullOrEmpty(strValue)) value = Convert.ToUInt64(strValue);
                                        objs.Add(value);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region short
                            case "Int16":
                                {
                                    short value = 0;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        value = (short)subUnpacker.GetIntByIndex(0);
                                        objs.Add(value);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region ushort
                            case "UInt16":
                                {
                                    ushort value = 0;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        value = (ushort)subUnpacker.GetIntByIndex(0);
                                        objs.Add(value);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                            #endregion
                            #region decimal
                            case "Decimal":
                                {
                                    decimal value = 0;
                                    string strValue;
                                    while (!subUnpacker.IsEOF)
                                    {
                                        strValue = subUnpacker.GetStrByIndex(0);
                                        if (!string.IsNullOrEmpty(strValue)) value = Convert.ToDecimal(strValue);
                                        objs.Add(value);

                                        subUnpacker.Next();
                                    }
                                }
                                break;
                                #endregion
                        }
                    }
                    else if (columnType.IsGenericType)//里层再套泛型需要特殊处理
                    {
                        // Nested generic elements are created and then filled by PopObject, which
                        // reads their public properties from the current row.
                        while (!subUnpacker.IsEOF)
                        {
                            object tmp = Activator.CreateInstance(columnType);

                            PopObject(ref tmp, subUnpacker);
                            objs.Add(tmp);
                            subUnpacker.Next();
                        }
                    }
                    else if (columnType.IsClass)
                    {
                        // Class elements: one new instance per row.
                        while (!subUnpacker.IsEOF)
                        {
                            object tmp = Activator.CreateInstance(columnType);

                            PopObject(ref tmp, subUnpacker);
                            objs.Add(tmp);
                            subUnpacker.Next();
                        }
                    }
                }

                // The freshly built list replaces the property value; an existing list is not
                // reused.
                proInfo.SetValue(obj, objs, null);
#endregion
            }
            catch (Exception ex)
            {
                // Rewrapped with the property's type and name, as in ReadArrayType.
                throw new Exception(string.Format("反序列化属性数组出错类型为:{0}属性名为:{1},message:{2}", proInfo.PropertyType.Name, proInfo.Name, ex.ToString()));
            }
            finally
            {
                if (subUnpacker != null) ReturnT2UnPacker(subUnpacker);
            }
        }

        /// <summary>
        /// 对类的反序列化处理
        /// </summary>
        /// <param name="obj">结构体对象</param>
        /// <param name="proInfo">一个属性对象</param>
        /// <param name="buff">属性的Byte[]数组表达形式</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadClassType(object obj, PropertyInfo proInfo, byte[] buff)
        {
            // A null or short buffer leaves the property unchanged.
            if (buff == null)
                return;

            if (buff.Length < 20) return;
            IT2UnPacker subUnpacker = null;
            try
            {
                if (buff == null || buff.Length < 20)
                    return;

                subUnpacker = RentT2UnPacker(buff);
                // A new instance of the declared property type, which needs a public parameterless
                // constructor. A derived object written by PushClassObject is read back as the
                // declared type.
                object tmpObj = Activator.CreateInstance(proInfo.PropertyType);
                // The nested message is read through PopObject, so its properties follow the same
                // cached or reflection rules.
                PopObject(ref tmpObj, subUnpacker);

                // Replaces the property only after the nested read has finished.
                proInfo.SetValue(obj, tmpObj, null);

            }
            catch (Exception ex)
            {
                // Failures are rewrapped with the property's type and name, as in the other
                // readers.
                throw new Exception(string.Format("反序列化属性数组出错类型为:{0}属性名为:{1},message:{2}",
                                              proInfo.PropertyType.Name, proInfo.Name, ex.ToString()));
            }
            finally
            {
                if (subUnpacker != null) ReturnT2UnPacker(subUnpacker);
            }
        }

        /// <summary>
        /// Name-based counterpart of GetSerializerType(ProType), used by the reflection branch when
        /// a property is sent without a value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private sbyte GetSerializerType(Type type)
        {
            string proTypeName = type.Name;
            if (type.IsValueType)
            {
                // Example: "UInt64" contains 64 and gives T2_INT64, while "Int16" and "UInt32"
                // give T2_INT32.
                if (StartsWith(proTypeName, "Int") || StartsWith(proTypeName, "UInt"))
                {
                    if (!proTypeName.Contains("64"))
                        return T2_INT32;
                    else
                        return T2_INT64;
                }
                // Double, Decimal and Single share the double code.
                if (StartsWith(proTypeName, "Double") || StartsWith(proTypeName, "Decimal") || StartsWith(proTypeName, "Single"))
                {
                    return T2_DOUBLE;
                }
                // The one-character kinds share the char code.
                if (StartsWith(proTypeName, "Byte") || StartsWith(proTypeName, "SByte") || StartsWith(proTypeName, "Char"))
                {
                    return T2_CHAR;
                }

                // DateTime, Boolean, Guid, enums and other value types fall to the text code.
                return T2_STRING;
            }
            else if (proTypeName.Equals("String") || proTypeName.Equals("Guid"))
            {
                // Reference types named String or Guid use the text code. All other reference
                // types, arrays and generics use the raw code.
                return T2_STRING;
            }

            return T2_RAW;
        }

        /// <summary>
        /// Ordinal prefix test that compares char by char, with no culture rules.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool StartsWith(string targetString, string startString)
        {
            // A null argument throws ArgumentNullException naming whichever argument was null.
            if (targetString == null || startString == null)
            {
                throw new ArgumentNullException(targetString == null ? "targetString" : "startString", "参数不能为空");
            }

            // An empty prefix matches any string.
            if (startString.Length == 0)
                return true; //直接相等

            //目标字符串的长度小于 参照字符串的长度
            if (targetString.Length < startString.Length)
                return false;

            // Example: "UInt16" with prefix "UInt" matches all four chars and returns true;
            // "Int16" with prefix "UInt" fails at the first char.
            for (int i = 0; i < startString.Length; i++)
            {
                if (targetString[i] != startString[i])
                    return false;
            }
            return true;
        }
        #region 嵌套类

        /// <summary>
        /// Per-type pair of property kinds and a PropertyInfo array, used as the value type of
        /// _arrTypes.
        /// </summary>
        public class PreObjectInfo
        {
            public PreObjectInfo() { }

            /// <summary>
            /// Backing field for ProTypes; null until it is set.
            /// </summary>
            private List<ProType> proTypes;
            /// <summary>
            /// 类型数组
            /// </summary>
            public List<ProType> ProTypes
            {
                get
                {
                    return proTypes;
                }
                set
                {
                    proTypes = value;
                }
            }
            /// <summary>
            /// Backing field for ProInfos; null until it is set.
            /// </summary>
            private PropertyInfo[] proInfos;
            /// <summary>
            /// 属性信息
            /// </summary>
            public PropertyInfo[] ProInfos
            {
                get
                {
                    return proInfos;
                }
                set
                {
                    proInfos = value;
                }
            }
        }

        /// <summary>
        /// Cached classification of one property, built by PretreatFromType and read by PushObject
        /// and PopObject.
        /// </summary>
        public class PrePropertyInfo
        {
            public PrePropertyInfo() { }

            /// <summary>
            /// 类型枚举
            /// </summary>
            private ProType proType;
            /// <summary>
            /// 类型枚举
            /// </summary>
            public ProType Type
            {
                // Kind used by the range chains; it defaults to Int32, the enum's zero value.
                get
                {
                    return proType;
                }
                set
                {
                    proType = value;
                }
            }

            /// <summary>
            /// 是否需要处理Specified
            /// </summary>
            private bool needSpecified;
            /// <summary>
            /// 是否需要处理Specified
            /// </summary>
            public bool NeedSpecified
            {
                // True on a property X whose next property is the bool XSpecified.
                get
                {
                    return needSpecified;
                }
                set
                {
                    needSpecified = value;
                }
            }

            /// <summary>
            /// 是否为Specified
            /// </summary>
            private bool isSpecified;
            /// <summary>
            /// 是否为Specified
            /// </summary>
            public bool IsSpecified
            {
                // True on the XSpecified flag itself, which is then never read or written as a
                // field of its own.
                get
                {
                    return isSpecified;
                }
                set
                {
                    isSpecified = value;
                }
            }
            /// <summary>
            /// Reflection handle used to get and set the property's value on the object.
            /// </summary>
            private PropertyInfo proInfo;
            /// <summary>
            /// 属性信息
            /// </summary>
            public PropertyInfo ProInfo
            {
                get
                {
                    return proInfo;
                }
                set
                {
                    proInfo = value;
                }
            }
        }

        #endregion

        #region 自定义池

        #region 属性

        /// <summary>
        /// 非预处理对象自动执行预处理
        /// </summary>
        public bool AutoPreprocObject
        {
            // When true, uncached types met during serialization or deserialization are queued for
            // background classification. Calls made before that finishes use the reflection
            // branch.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_AutoPreprocObject; }
            // Affects later calls only; types already cached stay cached.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_AutoPreprocObject = value; }
        }

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<PrePropertyInfo> GetObjInfo(Type type)
        {
            // Uses the same lock as the insert in PretreatFromType, so a lookup never sees the
            // dictionary in the middle of an update.
            lock (_objTypes)
            {
                // Returns the shared cached list, or null when the type has not been classified.
                if (_objTypes.Count > 0 && _objTypes.ContainsKey(type))
                    return _objTypes[type];

                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private T2Packer RentT2Packer()
        {
            T2Packer packer = null;
            #region pool

            // Acquire can return null, in which case a fresh packer is made. Callers still call
            // BeginPack themselves.
            packer = _packerPool.Acquire();
            if (packer != null)
                return packer;

            #endregion
            // New packers use the PACK_VERSION2 format.
            return new T2Packer(T2PackerVersion.PACK_VERSION2);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private T2UnPacker RentT2UnPacker(byte[] buffer)
        {
            T2UnPacker unpacker = _unpackerPool.Acquire();
            if (unpacker != null)
            {
                // A pooled unpacker is reopened on the given buffer before it is handed out.
                unpacker.Open(buffer);
                return unpacker;
            }

            // A new unpacker is constructed directly over the buffer.
            return new T2UnPacker(buffer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReturnT2Packer(T2Packer packer)
        {
            // Null is ignored, so callers can return unconditionally.
            if (packer != null)
            {
                _packerPool.Release(packer);   
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReturnT2UnPacker(IT2UnPacker unpacker)
        {
            if (unpacker != null)
            {
                // The cast requires a T2UnPacker; any other IT2UnPacker implementation throws
                // InvalidCastException.
                _unpackerPool.Release((T2UnPacker)unpacker);
            }
        }
        #endregion
    }
}
