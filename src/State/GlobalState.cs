/*
 * Holds settings shared by every project in one fixed settings collection, exposed as typed
 * properties over the base store. Simple values map straight to store keys named after each
 * property. The feedback map is kept as a JSON string and the indexing mode as its string form.
 */
using WellaVik.Enums;
using WellaVik.Models;
using WellaVik.Utils;
using System.Collections.Generic;

namespace WellaVik.State
{
    public class GlobalState : State
    {
        public GlobalState(string collectionName) : base(collectionName)
        {
        }

        /// <summary>
        /// Stays null until Initialize runs, and each Initialize call replaces it with a new
        /// instance.
        /// </summary>
        public static GlobalState Instance { get; private set; }

        public string Email
        {
            get { return GetValue<string>(nameof(Email)); }
            set { SetValue(nameof(Email), value); }
        }

        public string KeycloakUrl
        {
            get { return GetValue<string>(nameof(KeycloakUrl)); }
            set { SetValue(nameof(KeycloakUrl), value); }
        }

        /// <summary>
        /// Kept only in memory on this instance and never written to the settings store, so it is
        /// lost when Initialize replaces the instance.
        /// </summary>
        public string AnalyticsEventQueue { get; set; }

        public Dictionary<string, FeedbackOption> MessagesFeedback
        {
            // Each read deserializes a fresh dictionary, so changes to the returned object are
            // kept only when it is assigned back through the setter.
            get
            {
                var messagesFeedbackJson = GetValue<string>(nameof(MessagesFeedback));
                if (!string.IsNullOrEmpty(messagesFeedbackJson))
                {
                    return JsonUtils.Deserialize<Dictionary<string, FeedbackOption>>(messagesFeedbackJson);
                }

                return new Dictionary<string, FeedbackOption>();
            }
            set
            {
                var messagesFeedbackJson = JsonUtils.Serialize(value);
                SetValue(nameof(MessagesFeedback), messagesFeedbackJson);
            }
        }

        public ProjectIndexingMode ProjectIndexingMode
        {
            // Missing text falls back to Relevant, and so does text that ParseFromString cannot
            // turn into a value, because it then returns null.
            get
            {
                var indexingMode = GetValue<string>(nameof(ProjectIndexingMode));

                if (indexingMode != null)
                {
                    return EnumUtils.ParseFromString<ProjectIndexingMode>(indexingMode) ?? ProjectIndexingMode.Relevant;
                }

                return ProjectIndexingMode.Relevant;
            }

            set { SetValue(nameof(ProjectIndexingMode), EnumUtils.ParseToString(value)); }
        }

        public List<FeatureFlag> FeatureFlags
        {
            get { return GetValue<List<FeatureFlag>>(nameof(FeatureFlags)); }
            set { SetValue(nameof(FeatureFlags), value); }
        }

        public static void Initialize()
        {
            Instance = new GlobalState("WellaVik.GlobalState");
        }
    }
}
