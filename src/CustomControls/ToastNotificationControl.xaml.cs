/*
 * A toast that shows a title and message inside a border colored by severity, plays a show
 * animation when set, and plays a hide animation before closing its host window. The close button
 * first cancels the token source the caller supplied, then dismisses the toast. DismissToast
 * raises OnClose with the toast's id before hiding, so listeners can forget the toast.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using WellaVik.Editor;
using WellaVik.Enums;
using WellaVik.Utils;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WellaVik.CustomControls
{
    public partial class ToastNotificationControl : UserControl
    {

        private string ToastId { get; set; }
        private CancellationTokenSource _cancellationTokenSource;

        public event OnCloseHandler OnClose;

        public ToastNotificationControl(string toastId, string title, string message, ToastLevel level, CancellationTokenSource cancellationTokenSource)
        {
            this.InitializeComponent();
            SetNotification(toastId, title, message, level, cancellationTokenSource);
        }

        /// <summary>
        /// Can be called again on an existing control: each call replaces the id, the texts and the
        /// token source, and replays the show animation.
        /// </summary>
        public void SetNotification(string toastId, string title, string message, ToastLevel level, CancellationTokenSource cancellationTokenSource)
        {
            ToastId = toastId;
            NotificationTitle.Text = title;
            NotificationMessage.Text = message;
            _cancellationTokenSource = cancellationTokenSource;
            // The size is at least 300 by 100. Otherwise it is the message's last laid-out size
            // plus 20 in width and 50 in height.
            Width = Math.Max(300, NotificationMessage.ActualWidth + 20);
            Height = Math.Max(100, NotificationMessage.ActualHeight + 50);

            ThemeResourceKey key;
            switch (level)
            {
                case ToastLevel.Info:
                    key = EnvironmentColors.MainWindowActiveDefaultBorderColorKey;
                    break;
                case ToastLevel.Warning:
                    key = EnvironmentColors.VizSurfaceGoldMediumColorKey;
                    break;
                case ToastLevel.Error:
                    key = EnvironmentColors.VizSurfaceRedDarkColorKey;
                    break;
                // Any level not listed falls back to the Info border color.
                default:
                    key = EnvironmentColors.MainWindowActiveDefaultBorderColorKey;
                    break;
            }
            // If the theme key cannot be read, the caller's Color.Empty is used.
            NotificationBorder.BorderBrush = new SolidColorBrush(CurrentEditor.GetThemedColor(key, System.Drawing.Color.Empty).ToMediaColor());

            var showAnimation = (Storyboard)this.FindResource("ShowAnimation");
            showAnimation.Begin(this);
        }

        public void DismissToast()
        {
            OnClose?.Invoke(ToastId);
            var hideAnimation = (Storyboard)this.FindResource("HideAnimation");
            // The parent is cast to Window, so the control must be a window's direct content. That
            // window closes only after the hide animation completes.
            hideAnimation.Completed += (s, e) => ((Window)Parent).Close();
            hideAnimation.Begin(this);
        }

        public delegate void OnCloseHandler(string id);

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling first lets work tied to this toast stop before OnClose is raised.
            _cancellationTokenSource?.Cancel();
            DismissToast();
        }

    }
}
