/*
 * Error codes for file transfer, split into two numeric ranges by explicit starting values.
 */
namespace TORREBEX.Communication;

public enum FileServiceErrorNo
{
	/// <summary>
	/// Upload failures count up from 10700, so UploadCanceled is 10706.
	/// </summary>
	FileNotExistsError = 10700,
	OpenFileError,
	ReadFilePieceError,
	ComputeMD5Error,
	BuildUpLoadReqFail,
	UpLoadPieceFail,
	UploadCanceled,
	/// <summary>
	/// Download failures restart at 10600 and run to DownloadCanceled at 10616, so the two ranges
	/// do not overlap.
	/// </summary>
	SaveAsFileNameError = 10600,
	RespBodyEmpty,
	RespResolveFail,
	ReceivedDataLenError,
	RecvedEmptyPiece,
	SaveFileDataError,
	FileMD5UnmatchedError,
	BuildDownloadReqFail,
	DownloadPieceFail,
	SetCurrentDatasetError,
	GetPieceDataFail,
	GetPieceSizeFail,
	PieceDataAsWrongSize,
	GetPieceMD5Fail,
	PieceMD5Error,
	GetFileSizeFail,
	DownloadCanceled
}
