/*
 * Values for how a connection is handled: unknown, closed, or kept alive.
 */
namespace NorvaVio.Server
{
    public enum ConnectionType
    {
        Unknown,
        Close,
        KeepAlive
    }
}
