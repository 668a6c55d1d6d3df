// Stand-in for Visual Studio: window panes, tool window panes, the options page base class,
// message boxes and the threaded wait dialog helper (Microsoft.VisualStudio.Shell).
using System;
using System.ComponentModel;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.Settings;
using Microsoft.VisualStudio.StandIn;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// A pane whose Content the host would show; here it is only kept.
    /// </summary>
    public class WindowPane : IDisposable
    {
        protected WindowPane(System.IServiceProvider provider)
        {
        }

        public virtual object Content { get; set; }

        public void Dispose() => (Content as IDisposable)?.Dispose();
    }

    /// <summary>
    /// A tool window pane; Package.FindToolWindow gives it a frame.
    /// </summary>
    public class ToolWindowPane : WindowPane
    {
        public ToolWindowPane(System.IServiceProvider provider) : base(provider)
        {
        }

        public string Caption { get; set; }

        public object Frame { get; set; }
    }

    /// <summary>
    /// An options page: its public read/write properties are loaded from and saved to the
    /// settings store, in the collection "DialogPage\{full type name}", as text.
    /// </summary>
    public class DialogPage : Component
    {
        private string CollectionPath => @"DialogPage\" + GetType().FullName;

        private WritableSettingsStore Store =>
            new ShellSettingsManager(ServiceProvider.GlobalProvider).GetWritableSettingsStore(SettingsScope.UserSettings);

        public virtual void LoadSettingsFromStorage()
        {
            var store = Store;
            if (!store.CollectionExists(CollectionPath))
            {
                return;
            }
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(this, new Attribute[] { BrowsableAttribute.Yes }))
            {
                if (!property.IsReadOnly && store.PropertyExists(CollectionPath, property.Name))
                {
                    property.SetValue(this, property.Converter.ConvertFromInvariantString(store.GetString(CollectionPath, property.Name)));
                }
            }
        }

        public virtual void SaveSettingsToStorage()
        {
            var store = Store;
            store.CreateCollection(CollectionPath);
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(this, new Attribute[] { BrowsableAttribute.Yes }))
            {
                if (!property.IsReadOnly)
                {
                    store.SetString(CollectionPath, property.Name, property.Converter.ConvertToInvariantString(property.GetValue(this)));
                }
            }
        }
    }

    /// <summary>
    /// Message boxes: printed and recorded by the host, answered with the default button.
    /// </summary>
    public static class VsShellUtilities
    {
        public static int ShowMessageBox(System.IServiceProvider serviceProvider, string message, string title, OLEMSGICON icon, OLEMSGBUTTON msgButton, OLEMSGDEFBUTTON defaultButton)
        {
            return VisualStudioHost.Current.ShowMessageBox(title, message, icon, msgButton, defaultButton);
        }
    }

    /// <summary>
    /// Creates and ends the host's threaded wait dialogs.
    /// </summary>
    public static class ThreadedWaitDialogHelper
    {
        public static IVsThreadedWaitDialog4 CreateInstance(IVsThreadedWaitDialogFactory factory)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
            factory.CreateInstance(out IVsThreadedWaitDialog2 dialog);
            return (IVsThreadedWaitDialog4)dialog;
        }

        public static bool EndWaitDialog(IVsThreadedWaitDialog2 dialog)
        {
            dialog.EndWaitDialog(out int canceled);
            return canceled != 0;
        }
    }
}
