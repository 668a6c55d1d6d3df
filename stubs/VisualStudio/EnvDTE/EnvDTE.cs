// Stand-in for Visual Studio: the automation model (EnvDTE, EnvDTE80) members the extension uses,
// as plain C# interfaces with the real names and signatures. Implemented in StandIn/Dte.cs.
using System;
using System.Collections;

namespace EnvDTE
{
    public delegate void _dispDocumentEvents_DocumentOpenedEventHandler(Document Document);
    public delegate void _dispDocumentEvents_DocumentClosingEventHandler(Document Document);
    public delegate void _dispDocumentEvents_DocumentSavedEventHandler(Document Document);
    public delegate void _dispTextEditorEvents_LineChangedEventHandler(TextPoint StartPoint, TextPoint EndPoint, int Hint);

    public interface _dispDocumentEvents_Event
    {
        event _dispDocumentEvents_DocumentSavedEventHandler DocumentSaved;
        event _dispDocumentEvents_DocumentClosingEventHandler DocumentClosing;
        event _dispDocumentEvents_DocumentOpenedEventHandler DocumentOpened;
    }

    public interface DocumentEvents : _dispDocumentEvents_Event
    {
    }

    public interface _dispTextEditorEvents_Event
    {
        event _dispTextEditorEvents_LineChangedEventHandler LineChanged;
    }

    public interface TextEditorEvents : _dispTextEditorEvents_Event
    {
    }

    public interface Events
    {
        DocumentEvents DocumentEvents { get; }
        TextEditorEvents TextEditorEvents { get; }
    }

    public interface TextPoint
    {
        int Line { get; }
        int LineCharOffset { get; }
        EditPoint CreateEditPoint();
    }

    public interface EditPoint : TextPoint
    {
        string GetText(object PointOrCount);
    }

    public interface TextSelection
    {
        string Text { get; set; }
        TextPoint TopPoint { get; }
        TextPoint BottomPoint { get; }
    }

    public interface Document
    {
        string FullName { get; }
        string Name { get; }
        string Language { get; set; }
        object Selection { get; }
        ProjectItem ProjectItem { get; }
    }

    public interface Documents : IEnumerable
    {
        int Count { get; }
        Document Item(object index);
    }

    public interface ProjectItems : IEnumerable
    {
        int Count { get; }
        ProjectItem AddFromFile(string FileName);
    }

    public interface ProjectItem
    {
        string Name { get; set; }
        short FileCount { get; }
        string get_FileNames(short index);
        ProjectItems ProjectItems { get; }
        Project ContainingProject { get; }
        Project SubProject { get; }
    }

    public interface Projects : IEnumerable
    {
        int Count { get; }
    }

    public interface Project
    {
        string Name { get; set; }
        string FullName { get; }
        string UniqueName { get; }
        string Kind { get; }
        object Object { get; }
        ProjectItems ProjectItems { get; }
    }

    public interface _Solution
    {
        string FullName { get; }
        Projects Projects { get; }
        Project AddFromFile(string FileName, bool Exclusive = false);
        ProjectItem FindProjectItem(string FileName);
        void Remove(Project proj);
    }

    public interface Solution : _Solution
    {
    }

    public interface Window
    {
        IntPtr HWnd { get; }
        string Caption { get; set; }
    }

    public interface StatusBar
    {
        string Text { get; set; }
    }

    public interface _DTE
    {
        Solution Solution { get; }
        Document ActiveDocument { get; }
        Documents Documents { get; }
        Events Events { get; }
        object ActiveSolutionProjects { get; }
        Window MainWindow { get; }
        StatusBar StatusBar { get; }
        void ExecuteCommand(string CommandName, string CommandArgs = "");
    }

    public interface DTE : _DTE
    {
    }
}

namespace EnvDTE80
{
    using EnvDTE;

    public interface DTE2 : _DTE
    {
    }

    public interface Solution2 : Solution
    {
        Project AddSolutionFolder(string Name);
    }

    public interface SolutionFolder
    {
        Project AddFromFile(string FileName);
    }

    public abstract class ProjectKinds
    {
        public const string vsProjectKindSolutionFolder = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
    }
}
