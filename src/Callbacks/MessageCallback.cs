/*
 * Declares a delegate type for handlers that receive one message as an untyped object.
 */
namespace Callbacks
{
    delegate void MessageCallback(object esbmsg);
}
