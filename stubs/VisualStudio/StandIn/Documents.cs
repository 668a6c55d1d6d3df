// Stand-in for Visual Studio: an open document with its text, selection and caret, and the
// editor objects over it (EnvDTE document, selection and points; text view, buffer, snapshot and
// edits; the text view adapters). Edits change the text in memory, fire the line-changed event and
// are written to disk when the document is saved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Microsoft.VisualStudio.StandIn
{
    /// <summary>
    /// One open document. Offsets count UTF-16 characters; lines end at "\n".
    /// </summary>
    internal sealed class OpenDocument : Document, TextSelection, IVsTextView, IVsUserData, IVsTextLines,
        IWpfTextViewHost, IWpfTextView, ITextBuffer, ITextCaret
    {
        private static readonly Dictionary<string, KeyValuePair<string, Guid>> Languages = new Dictionary<string, KeyValuePair<string, Guid>>(StringComparer.OrdinalIgnoreCase)
        {
            { ".cs", new KeyValuePair<string, Guid>("CSharp", new Guid("694DD9B6-B865-4C5B-AD85-86356E9C88DC")) },
            { ".vb", new KeyValuePair<string, Guid>("Basic", new Guid("E34ACDC0-BAAE-11D0-88BF-00A0C9110049")) },
            { ".js", new KeyValuePair<string, Guid>("JavaScript", new Guid("F414C260-6AC0-11CF-B6D1-00AA00BBBB58")) },
            { ".html", new KeyValuePair<string, Guid>("HTML", new Guid("58E975A0-F8FE-11D2-A6AE-00104BCC7269")) },
            { ".htm", new KeyValuePair<string, Guid>("HTML", new Guid("58E975A0-F8FE-11D2-A6AE-00104BCC7269")) },
            { ".xml", new KeyValuePair<string, Guid>("XML", new Guid("F6819A78-A205-47B5-BE1C-675B3C7F0B8E")) },
            { ".css", new KeyValuePair<string, Guid>("CSS", new Guid("A764E898-518D-11D2-9A89-00C04F79EFC3")) },
        };
        private static readonly KeyValuePair<string, Guid> PlainText = new KeyValuePair<string, Guid>("Plain Text", new Guid("8B382828-6202-11D1-8870-0000F87579D2"));

        private readonly VisualStudioHost _host;
        private int _anchor;
        private int _active;

        public OpenDocument(VisualStudioHost host, string fullName)
        {
            _host = host;
            FullName = fullName;
            Text = File.Exists(fullName) ? File.ReadAllText(fullName) : "";
            var language = Languages.TryGetValue(Path.GetExtension(fullName), out var known) ? known : PlainText;
            Language = language.Key;
            LanguageServiceId = language.Value;
        }

        public string Text { get; private set; }
        public bool Saved { get; set; } = true;
        public Guid LanguageServiceId { get; }

        // ----- text model -----

        public int LineStart(int line)
        {
            int position = 0;
            for (int i = 0; i < line; i++)
            {
                int newline = Text.IndexOf('\n', position);
                if (newline < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(line), $"The document has no line {line + 1}.");
                }
                position = newline + 1;
            }
            return position;
        }

        public int LineEnd(int line)
        {
            int start = LineStart(line);
            int newline = Text.IndexOf('\n', start);
            int end = newline < 0 ? Text.Length : newline;
            return end > start && Text[end - 1] == '\r' ? end - 1 : end;
        }

        public int LineOf(int position) => Text.Take(Math.Min(position, Text.Length)).Count(c => c == '\n');

        public int Offset(int line, int column) => Math.Min(LineStart(line) + column, Text.Length);

        /// <summary>
        /// Selects from anchor to active (character offsets); the caret is at active.
        /// </summary>
        public void SetSelection(int anchor, int active)
        {
            _anchor = Math.Max(0, Math.Min(anchor, Text.Length));
            _active = Math.Max(0, Math.Min(active, Text.Length));
        }

        public int SelectionStart => Math.Min(_anchor, _active);
        public int SelectionEnd => Math.Max(_anchor, _active);

        /// <summary>
        /// Replaces a span on the main thread, puts the caret after the new text and fires
        /// LineChanged with the changed lines.
        /// </summary>
        public void Replace(int start, int length, string text)
        {
            if (!ThreadHelper.CheckAccess())
            {
                throw new InvalidOperationException("The current thread does not own the text buffer.");
            }
            Text = Text.Substring(0, start) + text + Text.Substring(start + length);
            Saved = false;
            // Every edit collapses the selection to just after the new text, wherever the edit
            // was. In Visual Studio, the caret keeps its own position through an edit made
            // elsewhere in the buffer.
            SetSelection(start + text.Length, start + text.Length);
            var first = new Point(this, LineStart(LineOf(start)));
            var last = new Point(this, LineEnd(LineOf(start + text.Length)));
            _host.Dte.RaiseLineChanged(first, last, text.IndexOf('\n') >= 0 ? 1 : 0);
        }

        // ----- EnvDTE.Document -----

        public string FullName { get; }
        public string Name => Path.GetFileName(FullName);
        public string Language { get; set; }
        public object Selection => this;
        public ProjectItem ProjectItem => _host.Dte.ItemOf(FullName);

        // ----- EnvDTE.TextSelection -----

        string TextSelection.Text
        {
            get => Text.Substring(SelectionStart, SelectionEnd - SelectionStart);
            set => Replace(SelectionStart, SelectionEnd - SelectionStart, value ?? "");
        }

        public TextPoint TopPoint => new Point(this, SelectionStart);
        public TextPoint BottomPoint => new Point(this, SelectionEnd);

        // ----- IVsTextView, IVsUserData, IVsTextLines -----

        public int GetBuffer(out IVsTextLines ppBuffer)
        {
            ppBuffer = this;
            return VSConstants.S_OK;
        }

        public int GetSelection(out int piAnchorLine, out int piAnchorCol, out int piEndLine, out int piEndCol)
        {
            piAnchorLine = LineOf(_anchor);
            piAnchorCol = _anchor - LineStart(piAnchorLine);
            piEndLine = LineOf(_active);
            piEndCol = _active - LineStart(piEndLine);
            return VSConstants.S_OK;
        }

        public int GetData(ref Guid riidKey, out object pvtData)
        {
            // Only the IWpfTextViewHost key is answered here; every other key gives null and
            // E_INVALIDARG. A Visual Studio text view answers further keys.
            pvtData = riidKey == DefGuidList.guidIWpfTextViewHost ? this : null;
            return pvtData != null ? VSConstants.S_OK : VSConstants.E_INVALIDARG;
        }

        public int GetLanguageServiceID(out Guid pguidLangService)
        {
            pguidLangService = LanguageServiceId;
            return VSConstants.S_OK;
        }

        public int ReplaceLines(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, IntPtr pszText, int iNewLen, TextSpan[] pChangedSpan)
        {
            int start = Offset(iStartLine, iStartIndex);
            int end = Offset(iEndLine, iEndIndex);
            string text = pszText == IntPtr.Zero ? "" : Marshal.PtrToStringUni(pszText, iNewLen);
            Replace(start, end - start, text);
            if (pChangedSpan != null && pChangedSpan.Length > 0)
            {
                int last = LineOf(start + text.Length);
                pChangedSpan[0] = new TextSpan
                {
                    iStartLine = iStartLine,
                    iStartIndex = iStartIndex,
                    iEndLine = last,
                    iEndIndex = start + text.Length - LineStart(last)
                };
            }
            return VSConstants.S_OK;
        }

        // ----- IWpfTextViewHost, IWpfTextView, ITextBuffer, ITextCaret -----

        public IWpfTextView TextView => this;
        public ITextBuffer TextBuffer => this;
        public ITextSnapshot TextSnapshot => CurrentSnapshot;
        /// <summary>
        /// A new snapshot object is built on every read, even with no edit in between. Visual
        /// Studio returns the same snapshot until the buffer changes, so snapshots here cannot be
        /// compared by reference.
        /// </summary>
        public ITextSnapshot CurrentSnapshot => new Snapshot(Text);
        public ITextCaret Caret => this;
        public CaretPosition Position => new CaretPosition(new SnapshotPoint(CurrentSnapshot, _active));
        public ITextEdit CreateEdit() => new Edit(this);

        /// <summary>
        /// An EnvDTE point at a character offset of the live document.
        /// </summary>
        private sealed class Point : EditPoint
        {
            private readonly OpenDocument _document;
            private readonly int _offset;

            public Point(OpenDocument document, int offset)
            {
                _document = document;
                _offset = offset;
            }

            private int Clamped => Math.Min(_offset, _document.Text.Length);
            public int Line => _document.LineOf(Clamped) + 1;
            public int LineCharOffset => Clamped - _document.LineStart(Line - 1) + 1;
            public EditPoint CreateEditPoint() => new Point(_document, _offset);

            public string GetText(object PointOrCount)
            {
                int other = PointOrCount is Point point ? point.Clamped : Math.Min(Clamped + Convert.ToInt32(PointOrCount), _document.Text.Length);
                int start = Math.Min(Clamped, other);
                return _document.Text.Substring(start, Math.Max(Clamped, other) - start);
            }
        }

        /// <summary>
        /// An immutable copy of the text at one moment.
        /// </summary>
        private sealed class Snapshot : ITextSnapshot
        {
            private readonly string _text;
            private readonly int[] _lineStarts;

            public Snapshot(string text)
            {
                _text = text;
                // Only "\n" starts a new line here, and a "\r" just before it is trimmed from the
                // line's end. The Visual Studio editor also breaks lines at a lone "\r" and at
                // Unicode line separators, so such text has fewer lines here.
                _lineStarts = new[] { 0 }.Concat(text.Select((c, i) => c == '\n' ? i + 1 : -1).Where(i => i > 0)).ToArray();
            }

            public int Length => _text.Length;
            public int LineCount => _lineStarts.Length;
            public string GetText() => _text;

            public ITextSnapshotLine GetLineFromLineNumber(int lineNumber)
            {
                if (lineNumber < 0 || lineNumber >= LineCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(lineNumber));
                }
                int end = lineNumber + 1 < LineCount ? _lineStarts[lineNumber + 1] - 1 : _text.Length;
                if (end > _lineStarts[lineNumber] && _text[end - 1] == '\r')
                {
                    end--;
                }
                return new Line(lineNumber, new SnapshotPoint(this, _lineStarts[lineNumber]), new SnapshotPoint(this, end));
            }
        }

        private sealed class Line : ITextSnapshotLine
        {
            public Line(int lineNumber, SnapshotPoint start, SnapshotPoint end)
            {
                LineNumber = lineNumber;
                Start = start;
                End = end;
            }

            public int LineNumber { get; }
            public SnapshotPoint Start { get; }
            public SnapshotPoint End { get; }
        }

        /// <summary>
        /// Changes against the snapshot taken when the edit was created; Apply makes them in one
        /// go, from the last position back, so each position refers to that snapshot.
        /// </summary>
        private sealed class Edit : ITextEdit
        {
            private readonly OpenDocument _document;
            private readonly List<Tuple<int, int, string>> _changes = new List<Tuple<int, int, string>>();
            private bool _done;

            public Edit(OpenDocument document)
            {
                _document = document;
                Snapshot = document.CurrentSnapshot;
            }

            public ITextSnapshot Snapshot { get; }

            public bool Insert(int position, string text) => Replace(position, 0, text);

            public bool Delete(int startPosition, int charsToDelete) => Replace(startPosition, charsToDelete, "");

            public bool Replace(int startPosition, int charsToReplace, string replaceWith)
            {
                if (_done)
                {
                    throw new InvalidOperationException("The edit has already been applied or cancelled.");
                }
                if (startPosition < 0 || charsToReplace < 0 || startPosition + charsToReplace > Snapshot.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(startPosition));
                }
                _changes.Add(Tuple.Create(startPosition, charsToReplace, replaceWith ?? ""));
                return true;
            }

            public ITextSnapshot Apply()
            {
                if (_done)
                {
                    throw new InvalidOperationException("The edit has already been applied or cancelled.");
                }
                _done = true;
                // Each change goes through OpenDocument.Replace on its own, so Apply fires
                // LineChanged and moves the caret once per change. Visual Studio applies all
                // changes of one edit as a single new snapshot.
                foreach (var change in _changes.OrderByDescending(c => c.Item1))
                {
                    _document.Replace(change.Item1, change.Item2, change.Item3);
                }
                return _document.CurrentSnapshot;
            }

            public void Cancel() => _done = true;

            public void Dispose() => _done = true;
        }
    }
}
