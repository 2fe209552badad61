/*
 * Holds one piece of a file in transfer: the file's name, total size and MD5, plus the piece's
 * byte offset in the file, its length, data and MD5. It is a plain property bag with no checks, so
 * keeping PieceSize in line with the PieceData length is left to callers.
 */
using System.Security.Cryptography;


namespace TORREBEX.Communication
{
    internal class FilePiece
    {
        private string fileName = string.Empty;
        private long fileSize = 0;
        private int pieceSize = 0;
        private byte[] pieceData = null;
        private string pieceMD5 = string.Empty;
        private long fileOffset = 0;
        private string fileMD5 = string.Empty;

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public long FileSize
        {
            get { return fileSize; }
            set { fileSize = value; }
        }

        public int PieceSize
        {
            get { return pieceSize; }
            set { pieceSize = value; }
        }

        public byte[] PieceData
        {
            get { return pieceData; }
            set { pieceData = value; }
        }

        public string PieceMD5
        {
            get { return pieceMD5; }
            set { pieceMD5 = value; }
        }

        public long FileOffset
        {
            get { return fileOffset; }
            set { fileOffset = value; }
        }

        public string FileMD5
        {
            get { return fileMD5; }
            set { fileMD5 = value; }
        }
    }
}
