/*
 * Declares a callback type that receives a single message as object.
 */
namespace Messaging
{
    internal delegate void MessageCallback(object esbmsg);
}
