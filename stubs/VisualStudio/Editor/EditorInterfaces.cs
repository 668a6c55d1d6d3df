// Stand-in for Visual Studio: the editor's text model, views and adapters that the extension
// uses (Microsoft.VisualStudio.Text, .Text.Editor, .TextManager.Interop, .Editor,
// .ComponentModelHost), with the real names and signatures. Implemented in StandIn/Editor.cs.
using System;

namespace Microsoft.VisualStudio.Text
{
    public interface ITextSnapshot
    {
        int Length { get; }
        int LineCount { get; }
        string GetText();
        ITextSnapshotLine GetLineFromLineNumber(int lineNumber);
    }

    public interface ITextSnapshotLine
    {
        int LineNumber { get; }
        SnapshotPoint Start { get; }
        SnapshotPoint End { get; }
    }

    public struct SnapshotPoint
    {
        public SnapshotPoint(ITextSnapshot snapshot, int position)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }
            if (position < 0 || position > snapshot.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }
            Snapshot = snapshot;
            Position = position;
        }

        public ITextSnapshot Snapshot { get; }

        public int Position { get; }

        public static implicit operator int(SnapshotPoint snapshotPoint) => snapshotPoint.Position;
    }

    public interface ITextBufferEdit : IDisposable
    {
        ITextSnapshot Snapshot { get; }
        ITextSnapshot Apply();
        void Cancel();
    }

    public interface ITextEdit : ITextBufferEdit
    {
        bool Insert(int position, string text);
        bool Delete(int startPosition, int charsToDelete);
        bool Replace(int startPosition, int charsToReplace, string replaceWith);
    }

    public interface ITextBuffer
    {
        ITextSnapshot CurrentSnapshot { get; }
        ITextEdit CreateEdit();
    }
}

namespace Microsoft.VisualStudio.Text.Editor
{
    using Microsoft.VisualStudio.Text;

    public struct CaretPosition
    {
        /// <summary>
        /// Here the caret position is built from a SnapshotPoint alone, through an internal
        /// constructor. In Visual Studio the constructor is public and takes a virtual snapshot
        /// point, a mapping point and an affinity.
        /// </summary>
        internal CaretPosition(SnapshotPoint bufferPosition)
        {
            BufferPosition = bufferPosition;
        }

        public SnapshotPoint BufferPosition { get; }
    }

    public interface ITextCaret
    {
        CaretPosition Position { get; }
    }

    public interface ITextView
    {
        ITextBuffer TextBuffer { get; }
        ITextSnapshot TextSnapshot { get; }
        ITextCaret Caret { get; }
    }

    /// <summary>
    /// The WPF text view; its WPF members are left out, since nothing here draws.
    /// </summary>
    public interface IWpfTextView : ITextView
    {
    }

    public interface IWpfTextViewHost
    {
        IWpfTextView TextView { get; }
    }
}

namespace Microsoft.VisualStudio.TextManager.Interop
{
    public interface SVsTextManager { }

    public struct TextSpan
    {
        public int iStartLine;
        public int iStartIndex;
        public int iEndLine;
        public int iEndIndex;
    }

    public interface IVsTextBuffer
    {
        int GetLanguageServiceID(out Guid pguidLangService);
    }

    public interface IVsTextLines : IVsTextBuffer
    {
        int ReplaceLines(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, IntPtr pszText, int iNewLen, TextSpan[] pChangedSpan);
    }

    public interface IVsTextView
    {
        int GetBuffer(out IVsTextLines ppBuffer);
        int GetSelection(out int piAnchorLine, out int piAnchorCol, out int piEndLine, out int piEndCol);
    }

    public interface IVsUserData
    {
        int GetData(ref Guid riidKey, out object pvtData);
    }

    public interface IVsTextManager
    {
        int GetActiveView(int fMustHaveFocus, IVsTextBuffer pBuffer, out IVsTextView ppView);
    }
}

namespace Microsoft.VisualStudio.Editor
{
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.TextManager.Interop;

    public static class DefGuidList
    {
        public static readonly Guid guidIWpfTextViewHost = new Guid("8C40265E-9FDB-4F54-A0FD-EBB72B7D0476");
    }

    public interface IVsEditorAdaptersFactoryService
    {
        IWpfTextView GetWpfTextView(IVsTextView viewAdapter);
    }
}

namespace Microsoft.VisualStudio.ComponentModelHost
{
    public interface SComponentModel { }

    public interface IComponentModel
    {
        T GetService<T>() where T : class;
    }
}
