/*
 * Shows short-lived toast windows stacked down the right edge of the IDE's main window and closes
 * them after a set time or on request. Each toast gets a GUID key in _toastsBeingShown when it is
 * shown and is removed when its control raises OnClose. A new toast's vertical offset is the
 * summed height of the toasts still listed. The shared Instance is null until Initialize runs.
 */
using WellaVik.CustomControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell.Interop;
using WellaVik.Enums;

namespace WellaVik.Managers
{
    internal class ToastNotificationManager
    {
        private readonly Canvas _canvas;
        /// <summary>
        /// Maps each toast's GUID string to its control. Entries are added after the window is
        /// shown and removed only through the OnClose handler.
        /// </summary>
        private Dictionary<string, ToastNotificationControl> _toastsBeingShown = new Dictionary<string, ToastNotificationControl>();

        // #######################################################################################################
        //                                            SINGLETON
        // #######################################################################################################

        public static ToastNotificationManager Instance
        {
            get;
            private set;
        }

        // #######################################################################################################
        //                                              UTILS
        // #######################################################################################################

        private void RemoveToastFromBeingShown(string id)
        {
            // Remove returns false for an unknown id instead of throwing, so a repeated close
            // event leaves the map unchanged.
            _toastsBeingShown.Remove(id);
        }

        private double GetNewToastTopPosition()
        {
            // Each listed toast takes its rendered height plus an 8-pixel gap, e.g. two toasts 80
            // high give 176; with none listed the offset is 0. Toasts already on screen are not
            // moved when one above them closes.
            return _toastsBeingShown.Values.Sum(t => t.ActualHeight + 8);
        }

        // #######################################################################################################
        //                                           METHODS
        // #######################################################################################################

        public async Task ShowNotificationAsync(string title, string message, ToastLevel level, int durationInSeconds = 5)
        {
            // The shell service call and WPF window creation below need the UI thread, so callers
            // may start on any thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (await ServiceProvider.GetGlobalServiceAsync(typeof(SVsUIShell)) is IVsUIShell vsUiShell)
            {
                // This handle is the IDE main window. FromHwnd returns null when the handle has no
                // WPF source in this process; in that case, or if the root is not a Window, no
                // toast is shown and nothing is reported.
                vsUiShell.GetDialogOwnerHwnd(out var vsWindowHandle);
                var hostWin = HwndSource.FromHwnd(vsWindowHandle);
                if (hostWin is not null && hostWin.RootVisual is Window vsWindow)
                {
                    // Create the toast control
                    var toastCancellationTokenSource = new CancellationTokenSource();
                    // A fresh GUID keys the toast, so the Add below does not meet an existing key.
                    var id = Guid.NewGuid().ToString();

                    // The same token source drives the auto-close delay below; cancelling it skips
                    // the timed dismissal.
                    var toast = new ToastNotificationControl(id, title, message, level, toastCancellationTokenSource);

                    // Handle the toast control closed event
                    toast.OnClose += (closedToastId) =>
                    {
                        RemoveToastFromBeingShown(closedToastId);
                    };

                    // Create the window to host the control
                    var window = new Window
                    {
                        Content = toast,
                        Width = toast.Width,
                        Height = toast.Height,
                        WindowStyle = WindowStyle.None,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        Topmost = true, // To ensure it stays on top
                        ShowInTaskbar = false,
                    };

                    // Placed from the owner window's Left and width, so the toast sits at the IDE
                    // window's right edge wherever that window is.
                    window.Left = vsWindow.Left + vsWindow.Width - (window.Width + 20);
                    // For example, an IDE window at Left 100, Width 1600 and Top 50, with one
                    // 80-high toast listed, places a 300-wide toast at Left 1380 and Top 138.
                    window.Top = vsWindow.Top + GetNewToastTopPosition();

                    // Show the toast window
                    window.Show();
                    // The toast is added only after Show, so its own height is not part of its
                    // offset but counts for every later toast.
                    _toastsBeingShown.Add(id, toast);

                    // Automatically close the toast after the requested duration
                    Task.Delay(durationInSeconds * 1000, toastCancellationTokenSource.Token).ContinueWith(t =>
                    {
                        // The continuation runs on the thread pool. A cancelled delay is skipped,
                        // and a completed one marshals DismissToast onto the window's dispatcher
                        // thread.
                        if (!t.IsCanceled)
                        {
                            window.Dispatcher.Invoke(() =>
                            {
                                toast.DismissToast();
                            });
                        }
                    }, TaskScheduler.Default);
                }
            }
        }

        public void DismissAllToasts()
        {
            // ToList copies the controls first so that removals from the dictionary during the
            // loop, such as those by the OnClose handler, do not invalidate the enumeration.
            _toastsBeingShown.Values.ToList().ForEach(toast =>
            {
                toast.DismissToast();
            });
        }

        // #######################################################################################################
        //                                       BOILER PLATE
        // #######################################################################################################

        public static void Initialize()
        {
            // Replaces any earlier instance; toasts listed by the old instance can no longer be
            // reached through DismissAllToasts.
            Instance = new ToastNotificationManager();
        }
    }
}
