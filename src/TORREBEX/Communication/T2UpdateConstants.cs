/*
 * Names the dataset columns shared by UpdateFile when packing a request and by GetUpdateFileList
 * when reading the server's lists; both address each field by these names.
 */
namespace TORREBEX.Communication
{
    public class T2UpdateConstants
    {
        public const string FieldNameFilelist = "file_list";
        public const string FieldNameFileId = "file_id";
        public const string FieldNameFileSize = "file_size";
        public const string FieldNameFileTime = "time";
        public const string FieldNameFileName = "file_name";
        public const string FieldNameSubPath = "file_path";
        public const string FieldNameFilePath = "local_path";
        public const string FieldNameFileMD5 = "md5_code";
    }
}
