// Empty shell of WPF's PresentationFramework for Mono: only the types that classes of the
// extension make Mono load (ToastNotificationManager's Canvas field and its
// ToastNotificationControl values, a UserControl with Border and TextBlock fields; the Window
// fields of async methods; the controls of QuickCommandSelectorDialog), with WPF's names,
// namespaces and base classes, and only the members Mono needs to compile
// ToastNotificationManager.ShowNotificationAsync, which error paths everywhere reach, and the
// QuickCommands command's Execute. Nothing here draws, lays out or reads XAML: showing a window
// throws.
namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
    }

    public enum WindowStyle
    {
        None = 0,
        SingleBorderWindow = 1,
        ThreeDBorderWindow = 2,
        ToolWindow = 3
    }

    public class Window : Controls.ContentControl
    {
        public WindowStyle WindowStyle { get; set; } = WindowStyle.SingleBorderWindow;
        public bool AllowsTransparency { get; set; }
        public bool Topmost { get; set; }
        public bool ShowInTaskbar { get; set; } = true;
        public double Left { get; set; }
        public double Top { get; set; }

        public void Show() => throw new PlatformNotSupportedException("WPF windows cannot be shown here.");

        public bool? ShowDialog() => throw new PlatformNotSupportedException("WPF windows cannot be shown here.");
    }
}

namespace System.Windows.Interop
{
    public sealed class WindowInteropHelper
    {
        public WindowInteropHelper(Window window)
        {
            Window = window ?? throw new ArgumentNullException(nameof(window));
        }

        private Window Window { get; }

        public IntPtr Owner { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public Media.Brush Background { get; set; }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl
    {
    }

    public abstract class Panel : FrameworkElement
    {
    }

    public class Canvas : Panel
    {
    }

    public class Decorator : FrameworkElement
    {
    }

    public class Border : Decorator
    {
    }

    public class TextBlock : FrameworkElement
    {
    }

    public class TextBox : Primitives.TextBoxBase
    {
    }

    public class ItemsControl : Control
    {
    }

    public class ListBox : Primitives.Selector
    {
    }

    public class Button : Primitives.ButtonBase
    {
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class TextBoxBase : Control
    {
    }

    public abstract class Selector : ItemsControl
    {
    }

    public abstract class ButtonBase : ContentControl
    {
    }
}
