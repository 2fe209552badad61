namespace TORREBEX.Communication;

/// <summary>
/// Header tags of a service-bus message; each value is the matching TAG_ id in T2TagDef.
/// </summary>
internal enum T2ESBTag
{
	Packet_Type = T2TagDef.TAG_PACKET_TYPE,
	Function_ID = T2TagDef.TAG_FUNCTION_ID,
	Return_Code = T2TagDef.TAG_RETURN_CODE,
	Block_Message = T2TagDef.TAG_MESSAGE_BODY,
	Packet_ID = T2TagDef.TAG_PACKET_ID,
	Error_No = T2TagDef.TAG_ERROR_NO,
	Error_Info = T2TagDef.TAG_ERROR_INFO,
	Language = T2TagDef.TAG_LANGUAGE_ID,
	Serial_Number = T2TagDef.TAG_SERIAL_NO
}

/// <summary>
/// Routing and delivery tags of a service-bus message. Company_No has no id in T2TagDef, so it takes
/// 304, which no other tag uses.
/// </summary>
internal enum HundsunProcotolTag
{
	Sub_System_No = T2TagDef.TAG_SUB_SYSTEM_NO,
	Branch_No = T2TagDef.TAG_BRANCH_NO,
	Data_Route = T2TagDef.TAG_ROUTE_INFO,
	Sender_ID = T2TagDef.TAG_SENDERID,
	Priority = T2TagDef.TAG_PRIORITY,
	TTL = T2TagDef.TAG_TTL,
	Living_Time = T2TagDef.TAG_LIVE_TIME,
	System_No = T2TagDef.TAG_SYSTEM_NO,
	Company_No = 304
}
