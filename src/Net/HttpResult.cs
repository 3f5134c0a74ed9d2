/*
 * Holds what one HTTP exchange returned: the status, content type, headers and cookies, and the
 * body as text in ResponseData or as bytes in ResultAsByteArray.
 */
using System.Net;

namespace Results
{
    /// <summary>
    /// What HttpRequester.Send got back
    /// </summary>
    public class HttpResult
    {
        public string ContentType { get; set; }
        public WebHeaderCollection ResponseHeaders { get; set; }
        public string ResponseData { get; set; }
        public string Status { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public CookieCollection ResponseCookies { get; set; }
        public byte[] ResultAsByteArray { get; set; }
    }
}
