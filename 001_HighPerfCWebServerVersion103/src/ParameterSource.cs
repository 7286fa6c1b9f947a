/*
 * Where a request parameter came from: the URL, the request content, or a cookie.
 */
namespace NorvaVio.Server
{
    public enum ParameterSource
    {
        Url,
        Content,
        Cookie
    }
}
