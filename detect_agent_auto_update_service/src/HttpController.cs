/*
 * Wraps HttpWebRequest in static helpers that report failures inside an FQResult rather than by
 * throwing. Every helper calls DoWebRequest, which builds the request, applies the proxy, auth
 * header, timeout and cache bypass, and packs the outcome into a result. The public GET and POST
 * helpers only fix the method, content type and encoding. The GET helpers first append an encoded
 * query string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace detect_agent_auto_update_service
{
    class HttpController
    {
        /// <summary>
        /// The chosen encoding both encodes a POST body and decodes the response. Only POST writes
        /// a body; GET sends none whatever contentType says. On an HTTP error status the server's
        /// error body is read, otherwise the exception message is used. Data then holds that text
        /// plus the message, with RS_TIMEOUT for timeouts and RS_EXCEPTION otherwise. Other
        /// exceptions give RS_FAIL.
        /// </summary>
        static FQResult DoWebRequest(string address, string method, HTTP_CONTENT_TYPE contentType, HTTP_CONTENT_ENCODING contentEncoding
            , object body = null, string authHeader = null, int requestTimeout = 10000, bool addUserAgent = false)
        {
            FQResult result = new FQResult();
            Encoding encoding = null;
            switch (contentEncoding) 
            {
                case HTTP_CONTENT_ENCODING.UTF8: { encoding = Encoding.UTF8; break; }
                case HTTP_CONTENT_ENCODING.ASCII: { encoding = Encoding.ASCII; break; }
                case HTTP_CONTENT_ENCODING.SHIFT_JIS: { encoding = Encoding.GetEncoding("shift-jis"); break; }
            }

            string webResponse = string.Empty;
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(address);
                if(addUserAgent)
                {
                    webRequest.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:104.0; obdenix-vms-app) Gecko/20100101 Firefox/104.0";
                }
                webRequest.Method = method;
                // Sends the identity the process runs under, for servers using Windows
                // authentication.
                webRequest.Credentials = CredentialCache.DefaultCredentials;

                var webProxy = Configuration.CreateWebProxy();
                if (webProxy != null)
                {
                    webRequest.Proxy = webProxy;
                }

                if (authHeader != null)
                {
                    // The same token goes under two header names, so a server reading either one
                    // receives it.
                    webRequest.Headers.Add("X-Authorization", "Bearer " + authHeader);
                    webRequest.Headers.Add("Authorization", "Bearer " + authHeader);
                }
                if (method == HTTP_METHOD.POST)
                {
                    if (body != null)
                    {
                        switch (contentType)
                        {
                            case HTTP_CONTENT_TYPE.JSON:
                                {
                                    var requestBody = encoding.GetBytes(JsonConvert.SerializeObject(body));
                                    // ContentLength must be set before GetRequestStream is opened.
                                    webRequest.ContentLength = requestBody.Length;
                                    webRequest.ContentType = "application/json";
                                    using (var requestStream = webRequest.GetRequestStream())
                                    {
                                        requestStream.Write(requestBody, 0, requestBody.Length);
                                    }
                                }
                                break;
                            case HTTP_CONTENT_TYPE.FORM_URLENCODED:
                                {
                                    var requestBody = encoding.GetBytes(GetFormDataBody(body));
                                    webRequest.ContentLength = requestBody.Length;
                                    webRequest.ContentType = "application/x-www-form-urlencoded";
                                    using (var requestStream = webRequest.GetRequestStream())
                                    {
                                        requestStream.Write(requestBody, 0, requestBody.Length);
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        // A POST with no body still declares a zero length.
                        webRequest.ContentLength = 0;
                    }
                }
                webRequest.Timeout = requestTimeout;

                // BypassCache
                webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);

                using (WebResponse response = webRequest.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream(), encoding))
                    {
                        webResponse = reader.ReadToEnd();
                    }
                }

                result.Result = RESULT_ENUM.RS_OK;
                result.Data = webResponse;
            }
            catch (WebException ex)
            {
                // ProtocolError means the server replied with an error status, so ex.Response has
                // a readable body. Connection-level failures have no response.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream(), encoding))
                    {
                        webResponse = reader.ReadToEnd();
                    }
                }
                else
                {
                    webResponse = ex.Message;
                }

                result.Status = ex.Status;
                result.Result = ex.Status == WebExceptionStatus.Timeout ? RESULT_ENUM.RS_TIMEOUT : RESULT_ENUM.RS_EXCEPTION;
                // Example: a 404 with body "not found" gives "not found " followed by the
                // exception message.
                result.Data = $"{webResponse} {ex.Message}";
            }
            catch (TimeoutException ex)
            {
                result.Status = WebExceptionStatus.Timeout;
                result.Result = RESULT_ENUM.RS_TIMEOUT;
                result.Data = ex.Message;
            }
            catch (Exception ex)
            {
                result.Result = RESULT_ENUM.RS_FAIL;
                result.Data = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Joins the public properties as name=value pairs with '&amp;', in the order reflection
        /// returns them. Values are URL-encoded but names are not. Example: new { a = 1, b = "x y"
        /// } gives a=1&amp;b=x+y.
        /// </summary>
        static string GetFormDataBody(object body)
        {
            StringBuilder bodyBuilder = new StringBuilder();

            PropertyInfo[] properties = body.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                if (bodyBuilder.Length > 0)
                {
                    bodyBuilder.Append("&");
                }

                bodyBuilder.Append(property.Name);
                bodyBuilder.Append("=");
                bodyBuilder.Append(WebUtility.UrlEncode(property.GetValue(body)?.ToString()));
            }

            return bodyBuilder.ToString();
        }

        /// <summary>
        /// The only helper that can add the fixed User-Agent.
        /// </summary>
        public static FQResult SendPostRequest(string address, object body = null, string authHeader = null, int requestTimeout = 10000, bool addUserAgent = false)
        {
            return DoWebRequest(address, HTTP_METHOD.POST, HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8
                , body, authHeader, requestTimeout, addUserAgent);
        }

        public static FQResult SendPostRequestWithContentType(string address, HTTP_CONTENT_TYPE contentType, HTTP_CONTENT_ENCODING encoding, object body = null, string authHeader = null, int requestTimeout = 10000)
        {
            return DoWebRequest(address, HTTP_METHOD.POST, contentType, encoding
                , body, authHeader, requestTimeout, false);
        }

        /// <summary>
        /// The returned string already starts with '?' or '&amp;', so it is appended directly.
        /// </summary>
        public static FQResult SendGetRequest(string address, Dictionary<string, string> queryStrings = null,
            string authHeader = null, int requestTimeout = 10000)
        {
            if (queryStrings != null)
            {
                address += BuildHttpQueryString(address, queryStrings);
            }

            return DoWebRequest(address, HTTP_METHOD.GET, HTTP_CONTENT_TYPE.JSON, HTTP_CONTENT_ENCODING.UTF8
                , null, authHeader, requestTimeout, false);
        }

        public static FQResult SendGetRequest(string address, HTTP_CONTENT_ENCODING encoding, Dictionary<string, string> queryStrings = null,
            string authHeader = null, int requestTimeout = 10000)
        {
            if (queryStrings != null)
            {
                address += BuildHttpQueryString(address, queryStrings);
            }

            return DoWebRequest(address, HTTP_METHOD.GET, HTTP_CONTENT_TYPE.JSON, encoding
                , null, authHeader, requestTimeout, false);
        }

        /// <summary>
        /// Runs the blocking GET on a thread-pool task, which holds that thread until the request
        /// completes or times out.
        /// </summary>
        public static Task<FQResult> SendGetRequestAsync(string address, Dictionary<string, string> queryStrings = null,
            string authHeader = null, int requestTimeout = 10000)
        {
            return Task.Factory.StartNew(() =>
            {
                return SendGetRequest(address, queryStrings, authHeader, requestTimeout);
            });
        }

        static string BuildHttpQueryString(string url, Dictionary<string, string> queryStrings)
        {
            if (queryStrings == null || queryStrings.Count == 0)
            {
                return string.Empty;
            }

            bool referenceFromUrl = url.Contains("?");

            StringBuilder queryBuilder = new StringBuilder();
            foreach (var pair in queryStrings)
            {
                queryBuilder.Append((!referenceFromUrl && queryBuilder.Length == 0) ? "?" : "&");
                queryBuilder.Append(WebUtility.UrlEncode(pair.Key));
                queryBuilder.Append("=");
                queryBuilder.Append(WebUtility.UrlEncode(pair.Value));
            }

            return queryBuilder.ToString();
        }
    }

    /// <summary>
    /// Result starts as RS_FAIL, so an unfilled result reads as failure. Status is set only on web
    /// or timeout errors.
    /// </summary>
    class FQResult
    {
        public RESULT_ENUM Result { get; set; } = RESULT_ENUM.RS_FAIL;
        public object Data { get; set; }
        public WebExceptionStatus Status { get; set; }

        public FQResult()
        {

        }

        public FQResult(RESULT_ENUM result, object data)
        {
            this.Result = result;
            this.Data = data;
        }

        /// <summary>
        /// A lone string binds here rather than to FQResult(object), so it becomes an RS_FAIL error
        /// message.
        /// </summary>
        public FQResult(string errorMsg, RESULT_ENUM result = RESULT_ENUM.RS_FAIL)
        {
            this.Result = result;
            this.Data = errorMsg;
        }

        public FQResult(object data)
        {
            this.Result = RESULT_ENUM.RS_OK;
            this.Data = data;
        }
    }
}
