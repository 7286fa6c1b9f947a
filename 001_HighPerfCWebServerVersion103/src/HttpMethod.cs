/*
 * HTTP request methods as an enum; Unknown is the default value.
 */
namespace NorvaVio.Server
{
    public enum HttpMethod
    {
        Unknown,
        Get,
        Head,
        Post,
        Put,
        Trace,
        Options,
        Delete,
    }
}
