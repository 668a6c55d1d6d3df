using WellaVik.Clients;
using WellaVik.Enums;
using WellaVik.Models;
using WellaVik.State;
using WellaVik.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WellaVik.Analytics
{
    /// <summary>
    /// Records product analytics. Events wait in GlobalState.AnalyticsEventQueue (JSON, kept in
    /// memory) until Resume has been called after sign-in; from then on the queue is sent to the
    /// API after every new event. A failed send puts the events back for the next attempt.
    /// </summary>
    public static class Analytics
    {
        private static readonly object _queueLock = new object();
        private static bool _resumed;

        /// <summary>
        /// Sends only sizes and counts of the code, not the code itself.
        /// </summary>
        public static async Task RegisterEventAsync(AnalyticsEventType eventType, string code, List<KnowledgeSource> knowledgeSources, string language, string messageId, QuickCommandAnalyticsEvent quickCommand = null)
        {
            var data = new Dictionary<string, object>
            {
                { "charBlocks", StringUtils.GetCharBlocksAmountFromText(code ?? "") },
                { "lines", StringUtils.GetLinesAmountFromText(code ?? "") },
                { "language", language },
                { "knowledgeSources", (knowledgeSources ?? new List<KnowledgeSource>()).Select(k => k.Slug).ToList() },
                { "messageId", messageId }
            };
            if (quickCommand != null)
            {
                data["quickCommand"] = quickCommand;
            }

            await EnqueueAsync(new AnalyticsEvent(eventType, data));
        }

        public static async Task RegisterFeedbackEventAsync(string messageId, FeedbackOption option, List<FeedbackReason> reasons, string reasonDetails)
        {
            await EnqueueAsync(new AnalyticsEvent(AnalyticsEventType.UserFeedbackProvided, new Dictionary<string, object>
            {
                { "messageId", messageId },
                { "feedback", option.ParseToString() },
                { "reasons", (reasons ?? new List<FeedbackReason>()).Select(r => r.ParseToString()).ToList() },
                { "reasonDetails", reasonDetails }
            }));
        }

        public static void RegisterMessageFeedbackLocally(string messageId, FeedbackOption option)
        {
            var feedback = GlobalState.Instance.MessagesFeedback;
            feedback[messageId] = option;
            GlobalState.Instance.MessagesFeedback = feedback;
        }

        /// <summary>
        /// The wire text of the feedback given to the message ("LIKE" or "DISLIKE"), or null if
        /// none was given.
        /// </summary>
        public static string GetLocalMessageFeedback(string messageId)
        {
            return GlobalState.Instance.MessagesFeedback.TryGetValue(messageId, out FeedbackOption option)
                ? option.ParseToString()
                : null;
        }

        /// <summary>
        /// Starts sending: called once the user is signed in. The queued events go out in the
        /// background.
        /// </summary>
        public static void Resume()
        {
            _resumed = true;
            _ = FlushAsync();
        }

        private static List<AnalyticsEvent> ReadQueue()
        {
            string json = GlobalState.Instance.AnalyticsEventQueue;
            return string.IsNullOrEmpty(json)
                ? new List<AnalyticsEvent>()
                : JsonUtils.Deserialize<List<AnalyticsEvent>>(json) ?? new List<AnalyticsEvent>();
        }

        private static async Task EnqueueAsync(AnalyticsEvent analyticsEvent)
        {
            lock (_queueLock)
            {
                var queue = ReadQueue();
                queue.Add(analyticsEvent);
                GlobalState.Instance.AnalyticsEventQueue = JsonUtils.Serialize(queue);
            }

            if (_resumed)
            {
                await FlushAsync();
            }
        }

        /// <summary>
        /// Takes the whole queue and sends it in one request; on failure the events go back in
        /// front of any queued meanwhile. Never throws.
        /// </summary>
        private static async Task FlushAsync()
        {
            List<AnalyticsEvent> events = null;
            try
            {
                lock (_queueLock)
                {
                    events = ReadQueue();
                    if (events.Count == 0 || CodeBuddyClient.Instance == null) return;
                    GlobalState.Instance.AnalyticsEventQueue = null;
                }

                await CodeBuddyClient.Instance.RegisterAnalyticsEventsAsync(events);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                lock (_queueLock)
                {
                    if (events != null && GlobalState.Instance != null)
                    {
                        events.AddRange(ReadQueue());
                        GlobalState.Instance.AnalyticsEventQueue = JsonUtils.Serialize(events);
                    }
                }
            }
        }
    }
}
