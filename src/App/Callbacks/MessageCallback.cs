/*
 * Callback that takes one message argument typed only as object, so handlers must cast it.
 */
namespace App.Callbacks;

internal delegate void MessageCallback(object esbmsg);
