// Stand-in for WebView2's CoreWebView2: one headless Chromium page driven over the DevTools protocol, with
// WebView2's host-object bridge (chrome.webview.hostObjects) rebuilt on a DevTools binding.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Like WebView2, every member throws InvalidOperationException when called off the thread that created it,
    /// and host-object methods run on that thread. Scripts wait for the document of the last Navigate to be
    /// parsed (DOMContentLoaded) before they run, as WebView2 runs them in the new document.
    /// </summary>
    public class CoreWebView2
    {
        private const string BindingName = "__webView2HostCall";

        /// <summary>
        /// Installs chrome.webview.hostObjects.NAME in a page: any property is a function whose call returns a
        /// promise, settled by __settleHostCall when the .NET method ends. "then" stays undefined so that
        /// awaiting the proxy itself gives the proxy.
        /// </summary>
        private const string HostObjectScript = @"(function (name) {
    var webview = (window.chrome = window.chrome || {}).webview = window.chrome.webview || {};
    var objects = webview.hostObjects = webview.hostObjects || {};
    var calls = webview.__hostCalls = webview.__hostCalls || { next: 0, pending: {} };
    webview.__settleHostCall = function (id, ok, value) {
        var call = calls.pending[id];
        if (!call) return;
        delete calls.pending[id];
        if (ok) call.resolve(value); else call.reject(new Error(value));
    };
    objects[name] = new Proxy({}, {
        get: function (target, method) {
            if (typeof method !== 'string' || method === 'then') return undefined;
            return function () {
                var args = Array.prototype.slice.call(arguments);
                return new Promise(function (resolve, reject) {
                    var id = ++calls.next;
                    calls.pending[id] = { resolve: resolve, reject: reject };
                    window." + BindingName + @"(JSON.stringify({ id: id, name: name, method: method, args: args }));
                });
            };
        }
    });
})";

        private readonly DevToolsConnection _connection;
        private readonly Thread _owner;
        private readonly SynchronizationContext _context;
        private readonly ConcurrentDictionary<string, object> _hostObjects = new ConcurrentDictionary<string, object>();
        private Task _setup = Task.CompletedTask;
        private Task _documentReady = Task.CompletedTask;
        private TaskCompletionSource<bool> _pendingDocument;

        internal CoreWebView2(DevToolsConnection connection, Thread owner, SynchronizationContext context, string devToolsUrl)
        {
            _connection = connection;
            _owner = owner;
            _context = context;
            DevToolsUrl = devToolsUrl;
            _connection.EventReceived += OnEvent;
        }

        /// <summary>
        /// The page's DevTools WebSocket address (ws://127.0.0.1:PORT/devtools/page/ID), where a person or a
        /// script can drive the same page.
        /// </summary>
        public string DevToolsUrl { get; }

        internal async Task StartAsync()
        {
            await _connection.SendAsync("Page.enable").ConfigureAwait(false);
            await _connection.SendAsync("Runtime.enable").ConfigureAwait(false);
            await _connection.SendAsync("Runtime.addBinding", new { name = BindingName }).ConfigureAwait(false);
        }

        /// <summary>
        /// Makes chrome.webview.hostObjects.NAME an async proxy of rawObject in every page loaded afterwards.
        /// </summary>
        public void AddHostObjectToScript(string name, object rawObject)
        {
            CheckAccess();
            _hostObjects[name] = rawObject ?? throw new ArgumentNullException(nameof(rawObject));
            var source = HostObjectScript + "(" + JsonConvert.SerializeObject(name) + ");";
            var previous = _setup;
            _setup = Task.Run(async () =>
            {
                await previous.ConfigureAwait(false);
                await _connection.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source }).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Loads an absolute URI; a rooted file path is taken as its file:/// URI.
        /// </summary>
        public void Navigate(string uri)
        {
            CheckAccess();
            if (Path.IsPathRooted(uri) && !uri.Contains("://"))
            {
                uri = new Uri(uri).AbsoluteUri;
            }
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _))
            {
                throw new ArgumentException("The URI is not absolute: " + uri, nameof(uri));
            }

            var document = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingDocument = document;
            var setup = _setup;
            _documentReady = Task.Run(async () =>
            {
                await setup.ConfigureAwait(false);
                var result = await _connection.SendAsync("Page.navigate", new { url = uri }).ConfigureAwait(false);
                if (result["errorText"] != null)
                {
                    Console.Error.WriteLine($"WebView2 stand-in: navigation to {uri} failed: {result["errorText"]}");
                }
                await Task.WhenAny(document.Task, Task.Delay(TimeSpan.FromSeconds(30))).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Runs a script in the page and returns its value as JSON ("null" for undefined, for a value with no JSON
        /// form and when the script throws). A promise is not awaited, as in WebView2.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            CheckAccess();
            return EvaluateAsync(javaScript);
        }

        /// <summary>
        /// Like <see cref="ExecuteScriptAsync"/>, with the JSON in <see cref="CoreWebView2ExecuteScriptResult.ResultAsJson"/>.
        /// </summary>
        public Task<CoreWebView2ExecuteScriptResult> ExecuteScriptWithResultAsync(string javaScript)
        {
            CheckAccess();
            return EvaluateWithResultAsync(javaScript);
        }

        /// <summary>
        /// Writes a PNG screenshot of the page to path.
        /// </summary>
        public async Task CapturePreviewToFileAsync(string path)
        {
            CheckAccess();
            await _documentReady.ConfigureAwait(false);
            var shot = await _connection.SendAsync("Page.captureScreenshot", new { format = "png" }).ConfigureAwait(false);
            File.WriteAllBytes(path, Convert.FromBase64String((string)shot["data"]));
        }

        internal void Disconnect()
        {
            _connection.EventReceived -= OnEvent;
            _connection.Dispose();
        }

        private async Task<CoreWebView2ExecuteScriptResult> EvaluateWithResultAsync(string javaScript)
        {
            return new CoreWebView2ExecuteScriptResult(await EvaluateAsync(javaScript).ConfigureAwait(false));
        }

        private async Task<string> EvaluateAsync(string javaScript)
        {
            await _documentReady.ConfigureAwait(false);
            var evaluation = await _connection.SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true }).ConfigureAwait(false);
            if (evaluation["exceptionDetails"] is JObject exception)
            {
                Console.Error.WriteLine($"WebView2 stand-in: script failed: {exception["exception"]?["description"] ?? exception["text"]}");
                return "null";
            }
            return evaluation["result"]?["value"] is JToken value ? value.ToString(Formatting.None) : "null";
        }

        private void CheckAccess()
        {
            if (Thread.CurrentThread != _owner)
            {
                throw new InvalidOperationException("CoreWebView2 members can only be accessed from the UI thread.");
            }
        }

        private void OnEvent(string method, JObject parameters)
        {
            switch (method)
            {
                case "Page.domContentEventFired":
                    _pendingDocument?.TrySetResult(true);
                    break;
                case "Runtime.bindingCalled" when (string)parameters["name"] == BindingName:
                    var call = JObject.Parse((string)parameters["payload"]);
                    var contextId = (int)parameters["executionContextId"];
                    _context.Post(_ => _ = CallHostObjectAsync(call, contextId), null);
                    break;
                case "Runtime.exceptionThrown":
                    Console.Error.WriteLine($"WebView2 stand-in: page error: {parameters["exceptionDetails"]?["exception"]?["description"] ?? parameters["exceptionDetails"]?["text"]}");
                    break;
                case "Runtime.consoleAPICalled" when (string)parameters["type"] == "error":
                    Console.Error.WriteLine("WebView2 stand-in: page console.error: " + string.Join(" ", parameters["args"].Select(arg => arg["value"] ?? arg["description"])));
                    break;
            }
        }

        /// <summary>
        /// Runs on the owner thread: calls the public method named in the call with its JSON arguments converted
        /// to the parameter types, awaits a returned task, and settles the page's promise.
        /// </summary>
        private async Task CallHostObjectAsync(JObject call, int contextId)
        {
            bool ok;
            string valueJson;
            try
            {
                var (returnsValue, value) = await InvokeAsync((string)call["name"], (string)call["method"], call["args"] as JArray ?? new JArray());
                ok = true;
                valueJson = returnsValue ? JsonConvert.SerializeObject(value) : "undefined";
            }
            catch (Exception ex)
            {
                ok = false;
                valueJson = JsonConvert.SerializeObject((ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message);
            }

            try
            {
                var settle = $"window.chrome.webview.__settleHostCall({(int)call["id"]}, {(ok ? "true" : "false")}, {valueJson})";
                await _connection.SendAsync("Runtime.evaluate", new { expression = settle, contextId }).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // The page that made the call is gone.
            }
        }

        /// <summary>
        /// Gives whether the method returns a value (not void, not a plain Task) and that value.
        /// </summary>
        private async Task<(bool, object)> InvokeAsync(string objectName, string methodName, JArray args)
        {
            if (!_hostObjects.TryGetValue(objectName, out var target))
            {
                throw new InvalidOperationException($"No host object named {objectName}.");
            }
            var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(candidate => candidate.Name == methodName && candidate.DeclaringType != typeof(object) && candidate.GetParameters().Length >= args.Count)
                ?? throw new InvalidOperationException($"The host object {objectName} has no method {methodName} taking {args.Count} arguments.");

            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (i < args.Count && type == typeof(object) && args[i] is JArray array)
                {
                    // As WebView2 does: a JavaScript array given for an object comes as an object[] of its values.
                    values[i] = array.Select(item => item.ToObject<object>()).ToArray();
                }
                else if (i < args.Count && args[i].Type != JTokenType.Null && args[i].Type != JTokenType.Undefined)
                {
                    values[i] = args[i].ToObject(type);
                }
                else if (parameters[i].HasDefaultValue)
                {
                    values[i] = parameters[i].DefaultValue;
                }
                else
                {
                    values[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
                }
            }

            var returned = method.Invoke(target, values);
            if (returned is Task task)
            {
                await task;
                var generic = method.ReturnType.IsGenericType;
                return (generic, generic ? method.ReturnType.GetProperty("Result").GetValue(task) : null);
            }
            return (method.ReturnType != typeof(void), returned);
        }
    }
}
