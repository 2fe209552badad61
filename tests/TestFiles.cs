/*
 * Creates an empty, uniquely named directory under the temp path for each test's files.
 */
using System;
using System.IO;

namespace Tests
{
    internal static class TestFiles
    {
        internal static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "t2tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
