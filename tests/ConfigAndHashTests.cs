/*
 * Checks that the INI helper reads, sets, saves and reloads values and throws on a missing file,
 * and that the hash helper gives fixed expected digests. The MD5 is checked both from a byte array
 * and from the same bytes written to a file.
 */
using System;
using System.IO;
using System.Text;
using TORREBEX.Communication;
using Xunit;

namespace Tests
{
    public class ConfigAndHashTests
    {
        [Fact]
        public void IniConfigHelper_ReadsSetsSavesAndReloads()
        {
            string dir = TestFiles.NewDir();
            string file = Path.Combine(dir, "t2.ini");
            // The file gets one section with a string key and an integer key, so both getters are
            // tested against it.
            File.WriteAllText(file, "[servers]\naddr_list=127.0.0.1:9001\nheartbeat=15\n");

            INIConfigHelper ini = new INIConfigHelper();
            ini.Load(file);
            Assert.Equal("127.0.0.1:9001", ini.GetString("servers", "addr_list"));
            Assert.Equal(15, ini.GetInt("servers", "heartbeat"));
            // A missing key returns the given default, here 7.
            Assert.Equal(7, ini.GetInt("servers", "missing", 7));

            ini.SetString("app", "name", "desk");
            // This overwrites an existing key (heartbeat 15 becomes 30). The line above adds a new
            // section. The reload below checks both, and also checks that the untouched addr_list
            // survived the save.
            ini.SetInt("servers", "heartbeat", 30);
            string saved = Path.Combine(dir, "saved.ini");
            ini.Save(saved);

            INIConfigHelper again = new INIConfigHelper();
            again.Load(saved);
            Assert.Equal("desk", again.GetString("app", "name"));
            Assert.Equal(30, again.GetInt("servers", "heartbeat"));
            Assert.Equal("127.0.0.1:9001", again.GetString("servers", "addr_list"));
        }

        [Fact]
        public void IniConfigHelper_LoadOfMissingFileThrows()
        {
            INIConfigHelper ini = new INIConfigHelper();
            Assert.ThrowsAny<Exception>(() => ini.Load(Path.Combine(TestFiles.NewDir(), "none.ini")));
        }

        [Fact]
        public void HashHelper_ComputesKnownDigests()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            string file = Path.Combine(TestFiles.NewDir(), "data.bin");
            File.WriteAllBytes(file, data);

            Assert.Equal("25f9e794323b453885f5181f1b624d0b", HashHelper.ComputeMD5(data));
            Assert.Equal("25f9e794323b453885f5181f1b624d0b", HashHelper.ComputeMD5(file));
            Assert.Equal("f7c3bc1d808e04732adf679965ccc34ca7ae3441", HashHelper.ComputeSHA1(file));
            Assert.Equal("cbf43926", HashHelper.ComputeCRC32(file));
        }
    }
}
