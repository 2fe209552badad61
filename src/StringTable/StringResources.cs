// The library's hidden string table. Its data is missing, so each id reads back as the
// placeholder "S" + id; nothing is decoded.
namespace StringTable
{
    internal static class StringResources
    {
        internal static string GetString(int id)
        {
            return "S" + id;
        }

        internal static string AVynxQFSHo(int id)
        {
            return "S" + id;
        }
    }
}
