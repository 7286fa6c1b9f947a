/*
 * Callback type that receives the Session which is to be disposed.
 */
namespace NorvaVio.Server
{
    public delegate void DisposeSessionDelegate(Session sessionToDispose);
}
