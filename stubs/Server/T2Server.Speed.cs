// Stand-in server, in-process: the network-speed query (IT2SpeedService), for the library's
// T2DataHandler.GetNetWorkSpeed. The server measures its own link: the delay is the time an empty
// task takes to pass through its request thread, the speed is how fast a 64 KB message is built and
// parsed there (KB/s); the connection count is its open links. The result fields are named through
// the same accessors the library reads them with.
using System.Diagnostics;
using System.Threading;
using hundsun.t2sdk;
using TORREBEX.Communication;

namespace StandInServer
{
    public sealed partial class T2Server : IT2SpeedService
    {
        int IT2SpeedService.QuerySpeed(CT2Packer result)
        {
            byte[] probe = new byte[64 * 1024];
            ManualResetEvent passed = new ManualResetEvent(false), copied = new ManualResetEvent(false);
            Stopwatch watch = Stopwatch.StartNew();
            Post(() => passed.Set());
            bool ok = passed.WaitOne(5000);
            double delay = watch.Elapsed.TotalMilliseconds;
            watch.Restart();
            Post(() =>
            {
                CT2Esbmsg m = new CT2Esbmsg();
                m.GetItem(T2TagDef.TAG_MESSAGE_BODY).SetRawDataEx(probe);
                new CT2Esbmsg().SetBuffer(m.GetBuffer());
                copied.Set();
            });
            ok = ok && copied.WaitOne(5000);
            double seconds = System.Math.Max(watch.Elapsed.TotalSeconds, 1e-6);
            if (!ok)
            {
                result.AddField(StringTable.StringResources.AVynxQFSHo(11448), (sbyte)'I', 10, 0);
                result.AddField(StringTable.StringResources.AVynxQFSHo(11468), (sbyte)'S', 255, 0);
                result.AddInt(CT2Connection.ERR_TIMEOUT);
                result.AddStr("speed query timed out");
                return CT2Connection.ERR_TIMEOUT;
            }
            result.AddField(StringTable.StringResources.AVynxQFSHo(11380), (sbyte)'I', 10, 0);
            result.AddField(StringTable.StringResources.AVynxQFSHo(11404), (sbyte)'D', 18, 3);
            result.AddField(StringTable.StringResources.AVynxQFSHo(11426), (sbyte)'D', 18, 3);
            result.AddInt(Load);
            result.AddDouble(delay);
            result.AddDouble(probe.Length / 1024.0 / seconds);
            return 0;
        }
    }
}
