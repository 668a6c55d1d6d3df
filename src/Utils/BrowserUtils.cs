/*
 * Hands a URL to the operating system shell so that its default handler, usually the browser,
 * opens it.
 */
using System.Diagnostics;

namespace WellaVik.Utils
{
    public class BrowserUtils
    {
        public static void OpenExternalURL(string url)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
    }
}
