// Stand-in for Visual Studio: the themed WPF controls that the extension's XAML names
// (Microsoft.VisualStudio.PlatformUI). They compile against WPF; nothing here creates them.
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.VisualStudio.PlatformUI
{
    /// <summary>
    /// A modal dialog window of the IDE; a plain WPF window here.
    /// </summary>
    public class DialogWindow : Window
    {
    }

    /// <summary>
    /// A text box that can show a hint while empty; a plain WPF text box here.
    /// </summary>
    public class WatermarkedTextBox : TextBox
    {
    }
}
