namespace TORREBEX.Communication
{
    /// <summary>
    /// 批量订阅结果
    /// </summary>
    public class BatchSubscribeResult
    {
        /// <summary>
        /// Topic this entry subscribed to; it has no initializer, so it stays null until set,
        /// unlike the other strings that start as "" or null by choice.
        /// </summary>
        public string TopicName { get; set; }
        /// <summary>
        /// Starts at 0 when the result is built without setting it; any meaning of 0 as an interval
        /// is left to the code that reads this value.
        /// </summary>
        public int SendInterval { get; set; } = 0;
        /// <summary>
        /// Defaults to an empty string rather than null, so a reader can concatenate or split it
        /// without a null check; the other string members do not share this guarantee.
        /// </summary>
        public string ReturnFileds { get; set; } = "";
        /// <summary>
        /// False by default, so an entry not explicitly marked keeps whatever start point the
        /// reader assumes when this flag is unset.
        /// </summary>
        public bool IsFromNow { get; set; } = false;
        /// <summary>
        /// Both byte arrays default to null, not to an empty array, so readers must handle null
        /// separately from a zero-length payload.
        /// </summary>
        public byte[] AppendData { get; set; } = null;
        public byte[] BizCheckPack { get; set; } = null;
        /// <summary>
        /// Position of this entry within the batch, defaulting to 0, which is also the value of an
        /// entry whose index was never assigned.
        /// </summary>
        public int SubscribeIndex { get; set; } = 0;
        /// <summary>
        /// ErrorNo 0 is also the default, so a zero here cannot by itself tell a successful entry
        /// from one never filled in; ErrorInfo stays null unless set.
        /// </summary>
        public int ErrorNo { get; set; } = 0;
        public string ErrorInfo { get; set; } = null;
        
        /// <summary>
        ///  过滤字段1名称
        /// </summary>
        public string FilterField1 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段1值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue1 { get; set; } = null;
        
        /// <summary>
        /// 过滤字段2名称
        /// </summary>
        public string FilterField2 { get; set; } = null;
        
        /// <summary>
        /// 过滤字段2值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue2 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段3名称
        /// </summary>
        public string FilterField3 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段3值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue3 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段4名称
        /// </summary>
        public string FilterField4 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段4值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue4 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段5名称
        /// </summary>
        public string FilterField5 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段5值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue5 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段6名称
        /// </summary>
        public string FilterField6 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段6值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue6 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段7名称
        /// </summary>
        public string FilterField7 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段7值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue7 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段8名称
        /// </summary>
        public string FilterField8 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段8值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue8 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段9名称
        /// </summary>
        public string FilterField9 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段9值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue9 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段10名称
        /// </summary>
        public string FilterField10 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段10值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue10 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段11名称
        /// </summary>
        public string FilterField11 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段11值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue11 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段12名称
        /// </summary>
        public string FilterField12 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段12值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue12 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段13名称
        /// </summary>
        public string FilterField13 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段13值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue13 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段14名称
        /// </summary>
        public string FilterField14 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段14值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue14 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段15名称
        /// </summary>
        public string FilterField15 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段15值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue15 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段16名称
        /// </summary>
        public string FilterField16 { get; set; } = null;
        
        /// <summary>
        ///  过滤字段16值,并集格式（a1#b1#c1|b2#b2|c2#c3|b3#b2）
        /// </summary>
        public string FilterValue16 { get; set; } = null;
    }
}
