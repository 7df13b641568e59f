/*
 * Signature for handlers of a connection-closed event, given the sender and ConnectionEventArgs.
 */
namespace CoreLibrary
{
    public delegate void ConnectionClosedEventHandler(object sender, ConnectionEventArgs e);
}
