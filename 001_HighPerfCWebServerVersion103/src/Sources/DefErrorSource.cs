using System;
using System.Net;
using System.Text;

namespace NorvaVio.Server.Sources
{
    /// <summary>
    /// Default error pages for common HTTP erros
    /// </summary>
    internal class DefErrorSource
    {
        /// <summary>
        /// Requests the default error page for the given error
        /// </summary>
        /// <param name="subPath">The HTTP status code in decimal string form</param>
        /// <param name="request">The request object</param>
        /// <param name="userData">The user data that was passed</param>
        /// <param name="source">The output source</param>
        /// <returns></returns>
        public static ObjectType GetSource(string subPath, HttpRequest request, object userData, out Source source)
        {
            // Any exception, such as a null request, leaves source null. The method still returns
            // ObjectType.File.
            try
            {
                byte[] sourceData = null;

                //We implement 403, 404 and 500
                int statusCode;
                // A subPath that is not a number is treated as 500.
                if (!int.TryParse(subPath, out statusCode)) statusCode = 500;
                // Other codes leave sourceData null, but a BinarySource is still built for them.
                // Its status is statusCode + 1000, so 404 becomes (HttpStatus)1404.
                switch (statusCode)
                {
                    case 403:
                        // The URL and host come from the request and are HTML-encoded before being
                        // placed in the page.
                        sourceData = Encoding.ASCII.GetBytes("<html><head><title>Forbidden</title></head><body>"
                            + "<font size=\"+2\">Forbidden</font><br><br>You do not have the permission to access \"" + WebUtility.HtmlEncode(request.requestedURL) + "\"</body></html>");
                        break;
                    

                    case 404:
                        sourceData = Encoding.ASCII.GetBytes("<html><head><title>Requested object has not been found</title></head><body>"
                            + "<font size=\"+2\">Object not found</font><br><br>\"" + WebUtility.HtmlEncode(request.requestedURL) + "\" could not be found on \"" + WebUtility.HtmlEncode(request.host) + "\"</body></html>");
                        break;

                    case 500:
                        sourceData = Encoding.ASCII.GetBytes("<html><head><title>Internal server error</title></head><body>"
                            + "<font size=\"+2\">Internal server error</font><br><br>An error occured while requesting \"" + WebUtility.HtmlEncode(request.requestedURL) + "\"</body></html>");
                        break;
                }

                //Apply the information and return it
                source = new BinarySource(sourceData, ContentType.FromType(ContentType.Type.Html), new SourceInfo((HttpStatus)(statusCode + 1000)));
            }
            catch { source = null; }
            return ObjectType.File;
        }
    }
}
