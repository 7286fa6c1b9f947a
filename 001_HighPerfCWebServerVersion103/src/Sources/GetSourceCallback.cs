/*
 * Signature for resolving a sub-path to a Source and reporting what was found.
 */
namespace NorvaVio.Server.Sources
{
    public delegate ObjectType GetSourceCallback(string subPath, HttpRequest request, object userData, out Source source);
}
