// Stand-in for WebView2's link to its browser process: one DevTools protocol connection to a Chromium page.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Sends DevTools protocol commands over one WebSocket and hands events to <see cref="EventReceived"/>,
    /// which runs on the receiving thread, so handlers must not wait there for another answer.
    /// </summary>
    internal sealed class DevToolsConnection : IDisposable
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private int _nextId;

        public event Action<string, JObject> EventReceived;

        public static async Task<DevToolsConnection> ConnectAsync(string webSocketUrl)
        {
            var connection = new DevToolsConnection();
            connection._socket.Options.Proxy = null;
            await connection._socket.ConnectAsync(new Uri(webSocketUrl), CancellationToken.None).ConfigureAwait(false);
            _ = Task.Run(connection.ReceiveLoopAsync);
            return connection;
        }

        /// <summary>
        /// Sends a command and returns its "result"; an "error" answer throws InvalidOperationException.
        /// </summary>
        public async Task<JObject> SendAsync(string method, object parameters = null)
        {
            var id = Interlocked.Increment(ref _nextId);
            var answer = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = answer;

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { id, method, @params = parameters ?? new object() }));
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                _pending.TryRemove(id, out _);
                throw;
            }
            finally
            {
                _sendLock.Release();
            }

            var response = await answer.Task.ConfigureAwait(false);
            if (response["error"] is JObject error)
            {
                throw new InvalidOperationException($"{method}: {error["message"]}");
            }
            return response["result"] as JObject ?? new JObject();
        }

        private async Task ReceiveLoopAsync()
        {
            var buffer = new byte[65536];
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                        if (received.MessageType == WebSocketMessageType.Close)
                        {
                            return;
                        }
                        message.Write(buffer, 0, received.Count);
                    }
                    while (!received.EndOfMessage);

                    Dispatch(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
                }
            }
            catch (Exception)
            {
                // The socket closed under the loop (the browser went away); pending commands fail below.
            }
            finally
            {
                foreach (var id in _pending.Keys)
                {
                    if (_pending.TryRemove(id, out var answer))
                    {
                        answer.TrySetException(new InvalidOperationException("The browser connection is closed."));
                    }
                }
            }
        }

        private void Dispatch(JObject message)
        {
            if (message["id"] != null)
            {
                if (_pending.TryRemove((int)message["id"], out var answer))
                {
                    answer.TrySetResult(message);
                }
                return;
            }

            try
            {
                EventReceived?.Invoke((string)message["method"], message["params"] as JObject ?? new JObject());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"WebView2 stand-in: event {message["method"]} failed: {ex.Message}");
            }
        }

        public void Dispose()
        {
            _socket.Dispose();
        }
    }
}
