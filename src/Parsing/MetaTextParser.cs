/*
 * Builds a MetaTextLine tree from text in which each line's nesting is set by its leading
 * indentation, in steps of two columns. Text can come from an embedded resource, a file, a list of
 * lines or one string; bytes are decoded as code page 1251. The two Parse overloads apply the same
 * nesting rules, one line by line and one character by character. Lines starting with ";" are
 * comments, and "|" lines pass Region and Marker labels to the reporter. ValidateKeyNames checks
 * sibling keys for duplicates, and Load chains ParseFile with MetaTextObjectLoader.Deserialize.
 */
using Zalnovel.Diagnostics;
using Zalnovel.Meta;
using Zalnovel.Model;
using Zalnovel.Platform;
using Zalnovel.Refactoring;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Zalnovel.Parsing
{
    public static class MetaTextParser
    {
        public static MetaTextLine Parse(Assembly assembly, string resource, IMetaTextLoggingStream reporter)
        {
            using (var stream = assembly.GetManifestResourceStream(resource)) {
                // A resource name that is not found gives an empty root rather than null, the same
                // as an empty resource.
                if (stream == null) return new MetaTextLine(0, "");
                using (var sr = new StreamReader(stream, Encoding.GetEncoding(1251))) {
                    string str = sr.ReadToEnd();
                    return Parse(str, reporter);
                }
            }
        }


        /// <summary>Разбор файла в кодировке 1251</summary>
        public static MetaTextLine ParseFile(string file, IMetaTextLoggingStream reporter = null)
        {
            if (reporter == null)
                reporter = Terminator.Instance;
            // Any exception from opening, decoding or parsing is reported as an error and gives
            // null; an empty file instead gives an empty root.
            try {
                // FileShare.ReadWrite allows the file to be read while another process has it open
                // for writing.
                using (TextReader tr = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.GetEncoding(1251))) {
                    if (tr.Peek() == -1) return new MetaTextLine(0, "");  // empty file
                    string str = tr.ReadToEnd();
                    return Parse(str, reporter);
                }
            } catch (Exception e) {
                reporter.RegisterMessage(Severity.Error, e.Message);
                return null;
            }
        }

        /// <summary>Построчный разбор данных.</summary>
        public static MetaTextLine Parse(IList<string> data, IMetaTextLoggingStream reporter)
        {
            MetaTextLine root = new MetaTextLine(0, "");
            // Root is its own parent during the build, so climbing with Parent from a top-level
            // line stops at root instead of reaching null; it is set back to null before
            // returning.
            root.Parent = root; // ugly hack :(
            MetaTextLine current = root;

            int linecount = data.Count;
            int level_offset = 0;
            // gaperror marks that blank lines were seen; the next non-blank line reports E0000007
            // against line - 1, the last blank line, so blanks at the end of input report nothing.
            bool gaperror = false;
            for (int line = 0; line < linecount; line++) {
                string original = data[line];
                string str = original.Trim();
                if (string.IsNullOrEmpty(str)) {
                    gaperror = true;
                    continue;
                }

                if (gaperror && reporter != null)
                    reporter.RegisterMessage(Severity.Error, line - 1, 0, 1, Errors.E0000007, new IQuickFixAction[0]);
                gaperror = false;

                var strlen = original.Length;
                int offset = 0;
                // Only spaces count toward depth here, so a tab ends the count; the character
                // parser instead counts a tab as two columns.
                while (offset < strlen && original[offset] == ' ')
                    offset++;
                // Comment and label lines leave the tree and level_offset unchanged; labels are
                // read only when a reporter is given.
                if (str.StartsWith(";", StringComparison.Ordinal) || str.StartsWith("|", StringComparison.Ordinal)) {
                    if (reporter != null) if (str.StartsWith("|")) {
                        str = str.Substring(1).TrimStart();
                        if (str.StartsWith("Region:")) {
                            // Substring(8) drops the seven-character prefix and one more
                            // character, so "Region: Main" registers "Main"; a label of exactly
                            // eight characters is ignored.
                            if (str.Length > 8)
                                reporter.RegisterRegion(line, str.Substring(8));
                        } else if (str.StartsWith("Marker:")) {
                            if (str.Length > 8)
                                reporter.RegisterMarker(line, str.Substring(8));
                        }
                    }
                } else {
                    // A deeper line must be exactly two spaces further in; a larger jump is
                    // reported, E0000001 when odd and E0000002 when even, and the line is dropped
                    // with current and level_offset unchanged.
                    if (offset > level_offset) {
                        if (offset == level_offset + 2) {
                            level_offset = offset;
                            current = new MetaTextLine(line, original, current);
                        } else if (reporter != null)
                            reporter.RegisterMessage(Severity.Error, line, 0, offset, Platform.Math.IsOdd(offset) ? Errors.E0000001 : Errors.E0000002, new IQuickFixAction[] { new QuickFixIdent(new MetaTextLine(line, original)) });
                    } else if (offset < level_offset) {
                        // An odd, shallower offset is reported and the line dropped.
                        if (Platform.Math.IsOdd(offset) && offset != 0) {
                            if (reporter != null)
                                reporter.RegisterMessage(Severity.Error, line, 0, offset, Errors.E0000001, new IQuickFixAction[] { new QuickFixIdent(new MetaTextLine(line, original)) });
                        } else {
                            // Example: with level_offset 6 and offset 2, depth is 2 and the loop
                            // climbs three times, from the line at 6 through those at 4 and 2 to
                            // the line at 0, so the new line becomes a child at depth 2.
                            var depth = ((level_offset - offset) >> 1);
                            level_offset = offset;
                            for (int i = 0; i <= depth; i++)
                                current = current.Parent;
                            current = new MetaTextLine(line, original, current);
                        }
                    } else {
                        // At the same depth the line shares current's parent and becomes its
                        // sibling; at top level that parent is root, because of the self-parent.
                        current = new MetaTextLine(line, original, current.Parent);
                    }
                }

                // Following lines indented deeper than this one are attached raw as children
                // without parsing. The loop stops at the first line that is not deeper, and line--
                // lets the outer loop process that line; a deeper last line is attached after it.
                if (str.EndsWith("@nonutx")) {
                    // inner holds the indentation of the line just read and is compared with
                    // offset, the indentation of the @nonutx line.
                    int inner = 0;
                    var first = line;
                    if (line + 1 < linecount) {
                        // The first pass only moves to the next line; each later pass adds the
                        // line read before it, untrimmed, as a child of current, then reads
                        // another.
                        do {
                            if (line != first)
                                current.AddChild(new MetaTextLine(line, original));
                            line++;
                            original = data[line];
                            strlen = original.Length;
                            inner = 0;
                            while (inner < strlen && original[inner] == ' ')
                                inner++;
                        } while ((line + 1 < linecount) && (inner > offset));
                    }
                    // Example: a @nonutx line at 0 followed by lines at 2, 2 and 0 adds both
                    // deeper lines and stops on the line at 0; line-- lets the outer line++ reach
                    // it.
                    if ((line > first) && (inner <= offset))
                        line--;
                    else if (inner > offset) // the block runs to the last line, which is kept too
                        current.AddChild(new MetaTextLine(line, original));
                }
            }

            root.Parent = null;
            return root;
        }

        /// <summary>Посимвольный разбор данных.</summary>
        public static MetaTextLine Parse(String source, IMetaTextLoggingStream reporter)
        {
            MetaTextLine root = new MetaTextLine(0, "");
            root.Parent = root; // our ugly hack :(
            MetaTextLine current = root;

            Int32 length = source.Length;
            Int32 level_offset = 0;
            Boolean gaperror = false;
            // lineoffset is the index where the current line starts; the line's text is cut from
            // there once its end is found.
            Int32 lineoffset = 0;

            int col = 0, line = 0, i = 0;
            Boolean nonUtx = false;
            // While nonUtx is set, lines indented deeper than nonUtxLevel, the column of the
            // @nonutx line, are added right-trimmed as raw children instead of being parsed.
            Int32 nonUtxLevel = 0;

            while (i < length) {
                switch (source[i]) {
                    case ' ':
                        col++;
                        i++;
                        break;
                    case '\t':
                        // A tab counts as two columns, one nesting step.
                        col += 2;
                        i++;
                        break;
                    // Carriage returns are skipped without moving the column, so CRLF and LF input
                    // parse the same.
                    case '\r':
                        i++;
                        break;
                    case '\n':
                        // Content, comment and label lines consume their own newline, so reaching
                        // this case means the line was empty or held only spaces and tabs; it
                        // counts as a gap.
                        gaperror = true;
                        line++;
                        i++;
                        col = 0;
                        lineoffset = i;
                        break;
                    // A ";" reached after only spaces or tabs starts a comment line; everything
                    // through the newline is skipped and gaperror is left as it was.
                    case ';':
                        while (i < length && source[i] != '\n')
                            i++;
                        i++;
                        line++;
                        lineoffset = i;
                        col = 0;
                        break;
                    case '|': {
                            i++;
                            while (i < length && source[i] == ' ')
                                i++;
                            var start = i;
                            while (i < length && source[i] != '\n')
                                i++;
                            // The label runs from the first non-space after "|" to the line end,
                            // trimmed, and is handled as in the list-based Parse.
                            var label = source.Substring(start, i - start).Trim();
                            if (label.StartsWith("Region:")) {
                                if (label.Length > 8)
                                    reporter.RegisterRegion(line, label.Substring(8));
                            } else if (label.StartsWith("Marker:")) {
                                if (label.Length > 8)
                                    reporter.RegisterMarker(line, label.Substring(8));
                            }
                            // At end of input this moves i one past length, which still ends the
                            // loop.
                            i++;
                            line++;
                            lineoffset = i;
                            col = 0;
                            break;
                        }
                    default: {
                            // разобрать строку
                            while (i < length && source[i] != '\n')
                                i++;
                            // col is this line's indentation: a deeper line joins the raw block,
                            // and the first line that is not deeper ends the block and is parsed
                            // normally below.
                            if (nonUtx) {
                                if (col > nonUtxLevel) {
                                    current.AddChild(new MetaTextLine(line, source.Substring(lineoffset, i - lineoffset).TrimEnd()));
                                    i++;
                                    line++;
                                    lineoffset = i;
                                    col = 0;
                                    break;
                                }
                                nonUtx = false;
                            }
                            // A pending gap is reported only here, so blank lines at the end of
                            // input report nothing.
                            if (gaperror) {
                                reporter.RegisterMessage(Severity.Error, line - 1, 0, 1, Errors.E0000007, new IQuickFixAction[0]);
                                gaperror = false;
                            }
                            // Unlike the list-based Parse, which stores the original line with its
                            // indentation, this stores the trimmed text.
                            var str = source.Substring(lineoffset, i - lineoffset).Trim();
                            // The nesting rules match the list-based Parse, with col in place of
                            // the space count.
                            if (col > level_offset) {
                                if (col == level_offset + 2) {
                                    level_offset = col;
                                    current = new MetaTextLine(line, str, current);
                                } else
                                    reporter.RegisterMessage(Severity.Error, line, 0, col, Platform.Math.IsOdd(col) ? Errors.E0000001 : Errors.E0000002, new IQuickFixAction[] { new QuickFixIdent(new MetaTextLine(line, str)) });
                            } else if (col < level_offset) {
                                if (Platform.Math.IsOdd(col) && col != 0)
                                    reporter.RegisterMessage(Severity.Error, line, 0, col, Errors.E0000001, new IQuickFixAction[] { new QuickFixIdent(new MetaTextLine(line, str)) });
                                else {
                                    var depth = ((level_offset - col) >> 1);
                                    level_offset = col;
                                    for (int ix = 0; ix <= depth; ix++)
                                        current = current.Parent;
                                    current = new MetaTextLine(line, str, current);
                                }
                            } else {
                                current = new MetaTextLine(line, str, current.Parent);
                            }
                            i++;
                            line++;
                            lineoffset = i;
                            // The flag is set after the line is placed, so the raw lines that
                            // follow attach to the line that is now current.
                            if (str.EndsWith("@nonutx")) {
                                nonUtx = true;
                                nonUtxLevel = col;
                                current.NonUtx = true;
                            }
                            // col is reset here because this case consumed the newline itself and
                            // never reaches the '\n' case.
                            col = 0;
                            break;
                        }
                }
            }

            root.Parent = null;
            return root;
        }

        /// <summary>
        /// Walks the tree depth first with a stack and reports a key repeated among one node's
        /// children, with a delete-line quick fix; map is cleared after each node, so only siblings
        /// are compared.
        /// </summary>
        public static void ValidateKeyNames(MetaTextLine i, IMetaTextLoggingStream reporter)
        {
            var map = new HashSet<String>();
            Stack<MetaTextLine> queue = new Stack<MetaTextLine>();
            queue.Push(i);
            while (queue.Count > 0) {
                i = queue.Pop();
                foreach (MetaTextLine item in i.Nodes) {
                    var key = item.Key;
                    // Lines with an empty Key or KeyValue are not checked and are not descended
                    // into, so their children go unvalidated.
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(item.KeyValue)) {
                        // Two siblings with the same Key report the later one; the same key under
                        // different parents is allowed.
                        if (map.Contains(key)) {
                            reporter.RegisterMessage(Severity.Error, MetaTextSelectionMode.Key, item, "E0000032 Нарушение формата UniText (дублирование ключа \"" + key + "\").", new IQuickFixAction[] { new QuickFixDeleteLine(item) });
                        } else
                            map.Add(key);

                        if (item.Nodes.Count >= 1)
                            queue.Push(item);
                    }
                }
                map.Clear();
            }
        }

        /// <summary>Создать объект заданного класса из текстового файла</summary>
        public static T Load<T>(String file, IMetaTextLoggingStream stream) where T : new()
        {
            // ParseFile returns null after reporting an error, and that gives default(T), which is
            // null for reference types, instead of deserializing.
            MetaTextLine src = ParseFile(file, stream);
            return src != null ? MetaTextObjectLoader.Deserialize<T>(src, stream) : default(T);
        }

        /// <summary>Создать объект заданного класса из текстового файла</summary>
        public static T Load<T>(String file) where T : new()
        {
            // Reports through Terminator.Instance, the same default that ParseFile falls back to.
            IMetaTextLoggingStream stream = Terminator.Instance;
            MetaTextLine src = ParseFile(file, stream);
            return src != null ? MetaTextObjectLoader.Deserialize<T>(src, stream) : default(T);
        }
    }
}
