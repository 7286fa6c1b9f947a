/*
 * Two small value types: an HTTP version whose text is "major.minor" (1 and 1 give "1.1"), and a
 * status code paired with its reason phrase.
 */
namespace NorvaVio.Server
{
    public struct HttpVersion
    {
        public int majorVer;
        public int minorVer;

        public override string ToString()
        {
            return majorVer + "." + minorVer;
        }
    }

    public struct HttpStatusCodePhrase
    {
        public int code;
        public string phrase;

        public HttpStatusCodePhrase(int code, string phrase)
        {
            this.code = code;
            this.phrase = phrase;
        }
    }
}
