/*
 * Small static helpers with no shared state apart from the Sep field. Two regex checks find
 * forbidden characters in names and paths. A microsecond timestamp comes from the Windows
 * high-resolution counter. Two stack-trace lookups report the caller's source position. A pair of
 * inverse methods converts between DateTime and seconds counted from 1970 with a fixed 8-hour
 * shift.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TORREBEX.Communication
{
    public class CommonFunction
    {
        /// <summary>
        /// The platform's directory separator as a one-character string, ready for concatenating
        /// path parts.
        /// </summary>
        internal static readonly string Sep = System.IO.Path.DirectorySeparatorChar.ToString();

        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
        private static extern bool QueryPerformanceFrequency(ref long frequency);
        [DllImport("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
        private static extern bool QueryPerformanceCounter(ref long counter);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsValidFileName(string fileName)
        {
            Regex regex = new Regex("[\\\\/:*?\"<>|]");
            // Returns true when the name contains at least one of backslash, slash, colon,
            // asterisk, question mark, double quote, less-than, greater-than or pipe, and false
            // otherwise.
            return regex.IsMatch(fileName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsValidFilePath(string filePath)
        {
            // Same test as for names except that slashes are not matched, so "a/b\\c" gives false
            // while "a:b" gives true.
            Regex regex = new Regex(":|\\*|\\?|\"|<|>|\\|");
            return regex.IsMatch(filePath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ulong GetTime()
        {
            long frequency = 0L;
            // When the frequency query fails, GetTime returns 0 instead of a timestamp.
            bool supported = CommonFunction.QueryPerformanceFrequency(ref frequency);
            ulong result;
            if (supported)
            {
                long counter = 0L;
                CommonFunction.QueryPerformanceCounter(ref counter);
                double secondsPerTick = 1.0 / frequency;
                // Ticks are divided by ticks-per-second and scaled to microseconds, for example
                // frequency 10,000,000 and counter 25,000,000 give 2.5 s, which is 2,500,000.
                result = (ulong)(counter * secondsPerTick * 1000.0 * 1000.0);
            }
            else
            {
                result = 0uL;
            }
            return result;
        }

        public static int FileLineNumber
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Skipping one frame drops this getter, so frame 0 is the caller; NoInlining keeps
                // the getter as its own frame for that skip to be right.
                StackFrame frame = new StackTrace(1, true).GetFrame(0);
                return frame.GetFileLineNumber();
            }
        }

        public static string Location
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                StackFrame frame = new StackTrace(1, true).GetFrame(0);
                // Yields text such as "path:LineNumber(12):ColumnNumber(5):MethodName(Run)" for
                // the calling method.
                return string.Format("{0}:LineNumber({1}):ColumnNumber({2}):MethodName({3})", new object[]
				{
					frame.GetFileName(),
					frame.GetFileLineNumber(),
					frame.GetFileColumnNumber(),
					frame.GetMethod().Name
				});
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static long DateTimeToTimeT(DateTime dateTime)
        {
            DateTime value = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            TimeSpan timeSpan = dateTime - value;
            // Subtracting 28800 seconds (8 hours) treats the input as UTC+8 local time, so
            // 1970-01-01 08:00:00 gives 0, and times before that instant give negative values.
            return Convert.ToInt64(timeSpan.TotalSeconds - 28800.0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DateTime TimeTToDateTime(long time_t)
        {
            // Adds back the same 8 hours that DateTimeToTimeT subtracts, so 0 maps to 1970-01-01
            // 08:00:00 with Unspecified kind.
            double seconds = time_t + 28800L;
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified).AddSeconds(seconds);
        }
    }
}
