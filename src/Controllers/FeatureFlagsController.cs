/*
 * Decides whether project indexing may run by combining the indexing mode in GlobalState with
 * feature flags from CodeBuddyClient. The flags are cached in GlobalState.FeatureFlags.
 * GetFeatureFlagsAsync refetches when forced or when the cache is null or empty, and
 * CleanFeatureFlags clears the cache so the next read fetches again.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WellaVik.Clients;

using WellaVik.Models;
using WellaVik.Enums;
using WellaVik.State;

namespace WellaVik.Controllers
{
    public class FeatureFlagsController
    {
        private BridgeController _bridge { get; set; }
        /// <summary>
        /// Matches an active flag with domain "project-indexing" and action "full-mode". A null
        /// list makes Exists throw, and the callers turn that into false.
        /// </summary>
        private bool FullIndexingFlagIsActive(List<FeatureFlag> flags)
        {
            return flags.Exists(flag => flag.Domain == "project-indexing"
                && flag.Action == "full-mode"
                && flag.Active
            );
        }

        private bool RelevantIndexingFlagIsActive(List<FeatureFlag> flags)
        {
            return flags.Exists(flag => flag.Domain == "project-indexing"
                && flag.Action == "relevant-mode"
                && flag.Active
            );
        }

        public FeatureFlagsController(BridgeController bridge)
        {
            _bridge = bridge;
        }

        public async Task<List<FeatureFlag>> GetFeatureFlagsAsync(bool forceUpdate)
        {
            var cachedFlags = GlobalState.Instance.FeatureFlags;

            // An empty list counts as uncached, so a server that returns no flags is queried on
            // every call.
            if (forceUpdate || cachedFlags == null || cachedFlags.Count == 0)
            {
                var flags = await CodeBuddyClient.Instance.GetFeatureFlagsAsync();
                GlobalState.Instance.FeatureFlags = flags;
                return flags;
            }

            return cachedFlags;
        }

        public async Task<bool> CanIndexFilesAsync()
        {
            try
            {
                var flags = await GetFeatureFlagsAsync(false);
                // Mode and flag must agree. For example, Relevant mode with only the full-mode
                // flag active returns false.
                return (GlobalState.Instance.ProjectIndexingMode == ProjectIndexingMode.Full && FullIndexingFlagIsActive(flags))
                    || (GlobalState.Instance.ProjectIndexingMode == ProjectIndexingMode.Relevant && RelevantIndexingFlagIsActive(flags));
            }
            catch
            {
                // Any fetch or evaluation failure denies indexing.
                return false;
            }
        }

        public async Task<bool> CanFullIndexFilesAsync()
        {
            try
            {
                var flags = await GetFeatureFlagsAsync(false);
                // Relevant mode always returns false here, whatever the flags say.
                return GlobalState.Instance.ProjectIndexingMode == ProjectIndexingMode.Full && FullIndexingFlagIsActive(flags);
            } catch
            {
                return false;
            }
        }

        public void CleanFeatureFlags()
        {
            GlobalState.Instance.FeatureFlags = null;
        }
    }
}
