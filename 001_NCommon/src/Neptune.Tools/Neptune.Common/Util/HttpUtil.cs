/*
 * Sends outbound HTTP requests through one shared HttpClient and hands back the raw response, the
 * body as text or bytes, or the body deserialized from JSON. Every public method funnels into
 * BuildRequest, which turns a plain object's public properties into a query string, a JSON body, a
 * form body or a multipart upload, and then attaches the auth header and applies any caller hook.
 * The text and byte paths run through MeasureFunction, which times the call, logs a success or
 * failure metric, and treats status 400 and above as an error. The raw paths skip both the metric
 * and the status check. The synchronous variants block on the async ones and unwrap
 * AggregateException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Neptune.Log;
using Newtonsoft.Json;

namespace Neptune.Common
{
    public static class HttpUtil
    {
        /// <summary>
        /// Shared by all calls, so its connections are reused; its 60 second Timeout is set in the
        /// static constructor before any request is sent, because HttpClient refuses property
        /// changes once it has started sending.
        /// </summary>
        private static HttpClient _client;

        static HttpUtil()
        {
            _client = new HttpClient();
            _client.Timeout = TimeSpan.FromSeconds(60);
        }

        /// <summary>
        /// Returns the response as received, whatever its status code, with no metric logged; the
        /// caller owns and must dispose the response.
        /// </summary>
        public static Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null)
        {
            var request = BuildRequest(method, url, data, files, requestContentType, authToken, setupRequest);
            return SendRequestAsync(request, timeoutInSec);
        }
        /// <summary>
        /// The status check runs inside MeasureFunction, so a 4xx or 5xx reply is logged as a
        /// failed metric and thrown as HttpRequestException rather than returned as text.
        /// </summary>
        public static Task<string> SendAsync(HttpMethod method, string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null)
        {
            var request = BuildRequest(method, url, data, files, requestContentType, authToken, setupRequest);

            return MeasureFunction(request, async () =>
            {
                var httpResponseMessage = await SendRequestAsync(request, timeoutInSec);
                return await ReadResponseString(httpResponseMessage);
            });
        }
        /// <summary>
        /// The body comes back from SendAsync only after the status check has passed, so
        /// deserialization is attempted only on 1xx to 3xx replies.
        /// </summary>
        public static async Task<T> SendAsync<T>(HttpMethod method, string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) where T : class
        {
            var strContent = await SendAsync(method, url, data, files, requestContentType, authToken, timeoutInSec, setupRequest);
            return JsonDeserialize<T>(strContent);
        }
        /// <summary>
        /// Same flow as the string overload, but the body is read as bytes, so binary downloads are
        /// not decoded as text.
        /// </summary>
        public static Task<byte[]> SendAndGetBytesAsync(HttpMethod method, string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null)
        {
            var request = BuildRequest(method, url, data, files, requestContentType, authToken, setupRequest);

            return MeasureFunction(request, async () =>
            {
                var httpResponseMessage = await SendRequestAsync(request, timeoutInSec);
                return await ReadResponseBytes(httpResponseMessage);
            });
        }

        /// <summary>
        /// The Post overloads only fix the method to POST; every other argument passes straight
        /// through, so files and RequestContentType.File take effect only here.
        /// </summary>
        public static Task<HttpResponseMessage> PostRawAsync(string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            SendRawAsync(HttpMethod.Post, url, data: data, files: files, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest);

        public static Task<string> PostAsync(string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            SendAsync(HttpMethod.Post, url, data: data, files: files, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest);

        public static Task<T> PostAsync<T>(string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) where T : class =>
            SendAsync<T>(HttpMethod.Post, url, data: data, files: files, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest);

        /// <summary>
        /// The synchronous overloads block the calling thread until the async call completes; see
        /// ToSync for how exceptions surface.
        /// </summary>
        public static HttpResponseMessage PostRaw(string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            ToSync(() => SendRawAsync(HttpMethod.Post, url, data: data, files: files, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest));

        public static string Post(string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            ToSync(() => SendAsync(HttpMethod.Post, url, data: data, files: files, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest));

        public static T Post<T>(string url, object data = null, string[] files = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) where T : class =>
            ToSync(() => SendAsync<T>(HttpMethod.Post, url, data: data, files: files, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest));

        /// <summary>
        /// The Get overloads have no files parameter, and because the method is GET, BuildRequest
        /// always puts any data into the query string whatever requestContentType says.
        /// </summary>
        public static Task<HttpResponseMessage> GetRawAsync(string url, object data = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            SendRawAsync(HttpMethod.Get, url, data: data, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest);
        
        public static Task<string> GetAsync(string url, object data = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            SendAsync(HttpMethod.Get, url, data: data, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest);
        
    public static Task<T> GetAsync<T>(string url, object data = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) where T : class =>
            SendAsync<T>(HttpMethod.Get, url, data: data, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest);

        public static Task<byte[]> GetBytesAsync(string url, object data = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            SendAndGetBytesAsync(HttpMethod.Get, url, data: data, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest);

        public static HttpResponseMessage GetRaw(string url, object data = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            ToSync(() => SendRawAsync(HttpMethod.Get, url, data: data, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest));

        public static string Get(string url, object data = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            ToSync(() => SendAsync(HttpMethod.Get, url, data: data, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest));

        public static T Get<T>(string url, object data = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) where T : class =>
            ToSync(() => SendAsync<T>(HttpMethod.Get, url, data: data, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest));

        public static byte[] GetBytes(string url, object data = null,
            RequestContentType requestContentType = RequestContentType.Json, string authToken = null, int? timeoutInSec = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null) =>
            ToSync(() => SendAndGetBytesAsync(HttpMethod.Get, url, data: data, requestContentType: requestContentType, authToken: authToken, timeoutInSec: timeoutInSec, setupRequest: setupRequest));

        /// <summary>
        /// Wraps any Newtonsoft failure in an exception whose message carries the target type and
        /// the full response text, with the original kept as the inner exception.
        /// </summary>
        private static T JsonDeserialize<T>(string responseContent) where T : class
        {
            try
            {
                // A string target skips JSON parsing entirely, so a plain-text reply is returned
                // as is instead of failing to parse.
                if (typeof(T) == typeof(string))
                    return (T)(object)responseContent;

                return JsonConvert.DeserializeObject<T>(responseContent);
            }
            catch (Exception exception)
            {
                throw new Exception(string.Format("Unable to deserialize http response to type {0}, response message: {1}", typeof(T), responseContent), exception);
            }
        }

        /// <summary>
        /// Shapes the request from the method and content type: GET, DELETE or Url put data in the
        /// query, Json and Form put it in the body, and POST with File builds multipart. Any other
        /// combination, such as PUT with File, sends no content and drops the data.
        /// </summary>
        private static HttpRequestMessage BuildRequest(HttpMethod method, string url, object data, string[] files = null, RequestContentType requestContentType = RequestContentType.Json,
            string authToken = null, Func<HttpRequestMessage, HttpRequestMessage> setupRequest = null)
        {
            var request = new HttpRequestMessage(method, url);

            // Files alone start body building only for a POST with File type; otherwise a request
            // with null data gets no query and no content.
            if (data != null || (files != null && method == HttpMethod.Post && requestContentType == RequestContentType.File))
            {
                // Checked before the content type, so a GET with the default Json type still sends
                // its data as a query string, never as a JSON body.
                if (method == HttpMethod.Get || method == HttpMethod.Delete || requestContentType == RequestContentType.Url)
                {
                    var newUrl = string.Format("{0}?{1}", url, DataToFormUrlEncoded(data));
                    request.RequestUri = new Uri(newUrl);
                }
                else if (requestContentType == RequestContentType.Json)
                {
                    // Serializes the whole object with Newtonsoft defaults and sends it as a UTF-8
                    // body with content type application/json.
                    var content = JsonConvert.SerializeObject(data);
                    request.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
                }
                else if (requestContentType == RequestContentType.Form)
                {
                    request.Content = new StringContent(DataToFormUrlEncoded(data), System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
                }
                else if (method == HttpMethod.Post && requestContentType == RequestContentType.File)
                {
                    // Each data property becomes a text part named after the property, and each
                    // file becomes a part named "file" that carries its own file name.
                    var multiContent = new MultipartFormDataContent();

                    // Add post data
                    var formData = data != null ? DataToCollection(data) : new NameValueCollection();
                    // Null-valued properties are still sent, as empty parts, because
                    // DataToCollection turns null into an empty string.
                    foreach (string key in formData.AllKeys)
                    {
                        var content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(formData[key]));

                        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                        {
                            Name = key
                        };

                        multiContent.Add(content);
                    }

                    // Add files
                    if (files != null)
                    {
                        foreach (var file in files)
                        {
                            // The whole file is read into memory here, so a missing or unreadable
                            // path throws before any request is sent.
                            var fileContent = new ByteArrayContent(File.ReadAllBytes(file));

                            fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                            {
                                Name = "file",
                                FileName = Path.GetFileName(file)
                            };

                            multiContent.Add(fileContent);
                        }
                    }

                    request.Content = multiContent;
                }
            }

            if (authToken != null)
            {
                // The token is parsed as a complete header value, so it must include the scheme:
                // "Bearer abc" gives scheme Bearer and parameter abc. Text that does not parse as
                // a header value throws FormatException.
                request.Headers.Authorization = AuthenticationHeaderValue.Parse(authToken);
            }

            // Runs last so the hook sees the final URI, content and auth header; whatever it
            // returns is what gets sent, even a different request.
            if (setupRequest != null)
                request = setupRequest(request);

            return request;
        }

        /// <summary>
        /// Reads every public instance property by reflection, in the order reflection returns
        /// them, and escapes both name and value. For new { a = 1, b = "x y", c = (string)null }
        /// the loop builds "&amp;a=1&amp;b=x%20y&amp;c=", since Convert.ToString turns null into an
        /// empty string.
        /// </summary>
        private static string DataToFormUrlEncoded(object data)
        {
            string postData = string.Empty;

            foreach (var property in data.GetType().GetProperties())
            {
                postData += string.Format("&{0}={1}", System.Uri.EscapeDataString(property.Name), System.Uri.EscapeDataString(Convert.ToString(property.GetValue(data, new object[0]))));
            }

            // Each pair is written with a leading "&", so trimming removes the one before the
            // first pair, giving "a=1&b=x%20y&c=".
            return postData.TrimStart('&');
        }

        /// <summary>
        /// Same reflection walk as DataToFormUrlEncoded, but values stay unescaped because the
        /// multipart parts carry them as raw UTF-8 bytes.
        /// </summary>
        private static NameValueCollection DataToCollection(object data)
        {
            var collection = new NameValueCollection();

            foreach (var property in data.GetType().GetProperties())
            {
                collection.Add(property.Name, Convert.ToString(property.GetValue(data, new object[0])));
            }

            return collection;
        }

        /// <summary>
        /// The stopwatch starts before func runs, so the recorded time covers the send, the status
        /// check and reading the body.
        /// </summary>
        private static async Task<T> MeasureFunction<T>(HttpRequestMessage request, Func<Task<T>> func)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The Uri dimension is built from scheme, authority and path only, which leaves the
            // query string and any data placed in it out of the metric.
            var dimensions = new NameValueCollection
                {
                    { "Domain", request.RequestUri.DnsSafeHost },
                    { "Uri", string.Format("{0}://{1}/{2}", request.RequestUri.Scheme, request.RequestUri.Authority, request.RequestUri.AbsolutePath) },
                    { "Method", request.Method.ToString() },
                };

            try
            {
                var result = await func();
                LogManager.MetricLogger.Metric("Outbound.Http", stopwatch.ElapsedMilliseconds, "ms", OperationStatus.Success, dimensions);
                return result;
            }
            catch (Exception exception)
            {
                var error = string.Format("http {0} {1} failed, time:{2}ms, error:{3}", request.Method, request.RequestUri, stopwatch.ElapsedMilliseconds, exception);
                // On failure the full exception text is added as an extra dimension, and the
                // exception is then rethrown unchanged with throw.
                dimensions.Add("Error", error);
                LogManager.MetricLogger.Metric("Outbound.Http", stopwatch.ElapsedMilliseconds, "ms", OperationStatus.Failed, dimensions);
                throw;
            }
        }

        /// <summary>
        /// A per-call timeout is added on top of the client's own 60 second Timeout, so the shorter
        /// of the two wins: timeoutInSec = 10 cancels after 10 seconds, while timeoutInSec = 120 is
        /// still cut off at 60.
        /// </summary>
        private static Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request, int? timeoutInSec)
        {
            System.Threading.CancellationTokenSource cts = null;
            if (timeoutInSec.HasValue)
            {
                cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutInSec.Value));
            }

            Task<HttpResponseMessage> t = null;
            if (cts != null)
                t = _client.SendAsync(request, cts.Token);
            else
                t = _client.SendAsync(request);
            return t;
        }

        /// <summary>
        /// The status is checked before the body is read, so an error reply never reaches the
        /// caller as ordinary text.
        /// </summary>
        private static async Task<string> ReadResponseString(HttpResponseMessage response)
        {
            await EnsureSuccessStatusCode(response);
            return await response.Content.ReadAsStringAsync();
        }

        private static async Task<byte[]> ReadResponseBytes(HttpResponseMessage response)
        {
            await EnsureSuccessStatusCode(response);
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Throws for any status of 400 or more; 3xx codes that were not followed pass as success.
        /// </summary>
        private static async Task EnsureSuccessStatusCode(HttpResponseMessage response)
        {
            if (response.StatusCode >= System.Net.HttpStatusCode.BadRequest)
            {
                string responseMessage = null;
                try
                {
                    // A failure while reading the error body is swallowed so that the status error
                    // itself is still thrown.
                    responseMessage = await response.Content.ReadAsStringAsync();
                }
                catch { }
                // The body text, even an empty one, becomes the exception message; the fallback
                // text containing the status code is used only when reading the body threw.
                throw new System.Net.Http.HttpRequestException(responseMessage ?? $"服务器响应异常 {response.StatusCode}");
            }
        }

        /// <summary>
        /// Blocks until the task finishes, then rethrows the first inner exception, so a
        /// synchronous caller catches HttpRequestException or the deserialize error directly rather
        /// than an AggregateException.
        /// </summary>
        private static T ToSync<T>(Func<Task<T>> func)
        {
            try
            {
                var task = func();
                task.Wait();
                return task.Result;
            }
            catch (AggregateException aggregateException)
            {
                // An AggregateException with no inner exception is rethrown as it is.
                if (aggregateException.InnerException != null)
                    throw aggregateException.InnerException;
                else
                    throw;
            }
        }
    }
}
