using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;

namespace WellaVik.ToolWindows
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from ToolWindowPane, which provides the base implementation of the 
    /// tool window.
    /// </summary>
    [Guid("0bc0823a-9c24-474e-9701-672403bc75a5")]
    public class MainToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MainToolWindow"/> class.
        /// </summary>
        public MainToolWindow() : base(null)
        {
            // The caption is shown in the tool window's tab and title.
            Caption = "LanviFen AI";

            // WebView setup starts from the control's constructor, so it begins as soon as the
            // pane is created.
            Content = new MainToolWindowControl();
        }
    }
}
