// The library's hidden resource strings. The resource file is missing, so each member returns
// its own name; no text is written for them.
namespace TORREBEX.Communication.Properties
{
    /// <summary>
    /// Every member returns exactly its own name as text, so any message built from one of them
    /// shows that name. A string passed to string.Format with arguments comes back unchanged,
    /// because none of these texts contains a placeholder.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Only this first block consists of read-only properties, read without parentheses. All
        /// members from A2TZGVTbq4 onward are parameterless methods and must be called with ().
        /// </summary>
        internal static string FileOutParamsEmpty { get { return "FileOutParamsEmpty"; } }
        /// <summary>
        /// The OtswFormat members are listed in ordinal string order, so OtswFormat10 to
        /// OtswFormat19 come before OtswFormat2. Their numbers run from 1 to 22, and 12, 13 and 17
        /// have no member.
        /// </summary>
        internal static string OtswFormat1 { get { return "OtswFormat1"; } }
        internal static string OtswFormat10 { get { return "OtswFormat10"; } }
        internal static string OtswFormat11 { get { return "OtswFormat11"; } }
        internal static string OtswFormat14 { get { return "OtswFormat14"; } }
        internal static string OtswFormat15 { get { return "OtswFormat15"; } }
        internal static string OtswFormat16 { get { return "OtswFormat16"; } }
        internal static string OtswFormat18 { get { return "OtswFormat18"; } }
        internal static string OtswFormat19 { get { return "OtswFormat19"; } }
        internal static string OtswFormat2 { get { return "OtswFormat2"; } }
        internal static string OtswFormat20 { get { return "OtswFormat20"; } }
        internal static string OtswFormat21 { get { return "OtswFormat21"; } }
        internal static string OtswFormat22 { get { return "OtswFormat22"; } }
        internal static string OtswFormat3 { get { return "OtswFormat3"; } }
        internal static string OtswFormat4 { get { return "OtswFormat4"; } }
        internal static string OtswFormat5 { get { return "OtswFormat5"; } }
        internal static string OtswFormat6 { get { return "OtswFormat6"; } }
        internal static string OtswFormat7 { get { return "OtswFormat7"; } }
        internal static string OtswFormat8 { get { return "OtswFormat8"; } }
        internal static string OtswFormat9 { get { return "OtswFormat9"; } }
        internal static string PreDownLoadDeleteFileException { get { return "PreDownLoadDeleteFileException"; } }
        /// <summary>
        /// The methods are also in ordinal order, with all upper-case initials first and the
        /// lower-case ones from a9TZSkkKcJ1YXZE4p4 on. Gr911K3ZvQ and Rr911K3ZvQ differ only in
        /// their first letter, and each returns its own distinct name.
        /// </summary>
        internal static string A2TZGVTbq4() { return "A2TZGVTbq4"; }
        internal static string ARE9Zkq0ew() { return "ARE9Zkq0ew"; }
        internal static string AsVMA51QLV() { return "AsVMA51QLV"; }
        internal static string CAQ4lduaVN() { return "CAQ4lduaVN"; }
        internal static string E4BcbN9Bg1() { return "E4BcbN9Bg1"; }
        internal static string Gr911K3ZvQ() { return "Gr911K3ZvQ"; }
        internal static string HgutvGujHc() { return "HgutvGujHc"; }
        internal static string IAWhdiL8SmOarsRQoZ() { return "IAWhdiL8SmOarsRQoZ"; }
        internal static string IAoazxuuQxOKmN6sJo() { return "IAoazxuuQxOKmN6sJo"; }
        internal static string IEb46CEsHYvb3IIZY7v() { return "IEb46CEsHYvb3IIZY7v"; }
        internal static string IFHa4ISfTo() { return "IFHa4ISfTo"; }
        internal static string IGr0sHGlCIxV() { return "IGr0sHGlCIxV"; }
        internal static string IHMZ1GvMg15() { return "IHMZ1GvMg15"; }
        internal static string IHcT2xYBch() { return "IHcT2xYBch"; }
        internal static string IIfE4djZmrPzePoPJq() { return "IIfE4djZmrPzePoPJq"; }
        internal static string IN8X8AyKPU9() { return "IN8X8AyKPU9"; }
        internal static string IOEXJcWIDrV1WEiYh() { return "IOEXJcWIDrV1WEiYh"; }
        internal static string IRdbH4CRh6Y() { return "IRdbH4CRh6Y"; }
        internal static string IVYY2Aw1XSs() { return "IVYY2Aw1XSs"; }
        internal static string IX1lOUk5uj9OLbl06xv() { return "IX1lOUk5uj9OLbl06xv"; }
        internal static string IcBh4gJP215() { return "IcBh4gJP215"; }
        internal static string IhNZ2nEiF8b() { return "IhNZ2nEiF8b"; }
        internal static string IiGars850xHYzNHd2X() { return "IiGars850xHYzNHd2X"; }
        internal static string IrdZYwY4r4z() { return "IrdZYwY4r4z"; }
        internal static string JfwCziZHMO() { return "JfwCziZHMO"; }
        internal static string LD7392JQpF() { return "LD7392JQpF"; }
        /// <summary>
        /// The two-digit numbers keep ordinal and numeric order the same. The run skips 01, 04, 05,
        /// 21 and 24 to 27, so no member exists for those numbers.
        /// </summary>
        internal static string LocalizedString02() { return "LocalizedString02"; }
        internal static string LocalizedString03() { return "LocalizedString03"; }
        internal static string LocalizedString06() { return "LocalizedString06"; }
        internal static string LocalizedString07() { return "LocalizedString07"; }
        internal static string LocalizedString08() { return "LocalizedString08"; }
        internal static string LocalizedString09() { return "LocalizedString09"; }
        internal static string LocalizedString10() { return "LocalizedString10"; }
        internal static string LocalizedString11() { return "LocalizedString11"; }
        internal static string LocalizedString12() { return "LocalizedString12"; }
        internal static string LocalizedString13() { return "LocalizedString13"; }
        internal static string LocalizedString14() { return "LocalizedString14"; }
        internal static string LocalizedString15() { return "LocalizedString15"; }
        internal static string LocalizedString16() { return "LocalizedString16"; }
        internal static string LocalizedString17() { return "LocalizedString17"; }
        internal static string LocalizedString18() { return "LocalizedString18"; }
        internal static string LocalizedString19() { return "LocalizedString19"; }
        internal static string LocalizedString20() { return "LocalizedString20"; }
        internal static string LocalizedString22() { return "LocalizedString22"; }
        internal static string LocalizedString23() { return "LocalizedString23"; }
        internal static string LocalizedString28() { return "LocalizedString28"; }
        internal static string LocalizedString29() { return "LocalizedString29"; }
        internal static string LocalizedString30() { return "LocalizedString30"; }
        internal static string LocalizedString31() { return "LocalizedString31"; }
        internal static string LocalizedString32() { return "LocalizedString32"; }
        internal static string LocalizedString33() { return "LocalizedString33"; }
        internal static string LocalizedString34() { return "LocalizedString34"; }
        internal static string LocalizedString35() { return "LocalizedString35"; }
        internal static string LocalizedString36() { return "LocalizedString36"; }
        internal static string LocalizedString37() { return "LocalizedString37"; }
        internal static string LocalizedString38() { return "LocalizedString38"; }
        internal static string LocalizedString39() { return "LocalizedString39"; }
        internal static string LocalizedString40() { return "LocalizedString40"; }
        internal static string LocalizedString41() { return "LocalizedString41"; }
        internal static string LocalizedString42() { return "LocalizedString42"; }
        internal static string LocalizedString43() { return "LocalizedString43"; }
        internal static string LocalizedString44() { return "LocalizedString44"; }
        internal static string LocalizedString45() { return "LocalizedString45"; }
        internal static string LocalizedString46() { return "LocalizedString46"; }
        internal static string LocalizedString47() { return "LocalizedString47"; }
        internal static string LocalizedString48() { return "LocalizedString48"; }
        internal static string LocalizedString49() { return "LocalizedString49"; }
        internal static string LocalizedString50() { return "LocalizedString50"; }
        internal static string LocalizedString51() { return "LocalizedString51"; }
        internal static string LocalizedString52() { return "LocalizedString52"; }
        internal static string LocalizedString53() { return "LocalizedString53"; }
        internal static string LocalizedString54() { return "LocalizedString54"; }
        internal static string LocalizedString55() { return "LocalizedString55"; }
        internal static string LocalizedString56() { return "LocalizedString56"; }
        internal static string LocalizedString57() { return "LocalizedString57"; }
        internal static string LocalizedString58() { return "LocalizedString58"; }
        internal static string LocalizedString59() { return "LocalizedString59"; }
        internal static string LocalizedString60() { return "LocalizedString60"; }
        internal static string LocalizedString61() { return "LocalizedString61"; }
        internal static string LocalizedString62() { return "LocalizedString62"; }
        internal static string LocalizedString63() { return "LocalizedString63"; }
        internal static string LocalizedString64() { return "LocalizedString64"; }
        internal static string LocalizedString65() { return "LocalizedString65"; }
        internal static string LocalizedString66() { return "LocalizedString66"; }
        internal static string LocalizedString67() { return "LocalizedString67"; }
        internal static string LocalizedString68() { return "LocalizedString68"; }
        internal static string LocalizedString69() { return "LocalizedString69"; }
        internal static string LocalizedString70() { return "LocalizedString70"; }
        internal static string LocalizedString71() { return "LocalizedString71"; }
        internal static string LocalizedString72() { return "LocalizedString72"; }
        internal static string LocalizedString73() { return "LocalizedString73"; }
        internal static string LocalizedString74() { return "LocalizedString74"; }
        internal static string LocalizedString75() { return "LocalizedString75"; }
        internal static string LocalizedString76() { return "LocalizedString76"; }
        internal static string LocalizedString77() { return "LocalizedString77"; }
        internal static string LocalizedString78() { return "LocalizedString78"; }
        internal static string LocalizedString79() { return "LocalizedString79"; }
        internal static string LocalizedString80() { return "LocalizedString80"; }
        internal static string LocalizedString81() { return "LocalizedString81"; }
        internal static string LocalizedString82() { return "LocalizedString82"; }
        internal static string LocalizedString83() { return "LocalizedString83"; }
        internal static string LocalizedString84() { return "LocalizedString84"; }
        internal static string LocalizedString85() { return "LocalizedString85"; }
        internal static string LocalizedString86() { return "LocalizedString86"; }
        /// <summary>
        /// These two names read like sentences, but they return only their names like every other
        /// member here. Any exception text built from them therefore shows the name itself.
        /// </summary>
        internal static string NoEndCommitField() { return "NoEndCommitField"; }
        internal static string NotEquFieldCountAndDefinition() { return "NotEquFieldCountAndDefinition"; }
        internal static string P9oQIHQIi0() { return "P9oQIHQIi0"; }
        internal static string Pccx6ctDkp() { return "Pccx6ctDkp"; }
        internal static string Rr911K3ZvQ() { return "Rr911K3ZvQ"; }
        internal static string Smu9vg9vXu() { return "Smu9vg9vXu"; }
        internal static string THfB2wuGTjiC6nbEJ9() { return "THfB2wuGTjiC6nbEJ9"; }
        internal static string TeVza1FqLJH3bs_aHp() { return "TeVza1FqLJH3bs_aHp"; }
        internal static string TestzX0XGG6Fz97GEuPdsz() { return "TestzX0XGG6Fz97GEuPdsz"; }
        internal static string UESZbNL4r4() { return "UESZbNL4r4"; }
        internal static string UKPg6YgIdu() { return "UKPg6YgIdu"; }
        internal static string UXFR7PGNCZ() { return "UXFR7PGNCZ"; }
        internal static string Ug0SCHU7Vc() { return "Ug0SCHU7Vc"; }
        internal static string WQPUiCHymZ() { return "WQPUiCHymZ"; }
        internal static string WtCY69psiS() { return "WtCY69psiS"; }
        internal static string XSxGSCk4nK() { return "XSxGSCk4nK"; }
        internal static string Xa9WiqM4fA() { return "Xa9WiqM4fA"; }
        internal static string XwEdwpbNSC() { return "XwEdwpbNSC"; }
        internal static string XxCE1Ysytr() { return "XxCE1Ysytr"; }
        internal static string Yhq71s81Lm() { return "Yhq71s81Lm"; }
        internal static string ZhR7z5xxfC() { return "ZhR7z5xxfC"; }
        internal static string a9TZSkkKcJ1YXZE4p4() { return "a9TZSkkKcJ1YXZE4p4"; }
        internal static string bCPNA0ThFq() { return "bCPNA0ThFq"; }
        internal static string gmc5y76XLd() { return "gmc5y76XLd"; }
        internal static string i0wy9wdcuu() { return "i0wy9wdcuu"; }
        internal static string jGLsVELt9Q() { return "jGLsVELt9Q"; }
        internal static string m2cj1YB1ep() { return "m2cj1YB1ep"; }
        internal static string mXdmOt3KsU() { return "mXdmOt3KsU"; }
        internal static string oBpKaddjj7dcjOsjJC() { return "oBpKaddjj7dcjOsjJC"; }
        internal static string oTB8SwLMya() { return "oTB8SwLMya"; }
        internal static string pCHf7HfVPy() { return "pCHf7HfVPy"; }
        internal static string pptk20mlfi() { return "pptk20mlfi"; }
        internal static string rFLU8ftkpH() { return "rFLU8ftkpH"; }
        internal static string rWdRKEf9kQ() { return "rWdRKEf9kQ"; }
        internal static string tMdVGRyg4tsX() { return "tMdVGRyg4tsX"; }
        internal static string ti6tiLlP7j() { return "ti6tiLlP7j"; }
        internal static string uPhXZznUWj() { return "uPhXZznUWj"; }
        internal static string wqx1loLqbT() { return "wqx1loLqbT"; }
        internal static string z4GBVv0f0t() { return "z4GBVv0f0t"; }
    }
}
