/*
 * Bundles the settings for one HTTP request that is handed to HttpRequester.Send: the target and
 * method, timeouts, headers, credentials, cookies, proxy, client certificates, the body and how
 * the response is returned. The tests in this document fill in only Url, Headers, BinaryResult and
 * LowerCaseResponse, and leave everything else at its default.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Formats;
using Bodies;
using Cookies;

namespace Requests
{
    /// <summary>
    /// What HttpRequester.Send sends
    /// </summary>
    public class HttpRequestOptions
    {
        public string Url { get; set; }
        public string Method { get; set; } = "GET";
        public int Timeout { get; set; } = 100000;
        public int ReadWriteTimeout { get; set; } = 300000;
        public bool KeepAlive { get; set; }
        public bool Expect100Continue { get; set; }
        public Version ProtocolVersion { get; set; }
        public DateTime? IfModifiedSince { get; set; }
        public string Accept { get; set; }
        public string ContentType { get; set; }
        public string UserAgent { get; set; }
        public string Referer { get; set; }
        /// <summary>
        /// When this is null, the tests show the body is decoded with the charset named in the
        /// response Content-Type.
        /// </summary>
        public Encoding ResponseEncoding { get; set; }
        public Encoding PostDataEncoding { get; set; }
        public ICredentials Credentials { get; set; }
        public string CookieHeader { get; set; }
        public CookieMode CookieAction { get; set; }
        public CookieCollection RequestCookies { get; set; }
        public bool AllowAutoRedirect { get; set; }
        public int MaxAutomaticRedirections { get; set; }
        public int ConnectionLimit { get; set; }
        /// <summary>
        /// Entries here reach the server as request headers, as the X-Probe test checks.
        /// </summary>
        public WebHeaderCollection Headers { get; set; }
        public string ClientCertificateFile { get; set; }
        public X509CertificateCollection ClientCertificates { get; set; }
        public string Proxy { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public IWebProxy DefaultWebProxy { get; set; }
        public BodyKind PostDataType { get; set; }
        public string PostData { get; set; }
        public byte[] PostDataBuffer { get; set; }
        /// <summary>
        /// BinaryArray makes the raw response bytes come back in HttpResult.ResultAsByteArray.
        /// </summary>
        public ResultFormat BinaryResult { get; set; }
        /// <summary>
        /// When true, HttpResult.ResponseData comes back lower-cased, as the LowerCaseResponse test
        /// checks.
        /// </summary>
        public bool LowerCaseResponse { get; set; }
    }
}
