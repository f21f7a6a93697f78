/*
 * Rewrites one line of a parsed MetaTextLine tree using a template read from a file. LoadFromFile
 * parses the file, reads the pattern in its DSL node and sets flags from the markers the pattern
 * holds: "..." and "..1." to "..3." capture text, "$" captures an object, a leading "@" captures
 * the text before the rest of the pattern, and a trailing "*" marks a closure whose arguments
 * follow a Format node. IsApplicable accepts a line whose key equals the pattern, or whose value
 * matches a regex built lazily from the pattern, subject to any Where constraint. Transform clones
 * the Template node, fills its [[Section]] placeholders from the line, the line's later siblings
 * or its chain, substitutes the captured text, and splices the result into the line's parent,
 * merging Send blocks.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;
using Zalnovel.Model;

namespace Zalnovel.Core {
    public class DslTemplate {
        /// <summary>
        /// Records one placeholder to fill: Section names the [[Section]] marker, Parent is the
        /// template node that holds it, and Body is the source subtree, which may be null.
        /// Transform collects these while searching and applies them all in one later pass.
        /// </summary>
        private class Injection {
            MetaTextLine FBody;
            MetaTextLine FParent;
            string FSection;

            public string Section { get => FSection; set => FSection = value; }

            public MetaTextLine Parent { get => FParent; set => FParent = value; }

            public MetaTextLine Body { get => FBody; set => FBody = value; }
        }
         
        /// <summary>
        /// Root of the parsed file; the DSL, Template, Format and Where child nodes are all queried
        /// from it. It stays null when MetaTextParser returns null, and then no flag is set.
        /// </summary>
        private MetaTextLine FBody;
        /// <summary>
        /// The pattern as loaded, with its markers kept except a trailing "*", which LoadFromFile
        /// strips; the exact key comparison and the lazy regex both use this value.
        /// </summary>
        private string FDslString;
        private bool FIsVariardic;
        private bool FIsMethod;
        private bool FIsClosure;
        private bool FIsOperator;
        private bool FIsMultiVariardic;
        /// <summary>
        /// Text of the Format node, read only for closure patterns and turned into a regex by
        /// ParseArguments.
        /// </summary>
        private string FItemFormat;
        /// <summary>
        /// Cache for DslRegex, built from FDslString on first use and kept for the life of the
        /// object.
        /// </summary>
        private Regex FDslRegex;

        
        public static DslTemplate Load(string file) {
            var Result = new DslTemplate();
            Result.LoadFromFile(file);
            return Result;
        }

        public string DslString {
            get {
                // Re-reads the raw text each time, so the trailing "..." or "*" marker is stripped
                // from the returned value; the stored field keeps what loading made of it.
                var lDslString = FBody.QueryNode("DSL").KeyValue;
                if (lDslString.EndsWith("...")) {
                    return lDslString.Substring(0, lDslString.Length - 3).Trim();
                } else if (lDslString.EndsWith("*")) {
                    return lDslString.Substring(0, lDslString.Length - 1).Trim();
                } else return lDslString;
            }
        }

        /// <summary>
        /// Returns the live node, not a copy; Transform clones it before editing, so the loaded
        /// template stays the same for every later call.
        /// </summary>
        public MetaTextLine Template { get { return FBody.QueryNode("Template"); } }

        private void LoadFromFile(string file) {
            FBody = MetaTextParser.ParseFile(file, null);
            if (FBody != null) {
                FDslString = FBody.QueryNode("DSL").KeyValue;
                // Flags are set by substring tests, so one pattern can carry several markers:
                // "$.Add ..." sets both FIsMethod and FIsVariardic.
                FIsVariardic = FDslString.Contains("...");
                FIsMultiVariardic = FDslString.Contains("..1.") || FDslString.Contains("..2.") || FDslString.Contains("..3.");
                FIsMethod = FDslString.Contains("$");
                FIsOperator = FDslString.StartsWith("@");
                // Stripping the "*" keeps it out of the regex and out of the length that Transform
                // cuts from the front of a closure line's value.
                if (FDslString.EndsWith("*")) {
                    FIsClosure = true;
                    FDslString = FDslString.Substring(0, FDslString.Length - 1).Trim();
                    FItemFormat = FBody.QueryNode("Format").KeyValue;
                }
            } 
        }

        /// <summary>
        /// Lines directly under a "Call ..." or "Set" parent are never rewritten. A key equal to
        /// the pattern is accepted outright. Otherwise only a pattern with some marker is tried,
        /// against the trimmed Value rather than the Key, and a Where node is consulted only for
        /// "$" patterns.
        /// </summary>
        public bool IsApplicable(MetaTextLine key, Dictionary<string, List<string>> objectTypes) {
            if (key.Parent != null && (key.Parent.Key.StartsWith("Call ") || key.Parent.Key == "Set")) return false;
            if (key.Key == FDslString) return true;
            if (FIsVariardic || FIsClosure || FIsMethod || FIsMultiVariardic || FIsOperator) {
                var m = DslRegex.Match(key.Value.Trim());
                if (m.Success) {
                    if (FIsMethod && FBody.QueryNode("Where") != null) {
                        var lConstraint = FBody.QueryNode("Where").KeyValue.Trim();
                        return CheckConstraint(lConstraint, m, objectTypes);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a constraint of the form "name is Type", where "$" stands for the obj group. For
        /// "$ is List", the obj text is turned into a variable name by Refactor.MakeVariableName
        /// and looked up in objectTypes, and the result is true only when that entry lists "List".
        /// The split falls at the first "is" in the text; a constraint that begins with "is" or
        /// lacks it gives false.
        /// </summary>
        private static bool CheckConstraint(string constraint, Match m, IReadOnlyDictionary<string, List<string>> objectTypes) {
            var lIndex = constraint.IndexOf("is", StringComparison.Ordinal);
            if (lIndex > 0) {
                var lKey = constraint.Substring(0, lIndex).Trim();
                var lType = constraint.Substring(lIndex + 2).Trim();
                if (lKey == "$") lKey = "obj";
                lKey = Refactor.MakeVariableName(m.Groups[lKey].Value);
                List<string> lPermittedTypes;
                if (objectTypes.TryGetValue(lKey, out lPermittedTypes) && lPermittedTypes.Contains(lType)) return true;
            }
            return false;
        }

        private Regex DslRegex {
            get {
                if (FDslRegex == null) FDslRegex = MakeDslRegex(FDslString);
                return FDslRegex;
            }
        }

        /// <summary>
        /// For an operator pattern, Regex.Escape leaves the leading "@" as one character, so
        /// Substring(1) drops exactly that marker and a greedy variable group takes its place,
        /// capturing everything before the rest of the pattern.
        /// </summary>
        private static Regex MakeDslRegex(string x) {
            if (x.StartsWith("@")) return new Regex("(?<variable>.*)"+MakeDslRegexStr(x).Substring(1));
            var lRegex = MakeDslRegexStr(x);
            return new Regex("\b" + lRegex + "|^"+lRegex);
        }

        /// <summary>
        /// Each marker becomes a greedy named group and the text around it is escaped. Markers are
        /// searched in order $, ..., ..1., ..2., ..3.; a marker at index 0 is substituted too.
        /// </summary>
        private static string MakeDslRegexStr(string x) {
            var lIndex = x.IndexOf("$", StringComparison.Ordinal);
            // Example: "$.Add ..." becomes "(?<obj>.*)\.Add\s(?<var>.*)"; matched against
            // "list.Add x, y", the greedy obj group backs off to "list" and var takes "x, y".
            if (lIndex >= 0) return MakeRegexStr(x.Substring(0, lIndex)) + "(?<obj>.*)" + MakeDslRegexStr(x.Substring(lIndex+1));
            lIndex = x.IndexOf("...", StringComparison.Ordinal);
            if (lIndex >= 0) return MakeRegexStr(x.Substring(0, lIndex)) + "(?<var>.*)" + MakeDslRegexStr(x.Substring(lIndex + 3));
            lIndex = x.IndexOf("..1.", StringComparison.Ordinal);
            if (lIndex >= 0) return MakeRegexStr(x.Substring(0, lIndex)) + "(?<var1>.*)" + MakeDslRegexStr(x.Substring(lIndex + 4));
            lIndex = x.IndexOf("..2.", StringComparison.Ordinal);
            if (lIndex >= 0) return MakeRegexStr(x.Substring(0, lIndex)) + "(?<var2>.*)" + MakeDslRegexStr(x.Substring(lIndex + 4));
            lIndex = x.IndexOf("..3.", StringComparison.Ordinal);
            if (lIndex >= 0) return MakeRegexStr(x.Substring(0, lIndex)) + "(?<var3>.*)" + MakeDslRegexStr(x.Substring(lIndex + 4));
            return MakeRegexStr(x);
        }

        /// <summary>
        /// Returns true when siblings after the line were consumed and removed from its parent. It
        /// works on a clone: it records every placeholder first, then fills them, substitutes the
        /// captured text, and, when the line has a parent, puts the result in the line's place.
        /// </summary>
        public bool Transform(MetaTextLine key, MetaTextLine next) {
            MetaTextLine lTemplate = FBody.QueryNode("Template").Clone();
            Dictionary<string, string> lArguments = new Dictionary<string, string>() { };
            string lNext = "";
            string lArgs;
            // For a closure, the text after the pattern is split at the first top-level comma; the
            // first item is matched against Format into lArguments, and the rest is kept in lNext.
            if (FIsClosure) {
                lArgs = key.Value.Trim().Substring(FDslString.Length);
                lNext = ParseClosureParameters(lArgs, lArguments);
            }

            // A "generate" template is rebuilt from the line itself. Each template child whose key
            // the line also has becomes a node tagged with the pattern key plus that child's key,
            // holding the line's value for it. A [[Next]] child stays as an empty placeholder, and
            // other children are dropped.
            if (lTemplate.KeyValue == "generate") {
                var lTemp = new MetaTextLine("Template", null);
                var lNewkey = new MetaTextLine(FDslString, null);
                foreach (var metaTextLine in lTemplate.Nodes) {

                    if (key.QueryNode(metaTextLine.Key) != null) {
                        var lTag = lNewkey.Key+metaTextLine.Key;
                        var lNewLine = lTemp.AddChildren(lTag, lNewkey.KeyValue);
                        lNewLine.AddChildren(metaTextLine.Key, key.QueryNode(metaTextLine.Key).KeyValue);
                    } else {
                        if (metaTextLine.Key == "[[Next]]") {
                            lTemp.AddChildren(metaTextLine.Key, "");
                        }
                    }
                }
                lTemplate = lTemp;
            }

            bool lRemoveNext = false;
            var lInjections = new List<Injection>() ;
            // A line with children offers them to any [[Content]] placeholder.
            if (key.Nodes.Count > 0) InjectSection("Content", lTemplate, key, lInjections);
            // The value of each DSL child says where its section comes from: "closure" and
            // "section" take the line's own node of that name, "next" takes the following sibling,
            // and any other value is a default argument.
            foreach (var lSection in FBody.QueryNode("DSL").Nodes) {
                if (lSection.KeyValue == "closure") {
                    if (string.IsNullOrEmpty(lNext)) {
                        InjectSection(lSection.Key, lTemplate, key.QueryNode(lSection.Key), lInjections);
                    } else {
                        var lNextLine = key.Clone();
                        lNextLine.KeyValue = lNext;
                        var lAutoReceive = new MetaTextLine(0, "");
                        lAutoReceive.AddChildren(lNextLine);
                        InjectSection(lSection.Key, lTemplate, lAutoReceive, lInjections);
                    }
                } else if (lSection.KeyValue == "section") {
                    InjectSection(lSection.Key, lTemplate, key.QueryNode(lSection.Key), lInjections);
                } else if (lSection.KeyValue == "next") {
                    InjectSection(lSection.Key, lTemplate, next, lInjections);
                    // A following sibling consumed here must later be removed from the parent.
                    lRemoveNext = true;
                } else {
                    // Example: a DSL child Count with value 1 gives Count = 1, unless the line has
                    // its own Count node, whose value replaces it.
                    lArguments[lSection.Key] = lSection.KeyValue;
                    var lEntry = key.QueryNode(lSection.Key);
                    if (lEntry != null) lArguments[lSection.Key] = lEntry.KeyValue;
                }
            }

            if (lArguments.Count > 0) Refactor.UpdateProcedureBody(lTemplate, lArguments);
            // The line's DSL section nodes are removed once captured, and the injections still
            // hold references to them. Entries marked "next" are left on the line.
            foreach (var lSection in FBody.QueryNode("DSL").Nodes) {
                if (lSection.KeyValue != "next") key.RemoveNode(lSection.Key);
            }

            var lRemovedNext = new List<MetaTextLine>();
            // The following sibling and every sibling after it are gathered under a holder for any
            // [[Next]] placeholder. A new injection means the template took them, so they are
            // queued for removal.
            if (next != null) {
                var lCount = lInjections.Count;
                var lAdd = new MetaTextLine(0, "");
                var lParent = next.Parent;
                var lFlag = false;
                foreach (var x in lParent.Nodes) {
                    if (lFlag) {
                        lAdd.AddChild(x);
                    } else if (x == next) {
                        lFlag = true;
                        lAdd.AddChild(next);
                    }
                }
                InjectSection("Next", lTemplate, lAdd, lInjections);
                if (!lRemoveNext) lRemoveNext = (lCount != lInjections.Count) ;
                if (lRemoveNext) {
                    lRemovedNext.AddRange(lAdd.Nodes);
                }
            } else RemoveSection("Next", lTemplate);
            InjectSection("Chain", lTemplate, key, lInjections);

            foreach (var x in lInjections) {
                // The placeholder node is removed before its content is added to the same parent.
                var lLine = x.Parent.QueryNode("[["+x.Section+"]]");
                x.Parent.RemoveNode(lLine);
                // Chain adds clones of every sibling after the line, in order, and leaves the
                // originals where they are.
                if (x.Section == "Chain") {
                    var lParent = x.Body.Parent;
                    int i = 0;
                    for (; i < lParent.Nodes.Count; i++) if (lParent.Nodes[i] == x.Body) break ;
                    i++;
                    for (; i < lParent.Nodes.Count;i++) {
                        x.Parent.AddChildren(lParent.Nodes[i].Clone());
                    }
                } else if (x.Body != null) { // a section the line leaves out injects nothing
                    // A body with children is merged child by child. A childless body contributes
                    // only its value, as one new line, and an empty value adds nothing.
                    if (x.Body.Nodes.Count > 0) {
                        Merge(x.Parent, x.Body.Nodes);
                    } else {
                        if (!string.IsNullOrEmpty(x.Body.KeyValue)) {
                            x.Parent.AddNode(x.Body.KeyValue);
                        }
                    }
                }
            }
            key.Clear();
            // Markers in the template text are replaced by the regex captures from the line's
            // value, in the order variadic, numbered, method, operator.
            if (FIsVariardic || FIsMethod ||  FIsOperator || FIsMultiVariardic) {
                var m = DslRegex.Match(key.Value.Trim());
                if (m.Success) {
                    if (FIsVariardic) {
                        lArgs = m.Groups["var"].Value;
                        UpdateVariardic("...", lTemplate, lArgs);
                    }
                    if (FIsMultiVariardic) {
                        lArgs = m.Groups["var1"].Value;
                        UpdateVariardic("..1.", lTemplate, lArgs);
                        lArgs = m.Groups["var2"].Value;
                        UpdateVariardic("..2.", lTemplate, lArgs);
                        lArgs = m.Groups["var3"].Value;
                        UpdateVariardic("..3.", lTemplate, lArgs);
                    }
                    if (FIsMethod) {
                        // The object text goes through Refactor.MakeVariableName, the same
                        // conversion CheckConstraint applies before its lookup.
                        lArgs = Refactor.MakeVariableName(m.Groups["obj"].Value);
                        UpdateVariardic("$", lTemplate, lArgs);
                    }
                    if (FIsOperator) {
                        lArgs = m.Groups["variable"].Value;
                        UpdateVariardic("@", lTemplate, lArgs);
                    }
                }
            }

            if (lRemoveNext) {
                foreach (var x in lRemovedNext) {
                    key.Parent.RemoveNode(x);
                }
            }
            // A one-node template takes over the line in place, except that a single Send meeting
            // an existing Send in the parent is merged into it. A larger template replaces the
            // line with merged clones of all its nodes.
            var lMParent = key.Parent;
            if (lMParent != null) {
                if (lTemplate.Nodes.Count == 1) {
                    var lSend = lMParent.QueryNode("Send");
                    if (lTemplate.Nodes[0].Key == "Send" && lSend != null) {
                        // An existing Send with a value must hold exactly one child, and any other
                        // count throws. Its value and children move into a child "00", so further
                        // entries can sit beside it as numbered siblings.
                        if (lSend.KeyValue != string.Empty) {
                            if (lSend.NodesCount != 1) throw new Exception("Invalid Syntax Construction");
                            var x = new List<MetaTextLine>();
                            x.AddRange(lSend.Nodes);
                            lSend.Nodes.Clear();
                            var lReceiver = lSend.AddChildren("00", lSend.KeyValue);
                            lReceiver.AddRange(x);
                            lSend.KeyValue = "";
                        }
                        lMParent.RemoveNode(key);
                        key.Parent = null;
                        // The line is re-keyed with the next free index in the Send and then
                        // attached there.
                        key.Key = Refactor.QueryNextSectionIndex(lSend);
                        if (string.IsNullOrEmpty(lTemplate.Nodes[0].KeyValue)) {
                            key.KeyValue = lTemplate.Nodes[0].KeyValue;
                            lSend.AddChildren(key);
                            key.SetChildren(lTemplate.Nodes[0].Nodes);
                        } else {
                            key.KeyValue = lTemplate.Nodes[0].KeyValue;
                            lSend.AddChildren(key);
                            key.Clear();
                            // Keyword children such as Receive or Set go to the outer Send; all
                            // other children stay under the line.
                            foreach (var x in lTemplate.Nodes[0].Nodes) {
                                if (!H.IsKeyword(x.Key)) key.AddChildren(x); else {
                                    lSend.AddChildren(x);
                                }
                            }
                        }
                    }  else {
                        // In the ordinary case the line keeps its identity and takes the template
                        // node's value and children.
                        key.Value = lTemplate.Nodes[0].Value;
                        key.SetChildren(lTemplate.Nodes[0].Nodes);
                    }
                } else {
                    lMParent.RemoveNode(key);
                    Merge(lMParent, lTemplate.Nodes);
                }
            }
            return lRemoveNext;
        }

        /// <summary>
        /// Removes the placeholder at each level where it is found, then descends into every child,
        /// so nested markers are removed too.
        /// </summary>
        private void RemoveSection(string p, MetaTextLine template) {
            var x = template.QueryNode("[[" + p +"]]");
            if (x != null) template.RemoveNode(x);
            foreach (var lLine in template.Nodes) RemoveSection(p, lLine);
        }
                                                                                                                             
        /// <summary>
        /// Merges clones, so the template's own nodes never enter the target tree.
        /// </summary>
        private void Merge(MetaTextLine p, IList<MetaTextLine> list) {
            foreach (var line in list) Merge(p, line.Clone());
        }

        /// <summary>
        /// Appends a node unless it is a Send and the parent already has one. In that case the
        /// existing Send is normalised as in Transform, and the new entries get the next section
        /// indices. Keyword children always move up to the outer Send. A Send with a value joins as
        /// one entry, while a valueless one adds each remaining child as its own entry.
        /// </summary>
        private void Merge(MetaTextLine parent, MetaTextLine inserted) {
            if (inserted.Key != "Send") {
                parent.AddChildren(inserted);
                return;
            }
            var lSend = parent.QueryNode("Send");
            if (lSend == null) {
                parent.AddChildren(inserted);
                return ;
            }
            if (lSend.KeyValue != string.Empty) {
                if (lSend.NodesCount != 1) throw new Exception("Invalid Syntax Construction");
                var x = new List<MetaTextLine>();
                x.AddRange(lSend.Nodes);
                lSend.Nodes.Clear();
                var lReceiver = lSend.AddChildren("00", lSend.KeyValue);
                lReceiver.AddRange(x);
                lSend.KeyValue = "";
            }
            inserted.Key = Refactor.QueryNextSectionIndex(lSend);
            if (!string.IsNullOrEmpty(inserted.KeyValue)) {
                var lRemove = new List<MetaTextLine>();
                foreach (var lKeyword in inserted.Nodes) {
                    if (H.IsKeyword(lKeyword.Key)) {
                        lSend.AddChildren(lKeyword);
                        lRemove.Add(lKeyword);
                    }
                }
                inserted.RemoveNodes(lRemove);
                lSend.AddChildren(inserted);
            } else {
                var lRemove = new List<MetaTextLine>();
                foreach (var lLine in inserted.Nodes) {
                    if (H.IsKeyword(lLine.Key)) {
                        lSend.AddChildren(lLine);
                        lRemove.Add(lLine);
                    }
                }
                inserted.RemoveNodes(lRemove);
                foreach (var lLine in inserted.Nodes) {
                    lLine.Key = Refactor.QueryNextSectionIndex(lSend);
                    lSend.AddChildren(lLine);
                }
            }
        }

        private static void MergeSendRaiseSections(MetaTextLine line) {
            var lSend = line.QueryNode("Send");
            var lRaise = line.QueryNode("Raise");
            if (lSend != null && lRaise != null) {
                MetaTextLine lRaiseSelf;
                if (string.IsNullOrEmpty(lSend.KeyValue)) {
                    lRaiseSelf = new MetaTextLine(0, "1 : <Self>");
                    lRaiseSelf.AddRange(lRaise.Nodes);
                } else {
                    var lReceive = lSend.QueryNode("Receive");
                    var lSet = lSend.QueryNode("Set");
                    var lStore = lSend.QueryNode("Store");
                    var lFlatten = new List<MetaTextLine>();
                    foreach (var x in lSend.Nodes) lFlatten.Add(x);
                    lSend.Clear();
                    var lResult = new MetaTextLine(0, "1 : " + lSend.KeyValue);
                    lSend.KeyValue = "";
                    lSend.AddChildren(lResult);
                    foreach (var x in lFlatten) if (x != lReceive && x != lSet && x != lStore) lResult.AddChildren(x);
                    lRaiseSelf = new MetaTextLine(0, "2 : <Self>");
                    lRaiseSelf.AddRange(lRaise.Nodes);
                    lSend.AddChildren(lRaiseSelf);
                    if (lReceive != null) lSend.AddChildren(lReceive);
                    if (lSet != null) lSend.AddChildren(lSet);
                    if (lStore != null) lSend.AddChildren(lStore);
                }
                line.RemoveNode(lRaise);
            }
        }

        /// <summary>
        /// Scans to the first comma outside parentheses, angle brackets and braces and returns the
        /// text after it. Example: "(a, b), rest" stops after the comma at index 6, so "(a, b)" is
        /// parsed into arguments and " rest" is returned. Without such a comma the whole text is
        /// parsed and "" is returned.
        /// </summary>
        private string ParseClosureParameters(string args, Dictionary<string, string> arguments) {
            var lParamCount = 1;
            int lParens = 0;
            int lAngles = 0;
            int lBraces = 0;
            int i = 0;
            while (i < args.Length && lParamCount > 0) {
                switch (args[i]) {
                    case ',': {
                        if (lParens == 0 && lAngles == 0 && lBraces == 0) lParamCount--;
                        break;
                    }
                    case '(' :
                        lParens++;
                        break;
                    case ')' :
                        if (lParens > 0) lParens--;
                        break;
                    case '<' :
                        lAngles++;
                        break ;
                    case '>' :
                        if (lAngles > 0) lAngles--;
                        break;
                    case '{' :
                        lBraces++;
                        break;
                    case '}' :
                        if (lBraces > 0) lBraces--;
                        break;
                }
                i++;
            }
            var lParameters = args.Substring(0, i).Trim();
            if (lParameters.EndsWith(",")) lParameters = lParameters.Substring(0, lParameters.Length - 1);
            ParseArguments(lParameters, arguments);
            return args.Substring(i);
        }

        /// <summary>
        /// Stores every group of the Format regex by name, including group "0" with the whole
        /// match. When there is no match, the dictionary is left unchanged.
        /// </summary>
        private void ParseArguments(string item, Dictionary<string, string> arguments) {
            var lRegex = MakeRegex(FItemFormat);
            var m = lRegex.Match(item);
            if (m.Success) {
                var lGroupNames = lRegex.GetGroupNames();
                for (int i = 0; i < lGroupNames.Length; i++) {
                    string lGroup = lGroupNames[i];
                    arguments[lGroup] = m.Groups[lGroup].Value;
                }
            }
        }

        /// <summary>
        /// Turns a format into a regex: a space matches any white space, other characters are
        /// escaped, and a balanced "&lt;name&gt;" becomes a greedy named group "(?&lt;name&gt;.*)".
        /// An unbalanced "&lt;" is escaped as a literal.
        /// </summary>
        private static string MakeRegexStr(string format) { 
            var Result = "";
            for (int i = 0; i < format.Length; i++) {
                switch (format[i]) {
                     case ' ' :
                         Result += "\\s";
                         break ;
                    case '(' :
                        Result += "\\(";
                        break;
                    case ')' :
                        Result += "\\)";
                        break;
                    // Example: "<name> = <value>" becomes "(?<name>.*)\s=\s(?<value>.*)".
                    case '<' :
                        int lStart = i;
                        var lCount = 1;
                        i++;
                        while (lCount != 0 && i < format.Length) {
                            switch (format[i]) {
                                case '>' :
                                    lCount--;
                                    break;
                                case '<' :
                                    lCount++;
                                    break;
                            }
                            i++;
                        }
                        if (lCount > 0) {
                            i = lStart;
                            Result += "\\<";
                        } else {
                            // i has already moved past '>': the slice ends there, and i steps
                            // back so that the for loop does not skip the next character.
                            var lExpr = format.Substring(lStart, i-lStart);
                            Result += "(?"+lExpr+".*)";
                            i--;
                        }
                        break;
                    case '>' :
                        Result += "\\>";
                        break ;
                    case '-' :
                        Result += "\\-";
                        break ;
                    default:
                        Result += Regex.Escape(format[i].ToString());
                        break;
                } 
            }
            return Result;
        }

        private Regex MakeRegex(string format) {
            return new Regex(MakeRegexStr(format));
        }

        /// <summary>
        /// Searches depth first. A node holding the placeholder gets an injection and its children
        /// are not searched, while each separate branch holding one gets its own injection with the
        /// same body.
        /// </summary>
        private static void InjectSection(string section, MetaTextLine template, MetaTextLine body, List<Injection> injections) {
            var x = template.QueryNode("[[" + section + "]]");
            if (x != null) {
                injections.Add(new Injection{Section = section, Body = body, Parent = template});
            } else {
                foreach (var l in template.Nodes) {
                    InjectSection(section, l, body, injections);
                }
            }
        }

        /// <summary>
        /// Plain text replacement on the Value of the node and of each descendant.
        /// </summary>
        private static void UpdateVariardic(string pattern, MetaTextLine template, string args) {
            template.Value = template.Value.Replace(pattern, args);
            foreach (var x in template.Nodes) {
                UpdateVariardic(pattern, x, args);
            }
        }
        public MetaTextLine Header { get { return FBody.QueryNode("DSL"); } }
        /// <summary>
        /// True when any Template node, at any depth, is a [[Next]] placeholder, found by
        /// IsChainDsl's recursion.
        /// </summary>
        public bool IsChain {
            get {
                var x = FBody.QueryNode("Template");
                return x != null && IsChainDsl(x);
            }
        }

        public bool IsChainDsl(MetaTextLine l) {
            if (l.Key == "[[Next]]") return true;
            foreach (var x in l.Nodes) if (IsChainDsl(x)) return true;
            return false;
        }
    }
}
