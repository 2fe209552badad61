namespace Messaging
{
    /// <summary>
    /// Handles a message received from the service bus.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="esbmsg">The service bus message.</param>
    internal delegate void EsbMessageHandler(object sender, TORREBEX.Communication.IT2ESBMessage esbmsg);
}
