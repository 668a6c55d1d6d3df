/*
 * Connects the host to a web page shown in a WebView2 control: each private method builds a
 * JavaScript call, mostly on the page's viewState object, and runs it in the page. The constructor
 * sets up SecretState and GlobalState, hands these methods to a BridgeController as delegates and
 * publishes itself through Instance. Init must run before any delegate fires, because it supplies
 * the WebView every script call uses; it also builds the BridgeE2E object on the same controller.
 * Telemetry calls switch to the main thread and swallow their own errors, and the other script
 * calls do neither.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using WellaVik.Controllers;
using WellaVik.Enums;
using WellaVik.Models;
using WellaVik.State;
using WellaVik.Utils;

namespace WellaVik
{
    public class Bridge
    {
        /// <summary>
        /// Null until Init runs; every script method dereferences it, so a call that comes earlier
        /// throws NullReferenceException.
        /// </summary>
        CoreWebView2 WebView { get; set; }

        BridgeController Controller { get; set; }
        public BridgeE2E E2E { get; set; }

        public static Bridge Instance
        {
            get; private set;
        }

        public Bridge()
        {
            SecretState.Initialize();
            GlobalState.Initialize();

            // The controller gets no reference to the WebView, only these delegates, so every page
            // update it makes goes through the methods below.
            this.Controller = new BridgeController(
                SetStateAsync,
                GetStateAsync,
                UnsetStateAsync,
                StreamAsync,
                SendChatMessageAsync,
                SetActiveChatIdAsync,
                SendTelemetryEventAsync,
                SendTelemetryErrorAsync,
                SendTelemetryCodeEventAsync
            );

            Bridge.Instance = this;
        }

        public void Init(CoreWebView2 webView)
        {
            this.WebView = webView;
            this.E2E = new BridgeE2E(this.Controller);
        }

        private async Task SetStateAsync(string json)
        {
            // The text is spliced in as a JavaScript expression, so it must already be a valid
            // object literal; the script's result is discarded.
            await this.WebView.ExecuteScriptWithResultAsync($"viewState.set({json});");
        }

        private async Task SetActiveChatIdAsync(string id)
        {
            await this.WebView.ExecuteScriptWithResultAsync($"viewState.setActiveChatId('{id}');");
        }

        private async Task SetStateAsync(ViewState state)
        {
            // Null members are dropped, so the object sent to the page carries only the fields
            // that were set on state.
            var json = JsonUtils.Serialize(state, new(), ignoreNulls: true);
            await this.SetStateAsync(json);
        }

        public async Task<ViewState> GetStateAsync()
        {
            var result = await this.WebView.ExecuteScriptWithResultAsync("viewState.get()");
            // A null script result yields null instead of throwing; otherwise the page's returned
            // JSON is parsed back into a ViewState.
            return result is not null
                ? JsonUtils.Deserialize<ViewState>(result.ResultAsJson)
                : null!;
        }

        private async Task UnsetStateAsync(List<string> keys)
        {
            // Each key becomes a member set to null, e.g. keys a and b give { "a": null, "b": null
            // }; an empty list sends an object with no members.
            var elementsStr = string.Join(", ", keys.Select(key => $"\"{key}\": null"));
            var deleteJson = $"{{ {elementsStr} }}";

            await this.SetStateAsync(deleteJson);
        }

        private async Task StreamAsync(string id, string? content = null, string? error = null, bool? complete = false)
        {
            // Null content, error or complete are left out; complete defaults to false, which is
            // not null, so it is sent unless the caller passes null.
            var json = JsonUtils.Serialize(new BridgeMessage<object[]>()
            {
                Type = MessageType.Stream,
                Id = id,
                Content = content,
                Error = error,
                Complete = complete
            }, ignoreNulls: true);

            await this.WebView.ExecuteScriptAsync($"viewState.stream({json});");
        }

        private async Task SendChatMessageAsync(string conversationId, ChatEntry entry)
        {
            var json = JsonUtils.Serialize(entry);
            await this.WebView.ExecuteScriptWithResultAsync($"viewState.sendChatEntry('{conversationId}', {json})");
        }

        /// <summary>
        /// The script call runs on the main thread, as the WebView requires, and the returned task
        /// completes once the page has taken the event. Exceptions are written to the console and
        /// never reach the caller.
        /// </summary>
        private Task SendTelemetryAsync(string type, string eventName, Dictionary<string, object>? context)
        {
            return ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    // Type and event name are quoted as JavaScript strings; a context adds a third
                    // argument, e.g. sendTelemetryEvent('event', 'opened', {"k":1}), and without
                    // one only two are passed.
                    List<string> args = new List<string>() { $"'{type}'", $"'{eventName}'" };

                    if (context != null)
                    {
                        var contextJson = JsonConvert.SerializeObject(context);
                        args.Add(contextJson);
                    }
                    await WebView.ExecuteScriptAsync($"sendTelemetryEvent({string.Join(", ", args)})");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine(ex.StackTrace);
                }
            }).Task;
        }

        public Task SendTelemetryEventAsync(string eventName, Dictionary<string, object>? context)
        {
            return SendTelemetryAsync("event", eventName, context);
        }

        public Task SendTelemetryErrorAsync(string eventName, Dictionary<string, object>? context)
        {
            return SendTelemetryAsync("error", eventName, context);
        }

        public Task SendTelemetryCodeEventAsync(string eventName, string text, string language, List<KnowledgeSource>? knowledgeSources = null)
        {
            // Only counts and the language leave this method, never the text itself; a null source
            // list counts as 0.
            var context = new Dictionary<string, object>()
                {
                    { "charBlocks", StringUtils.GetCharBlocksAmountFromText(text) },
                    { "lines", StringUtils.GetLinesAmountFromText(text) },
                    { "language", language },
                    { "knowledgeSources", knowledgeSources?.Count ?? 0 },
                };
            return SendTelemetryEventAsync(eventName, context);
        }
    }
}
