/*
 * GetSourceCallback-compatible lookup that always reports NotFound with a null source.
 */
namespace NorvaVio.Server.Sources
{
    public class NoSource
    {
        static public ObjectType GetSource(string subPath, HttpRequest request, object userData, out Source source)
        {
            source = null;
            return ObjectType.NotFound;
        }
    }
}
