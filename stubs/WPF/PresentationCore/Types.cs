// Empty shell of WPF's PresentationCore for Mono: only the types that classes of the extension
// make Mono load (base classes of its controls' fields, fields of its async methods), with WPF's
// names, namespaces and base classes, and only the members Mono needs to compile
// ToastNotificationManager.ShowNotificationAsync, which error paths everywhere reach. No window
// exists here, so HwndSource.FromHwnd finds none. Nothing here draws or lays out.
namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject
    {
    }

    public abstract class Brush : Animation.Animatable
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        protected override Freezable CreateInstanceCore() => new SolidColorBrush();
    }

    public static class Brushes
    {
        public static SolidColorBrush Transparent { get; } = new SolidColorBrush();
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class Animatable : Freezable
    {
    }
}

namespace System.Windows
{
    public class UIElement : Media.Visual
    {
    }

    public abstract class PresentationSource : Threading.DispatcherObject
    {
        public abstract Media.Visual RootVisual { get; set; }
    }
}

namespace System.Windows.Interop
{
    public class HwndSource : PresentationSource
    {
        /// <summary>
        /// The WPF source of a native window; there is none here.
        /// </summary>
        public static HwndSource FromHwnd(IntPtr hwnd) => null;

        public override Media.Visual RootVisual { get; set; }
    }
}
