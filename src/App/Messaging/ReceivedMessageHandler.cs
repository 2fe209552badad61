/*
 * Has the same parameter list as OnReceivedEventHandler but is a separate delegate type, so an
 * instance of one cannot be assigned to the other without wrapping.
 */
namespace App.Messaging;

internal delegate void ReceivedMessageHandler(object sender, TORREBEX.Communication.IT2ESBMessage esbmsg);
