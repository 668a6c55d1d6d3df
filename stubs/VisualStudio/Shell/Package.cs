// Stand-in for Visual Studio: the package base classes (Microsoft.VisualStudio.Shell), their
// registration attributes, the global service providers and the threading helper.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.StandIn;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>
    /// Asynchronous service lookup, as an AsyncPackage offers it.
    /// </summary>
    public interface IAsyncServiceProvider
    {
        Task<object> GetServiceAsync(Type serviceType);
    }

    /// <summary>
    /// Service id under which the host gives its System.IServiceProvider.
    /// </summary>
    public interface SVsServiceProvider
    {
    }

    /// <summary>
    /// The host's service provider; GlobalProvider answers every service the host registered.
    /// </summary>
    public class ServiceProvider : System.IServiceProvider
    {
        private readonly VisualStudioHost _host;

        internal ServiceProvider(VisualStudioHost host)
        {
            _host = host;
        }

        public static ServiceProvider GlobalProvider => VisualStudioHost.Current?.GlobalProvider;

        public object GetService(Type serviceType) => _host.GetService(serviceType);

        public static Task<object> GetGlobalServiceAsync(Type serviceType) =>
            Task.FromResult(GlobalProvider?.GetService(serviceType));
    }

    /// <summary>
    /// Progress of a package's initialization, as the host shows it.
    /// </summary>
    public class ServiceProgressData
    {
        public ServiceProgressData(string waitMessage, string progressText = null, int currentStep = 0, int totalSteps = 0)
        {
            WaitMessage = waitMessage;
            ProgressText = progressText;
            CurrentStep = currentStep;
            TotalSteps = totalSteps;
        }

        public string WaitMessage { get; }
        public string ProgressText { get; }
        public int CurrentStep { get; }
        public int TotalSteps { get; }
    }

    /// <summary>
    /// The main-thread helpers: the JoinableTaskFactory of the host's JoinableTaskContext and the
    /// thread check.
    /// </summary>
    public static class ThreadHelper
    {
        public static JoinableTaskContext JoinableTaskContext => VisualStudioHost.Current?.JoinableTaskContext;

        public static JoinableTaskFactory JoinableTaskFactory => JoinableTaskContext?.Factory;

        public static bool CheckAccess() => VisualStudioHost.Current?.IsMainThread ?? false;

        /// <summary>
        /// Throws as the IDE does (RPC_E_WRONG_THREAD) when called off the main thread.
        /// </summary>
        public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
        {
            if (!CheckAccess())
            {
                throw new COMException($"{callerMemberName} must be called on the UI thread.", unchecked((int)0x8001010E));
            }
        }
    }

    /// <summary>
    /// A package: the host sites it, and it gives its options pages and tool windows.
    /// </summary>
    public abstract class Package : System.IServiceProvider
    {
        private readonly Dictionary<Type, DialogPage> _pages = new Dictionary<Type, DialogPage>();
        private readonly Dictionary<KeyValuePair<Type, int>, ToolWindowPane> _toolWindows = new Dictionary<KeyValuePair<Type, int>, ToolWindowPane>();
        private OleMenuCommandService _commandService;

        internal VisualStudioHost Host { get; private set; }

        internal virtual void SetSite(VisualStudioHost host)
        {
            Host = host;
            _commandService = new OleMenuCommandService(this);
            host.AddCommandService(_commandService);
        }

        public static object GetGlobalService(Type serviceType) => ServiceProvider.GlobalProvider?.GetService(serviceType);

        /// <summary>
        /// The package's own menu command service first, then the host's services.
        /// </summary>
        protected virtual object GetService(Type serviceType)
        {
            if (serviceType == typeof(IMenuCommandService) || serviceType == typeof(OleMenuCommandService))
            {
                return _commandService;
            }
            return Host?.GetService(serviceType);
        }

        object System.IServiceProvider.GetService(Type serviceType) => GetService(serviceType);

        /// <summary>
        /// One page per type, created on first use and loaded from the settings store.
        /// </summary>
        public DialogPage GetDialogPage(Type dialogPageType)
        {
            lock (_pages)
            {
                if (!_pages.TryGetValue(dialogPageType, out var page))
                {
                    page = (DialogPage)CreateInstance(dialogPageType);
                    page.LoadSettingsFromStorage();
                    _pages[dialogPageType] = page;
                }
                return page;
            }
        }

        /// <summary>
        /// Creates the pane and its frame on first request when create is true. An exception from
        /// the pane's constructor (its WPF content, for one) comes out unwrapped.
        /// </summary>
        public ToolWindowPane FindToolWindow(Type toolWindowType, int id, bool create)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var key = new KeyValuePair<Type, int>(toolWindowType, id);
            if (!_toolWindows.TryGetValue(key, out var pane) && create)
            {
                pane = (ToolWindowPane)CreateInstance(toolWindowType);
                pane.Frame = new WindowFrame(Host, pane.Caption ?? toolWindowType.Name, null);
                _toolWindows[key] = pane;
            }
            return pane;
        }

        private static object CreateInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>
    /// A package the host initializes asynchronously through InitializeAsync.
    /// </summary>
    public abstract class AsyncPackage : Package, IAsyncServiceProvider
    {
        private readonly CancellationTokenSource _disposal = new CancellationTokenSource();

        public JoinableTaskFactory JoinableTaskFactory { get; private set; }

        public CancellationToken DisposalToken => _disposal.Token;

        internal override void SetSite(VisualStudioHost host)
        {
            base.SetSite(host);
            JoinableTaskFactory = host.JoinableTaskContext.CreateFactory(host.JoinableTaskContext.CreateCollection());
        }

        protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            return Task.CompletedTask;
        }

        internal Task InitializeByHostAsync(IProgress<ServiceProgressData> progress) => InitializeAsync(DisposalToken, progress);

        internal void Dispose() => _disposal.Cancel();

        public Task<object> GetServiceAsync(Type serviceType) => Task.FromResult(GetService(serviceType));
    }

    /// <summary>
    /// The menu command service of a package; the host invokes its commands by CommandID.
    /// </summary>
    public class OleMenuCommandService : MenuCommandService
    {
        private readonly List<CommandID> _added = new List<CommandID>();

        public OleMenuCommandService(System.IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        internal IReadOnlyList<CommandID> AddedCommands
        {
            get { lock (_added) { return _added.ToArray(); } }
        }

        public override void AddCommand(MenuCommand command)
        {
            base.AddCommand(command);
            lock (_added)
            {
                _added.Add(command.CommandID);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
        public bool AllowsBackgroundLoading { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        public ProvideMenuResourceAttribute(string resourceID, int version)
        {
            ResourceID = resourceID;
            Version = version;
        }

        public string ResourceID { get; }
        public int Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideOptionPageAttribute : Attribute
    {
        public ProvideOptionPageAttribute(Type pageType, string categoryName, string pageName, short categoryResourceID, short pageNameResourceID, bool supportsAutomation)
        {
            PageType = pageType;
            CategoryName = categoryName;
            PageName = pageName;
        }

        public Type PageType { get; }
        public string CategoryName { get; }
        public string PageName { get; }
        public bool SupportsProfiles { get; set; }
    }

    public enum VsDockStyle
    {
        none = 0,
        MDI = 1,
        Float = 2,
        Linked = 3,
        Tabbed = 4,
        AlwaysFloat = 5
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideToolWindowAttribute : Attribute
    {
        public ProvideToolWindowAttribute(Type toolType)
        {
            ToolType = toolType;
        }

        public Type ToolType { get; }
        public VsDockStyle Style { get; set; }
        public string Window { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideToolWindowVisibilityAttribute : Attribute
    {
        public ProvideToolWindowVisibilityAttribute(object toolWindow, string commandUIGuid)
        {
            ToolWindow = toolWindow;
            CommandUIGuid = commandUIGuid;
        }

        public object ToolWindow { get; }
        public string CommandUIGuid { get; }
    }
}
