/*
 * Reports the extension version, the Visual Studio release, the platform name and the operating
 * system, read fresh on every access.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace WellaVik.Settings
{
    public static class PlatformDetails
    {
        /// <summary>
        /// Taken from the running assembly's version, with "Unknown" when the assembly has none.
        /// </summary>
        public static string LanviFenAiPluginVersion
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
            }
        }

        /// <summary>
        /// Moves to the UI thread before it calls the shell service, and returns null when the
        /// shell gives no value for the release version property.
        /// </summary>
        public static async Task<string> GetPlatformVersionAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var shell = Package.GetGlobalService(typeof(SVsShell)) as IVsShell;
            shell.GetProperty((int)__VSSPROPID5.VSSPROPID_ReleaseVersion, out var value);
            return value != null ? value.ToString() : null;
        }

        public static string Platform => "visual_studio";

        public static string OS
        {
            get
            {
                return Environment.OSVersion.ToString();
            }
        }
    }
}
