/*
 * Compile-time settings shared across the communication code. Most tunables come as DEFAULT, MIN
 * and MAX triples, and every default given lies inside its own MIN to MAX range. The thread pool
 * size has bounds but no default. Other constants are fixed function numbers, base numbers for
 * exception codes and default field widths.
 */
using System.Runtime.CompilerServices;

namespace TORREBEX.Communication
{
    public class Constants
    {
        /// <summary>
        /// Path text for the current directory, visible only inside this assembly.
        /// </summary>
        internal const string DOT_DIR = ".";

        public const uint DEFAULT_AUTO_RECONNECT_INTERVAL = 3000u;
        public const uint MIN_AUTO_RECONNECT_INTERVAL = 2000u;
        public const uint MAX_AUTO_RECONNECT_INTERVAL = 60000u;
        public const uint DEFAULT_AUTO_RECONNECT_TIMEOUT = 5000u;
        public const uint MIN_AUTO_RECONNECT_TIMEOUT = 1000u;
        public const uint MAX_AUTO_RECONNECT_TIMEOUT = 60000u;
        public const uint DEFAULT_SYNSEND_TIMEOUT = 10000u;
        public const uint MIN_SYNSEND_TIMEOUT = 1000u;
        public const uint MAX_SYNSEND_TIMEOUT = 120000u;
        public const int MIN_THREADPOOLSIZE = 1;
        public const int MAX_THREADPOOLSIZE = 1000;
        public const int DEFAULT_ASYTHREADCOUNT = 2;
        public const int MIN_ASYTHREADCOUNT = 1;
        public const int MAX_ASYTHREADCOUNT = 500;
        public const int DEFAULT_MCASYTHREADCOUNT = 5;
        /// <summary>
        /// Zero is an allowed minimum here, unlike the other thread counts, which start at 1.
        /// </summary>
        public const int MIN_MCASYTHREADCOUNT = 0;
        public const int MAX_MCASYTHREADCOUNT = 20;
        /// <summary>
        /// 32768 is 32 KiB, within bounds of 1 KiB and 1 MiB.
        /// </summary>
        public const uint DEFAULT_PIECE_SIZE = 32768u;
        public const uint MIN_PIECE_SIZE = 1024u;
        public const uint MAX_PIECE_SIZE = 1048576u;
        /// <summary>
        /// Four consecutive function numbers, 620000 to 620003, covering heartbeat, subscribe,
        /// cancel-subscribe and publish.
        /// </summary>
        public const int MC_HEART_FUNCID = 620000;
        public const int MC_SUB_FUNCID = 620001;
        public const int MC_CANCEL_SUB_FUNCID = 620002;
        public const int MC_PUB_FUNCID = 620003;
        public const int DEFAULT_CREATESUBER_TIMEOUT = 30000;
        public const int MAX_CREATESUBER_TIMEOUT = 180000;
        public const int MIN_CREATESUBER_TIMEOUT = 5000;
        public const int DEFAULT_UPLOADRETRYTIME = 3;
        public const int MIN_UPLOADRETRYTIME = 1;
        public const int MAX_UPLOADRETRYTIME = 6;
        public const int DEFAULT_DOWNLOADRETRYTIME = 3;
        public const int MIN_DOWNLOADRETRYTIME = 1;
        public const int MAX_DOWNLOADRETRYTIME = 6;
        public const int DEFAULT_UPLOADPIECESIZE = 32768;
        public const int MIN_UPLOADPIECESIZE = 8192;
        public const int MAX_UPLOADPIECESIZE = 524288;
        public const int DEFAULT_UPLOADTIMEOUT = 10000;
        public const int MIN_UPLOADTIMEOUT = 3000;
        public const int MAX_UPLOADTIMEOUT = 600000;
        public const int DEFAULT_DOWNLOADTIMEOUT = 10000;
        public const int MIN_DOWNLOADTIMEOUT = 3000;
        public const int MAX_DOWNLOADTIMEOUTT = 600000;
        public const byte DEFAULT_FILESERVICE_PRIORITY = 4;
        public const byte MAX_FILESERVICE_PRIORITY = 13;
        /// <summary>
        /// The minimum equals the default of 4, so only values above the default widen the range.
        /// </summary>
        public const byte MIN_FILESERVICE_PRIORITY = 4;
        /// <summary>
        /// Base numbers are spaced 100 apart, except PUBLISHER, which sits 50 above SUBSCRIBER and
        /// leaves that block half the room.
        /// </summary>
        public const int EXP_BEGINNO_T2_COMMUNICATION = 10000;
        public const int EXP_BEGINNO_T2_ESBMSG = 10100;
        public const int EXP_BEGINNO_T2_PACKER = 10200;
        public const int EXP_BEGINNO_T2_UNPACKER = 10300;
        public const int EXP_BEGINNO_CHIX_COMMUNICATION = 10400;
        public const int EXP_BEGINNO_CHIX_SERIALIZE = 10500;
        public const int EXP_BEGINNO_CHIX_FS_DOWNLOAD = 10600;
        public const int EXP_BEGINNO_CHIX_FS_UPLOAD = 10700;
        public const int EXP_BEGINNO_MC2_ADAPTER = 10800;
        public const int EXP_BEGINNO_MC2_SUBSCRIBER = 10900;
        public const int EXP_BEGINNO_MC2_PUBLISHER = 10950;
        public const int EXP_BEGINNO_UPDATE = 11000;
        public const int DEFAULT_FIELDWIDTH = 255;
        public const int DEFAULT_FIELDSCALE = 4;
        public const int DEFAULT_FIELDWIDTH_INT = 10;
        /// <summary>
        /// 51200 is 50 × 1024.
        /// </summary>
        public const int DEFAULT_FIELDWIDTH_STRING = 51200;
        public const int DEFAULT_FIELDWIDTH_DOUBLE = 16;
        public const int DEFAULT_FIELDSCALE_DOUBLE = 4;
        public const int DEFAULT_FIELDWIDTH_CHAR = 1;
        /// <summary>
        /// 16,000,000 is a decimal count, a little less than 16 MiB.
        /// </summary>
        public const int DEFAULT_FIELDWIDTH_RAW = 16000000;
    }
}
