using System.Collections.Concurrent;
using TORREBEX.Log;

namespace TORREBEX.Communication
{
    /// <summary>
    /// 批量订阅的请求参数
    /// </summary>
    public class BatchSubscribeParam
    {
        /// <summary>
        /// 订阅名
        /// </summary>
        public string TopicName { set; get; }

        /// <summary>
        /// 订阅发送间隔
        /// </summary>
        public int SendInterval { set; get; }

        /// <summary>
        /// 返回字段
        /// </summary>
        public string ReturnFileds { set; get; }

        /// <summary>
        /// 是否从现在开始
        /// </summary>
        public bool IsFromNow { set; get; }

        /// <summary>
        /// 附加数据
        /// </summary>
        public byte[] AppendData { set; get; }

        /// <summary>
        /// 校验包
        /// </summary>
        public byte[] BizCheckPack { set; get; }

        /// <summary>
        /// 过滤字段1
        /// </summary>
        public string FilterField1 { set; get; }

        /// <summary>
        /// 过滤字段1获取值
        /// </summary>
        public string FilterValue1 { set; get; }

        /// <summary>
        /// 过滤字段2
        /// </summary>
        public string FilterField2 { set; get; }

        /// <summary>
        /// 过滤字段2获取值
        /// </summary>
        public string FilterValue2 { set; get; }

        /// <summary>
        /// 过滤字段3
        /// </summary>
        public string FilterField3 { set; get; }

        /// <summary>
        /// 过滤字段3获取值
        /// </summary>
        public string FilterValue3 { set; get; }

        /// <summary>
        /// 过滤字段4
        /// </summary>
        public string FilterField4 { set; get; }

        /// <summary>
        /// 过滤字段4获取值
        /// </summary>
        public string FilterValue4 { set; get; }

        /// <summary>
        /// 过滤字段5
        /// </summary>
        public string FilterField5 { set; get; }

        /// <summary>
        /// 过滤字段5获取值
        /// </summary>
        public string FilterValue5 { set; get; }

        /// <summary>
        /// 过滤字段6
        /// </summary>
        public string FilterField6 { set; get; }

        /// <summary>
        /// 过滤字段6获取值
        /// </summary>
        public string FilterValue6 { set; get; }

        /// <summary>
        /// 过滤字段7
        /// </summary>
        public string FilterField7 { set; get; }

        /// <summary>
        /// 过滤字段7获取值
        /// </summary>
        public string FilterValue7 { set; get; }

        /// <summary>
        /// 过滤字段8
        /// </summary>
        public string FilterField8 { set; get; }

        /// <summary>
        /// 过滤字段8获取值
        /// </summary>
        public string FilterValue8 { set; get; }

        /// <summary>
        /// 过滤字段9
        /// </summary>
        public string FilterField9 { set; get; }

        /// <summary>
        /// 过滤字段9获取值
        /// </summary>
        public string FilterValue9 { set; get; }

        /// <summary>
        /// 过滤字段10
        /// </summary>
        public string FilterField10 { set; get; }

        /// <summary>
        /// 过滤字段10获取值
        /// </summary>
        public string FilterValue10 { set; get; }

        /// <summary>
        /// 过滤字段11
        /// </summary>
        public string FilterField11 { set; get; }

        /// <summary>
        /// 过滤字段11获取值
        /// </summary>
        public string FilterValue11 { set; get; }

        /// <summary>
        /// 过滤字段12
        /// </summary>
        public string FilterField12 { set; get; }

        /// <summary>
        /// 过滤字段12获取值
        /// </summary>
        public string FilterValue12 { set; get; }

        /// <summary>
        /// 过滤字段13
        /// </summary>
        public string FilterField13 { set; get; }

        /// <summary>
        /// 过滤字段13获取值
        /// </summary>
        public string FilterValue13 { set; get; }

        /// <summary>
        /// 过滤字段14
        /// </summary>
        public string FilterField14 { set; get; }

        /// <summary>
        /// 过滤字段14获取值
        /// </summary>
        public string FilterValue14 { set; get; }

        /// <summary>
        /// 过滤字段15
        /// </summary>
        public string FilterField15 { set; get; }

        /// <summary>
        /// 过滤字段15获取值
        /// </summary>
        public string FilterValue15 { set; get; }

        /// <summary>
        /// 过滤字段16
        /// </summary>
        public string FilterField16 { set; get; }

        /// <summary>
        /// 过滤字段16获取值
        /// </summary>
        public string FilterValue16 { set; get; }
    }
}
