/*
 * Exercises HttpRequester.Send against a local HttpListener that answers one request with a chosen
 * status, content type and body. Serve picks a free loopback port, starts the listener and returns
 * its URL. Send points the options at that URL before calling the requester. Each test then checks
 * status, body text or bytes, headers in both directions, lower-casing, charset handling and a
 * malformed-URL setup error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using App.Net;
using Formats;
using Requests;
using Results;
using Xunit;

namespace App.Tests
{
    public class HttpRequesterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own listener,
        /// which Dispose closes.
        /// </summary>
        readonly HttpListener listener = new HttpListener();
        string probeHeader;

        // Answers one request on a free port of 127.0.0.1 and gives its URL.
        string Serve(int status, string contentType, byte[] body)
        {
            // Binding to port 0 makes the OS choose a free port; it is released straight away so
            // HttpListener can claim the same number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            // Only one BeginGetContext is issued, so each server answers a single request.
            listener.BeginGetContext(ar =>
            {
                HttpListenerContext context = listener.EndGetContext(ar);
                // Records the header the client sent so the GET test can check that request
                // headers were forwarded.
                probeHeader = context.Request.Headers["X-Probe"];
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                // Gives the tests a known header to find in HttpResult.ResponseHeaders.
                context.Response.AddHeader("X-Served", "yes");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            return url;
        }

        HttpResult Send(HttpRequestOptions options, int status, string contentType, byte[] body)
        {
            options.Url = Serve(status, contentType, body);
            return new HttpRequester().Send(options);
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public void GetReturnsStatusBodyAndHeaders()
        {
            HttpRequestOptions options = new HttpRequestOptions();
            options.Headers = new WebHeaderCollection();
            options.Headers.Add("X-Probe", "sent");
            HttpResult result = Send(options, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Hello"));
            Assert.Equal(HttpStatusCode.OK, result.StatusCode);
            Assert.Equal("Hello", result.ResponseData);
            Assert.Equal("yes", result.ResponseHeaders["X-Served"]);
            Assert.Equal("sent", probeHeader);
        }

        [Fact]
        public void ErrorStatusKeepsStatusAndBody()
        {
            // A 404 must still yield its status code and body in the result.
            HttpResult result = Send(new HttpRequestOptions(), 404, "text/plain", Encoding.ASCII.GetBytes("Missing"));
            Assert.Equal(HttpStatusCode.NotFound, result.StatusCode);
            Assert.Equal("Missing", result.ResponseData);
        }

        [Fact]
        public void MalformedUrlIsReportedAsSetupError()
        {
            HttpRequestOptions options = new HttpRequestOptions();
            options.Url = "not a url";
            HttpResult result = new HttpRequester().Send(options);
            Assert.NotEmpty(result.ResponseData);
            // xUnit's EndsWith takes the expected suffix first, so this checks that Status ends
            // with the text in ResponseData.
            Assert.EndsWith(result.ResponseData, result.Status);
        }

        [Fact]
        public void BinaryResultKeepsTheBytes()
        {
            // 250 is above 127, so this payload would not survive ASCII text decoding unchanged.
            byte[] body = { 1, 2, 3, 250 };
            HttpRequestOptions options = new HttpRequestOptions();
            options.BinaryResult = ResultFormat.BinaryArray;
            Assert.Equal(body, Send(options, 200, "application/octet-stream", body).ResultAsByteArray);
        }

        [Fact]
        public void LowerCaseResponseLowerCasesTheBody()
        {
            HttpRequestOptions options = new HttpRequestOptions();
            options.LowerCaseResponse = true;
            Assert.Equal("mixed", Send(options, 200, "text/plain", Encoding.ASCII.GetBytes("MiXeD")).ResponseData);
        }

        [Fact]
        public void CharsetComesFromTheResponseWithoutResponseEncoding()
        {
            // 0xE9 is é in ISO-8859-1 but is not valid UTF-8 on its own, so "café" only comes back
            // if the response charset is honoured.
            byte[] body = { 0x63, 0x61, 0x66, 0xE9 };
            Assert.Equal("caf\u00e9", Send(new HttpRequestOptions(), 200, "text/plain; charset=iso-8859-1", body).ResponseData);
        }
    }
}
