/*
 * Wraps WebRequest for two jobs: a quick HEAD probe that reports whether a server answers, and a
 * blocking POST that returns the response body as text. IsAvailable swallows every failure and
 * reports false, while PostData lets request and network exceptions reach the caller.
 */
using System;
using System.Net;
using System.IO;

namespace SELVEREN.Common.Web
{
    public class HttpServer : IHttpServer
    {
        public bool IsAvailable(Uri serverUri)
        {
            try
            {
                var webRequest = WebRequest.Create(serverUri) as HttpWebRequest;
                // URIs with a non-HTTP scheme yield a request that is not an HttpWebRequest, so
                // the probe reports false.
                if (webRequest != null)
                {
                    // Three seconds, in milliseconds; a timeout throws and is caught as
                    // unavailable.
                    webRequest.Timeout = 3000;
                    webRequest.Method = "HEAD";

                    using (var webResponse = webRequest.GetResponse() as HttpWebResponse)
                    {
                        if (webResponse != null)
                        {
                            // GetResponse throws WebException for error statuses, so in practice
                            // only 1xx to 3xx codes reach these checks; any other code falls
                            // through to false.
                            var statusCode = (int)webResponse.StatusCode;

                            // (100-399) All good
                            if (statusCode >= 100 && statusCode < 400)
                            {
                                return true;
                            }

                            // (500-510) Internal Server Errors
                            if (statusCode >= 500 && statusCode <= 510)
                            {
                                // The server is (currently) not available
                                return false;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including error statuses, timeouts and unsupported schemes,
                // counts as unavailable.
                return false;
            }

            return false;
        }

        public string PostData(Uri postUri, byte[] data, int timeout, string contentType)
        {
            var request = WebRequest.Create(postUri);
            request.Method = "POST";
            request.ContentType = contentType;
            // ContentLength must equal the number of bytes written below, and data must be
            // non-null.
            request.ContentLength = data.Length;
            request.Timeout = timeout;

            using (var stream = request.GetRequestStream())
            {
                if (stream == null) return string.Empty;

                stream.Write(data, 0, data.Length);

                // GetResponse sends the body and waits for the reply; timeouts and error statuses
                // throw here straight to the caller.
                var response = request.GetResponse();

                try
                {
                    if (response == null) return string.Empty;

                    using (var responseStream = response.GetResponseStream())
                    {
                        if (responseStream == null) return string.Empty;

                        using (var streamReader = new StreamReader(responseStream))
                        {
                            // Reads the whole body with StreamReader's default UTF-8 decoding,
                            // unless the body starts with a byte order mark.
                            return streamReader.ReadToEnd();
                        }
                    }
                }
                finally
                {
                    // The finally block disposes the response even after an early return or a read
                    // failure.
                    IDisposable disposable = response;
                    if (disposable != null) disposable.Dispose();
                }
            }
        }
    }
}
