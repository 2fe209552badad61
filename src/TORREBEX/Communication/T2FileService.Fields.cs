/*
 * Fixes the log title prefix and the dataset and field names that file pieces are exchanged under.
 * Each name in Fields is bound to a ConstNames constant, so the wire text is kept in one place and
 * only referenced here.
 */
namespace TORREBEX.Communication
{
    public partial class T2FileService
    {
        private const string T2FileServiceLogTitle = "T2FileService";

        /// <summary>
        /// This evaluates to "T2FileService." (the title plus a dot). Each instance holds its own
        /// copy of the field.
        /// </summary>
        private readonly string logTitlePrefix = T2FileServiceLogTitle + ".";

        /// <summary>
        /// Dataset and field names of the file pieces, as the server speaks them.
        /// </summary>
        private static class Fields
        {
            /// <summary>
            /// All of these are const copies of consts, so they are compile-time constants and can
            /// be used in switch labels and attribute arguments.
            /// </summary>
            internal const string ES_REQ = ConstNames.DATASET_SHCH_REQ_PACK;
            internal const string DATASET_FILE = ConstNames.DATASET_SHCH_FILESVR;
            internal const string FILESIZE = ConstNames.REQFIELD_FILE_SIZE;
            internal const string FILEMD5 = ConstNames.REQFIELD_FILE_MD5;
            internal const string DONELENGTH = ConstNames.REQFIELD_FILE_OFFSET;
            internal const string PIECELEN = ConstNames.REQFIELD_BLOCK_SIZE;
            internal const string PIECEDATA = ConstNames.REQFIELD_BLOCK_CONTENT;
        }
    }
}
