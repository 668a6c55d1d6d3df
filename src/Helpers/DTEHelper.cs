/*
 * Returns the global DTE service, or null if the cast fails; throws when called off the UI thread.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;

namespace WellaVik.Helpers
{
    public static class DTEHelper
    {
        public static DTE GetDTE()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            return Package.GetGlobalService(typeof(DTE)) as DTE;
        }
    }
}
