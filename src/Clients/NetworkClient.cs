using Newtonsoft.Json.Linq;
using WellaVik.Entities;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WellaVik.Clients
{
    /// <summary>
    /// Base of the service clients: JSON requests against one base URL. No await here uses
    /// ConfigureAwait(false), so every continuation, and every stream handler callback, runs on
    /// the synchronization context of the caller.
    /// </summary>
    public class NetworkClient
    {
        protected HttpClient httpClient { get; }

        /// <summary>
        /// Relative paths resolve under the base URL, so a missing trailing slash is added: "v1/x"
        /// against "http://host/api" gives "http://host/api/v1/x". An empty URL leaves the client
        /// for absolute URLs only.
        /// </summary>
        public NetworkClient(string apiBaseUrl)
        {
            httpClient = new HttpClient();
            if (!string.IsNullOrEmpty(apiBaseUrl))
            {
                httpClient.BaseAddress = new Uri(apiBaseUrl.EndsWith("/") ? apiBaseUrl : apiBaseUrl + "/");
            }
        }

        public async Task<T> GetAsync<T>(string path, Dictionary<string, string> headers = null, bool authenticate = true)
        {
            var request = await CreateRequestAsync<object>(HttpMethod.Get, path, null, false, headers, authenticate);
            return await SendAsync<T>(request);
        }

        public async Task<TRes> PostAsync<TRes, TBody>(string path, TBody body, Dictionary<string, string> headers = null, bool authenticate = true)
        {
            var request = await CreateRequestAsync(HttpMethod.Post, path, body, true, headers, authenticate);
            return await SendAsync<TRes>(request);
        }

        public async Task<TRes> PatchAsync<TRes, TBody>(string path, TBody body, Dictionary<string, string> headers = null, bool authenticate = true)
        {
            var request = await CreateRequestAsync(new HttpMethod("PATCH"), path, body, true, headers, authenticate);
            return await SendAsync<TRes>(request);
        }

        public async Task<T> DeleteAsync<T>(string path, Dictionary<string, string> headers = null, bool authenticate = true)
        {
            var request = await CreateRequestAsync<object>(HttpMethod.Delete, path, null, false, headers, authenticate);
            return await SendAsync<T>(request);
        }

        /// <summary>
        /// Sends the request and reads the answer as server-sent events, each "data:" payload a
        /// StreamData JSON. Every answer goes to the handler as a StreamMessage keyed by its message
        /// id, then one completed message follows, then SignalCompletion. Cancelling the token
        /// aborts the read and throws OperationCanceledException.
        /// </summary>
        public async Task StreamAsync<T>(StreamDataHandler handler, HttpMethod method, string path, CancellationToken token, T body, Dictionary<string, string> headers, bool authenticate)
        {
            try
            {
                var request = await CreateRequestAsync(method, path, body, method != HttpMethod.Get, headers, authenticate);
                request.Headers.Accept.ParseAdd("text/event-stream");

                using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    if ((int)response.StatusCode >= 400)
                    {
                        throw new HttpRequestException(await ReadErrorMessageAsync(response));
                    }

                    // Disposing the response is the only way to stop a pending read on .NET
                    // Framework, so cancellation does that and the read error becomes a cancel.
                    using (token.Register(() => response.Dispose()))
                    using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync(), Encoding.UTF8))
                    {
                        var data = new StringBuilder();
                        while (true)
                        {
                            string line;
                            try
                            {
                                line = await reader.ReadLineAsync();
                            }
                            catch (Exception) when (token.IsCancellationRequested)
                            {
                                throw new OperationCanceledException(token);
                            }
                            token.ThrowIfCancellationRequested();

                            // A blank line ends an event; so does the end of the stream.
                            if (string.IsNullOrEmpty(line))
                            {
                                YieldEvent(handler, data.ToString());
                                data.Clear();
                                if (line == null) break;
                            }
                            else if (line.StartsWith("data:"))
                            {
                                string value = line.Substring(5);
                                if (data.Length > 0) data.Append('\n');
                                data.Append(value.StartsWith(" ") ? value.Substring(1) : value);
                            }
                        }
                    }
                }

                handler.YieldMessage(new StreamMessage(true));
            }
            finally
            {
                handler.SignalCompletion();
            }
        }

        private static void YieldEvent(StreamDataHandler handler, string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return;

            StreamData data = JsonUtils.Deserialize<StreamData>(json);
            if (data?.Answer != null)
            {
                handler.YieldMessage(new StreamMessage(data.Answer, data.MessageId));
            }
        }

        /// <summary>
        /// Builds a request with the caller's headers; when authenticate is true it also carries
        /// the current session's access token, which SessionManager refreshes when due.
        /// </summary>
        private async Task<HttpRequestMessage> CreateRequestAsync<TBody>(HttpMethod method, string path, TBody body, bool hasBody, Dictionary<string, string> headers, bool authenticate)
        {
            var request = new HttpRequestMessage(method, path);
            if (hasBody)
            {
                request.Content = new StringContent(JsonUtils.Serialize(body), Encoding.UTF8, "application/json");
            }

            if (authenticate)
            {
                Session session = await SessionManager.Instance.GetCurrentSessionAsync();
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session.AccessToken);
            }

            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.Remove(header.Key);
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return request;
        }

        private async Task<T> SendAsync<T>(HttpRequestMessage request)
        {
            using (var response = await httpClient.SendAsync(request))
            {
                if ((int)response.StatusCode >= 400)
                {
                    throw new HttpRequestException(await ReadErrorMessageAsync(response));
                }

                string content = await response.Content.ReadAsStringAsync();
                return string.IsNullOrWhiteSpace(content) ? default : JsonUtils.Deserialize<T>(content);
            }
        }

        /// <summary>
        /// The server's own message: "message", "error_description" or "error" of a JSON body, else
        /// the body text, else the status, e.g. "404 Not Found".
        /// </summary>
        protected static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response)
        {
            string content = await response.Content.ReadAsStringAsync();
            try
            {
                var json = JObject.Parse(content);
                string message = (string)(json["message"] ?? json["error_description"] ?? json["error"]);
                if (!string.IsNullOrEmpty(message)) return message;
            }
            catch (Exception)
            {
                // Not a JSON object: the text itself is the message.
            }

            return !string.IsNullOrWhiteSpace(content)
                ? content
                : $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }
    }
}
