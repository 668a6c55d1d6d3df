// Stand-in for Visual Studio: the shell interop interfaces, service ids and constants that the
// extension uses (Microsoft.VisualStudio.Shell.Interop, Microsoft.VisualStudio.OLE.Interop,
// Microsoft.VisualStudio), as plain C# interfaces with the real member signatures.
using System;

namespace Microsoft.VisualStudio
{
    public static class VSConstants
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);

        public static readonly Guid LOGVIEWID_Primary = Guid.Empty;
        public static readonly Guid LOGVIEWID_TextView = new Guid("7651A703-06E5-11D1-8EBD-00A0C90F26EA");
    }

    public static class ErrorHandler
    {
        public static bool Succeeded(int hr) => hr >= 0;

        public static bool Failed(int hr) => hr < 0;

        /// <summary>
        /// Every failed HRESULT is thrown here as a COMException carrying that code. Visual
        /// Studio's ErrorHandler instead goes through Marshal.ThrowExceptionForHR, which maps
        /// well-known codes to their own exception types, for example E_INVALIDARG to
        /// ArgumentException. A catch clause written against those specific types will therefore
        /// not see them from this stub.
        /// </summary>
        public static int ThrowOnFailure(int hr)
        {
            if (Failed(hr))
            {
                throw new System.Runtime.InteropServices.COMException($"HRESULT 0x{hr:X8}", hr);
            }
            return hr;
        }
    }
}

namespace Microsoft.VisualStudio.OLE.Interop
{
    public interface IServiceProvider
    {
        int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject);
    }
}

namespace Microsoft.VisualStudio.Shell.Interop
{
    // Service ids: the host answers each with its implementation.
    public interface SDTE { }
    public interface SVsSolution { }
    public interface SVsShell { }
    public interface SVsUIShell { }
    public interface SVsUIShellOpenDocument { }
    public interface SVsRunningDocumentTable { }
    public interface SVsThreadedWaitDialogFactory { }
    public interface SVsImageService { }
    public interface SVsSettingsManager { }

    public enum __VSSPROPID5
    {
        VSSPROPID_ReleaseVersion = -9068
    }

    public enum __VSHPROPID
    {
        VSHPROPID_IconIndex = -2005
    }

    public enum __VSHPROPID8
    {
        VSHPROPID_IconMonikerGuid = -2160,
        VSHPROPID_IconMonikerId = -2161
    }

    public enum OLEMSGICON
    {
        OLEMSGICON_NOICON = 0,
        OLEMSGICON_CRITICAL = 1,
        OLEMSGICON_QUERY = 2,
        OLEMSGICON_WARNING = 3,
        OLEMSGICON_INFO = 4
    }

    public enum OLEMSGBUTTON
    {
        OLEMSGBUTTON_OK = 0,
        OLEMSGBUTTON_OKCANCEL = 1,
        OLEMSGBUTTON_ABORTRETRYIGNORE = 2,
        OLEMSGBUTTON_YESNOCANCEL = 3,
        OLEMSGBUTTON_YESNO = 4,
        OLEMSGBUTTON_RETRYCANCEL = 5,
        OLEMSGBUTTON_YESALLNOCANCEL = 6
    }

    public enum OLEMSGDEFBUTTON
    {
        OLEMSGDEFBUTTON_FIRST = 0,
        OLEMSGDEFBUTTON_SECOND = 1,
        OLEMSGDEFBUTTON_THIRD = 2,
        OLEMSGDEFBUTTON_FOURTH = 3
    }

    public interface IVsHierarchy
    {
        int ParseCanonicalName(string pszName, out uint pitemid);

        int SetProperty(uint itemid, int propid, object var);
    }

    public interface IVsUIHierarchy : IVsHierarchy
    {
    }

    public interface IVsSolutionEvents
    {
        int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded);
        int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel);
        int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved);
        int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy);
        int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel);
        int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy);
        int OnAfterOpenSolution(object pUnkReserved, int fNewSolution);
        int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel);
        int OnBeforeCloseSolution(object pUnkReserved);
        int OnAfterCloseSolution(object pUnkReserved);
    }

    public interface IVsSolution
    {
        int AdviseSolutionEvents(IVsSolutionEvents pSink, out uint pdwCookie);

        int GetProjectOfUniqueName(string pszUniqueName, out IVsHierarchy ppHierarchy);
    }

    public interface IVsBroadcastMessageEvents
    {
        int OnBroadcastMessage(uint msg, IntPtr wParam, IntPtr lParam);
    }

    public interface IVsShell
    {
        int GetProperty(int propid, out object pvar);

        int AdviseBroadcastMessages(IVsBroadcastMessageEvents pSink, out uint pdwCookie);

        int UnadviseBroadcastMessages(uint dwCookie);
    }

    public interface IVsUIShell
    {
        int GetDialogOwnerHwnd(out IntPtr phwnd);
    }

    public interface IVsWindowFrame
    {
        int Show();
    }

    public interface IVsUIShellOpenDocument
    {
        int OpenDocumentViaProject(string pszMkDocument, ref Guid rguidLogicalView, out Microsoft.VisualStudio.OLE.Interop.IServiceProvider ppSP, out IVsUIHierarchy ppHier, out uint pitemid, out IVsWindowFrame ppWindowFrame);
    }

    public interface IVsRunningDocumentTable
    {
    }

    public interface IVsUIObject
    {
        int get_Data(out object pVar);
    }

    public interface IVsImageService2
    {
        IVsUIObject GetImage(Microsoft.VisualStudio.Imaging.Interop.ImageMoniker moniker, Microsoft.VisualStudio.Imaging.Interop.ImageAttributes attributes);
    }

    public interface IVsThreadedWaitDialog2
    {
        int StartWaitDialog(string szWaitCaption, string szWaitMessage, string szProgressText, object varStatusBmpAnim, string szStatusBarText, int iDelayToShowDialog, bool fIsCancelable, bool fShowMarqueeProgress);

        int EndWaitDialog(out int pfCanceled);

        int UpdateProgress(string szUpdatedWaitMessage, string szProgressText, string szStatusBarText, int iCurrentStep, int iTotalSteps, bool fDisableCancel, out bool pfCanceled);

        int HasCanceled(out bool pfCanceled);
    }

    public interface IVsThreadedWaitDialog4 : IVsThreadedWaitDialog2
    {
        new void StartWaitDialog(string szWaitCaption, string szWaitMessage, string szProgressText, object varStatusBmpAnim, string szStatusBarText, int iDelayToShowDialog, bool fIsCancelable, bool fShowMarqueeProgress);

        new void EndWaitDialog(out int pfCanceled);

        new void UpdateProgress(string szUpdatedWaitMessage, string szProgressText, string szStatusBarText, int iCurrentStep, int iTotalSteps, bool fDisableCancel, out bool pfCanceled);

        new void HasCanceled(out bool pfCanceled);
    }

    public interface IVsThreadedWaitDialogFactory
    {
        int CreateInstance(out IVsThreadedWaitDialog2 ppIVsThreadedWaitDialog);
    }
}
