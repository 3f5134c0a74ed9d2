/*
 * Sends one HTTP request built from an HttpRequestOptions and returns an HttpResult with status,
 * headers, cookies and body text. Send first runs SetupRequest, which creates the HttpWebRequest
 * and applies certificates, headers, proxy, properties, cookies and the body; a failure there
 * becomes an error result without a response. It then reads the response, or the error response
 * carried by a WebException, through GetResponseData, which decompresses, keeps raw bytes and
 * picks a text encoding. The request, the response and both encodings are instance fields, so one
 * instance handles one request at a time, and postencoding carries over between calls.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Requests;
using Results;
using Formats;
using Bodies;
using Cookies;

namespace App.Net
{
    /// <summary>
    /// Request Helper
    /// </summary>
    public class HttpRequester
    {
        /// <summary>
        /// Encoding used to decode the response body; SetupRequestProperties replaces it with
        /// info.ResponseEncoding, and a null value there makes SaveBytes detect a charset.
        /// </summary>
        private Encoding encoding;
        /// <summary>
        /// Encoding for text request bodies; it is replaced only when PostDataEncoding is set, so
        /// otherwise it keeps the value from an earlier Send on this instance.
        /// </summary>
        private Encoding postencoding;
        private HttpWebRequest httpWebRequest;
        private HttpWebResponse httpWebResponse;

        public HttpRequester()
        {
            encoding = Encoding.Default;
            postencoding = Encoding.Default;
            httpWebRequest = null;
            httpWebResponse = null;
        }

        /// <summary>
        /// Two separate try blocks keep setup failures apart from transport failures, and only the
        /// second can yield a result with a status code.
        /// </summary>
        public HttpResult Send(HttpRequestOptions info)
        {
            HttpResult result = new HttpResult();
			try
			{
                this.SetupRequest(info);
			}
			catch (System.Exception ex)
			{
				// Setup failed before any response existed, so the result carries only the
				// exception text and a prefixed status.
				result.ContentType = string.Empty;
				result.ResponseHeaders = null;
				result.ResponseData = ex.Message;
				result.Status = Resources.StringTable.jg(1040) + ex.Message;
				return result;
			}
			try
			{
				using (this.httpWebResponse = (HttpWebResponse) this.httpWebRequest.GetResponse())
                {
                    this.GetResponseData(info, result);
                }
			}
			catch (System.Net.WebException ex)
			{
				// A WebException may carry the server's error response, such as a 404 page, and
				// that response is read like a normal one. When Response is null, as on a timeout,
				// GetResponseData returns early and ResponseData keeps the exception message.
				result.ResponseData = ex.Message;
                using (this.httpWebResponse = (HttpWebResponse)ex.Response)
                {
                    this.GetResponseData(info, result);
                }
			}
			catch (System.Exception e)
			{
				// Other failures leave status and headers unset and put only the message in the
				// body.
				result.ResponseData = e.Message;
			}
			// Lower-casing runs after every path, so it also applies to error messages.
			if (info.LowerCaseResponse)
			{
                result.ResponseData = result.ResponseData.ToLower();
			}
			return result;
		}
		
        /// <summary>
        /// Copies status, headers, cookies and content type from the current response field, then
        /// reads the body.
        /// </summary>
        private void GetResponseData(HttpRequestOptions info, HttpResult result)
		{
		    if(httpWebResponse == null)
		        return;
			
			result.StatusCode = this.httpWebResponse.StatusCode;
			result.Status = this.httpWebResponse.StatusDescription;
			result.ResponseHeaders = this.httpWebResponse.Headers;
			if (this.httpWebResponse.Cookies != null)
			{
				result.ResponseCookies = this.httpWebResponse.Cookies;
			}
			if (this.httpWebResponse.Headers[Resources.StringTable.jg(1060)] != null)
			{
				result.ContentType = this.httpWebResponse.Headers[Resources.StringTable.jg(1060)];
			}
			
			// GetData drains the stream. SaveBytes must run before decoding because it may set
			// this.encoding when that is null.
			byte[] resultBytes = GetData();
			if (resultBytes != null && resultBytes.Length > 0)
			{
				this.SaveBytes(info, result, resultBytes);
				result.ResponseData = this.encoding.GetString(resultBytes);
			}
			else
			{
				// An empty body becomes an empty string, not null, so the lower-casing step in
				// Send can still run.
				result.ResponseData = string.Empty;
			}
		}

        /// <summary>
        /// Stores raw bytes only when BinaryResult is BinaryArray; otherwise it only picks an
        /// encoding, and only when none was configured.
        /// </summary>
        private void SaveBytes(HttpRequestOptions info, HttpResult result, byte[] resultBytes)
		{
			if (info.BinaryResult == ResultFormat.BinaryArray)
			{
				result.ResultAsByteArray = resultBytes;
			}
			if (this.encoding == null)
			{
				// Searches the body, decoded with the system default encoding, for a charset
				// declaration whose name is in the first capture group. When nothing matches, that
				// group is empty, so charset has length 0 and the response's CharacterSet decides.
				Match charSetMatch = Regex.Match(System.Text.Encoding.Default.GetString(resultBytes), Resources.StringTable.jg(1084), RegexOptions.IgnoreCase);
				string charset = string.Empty;
				if (charSetMatch != null && charSetMatch.Groups.Count > 0)
				{
					charset = charSetMatch.Groups[1].Value.ToLower().Trim();
				}
				// Names of two characters or fewer are ignored; longer ones are cleaned by
				// removing and replacing fixed substrings before the lookup.
				if (charset.Length > 2)
				{
					try
					{
                        this.encoding = Encoding.GetEncoding(charset.Replace(Resources.StringTable.jg(1146), string.Empty).Replace(Resources.StringTable.jg(1152), "").Replace(Resources.StringTable.jg(1158), "").Replace(Resources.StringTable.jg(1164), Resources.StringTable.jg(1188)).Trim());
					}
					catch
					{
						// Unknown encoding names throw, so the fallback is the response's charset
						// header, then UTF-8.
						if (string.IsNullOrEmpty(this.httpWebResponse.CharacterSet))
						{
							this.encoding = System.Text.Encoding.UTF8;
						}
						else
						{
                            this.encoding = Encoding.GetEncoding(this.httpWebResponse.CharacterSet);
						}
					}
				}
				else if (string.IsNullOrEmpty(this.httpWebResponse.CharacterSet))
				{
					this.encoding = System.Text.Encoding.UTF8;
				}
				else
				{
                    this.encoding = Encoding.GetEncoding(this.httpWebResponse.CharacterSet);
				}
			}
		}

        /// <summary>
        /// Decompresses with GZipStream when Content-Encoding matches the configured value
        /// case-insensitively; any other encoding is read as-is.
        /// </summary>
        private byte[] GetData()
        {
            MemoryStream tempStream;
            if (this.httpWebResponse.ContentEncoding != null && this.httpWebResponse.ContentEncoding.Equals(Resources.StringTable.jg(1198), StringComparison.InvariantCultureIgnoreCase))
            {
                tempStream = CopyStream(new GZipStream(this.httpWebResponse.GetResponseStream(), CompressionMode.Decompress));
            }
            else
            {
                tempStream = CopyStream(this.httpWebResponse.GetResponseStream());
            }
            // ToArray copies the whole buffer whatever stream position CopyStream left.
            byte[] resultBytes = tempStream.ToArray();
            tempStream.Close();
            return resultBytes;
        }

        /// <summary>
        /// Reads in 256-byte chunks until Read returns 0; for example, a 600-byte body takes reads
        /// of 256, 256 and 88, then a final 0.
        /// </summary>
        private MemoryStream CopyStream(Stream source)
        {
            MemoryStream target = new MemoryStream();
            int bufferSize = 256;
            byte[] buffer = new byte[bufferSize];
            int read = source.Read(buffer, 0, bufferSize);
            while (read > 0)
            {
                target.Write(buffer, 0, read);
                read = source.Read(buffer, 0, bufferSize);
            }
            return target;
        }

        /// <summary>
        /// SetupRequestCore must run first because every later step writes to httpWebRequest.
        /// Properties go last because they open the request stream to write the body.
        /// </summary>
        private void SetupRequest(HttpRequestOptions info)
        {
            SetupRequestCore(info);
            SetupRequestHeaders(info);
            SetupProxy(info);
            SetupRequestProperties(info);
        }

        private void SetupRequestProperties(HttpRequestOptions info)
        {
            if (info.ProtocolVersion != null)
                this.httpWebRequest.ProtocolVersion = info.ProtocolVersion;

            // ServicePoint settings are shared by all requests to the same host, not just this
            // one.
            this.httpWebRequest.ServicePoint.Expect100Continue = info.Expect100Continue;
            this.httpWebRequest.Method = info.Method;
            this.httpWebRequest.Timeout = info.Timeout;
            this.httpWebRequest.KeepAlive = info.KeepAlive;
            this.httpWebRequest.ReadWriteTimeout = info.ReadWriteTimeout;

            if (info.IfModifiedSince.HasValue)
                this.httpWebRequest.IfModifiedSince = info.IfModifiedSince.Value;

            this.httpWebRequest.Accept = info.Accept;
            this.httpWebRequest.ContentType = info.ContentType;
            this.httpWebRequest.UserAgent = info.UserAgent;

            // Overwrites the encoding on every call; a null ResponseEncoding turns on charset
            // detection in SaveBytes.
            this.encoding = info.ResponseEncoding;

            this.httpWebRequest.Credentials = info.Credentials;

            SetupRequestCookies(info);
            
            this.httpWebRequest.Referer = info.Referer;
            this.httpWebRequest.AllowAutoRedirect = info.AllowAutoRedirect;
            // HttpWebRequest rejects values of zero or less here, so 0 keeps the framework
            // default.
            if (info.MaxAutomaticRedirections > 0) {
                this.httpWebRequest.MaximumAutomaticRedirections = info.MaxAutomaticRedirections;
            }

            // The body is written only after method, content type, cookies and other headers are
            // set, because HttpWebRequest does not allow changing them once the request stream is
            // open.
            SetPostData(info);

            if (info.ConnectionLimit > 0)
                this.httpWebRequest.ServicePoint.ConnectionLimit = info.ConnectionLimit;
        }

        private void SetupRequestHeaders(HttpRequestOptions info)
        {
            // Each key goes through Add, so a key already present gets the value appended.
            // Restricted headers throw, and Send turns that into an error result.
            if (info.Headers != null && info.Headers.Count > 0)
            {
                string key;
                string[] headers = info.Headers.AllKeys;
                for (int i = 0; i < headers.Length; i++)
                {
                    key = headers[i];
                    this.httpWebRequest.Headers.Add(key, info.Headers[key]);
                }
            }
        }

        #region "setup"
        /// <summary>
        /// Both branches create the request from info.Url and add the listed certificates; the file
        /// branch also adds the certificate loaded from the file.
        /// </summary>
        private void SetupRequestCore(HttpRequestOptions info)
        {
            if (!string.IsNullOrEmpty(info.ClientCertificateFile))
            {
                // This callback is process-wide and stays in place for all later HTTPS requests;
                // CheckValidationResult accepts a server certificate only when SslPolicyErrors is
                // None.
                ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;

                this.httpWebRequest = (HttpWebRequest) WebRequest.Create(info.Url);
                SetupCertificates(info);
                this.httpWebRequest.ClientCertificates.Add(new X509Certificate(info.ClientCertificateFile));
            }
            else
            {
                this.httpWebRequest = (HttpWebRequest) WebRequest.Create(info.Url);
                SetupCertificates(info);
            }
        }

        private void SetupCertificates(HttpRequestOptions info)
        {
            if (info.ClientCertificates != null && info.ClientCertificates.Count > 0)
            {
                foreach (X509Certificate x509Cert in info.ClientCertificates)
                {
                    this.httpWebRequest.ClientCertificates.Add(x509Cert);
                }
            }
        }

        private void SetupRequestCookies(HttpRequestOptions info)
        {
            // A raw cookie header is applied first. In ManualHeader mode a fresh container also
            // receives the RequestCookies collection.
            if (!string.IsNullOrEmpty(info.CookieHeader))
                this.httpWebRequest.Headers[HttpRequestHeader.Cookie] = info.CookieHeader;

            if (info.CookieAction == CookieMode.ManualHeader)
            {
                this.httpWebRequest.CookieContainer = new CookieContainer();
                if (info.RequestCookies != null && info.RequestCookies.Count > 0)
                    this.httpWebRequest.CookieContainer.Add(info.RequestCookies);
            }
        }

        private void SetPostData(HttpRequestOptions info)
        {
            // A body is sent only when the trimmed, lower-cased method contains the configured
            // text.
            if (this.httpWebRequest.Method.Trim().ToLower().Contains(Resources.StringTable.jg(1210)))
            {
                if (info.PostDataEncoding != null)
                {
                    this.postencoding = info.PostDataEncoding;
                }
                byte[] buffer = null;
                // Source priority is a non-empty buffer, then PostData as a file path read as text
                // with postencoding, then PostData as the body text itself.
                if (info.PostDataType == BodyKind.Buffer && info.PostDataBuffer != null && info.PostDataBuffer.Length > 0)
                {
                    buffer = info.PostDataBuffer;
                }
                else if (info.PostDataType == BodyKind.FilePath && !string.IsNullOrEmpty(info.PostData))
                {
                    StreamReader f = new StreamReader(info.PostData, this.postencoding);
                    buffer = this.postencoding.GetBytes(f.ReadToEnd());
                    f.Close();
                }
                else if (!string.IsNullOrEmpty(info.PostData))
                {
                    buffer = this.postencoding.GetBytes(info.PostData);
                }
                if (buffer != null)
                {
                    // ContentLength is the byte count after encoding, not the character count.
                    this.httpWebRequest.ContentLength = buffer.Length;
                    using (Stream requestStream = this.httpWebRequest.GetRequestStream())
                    {
                        requestStream.Write(buffer, 0, buffer.Length);
                    }
                }
            }
        }

        private void SetupProxy(HttpRequestOptions info)
        {
            bool checkDefaultProxy = false;
            // A proxy string containing the configured marker (case-insensitive) leaves the
            // request's proxy untouched and also skips DefaultWebProxy.
            if (!string.IsNullOrEmpty(info.Proxy))
            {
                checkDefaultProxy = info.Proxy.ToLower().Contains(Resources.StringTable.jg(1222));
            }
            if (!(string.IsNullOrEmpty(info.Proxy)) && !(checkDefaultProxy))
            {
                // The host:port form is split on ':'; for example, "proxy:8080" gives host "proxy"
                // and port 8080. Credentials are attached even when user name and password are
                // empty.
                if (info.Proxy.Contains(Resources.StringTable.jg(1240)))
                {
                    string[] url = info.Proxy.Split(':');
                    WebProxy myProxy = new WebProxy(url[0].Trim(), Convert.ToInt32(url[1].Trim()));
                    myProxy.Credentials = new NetworkCredential(info.ProxyUserName, info.ProxyPassword);
                    httpWebRequest.Proxy = myProxy;
                }
                else
                {
                    WebProxy myProxy = new WebProxy(info.Proxy, false);
                    myProxy.Credentials = new NetworkCredential(info.ProxyUserName, info.ProxyPassword);
                    httpWebRequest.Proxy = myProxy;

                }
            }
            else
            {
                if (checkDefaultProxy)
                {
                    return;
                }
                // With no proxy string, the request takes DefaultWebProxy from the options, which
                // may be null.
                httpWebRequest.Proxy = info.DefaultWebProxy;
            }
        }
        #endregion

        private bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None;
        }

    }

}
