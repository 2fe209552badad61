// The library's one short example: starts the stand-in server, writes a configuration that points at
// it, initialises the handler as a user would (licence check on), connects, sends one request and
// prints the reply's fields.
using System;
using System.IO;
using StandInServer;
using TORREBEX.Communication;

internal static class Program
{
    private static int Main()
    {
        // The server listens on this address and the configuration written below names the same
        // one, so changing it here keeps the two in step.
        const string address = "127.0.0.1:19090";
        string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "t2sdk.ini");
        // The file holds only a [servers] section with an addr_list entry, and it is written next
        // to the executable before Init reads it.
        File.WriteAllText(configFile, "[servers]\naddr_list=" + address + "\n");

        // The using block disposes the server on every return path, including the early return
        // after a refused Init.
        using (T2Server server = new T2Server(address))
        {
            T2DataHandler handler = new T2DataHandler();
            try
            {
                handler.Init(configFile);
            }
            catch (T2CommunicationException ex)
            {
                // A refused Init is reported with the exception's ErrorNo and ErrorInfo, and Main
                // exits with code 1 without connecting.
                Console.WriteLine("Init refused: [{0}] {1}", ex.ErrorNo, ex.ErrorInfo);
                return 1;
            }

            handler.Connect(3000);
            Console.WriteLine("Connected to {0}", handler.ServerAddress);

            IT2Packer packer = handler.GetT2Packer();
            // Fields are declared first and values are added afterwards in the same order, so
            // "C001" fills client_id and 12.5 fills amount, which is declared as a double. EndPack
            // closes the packet before it is sent.
            packer.BeginPack();
            packer.AddField("client_id");
            packer.AddField("amount", T2PackerFieldType.TYPE_DOUBLE);
            packer.AddValue("C001");
            packer.AddValue(12.5);
            packer.EndPack();

            IT2ESBMessage reply = handler.SyncSend(331100, packer);
            Console.WriteLine("Reply: function {0}, return code {1}", reply.FunctionID, reply.ReturnCode);
            IT2UnPacker unpacker = reply.GetUnPacker();
            // The loop prints each column name with its text value from the reply's current
            // dataset and record.
            for (int i = 0; i < unpacker.ColumnCount; i++)
            {
                Console.WriteLine("  {0} = {1}", unpacker.GetColName(i), unpacker.GetStrByIndex(i));
            }

            handler.ReleaseT2Packer(packer);
            handler.Disconnect();
            return 0;
        }
    }
}
