using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.Threading.Tasks;

namespace WellaVik.Accessibility
{
    /// <summary>
    /// Hands text from the chat page to the IDE, whose status bar is read out by screen readers.
    /// </summary>
    public static class Accessibility
    {
        public static async Task SendAccessibilityTextAsync(string text, DTE dte)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            dte.StatusBar.Text = text;
        }
    }
}
