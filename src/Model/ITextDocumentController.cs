/*
 * Declares the edits a quick fix may apply to an open text document: replacing, inserting and
 * deleting text or whole lines, moving the cursor, scrolling a position into view, and reading the
 * current lines.
 */
using System.Collections.Generic;

namespace Zalnovel.Model
{
    public interface ITextDocumentController
    {
        void ReplaceText(int x1, int x2, int line, string text);
        void ReplaceText(int x1, int y1, int x2, int y2, string text);
        void InsertTextAt(int x, int y, string text);
        void InsertText(string text);
        void DeleteLine(int line);
        void SetCursorTo(int line, int column);
        void BringPositionToView(int line, int offset = 0);
        void InsertLineAfter(int x, string p);
        void InsertTextToTheEnd(MetaTextLine line, string text);
        void RemoveLines(int lFrom, int lTo);
        IList<string> Lines { get; }
    }
}
