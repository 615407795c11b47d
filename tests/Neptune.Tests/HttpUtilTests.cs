/*
 * Exercises HttpUtil against a local TestServer whose handlers echo back what arrived (query,
 * headers, content type, body), so each assertion checks what HttpUtil actually put on the wire.
 * MetricLogger lines are checked through LogTests.Logged. Each test owns its own server, disposed
 * when its using block ends.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Neptune.Common;
using Xunit;

namespace Neptune.Tests
{
    public class HttpUtilTests
    {
        /// <summary>
        /// Target type for the typed GET; the server's JSON reply uses these property names.
        /// </summary>
        public class Echo
        {
            public string Query { get; set; }
            public string Auth { get; set; }
        }

        [Fact]
        public void GetSendsQueryAndTokenAndReadsTypedJson()
        {
            using (var server = new TestServer(c => TestServer.Reply(c,
                "{\"Query\":\"" + c.Request.Url.Query + "\",\"Auth\":\"" + c.Request.Headers["Authorization"] + "\"}")))
            {
                // The anonymous object becomes the query string in declaration order, and the
                // space in "x y" is encoded as %20, giving ?a=1&b=x%20y.
                var echo = HttpUtil.Get<Echo>(server.Url + "/echo", new { a = 1, b = "x y" }, authToken: "token abc");

                Assert.Equal("?a=1&b=x%20y", echo.Query);
                Assert.Equal("token abc", echo.Auth);
                // Logged returns every event held by the shared appender, including earlier tests'
                // events, so Contains is used instead of checking the last line.
                Assert.Contains(LogTests.Logged(), l => l.StartsWith("MetricLogger [Outbound.Http][Success]") && l.Contains("Method=GET"));
            }
        }

        [Fact]
        public async Task PostSendsJsonOrFormBody()
        {
            using (var server = new TestServer(c => TestServer.Reply(c, c.Request.ContentType + " " + TestServer.ReadBody(c))))
            {
                // An object body with no content type given goes out as UTF-8 JSON.
                Assert.Equal("application/json; charset=utf-8 {\"Name\":\"n\"}", await HttpUtil.PostAsync(server.Url, new { Name = "n" }));
                // Form encoding escapes & as %26 and sends a null value as an empty one, c=.
                Assert.Equal("application/x-www-form-urlencoded; charset=utf-8 a=1&b=%26&c=",
                    HttpUtil.Post(server.Url, new { a = 1, b = "&", c = (string)null }, requestContentType: RequestContentType.Form));
            }
        }

        [Fact]
        public void PostFileSendsFormDataFieldsAndFiles()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "scan result");
            using (var server = new TestServer(c => TestServer.Reply(c, TestServer.ReadBody(c))))
            {
                // Each field becomes its own form-data part. The null b still gets a part with an
                // empty value, and the file goes under the name file with its bare file name.
                var body = HttpUtil.Post(server.Url, new { a = "1", b = (string)null }, new[] { file }, RequestContentType.File);
                Assert.Contains("Content-Disposition: form-data; name=a\r\n\r\n1\r\n", body);
                Assert.Contains("Content-Disposition: form-data; name=b\r\n\r\n\r\n", body);
                Assert.Contains("Content-Disposition: form-data; name=file; filename=" + Path.GetFileName(file) + "\r\n\r\nscan result", body);

                // With no fields object, the file part is still sent.
                body = HttpUtil.Post(server.Url, files: new[] { file }, requestContentType: RequestContentType.File);
                Assert.Contains("filename=" + Path.GetFileName(file) + "\r\n\r\nscan result", body);
            }
            File.Delete(file);
        }

        [Fact]
        public async Task ErrorStatusRaisesWithBody()
        {
            using (var server = new TestServer(c => TestServer.Reply(c, "plugin not found", 404)))
            {
                // A 404 raises HttpRequestException whose message is the response body itself.
                var ex = await Assert.ThrowsAsync<HttpRequestException>(() => HttpUtil.GetAsync(server.Url));
                Assert.Equal("plugin not found", ex.Message);
                // The failure line carries that message form-encoded, with spaces as +.
                Assert.Contains(LogTests.Logged(), l => l.StartsWith("MetricLogger [Outbound.Http][Failed]") && l.Contains("plugin+not+found"));
            }
        }

        [Fact]
        public async Task TimeoutCancelsSlowCall()
        {
            // The handler sleeps three seconds, past the one-second timeout. ThrowsAnyAsync also
            // accepts subclasses such as TaskCanceledException.
            using (var server = new TestServer(c => { Thread.Sleep(3000); TestServer.Reply(c, "late"); }))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => HttpUtil.GetAsync(server.Url, timeoutInSec: 1));
            }
        }
    }
}
