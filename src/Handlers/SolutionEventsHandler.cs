/*
 * Receives Visual Studio solution and project events. After a project opens or loads, or a
 * solution opens, it creates whichever of the extension's shared singletons are still missing.
 * Each singleton is checked for null first, so repeated events set up only what is absent. The
 * other callbacks have no effect.
 */
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json;
using WellaVik.Helpers;
using WellaVik.Managers;
using WellaVik.Models;
using WellaVik.Options;
using WellaVik.SystemFiles;
using System;
using System.Threading.Tasks;

namespace WellaVik.Handlers
{
    public class SolutionEventsHandler : IVsSolutionEvents
    {
        private AsyncPackage _package { get; set; }

        public SolutionEventsHandler(AsyncPackage package)
        {
            _package = package;
        }

        internal async Task InitializeExtensionGlobalInstancesAsync()
        {
            // Service lookups and the DTE-based initializers run on the UI thread, and
            // FileEventsHandler's constructor throws when it is off that thread.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (ProjectHelper.Instance == null)
            {
                // The DTE is requested both as SDTE and as EnvDTE.DTE; the direct cast throws if
                // the service isn't a DTE2, while "as" passes null instead.
                ProjectHelper.Initialize((DTE2)await _package.GetServiceAsync(typeof(SDTE)));
            }
            if (ExtensionOptionsService.Instance == null)
            {
                ExtensionOptionsService.Initialize(_package);
            }
            if (ToastNotificationManager.Instance == null)
            {
                ToastNotificationManager.Initialize();
            }
            if (CodeInsertionHandler.Instance == null)
            {
                // CodeInsertionHandler receives the package itself because it queries editor
                // services on each insertion.
                CodeInsertionHandler.Initialize(_package);
            }
            if (PasteHandler.Instance == null)
            {
                PasteHandler.Initialize(await _package.GetServiceAsync(typeof(EnvDTE.DTE)) as DTE2);
            }
            if (SolutionFiles.Instance == null)
            {
                SolutionFiles.Initialize((DTE2)await _package.GetServiceAsync(typeof(SDTE)));
            }
            if (FileEventsHandler.Instance == null)
            {
                FileEventsHandler.Initialize(await _package.GetServiceAsync(typeof(EnvDTE.DTE)) as DTE2);
            }
        }

        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            // The callback returns at once while the setup task continues asynchronously.
            InitializeExtensionGlobalInstancesAsync();

            // Every IVsSolutionEvents callback returns S_OK; the query callbacks never cancel.
            return VSConstants.S_OK;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            InitializeExtensionGlobalInstancesAsync();

            return VSConstants.S_OK;
        }

        public int OnAfterCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            // A project that is reloaded also triggers setup, the same as opening one.
            InitializeExtensionGlobalInstancesAsync();
            return VSConstants.S_OK;
        }
    }
}
