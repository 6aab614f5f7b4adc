/*
 * Sends HTTP requests through one shared client and turns each failure into an empty result plus
 * an error message instead of an exception. webRequest makes the call; CallInternetAPI URL-encodes
 * form values and hands the body to it, and checkLAN pings a host and writes the outcome to the
 * log queue.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace Common.Utilities
{
    public class AjaxCall
    {
        /// <summary>
        /// The client has no timeout of its own; each call's limit comes from the cancellation
        /// source in webRequest.
        /// </summary>
        private static readonly HttpClient client = new HttpClient() { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// One HTTP call. A non-empty token goes as "Authorization: Bearer token".
        /// Returns the response body; on failure "" with errMsg set.
        /// </summary>
        public static string webRequest(string url, string data, string token, string method, string contentType, int timeout, ref string errMsg)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url))
                using (CancellationTokenSource cts = timeout > 0 ? new CancellationTokenSource(timeout) : new CancellationTokenSource())
                {
                    if (!string.IsNullOrEmpty(token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // Only GET goes without a body; null data is sent as an empty body.
                    if (method.ToUpper() != "GET")
                        request.Content = new StringContent(data ?? "", Encoding.UTF8, contentType);

                    using (HttpResponseMessage response = client.Send(request, cts.Token))
                    using (StreamReader reader = new StreamReader(response.Content.ReadAsStream(cts.Token)))
                    {
                        string body = reader.ReadToEnd();
                        // The body is read even on a failure status, so errMsg looks like "(404)
                        // Not Found: <body>".
                        if (!response.IsSuccessStatusCode)
                        {
                            errMsg = "(" + (int)response.StatusCode + ") " + response.ReasonPhrase + ": " + body;
                            return "";
                        }
                        return body;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The timeout's cancellation is caught here, ahead of the general handler, so the
                // message reports the limit and the URL.
                errMsg = "The operation has timed out (" + timeout + " ms): " + url;
                return "";
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// POSTs form data ("key=value&amp;..."; each value is URL-encoded here) and returns the body, "" on failure.
        /// </summary>
        public static string CallInternetAPI(string url, string postData, int timeout)
        {
            // Only the text after the first '=' is escaped, so "name=a b&x=1=2" becomes
            // "name=a%20b&x=1%3D2"; pieces without '=' pass through unchanged.
            string[] pairs = (postData ?? "").Split('&');
            for (int i = 0; i < pairs.Length; i++)
            {
                int eq = pairs[i].IndexOf('=');
                if (eq >= 0)
                    pairs[i] = pairs[i].Substring(0, eq + 1) + Uri.EscapeDataString(pairs[i].Substring(eq + 1));
            }
            // The error text is discarded, so callers see only the empty string on failure.
            string errMsg = "";
            return webRequest(url, string.Join("&", pairs), "", "POST", "application/x-www-form-urlencoded", timeout, ref errMsg);
        }

        /// <summary>
        /// Pings the address and logs whether the LAN reaches it.
        /// </summary>
        public static void checkLAN(string ip, ThreadWriteToFile threadWriteFile)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // Waits up to 3000 ms; a non-success status or an exception logs an error
                    // entry instead of an event.
                    PingReply reply = ping.Send(ip, 3000);
                    if (reply.Status == IPStatus.Success)
                        threadWriteFile.Enqueue(new EventLog("checkLAN", "Kết nối LAN tới " + ip + " thành công (" + reply.RoundtripTime + " ms)"));
                    else
                        threadWriteFile.Enqueue(new ErrorLog("checkLAN", "Không kết nối được LAN tới " + ip + ": " + reply.Status));
                }
            }
            catch (Exception ex)
            {
                threadWriteFile.Enqueue(new ErrorLog("checkLAN", "Không kết nối được LAN tới " + ip + ": " + ex.Message));
            }
        }
    }
}
