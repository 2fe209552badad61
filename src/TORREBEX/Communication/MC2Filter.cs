/*
 * Wraps an SDK CT2FilterInterface as a set of named filter fields and values to attach to a
 * published message. MC2Publisher reads the internal filterInterface field directly when
 * publishing with a filter, so this class is the IMC2Filter implementation that path works with.
 * The wrapper owns the native object and releases it in Dispose.
 */
using System;
using System.Security.Permissions;

using hundsun.t2sdk;
using hundsun.mcapi;
using System.Runtime.CompilerServices;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 过滤器。
    /// </summary>
    public class MC2Filter : IMC2Filter, IDisposable
    {
        /// <summary>
        /// Internal so that MC2Publisher.Publish can pass the native filter to PubMsgEx; it is null
        /// after Dispose.
        /// </summary>
        internal CT2FilterInterface filterInterface = null;

        /// <summary>
        /// 创建MC2Filter实例。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MC2Filter()
        {
            // Each instance gets its own native filter, which it owns until Dispose.
            this.filterInterface  = new CT2FilterInterface();
        }

        /// <summary>
        /// 释放MC2Filter实例。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Clearing the field makes a repeated Dispose do nothing. Members other than Dispose
            // need the field still set.
            if (this.filterInterface != null)
            {
                this.filterInterface.Dispose();
                this.filterInterface = null;
            }
        }
        /// <summary>
        /// 获取过滤字段个数。
        /// </summary>
        public int Count
        {
            // Index and name lookups in this class are forwarded unchanged to the native filter.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.filterInterface.GetCount(); }
        }
        /// <summary>
        /// 获取过滤字段名。
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFilterName(int index) { return this.filterInterface.GetFilterNameByIndex(index); }
        /// <summary>
        /// 获取过滤值。
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFilterValue(int index) { return this.filterInterface.GetFilterValueByIndex(index); }
        /// <summary>
        /// 获取过滤值。
        /// </summary>
        /// <param name="filterName"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFilterValue(string filterName) { return this.filterInterface.GetFilterValue(filterName); }
        /// <summary>
        /// 设置过滤。
        /// </summary>
        /// <param name="filterName"></param>
        /// <param name="filterValue"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetFilter(string filterName,string filterValue) { this.filterInterface.SetFilter(filterName, filterValue); }
    }
}
