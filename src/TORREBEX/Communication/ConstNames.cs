/*
 * String constants naming the datasets and fields used to address packed request and response data
 * for file transfer. They cover the request, response and file datasets, file size, offset and
 * MD5, and per-block size, content and MD5. Request and response names for the same item share the
 * same text; both file-size constants are "file_size", for example.
 */
namespace TORREBEX.Communication
{
    internal class ConstNames
    {
        public const string DATASET_SHCH_REQ_PACK = "$_req_pack";
        public const string DATASET_SHCH_RESP_PACK = "$_resp_pack";
        public const string DATASET_SHCH_FILESVR = "$_file_pack";
        public const string REQFIELD_REQ_CHIX = "$_req_chix";
        public const string REQFIELD_FILE_SIZE = "file_size";
        public const string REQFIELD_BLOCK_SIZE = "block_size";
        public const string REQFIELD_BLOCK_CONTENT = "block_content";
        public const string REQFIELD_BLOCK_MD5 = "block_md5";
        public const string REQFIELD_FILE_OFFSET = "file_offset";
        public const string REQFIELD_FILE_MD5 = "file_md5";
        public const string RESPFIELD_RESP_CHIX = "$_resp_chix";
        public const string RESPFIELD_RESP_CHIX_LEN = "$_resp_chix_length";
        public const string RESPFIELD_FILE_SIZE = "file_size";
        public const string RESPFIELD_BLOCK_SIZE = "block_size";
        public const string RESPFIELD_BLOCK_CONTENT = "block_content";
        public const string RESPFIELD_BLOCK_MD5 = "block_md5";
        public const string RESPFIELD_FILE_OFFSET = "file_offset";
        public const string REQHDR_NAME = "reqHdr";
    }
}
