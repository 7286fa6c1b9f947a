/*
 * States a socket can be in: receiving, sending, idle, or in a handshake.
 */
namespace NorvaVio.Server
{
    public enum SocketState
    {
        Receiving,
        Sending,
        Idle,
        Handshake,
    }
}
