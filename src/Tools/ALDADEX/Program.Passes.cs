/*
 * Rewrites parsed MetaTextLine trees of handlers and of the state machine through many small
 * recursive passes. Expansion passes turn Call, SetTo arrows, On, Invoke, Await, Select,
 * Try/Except and DSL templates into Send, Receive, Verify, Set and Store blocks. Renaming passes
 * swap ?-locals and <global> names for numbered variables or $ registers, and folding passes
 * evaluate constant byte lambdas. The splitting passes in RunOptimization replace a handler with
 * generated HlrN handlers and insert @esN states, so transitions still reach the right code.
 * Static fields carry state between passes, so call order matters, and FixParents is rerun after
 * edits because many passes read Parent.
 */
using Zalnovel.Ai;
using Zalnovel.Core;
using Zalnovel.Refactoring;
using Zalnovel.Model;
using Zalnovel.Parsing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace Zalnovel.Tools.ALDADEX
{
    public partial class Program
    {
        /// <summary>
        /// When true, UpdateVariable maps new local names to $ registers up to
        /// FMaxLocalVariableIndex and to ?vN after that. When false, it produces zero-padded ?vNN
        /// names.
        /// </summary>
        private static bool FUseRegisters;

        /// <summary>
        /// Handler key to handler node, filled by Convert. ValidateStateMachine checks every
        /// Handler reference in the machine against it, but only when it is non-empty.
        /// </summary>
        private static readonly Dictionary<string, MetaTextLine> FHandlers = new Dictionary<string, MetaTextLine>();
        /// <summary>
        /// Starts true so Convert's expansion loop runs once. ExpandDslTemplates and ExpandCall set
        /// it again whenever they rewrite something.
        /// </summary>
        private static bool FChanged = true;
        /// <summary>
        /// Run once from Convert over the whole handler tree; the value Fire returns is printed as
        /// the count of applied rules.
        /// </summary>
        private static readonly HierarchicalTransformator FTransformator = new HierarchicalTransformator();
        /// <summary>
        /// Run from Convert over each group's handlers after the machine has been optimized; Fire's
        /// return value is printed.
        /// </summary>
        private static readonly Transformator FOptimizer = new Transformator();
        /// <summary>
        /// Holds a single rule keyed ?activator.SourceId, whose value is the Store variable holding
        /// the source id. RemoveActivatorSourceIdInCodeTree applies it through
        /// Refactor.UpdateValue.
        /// </summary>
        private static readonly Dictionary<string, string> FActivatorRule = new Dictionary<string, string>();
        /// <summary>
        /// Appended to by LoadDsl, with local templates ahead of default ones. ExpandDslTemplates
        /// tries them in this order and uses the first applicable one.
        /// </summary>
        private static readonly List<DslTemplate> FDslTemplates = new List<DslTemplate>();
        /// <summary>
        /// Cache of handlers generated during one split, keyed by activator name or by handler key
        /// (with a V suffix for the Receive half). It lets every transition that shares a key reuse
        /// one generated handler; each split method clears it first.
        /// </summary>
        private static readonly Dictionary<string, string> FNewHandlers = new Dictionary<string, string>();
        private static int FGeneratedHandlersCount = 0;
        /// <summary>
        /// Filled by OptimizeEventUsage, one entry per ?event.Field occurrence, and replayed in
        /// full by RemoveEventVariable; it is not cleared.
        /// </summary>
        private static readonly List<InjectionType> FInjections = new List<InjectionType>();
        /// <summary>
        /// Handler keys to drop. ValidateStateMachine adds unbound handlers and
        /// DetectRedundantHandlers adds empty ones; RunOptimization strips Handler children that
        /// reference them, and Convert removes them from the goal group.
        /// </summary>
        private static readonly List<string> FHandlersToDelete = new List<string>();
        /// <summary>
        /// Set to 1 by RegisterError, so it records whether any error was reported during the run.
        /// </summary>
        private static int FCode = 0;
        /// <summary>
        /// Current rename map from old name to new name. UpdateVariable fills it per handler,
        /// Convert refills it with global-to-register pairs, and RewriteModuleUtx reads the last
        /// contents.
        /// </summary>
        private static readonly Dictionary<string, string> FVariables = new Dictionary<string, string>();
        /// <summary>
        /// Shared numbering counter reused by several passes: ExpandOn section numbers, ?gvN and
        /// ?xN names, and UpdateVariable's local index. Callers reset it before a pass whose
        /// numbering must start over.
        /// </summary>
        private static int FCounter = 0;
        /// <summary>
        /// Global names in angle brackets, taken from module.utx connections and properties and
        /// from values assigned through SetTo or Store.
        /// </summary>
        private static readonly List<string> FGlobalVariables = new List<string>();
        /// <summary>
        /// Occurrence count of each global across all handler keys and values, accumulated by
        /// DetectVariables and used by Convert to decide which globals get registers.
        /// </summary>
        private static readonly Dictionary<string, int> FGlobalVariablesUsage = new Dictionary<string, int>();
        /// <summary>
        /// Maps each connection name in angle brackets to the keys under its Type node; DSL
        /// templates receive it in IsApplicable.
        /// </summary>
        private static readonly Dictionary<string, List<string>> FGlobalVariableTypes = new Dictionary<string, List<string>>();
        /// <summary>
        /// Running section number used by Instrument while flattening Try/Except; InstrumentTry
        /// resets it to 0.
        /// </summary>
        private static int FSections = 0;
        /// <summary>
        /// Upper bound, exclusive, on FCounter values that receive a $ register. With 9, indexes 1
        /// to 8 map to $B..$I; Convert raises it to 25 in small optimization mode.
        /// </summary>
        private static int FMaxLocalVariableIndex = 9;

        /// <summary>
        /// Goes over every handler whose tree mentions ?activator.SourceId anywhere. It ensures a
        /// Store entry SourceId exists, reusing its variable or creating one named $A, and then
        /// rewrites every reference in the subtree to that variable. When the handler has Verify,
        /// this is done per section; otherwise it is done once on the handler itself.
        /// </summary>
        private static void RemoveActivatorSourceId(MetaTextLine handlers)
        {
            foreach (var h in handlers.Nodes)
                foreach (var handler in h.Nodes)
                {
                    if (DetectActivatorSourceId(handler))
                    {
                        var verify = handler.QueryNode("Verify");
                        if (verify != null)
                        {
                            // One section marked "-" makes the whole handler be skipped, leaving
                            // its references unchanged.
                            if (verify.Nodes.Any(v => v.KeyValue == "-"))
                                continue;

                            foreach (var v in verify.Nodes)
                            {
                                var store = v.QueryNode("Store") ?? v.AddChildren("Store", "");
                                if (store.QueryNode("SourceId") != null)
                                {
                                    // FActivatorRule keeps only the latest name, so each section
                                    // is rewritten with the variable from its own Store.
                                    FActivatorRule["?activator.SourceId"] = store.QueryNode("SourceId").KeyValue;
                                }
                                else
                                {
                                    store.AddChildren("SourceId", "$A");
                                    FActivatorRule["?activator.SourceId"] = "$A";
                                }
                                RemoveActivatorSourceIdInCodeTree(v);
                            }
                        }
                        else
                        {
                            var store = handler.QueryNode("Store") ?? handler.AddChildren("Store", "");
                            if (store.QueryNode("SourceId") != null)
                            {
                                FActivatorRule["?activator.SourceId"] = store.QueryNode("SourceId").KeyValue;
                            }
                            else
                            {
                                store.AddChildren("SourceId", "$A");
                                FActivatorRule["?activator.SourceId"] = "$A";
                            }
                            RemoveActivatorSourceIdInCodeTree(handler);
                        }
                    }
                }
        }

        /// <summary>
        /// Searches Value, the whole line text with key and value, of the node and all its
        /// descendants for the literal ?activator.SourceId.
        /// </summary>
        private static bool DetectActivatorSourceId(MetaTextLine h)
        {
            if (h.Value.Contains("?activator.SourceId")) return true;
            foreach (var hv in h.Nodes)
            {
                if (DetectActivatorSourceId(hv))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Applies FActivatorRule to every value in the subtree; keys are left untouched.
        /// </summary>
        private static void RemoveActivatorSourceIdInCodeTree(MetaTextLine l)
        {
            l.KeyValue = Refactor.UpdateValue(l.KeyValue, FActivatorRule);
            foreach (var node in l.Nodes)
                RemoveActivatorSourceIdInCodeTree(node);
        }

        /// <summary>
        /// Folds constant byte lambdas in place anywhere in the tree, so a
        /// &lt;MakeByteVector:...&gt; or &lt;GetBytes:...&gt; with no nested lambda, bracket or
        /// ?-variable becomes a literal {0x..,..} list.
        /// </summary>
        private static void EvaluateStaticLambdas(MetaTextLine l)
        {
            if (MetaText.IsLambda(l.KeyValue))
            {
                if (l.KeyValue.StartsWith("<MakeByteVector:"))
                {
                    TryEvalMakeByteVectorStatic(l);
                }
                if (l.KeyValue.StartsWith("<GetBytes:"))
                {
                    TryEvalGetBytesStatic(l);
                }
            }

            foreach (var node in l.Nodes)
                EvaluateStaticLambdas(node);
        }

        /// <summary>
        /// Turns &lt;GetBytes:text&gt; into the code page 1251 bytes of the unwound text. Example:
        /// if MetaText.UnwindString yields AB, the value becomes {0x41,0x42}; an empty text gives
        /// {}.
        /// </summary>
        private static void TryEvalGetBytesStatic(MetaTextLine l)
        {
            var bytes = l.KeyValue.Trim();
            // Substring(10) drops the 10-character prefix <GetBytes: and the next line drops the
            // closing > before trimming.
            bytes = bytes.Substring(10);
            bytes = bytes.Substring(0, bytes.Length - 1).Trim();
            // Any <, > or ? left in the argument means it is not constant, so the lambda is kept
            // for runtime evaluation.
            if (bytes.IndexOf("<", StringComparison.Ordinal) != -1) return;
            if (bytes.IndexOf(">", StringComparison.Ordinal) != -1) return;
            if (bytes.IndexOf("?", StringComparison.Ordinal) != -1) return;

            bytes = MetaText.UnwindString(bytes);
            var data = System.Text.Encoding.GetEncoding(1251).GetBytes(bytes);
            var text = "{";

            for (var i = 0; i < data.Length; i++)
            {
                if (i != 0) text += ",";
                text += "0x" + data[i].ToString("X2");
            }
            text += "}";
            l.KeyValue = text;
        }

        /// <summary>
        /// Turns &lt;MakeByteVector:hex&gt; into a byte list when the unwound text has an even
        /// length. Example: 0A1B becomes {0x0A,0x1B}. An odd length leaves the lambda as it was.
        /// </summary>
        private static void TryEvalMakeByteVectorStatic(MetaTextLine l)
        {
            var bytes = l.KeyValue.Trim();
            // 16 is the length of the prefix <MakeByteVector:; unlike GetBytes, the argument is
            // not trimmed.
            bytes = bytes.Substring(16);
            bytes = bytes.Substring(0, bytes.Length - 1);
            if (bytes.IndexOf("<", StringComparison.Ordinal) != -1) return;
            if (bytes.IndexOf(">", StringComparison.Ordinal) != -1) return;
            if (bytes.IndexOf("?", StringComparison.Ordinal) != -1) return;

            bytes = MetaText.UnwindString(bytes);
            if (bytes.Length % 2 == 0)
            {
                l.KeyValue = MakeByteArray(bytes);
            }
        }

        /// <summary>
        /// Splits the text into two-character pairs and prefixes each with 0x, with no check that
        /// the pairs are hex digits. Example: ABCD gives {0xAB,0xCD}, and an empty text gives {}.
        /// </summary>
        private static string MakeByteArray(string text)
        {
            var result = "{";
            for (int i = 0, len = text.Length/2; i < len; i++)
            {
                result += "0x" + text.Substring(i*2, 2);
                if (i != len - 1) result += ",";
            }
            result += "}";
            return result;
        }

        /// <summary>
        /// Rewrites the Raise child that QueryNode finds under each node into a Send whose value is
        /// H.Registers.Self. It then recurses, so nested blocks are converted too.
        /// </summary>
        private static void RemoveRaise(MetaTextLine l)
        {
            var raise = l.QueryNode("Raise");
            if (raise != null)
            {
                raise.Key = "Send";
                raise.KeyValue = H.Registers.Self;
            }
            foreach (var node in l.Nodes)
            {
                RemoveRaise(node);
            }
        }

        /// <summary>
        /// Replaces each handler's value with a bit mask of its shape: 0x01 start (value empty or
        /// 1), 0x02 Verify or Receive, 0x04 Send, 0x08 Raise, 0x10 Store, 0x20 Set and 0x80 reads
        /// ?event. The 0x40 bit is added by the checks below. Example: a start handler holding only
        /// "Send : Pump" is 0x05, gains 0x40 for its single target, and is stored as 69.
        /// </summary>
        private static void CalculateHandlerTypes(MetaTextLine l, MetaTextLine machine)
        {
            foreach (var handler in l.Nodes)
            {
                var handlerType = string.IsNullOrEmpty(handler.KeyValue) || handler.KeyValue == "1" ? 1 : 0; // start flag
                var verify = handler.QueryNode("Verify");
                if (verify != null || handler.QueryNode("Receive") != null) handlerType |= 0x00002; // hasVerify flag
                if (handler.QueryNode("Send") != null)
                {
                    handlerType |= 0x00004; // hasSend
                }
                if (handler.QueryNode("Raise") != null) handlerType |= 0x00008; // hasRaise
                if (handler.QueryNode("Store") != null) handlerType |= 0x00010; // hasStore;
                if (handler.QueryNode("Set") != null) handlerType |= 0x00020; // hasSet;
                if (DetectEventVariable(handler)) handlerType |= 0x00080; // hasEventRead;

                // Target analysis applies only to handlers that consist of just a Send. A
                // non-empty value without a comma is one target. An empty value, which is the
                // multi-target form, with no Receive qualifies when no section value has a comma,
                // and it also gets 0x08. Example: sections 0 : Pump and 1 : Valve give 0x04 | 0x40
                // | 0x08 = 76.
                if (handlerType == 0x00004 || handlerType == 0x00005)
                {
                    var target = handler.QueryNode("Send").KeyValue;
                    if (!string.IsNullOrEmpty(target) && !target.Contains(","))
                    {
                        handlerType |= 0x00040; // hasTarget;
                    }

                    if (string.IsNullOrEmpty(target))
                    {
                        // Ищем Receive
                        if (handler.QueryNode("Send").QueryNode("Receive") == null)
                        {
                            var hasFullTargetInRaiseSection = true;
                            foreach (var v in handler.QueryNode("Send").Nodes)
                            {
                                if (v.KeyValue.Contains(","))
                                {
                                    hasFullTargetInRaiseSection = false;
                                    break;
                                }
                            }
                            if (hasFullTargetInRaiseSection)
                            {
                                handlerType |= 0x00040; // hasTarget;
                                handlerType |= 0x00008; // It hasRaise
                            }
                        }
                    }
                }

                // The listed masks are those built only from bits 0x01, 0x02, 0x10 and 0x20 with
                // 0x02 set, meaning pure Verify handlers with optional start, Store and Set. They
                // get 0x40 when CheckOptimizedVerify accepts their checks.
                switch (handlerType)
                {
                    case 0x00002:
                    case 0x00003:
                    case 0x00012:
                    case 0x00013:
                    case 0x00022:
                    case 0x00023:
                    case 0x00032:
                    case 0x00033:
                        if (CheckOptimizedVerify(handler, verify, machine))
                        {
                            handlerType |= 0x00040; // No Activators
                        }
                        break;
                }
                handler.KeyValue = handlerType.ToString();
            }
        }

        /// <summary>
        /// Accepts a Verify only if the machine links the handler to exactly one activator and the
        /// Verify has no Default and no "-" section. Every non-keyword check must name that
        /// activator with a non-negative integer generation and must not end in .Default. Every
        /// field under a check must be a plain value: not *, not IsSet, IsNotSet or SetTo, and not
        /// keyed by a ?-name, $-name or &lt;lambda&gt;.
        /// </summary>
        private static bool CheckOptimizedVerify(MetaTextLine handler, MetaTextLine verify, MetaTextLine machine)
        {
            var activators = GetActivatorsListForHandler(handler.Key, machine);

            if (activators.Count != 1) return false;

            var single = activators.First();

            if (verify.QueryNode("Default") != null) return false;

            foreach (var section in verify.Nodes)
            {
                if (section.KeyValue == "-")
                    return false;

                foreach (var check in section.Nodes)
                {
                    if (H.IsKeyword(check.Key)) continue;
                    if (!IsGenerationValid(check.KeyValue))
                        return false;
                    if (check.Key != single) return false;
                    if (check.Key.EndsWith(".Default")) return false;
                    foreach (var subcheck in check.Nodes)
                    {
                        if (subcheck.KeyValue == "*") return false;
                        if (subcheck.QueryNode("IsSet") != null) return false;
                        if (subcheck.QueryNode("IsNotSet") != null) return false;
                        if (subcheck.QueryNode("SetTo") != null) return false;
                        if (subcheck.Key.StartsWith(@"?")) return false;
                        if (subcheck.Key.StartsWith(@"$")) return false;

                        if (subcheck.Key.StartsWith(@"<") && subcheck.Key.EndsWith(@">")) return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True only for integers parsed as zero or more. Example: 0 and 3 pass, while -1, x and an
        /// empty string fail.
        /// </summary>
        private static bool IsGenerationValid(string p)
        {
            int result;
            if (Int32.TryParse(p, out result))
                return result >= 0;
            return false;
        }

        /// <summary>
        /// Searches the node's full line text and every descendant for ?event;
        /// CalculateHandlerTypes turns a hit into bit 0x80.
        /// </summary>
        private static bool DetectEventVariable(MetaTextLine i)
        {
            if (i.Value.Contains("?event")) return true;
            foreach (var node in i.Nodes) if (DetectEventVariable(node)) return true;
            return false;
        }

        /// <summary>
        /// Drops Set entries whose key is a ?-local that no sibling block of the Set uses. Sibling
        /// blocks are searched through FindVariableInBlock, which checks exact values and lambda
        /// arguments; uses inside the Set itself do not count. A Set left with no entries and no
        /// value is removed, and the pass recurses into every child.
        /// </summary>
        private static void RemoveUnusedLocalVariables(MetaTextLine line)
        {
            var remove = new List<MetaTextLine>();

            var set = line.QueryNode("Set");
            if (set != null)
            {
                foreach (var node in set.Nodes)
                {
                    if (IsLocalVariable(node.Key))
                    {
                        var used = false;
                        foreach (var section in line.Nodes)
                        {
                            // The Set block itself is excluded, so one Set entry feeding another
                            // does not keep the first one alive.
                            if(section == set) continue;

                            if (FindVariableInBlock(section, node.Key))
                            {
                                used = true;
                                break;
                            }
                        }
                        if (!used) remove.Add(node);
                    }
                }
                set.RemoveNodes(remove);
                if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue)) line.RemoveNode(set);
            }
            foreach (var node in line.Nodes)
            {
                RemoveUnusedLocalVariables(node);
            }
        }

        /// <summary>
        /// Substitutes ?-locals from a Set into the node's Send or Raise block when CanBeInlined
        /// allows it. The Set entries stay in place, and RemoveUnusedLocalVariables, which Convert
        /// runs later, drops those that no longer have a use.
        /// </summary>
        private static void TryMinimizeSetSections(MetaTextLine line)
        {
            var set = line.QueryNode("Set");
            var send = line.QueryNode("Send") ?? line.QueryNode("Raise");

            if (set != null && send != null)
            {
                foreach (var node in set.Nodes)
                {
                    if (IsLocalVariable(node.Key) && CanBeInlined(node.Key, send))
                    {
                        InlineVariable(send, node.Key, node.KeyValue);
                    }
                }
            }

            foreach (var node in line.Nodes)
            {
                TryMinimizeSetSections(node);
            }
        }

        /// <summary>
        /// Builds a one-entry map from variable to value and lets Refactor.UpdateProcedureBody
        /// substitute it throughout the reaction subtree.
        /// </summary>
        private static void InlineVariable(MetaTextLine reaction, string variable, string value)
        {
            var inline = new Dictionary<string, string>();
            inline.Add(variable, value);
            Refactor.UpdateProcedureBody(reaction, inline);
        }

        /// <summary>
        /// A variable can be inlined unless IsLocalVariableUsedInSecondLevelBlock finds it in a
        /// deeper reply block.
        /// </summary>
        private static bool CanBeInlined(string p, MetaTextLine reaction)
        {
            return !IsLocalVariableUsedInSecondLevelBlock(reaction, p);
        }

        /// <summary>
        /// Looks for Send or Raise under instr. With neither, the answer is true whenever an Invoke
        /// is present and false otherwise. With a Receive under it, only the Receive is searched.
        /// Without a Receive, the whole Send is searched only when it carries an Await.
        /// </summary>
        public static bool IsLocalVariableUsedInSecondLevelBlock(MetaTextLine instr, string variable)
        {
            var send = instr.QueryNode("Send") ?? instr.QueryNode("Raise");
            if (send == null)
            {
                send = instr.QueryNode("Invoke");
                return send != null;
            }

            var receive = send.QueryNode("Receive");
            if (receive == null)
            {
                return send.QueryNode("Await") != null && FindVariableInBlock(send, variable);
            }

            return FindVariableInBlock(receive, variable);
        }

        /// <summary>
        /// True when the node or any descendant has the variable as its exact value or as an
        /// argument of a lambda value.
        /// </summary>
        private static bool FindVariableInBlock(MetaTextLine data, string variable)
        {
            if (data.KeyValue == variable || IsLamdaContainsVariable(data.KeyValue, variable)) return true;
            foreach (var node in data.Nodes)
            {
                if (FindVariableInBlock(node, variable)) return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the variable inside a &lt;...&gt; value when it is followed by &gt; or a comma
        /// and does not start at index 0. Example: in &lt;concat:?a,?b&gt;, ?a is followed by a
        /// comma and ?b by &gt;, so both are found.
        /// </summary>
        private static bool IsLamdaContainsVariable(string lambda, string variable)
        {
            if (!lambda.StartsWith("<") || !lambda.EndsWith(">")) return false;

            if (lambda.IndexOf(variable + ">", StringComparison.InvariantCulture) > 0) return true;

            if (lambda.IndexOf(variable + ",", StringComparison.InvariantCulture) > 0) return true;

            return false;
        }

        /// <summary>
        /// Local variables are the names written with a leading ?.
        /// </summary>
        private static bool IsLocalVariable(string p)
        {
            return p.StartsWith("?");
        }

        /// <summary>
        /// Appends the *.dsl files from root/Templates first, then those from
        /// root/../../references/dsl, so ExpandDslTemplates prefers local templates. A missing
        /// directory is skipped, and the list is never cleared here, so each call adds more
        /// templates.
        /// </summary>
        public static void LoadDsl(string root)
        {
            // Загружаем локальные файлы
            var localDsl = root + Path.DirectorySeparatorChar + "Templates";
            if (Directory.Exists(localDsl))
            {
                var files = Directory.GetFiles(localDsl, "*.dsl");
                foreach (var file in files)
                {
                    var dsl = DslTemplate.Load(file);
                    FDslTemplates.Add(dsl);
                }
            }

            // Загружаем файлы из каталога по умолчанию
            var defaultDsl = root + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." +
                       Path.DirectorySeparatorChar +
                       "references" + Path.DirectorySeparatorChar + "dsl";
            if (Directory.Exists(defaultDsl))
            {
                var files = Directory.GetFiles(defaultDsl, "*.dsl");
                foreach (var file in files)
                {
                    var dsl = DslTemplate.Load(file);
                    FDslTemplates.Add(dsl);
                }
            }
        }

        /// <summary>
        /// Scans children from last to first, and for each child tries the templates in load order.
        /// The first template whose IsApplicable accepts the child transforms it, sets FChanged and
        /// ends the whole call, so one call applies at most one template and Convert's loop calls
        /// it again. A child that no template matches is searched recursively.
        /// </summary>
        private static void ExpandDslTemplates(MetaTextLine handlers)
        {
            var count = handlers.Nodes.Count;
            for (var i = count - 1; i >= 0; i--)
            {
                var l = handlers.Nodes[i];
                var next = i + 1 < count ? handlers.Nodes[i + 1] : null;

                foreach (var template in FDslTemplates)
                {
                    if (template.IsApplicable(l, FGlobalVariableTypes))
                    {
                        // Transform returning true means the template also used the following
                        // sibling, which is then removed; next is null for the last child.
                        if (template.Transform(l, next)) handlers.RemoveNode(next);
                        FChanged = true;
                        return;
                    }
                }

                // Обрабатываем дочерние блоки
                ExpandDslTemplates(l);
            }
        }

        /// <summary>
        /// Joins a selector or dictionary lambda written over several lines into one value. The
        /// node's value must be exactly &lt;MakeSelector: or &lt;MakeDictionary:. The trimmed Value
        /// text of each child is appended with no separator; for example, children a,b and c&gt;
        /// give &lt;MakeSelector:a,bc&gt;. The children are then detached and cleared.
        /// </summary>
        private static void FixMultilineLambdaSelector(MetaTextLine l)
        {
            if (l.KeyValue.Trim() == "<MakeSelector:")
            {
                var data = "<MakeSelector:";
                foreach (var node in l.Nodes)
                {
                    data += node.Value.Trim();
                    node.Parent = null;
                }
                l.Clear();
                l.KeyValue = data;
            }

            if (l.KeyValue.Trim() == "<MakeDictionary:")
            {
                var data = "<MakeDictionary:";
                foreach (var node in l.Nodes)
                {
                    data += node.Value.Trim();
                    node.Parent = null;
                }
                l.Clear();
                l.KeyValue = data;
            }

            foreach (var node in l.Nodes)
                FixMultilineLambdaSelector(node);
        }

        /// <summary>
        /// Moves ?activator.* assignments out of Set and into Store in the Verify sections of start
        /// handlers, whose value is 1, and moves ?event.* assignments the same way in Receive
        /// sections. Default sections and "-" sections are skipped but still searched below.
        /// Example: a Set entry Count : ?activator.Size becomes the Store line Size:&lt;Count&gt;.
        /// </summary>
        private static void MinimizeSetSections(MetaTextLine handlers)
        {
            if (handlers.Key == "Verify" && handlers.Parent != null && handlers.Parent.KeyValue == "1")
            {
                foreach (var h in handlers.Nodes)
                {
                    if (h.Key != "Default" && h.KeyValue != "-")
                    {
                        var set = h.QueryNode("Set");
                        if (set != null)
                        {
                            var store = h.QueryNode("Store");
                            var toDelete = new List<MetaTextLine>();
                            foreach (var assignment in set.Nodes)
                            {
                                if (assignment.KeyValue.StartsWith(@"?activator.")) toDelete.Add(assignment);
                            }
                            if (toDelete.Count > 0)
                            {
                                if (store == null) store = h.AddNode("Store");
                                foreach (var assignment in toDelete)
                                {
                                    // Substring(11) strips the 11-character prefix ?activator.,
                                    // leaving the field name; Substring(7) below strips ?event. in
                                    // the same way.
                                    store.AddNode(assignment.KeyValue.Substring(11) + ":" + MakeVariableName(assignment.Key));
                                    set.RemoveNode(assignment);
                                }
                                if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue)) h.RemoveNode(set);
                            }
                        }
                    }
                    MinimizeSetSections(h);
                }
            }
            else if (handlers.Key == "Receive")
            {
                foreach (var h in handlers.Nodes)
                {
                    if (h.Key != "Default" && h.KeyValue != "-")
                    {
                        var set = h.QueryNode("Set");
                        if (set != null)
                        {
                            var store = h.QueryNode("Store");
                            var toDelete = new List<MetaTextLine>();
                            foreach (var assignment in set.Nodes)
                            {
                                if (assignment.KeyValue.StartsWith(@"?event.")) toDelete.Add(assignment);
                            }
                            if (toDelete.Count > 0)
                            {
                                if (store == null) store = h.AddNode("Store");
                                foreach (var assignment in toDelete)
                                {
                                    store.AddNode(assignment.KeyValue.Substring(7) + ":" + MakeVariableName(assignment.Key));
                                    set.RemoveNode(assignment);
                                }
                                if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue)) h.RemoveNode(set);
                            }
                        }
                    }
                    MinimizeSetSections(h);
                }
            }
            else
            {
                foreach (var node in handlers.Nodes)
                    MinimizeSetSections(node);
            }
        }

        /// <summary>
        /// Gives bare names angle brackets, while names that already start with &lt; and end with
        /// &gt;, or start with ? or $, pass through. Example: Count becomes &lt;Count&gt;, and ?x
        /// and $B stay as they are.
        /// </summary>
        private static string MakeVariableName(string p)
        {
            if (p.StartsWith(@"<") && p.EndsWith(@">")) return p;
            if (p.StartsWith(@"?")) return p;
            if (p.StartsWith(@"$")) return p;
            return @"<" + p + @">";
        }

        /// <summary>
        /// Same move as the Verify branch of MinimizeSetSections, applied to a handler's own Set.
        /// Convert calls it for handlers whose value is 1 or empty; for example, Id :
        /// ?activator.SourceId in Set becomes SourceId:&lt;Id&gt; in Store.
        /// </summary>
        private static void ExpandStore(MetaTextLine section)
        {
            var set = section.QueryNode("Set");
            if (set != null)
            {
                var store = section.QueryNode("Store");
                var toDelete = new List<MetaTextLine>();
                foreach (var assignment in set.Nodes)
                {
                    if (assignment.KeyValue.StartsWith(@"?activator.")) toDelete.Add(assignment);
                }
                if (toDelete.Count > 0)
                {
                    if (store == null) store = section.AddNode("Store");
                    foreach (var assignment in toDelete)
                    {
                        store.AddNode(assignment.KeyValue.Substring(11) + ":" + MakeVariableName(assignment.Key));
                        set.RemoveNode(assignment);
                    }
                    if (set.Nodes.Count == 0 && string.IsNullOrEmpty(set.KeyValue)) section.RemoveNode(set);
                }
            }
        }

        /// <summary>
        /// Works only on multi-target Sends, those with an empty value. Without a Set, every lambda
        /// BuildCalculationsMap counts more than once is hoisted into a new ?xN Set entry numbered
        /// from FCounter. With a Set, every section and usage value that matches a Set value
        /// starting with ? or &lt; is rewritten to the Set key's variable name. The pass recurses
        /// into all children.
        /// </summary>
        private static void MinimizeCalculations(MetaTextLine handlers)
        {
            var send = handlers.QueryNode("Send");
            var set = handlers.QueryNode("Set");

            if (send != null && string.IsNullOrEmpty(send.KeyValue))
            {
                if (set == null)
                {
                    // Example: two usages of <len:?buf> give a count of 2, so with FCounter at 4 a
                    // Set entry ?x5 : <len:?buf> is created and both usages are replaced by ?x5.
                    var map = BuildCalculationsMap(send);

                    foreach (var pair in map)
                    {
                        if (pair.Value > 1)
                        {
                            FCounter++;
                            var varname = "?x" + FCounter;
                            IntroduceVariable(send, varname, pair.Key);
                            if (set == null)
                            {
                                set = handlers.AddNode("Set");
                            }
                            set.AddChildren(varname, pair.Key);
                        }
                    }
                }
                else
                {
                    // Only the first Set key per value is kept in the mapping, so duplicate values
                    // all map to the earliest name.
                    var mapping = new Dictionary<string, string>();
                    foreach (var node in set.Nodes)
                    {
                        if(node.KeyValue.StartsWith("?") || node.KeyValue.StartsWith("<"))
                        if (!mapping.ContainsKey(node.KeyValue))
                            {
                                mapping.Add(node.KeyValue, Refactor.MakeVariableName(node.Key));
                        }
                    }

                    foreach (var section in send.Nodes)
                    {
                        if (H.IsKeyword(section.Key)) continue;
                        section.KeyValue = Refactor.UpdateValue(section.KeyValue, mapping);
                        foreach (var action in section.Nodes)
                        {
                            foreach (var usage in action.Nodes)
                            {
                                usage.KeyValue = Refactor.UpdateValue(usage.KeyValue, mapping);
                            }
                        }
                    }
                }
            }

            foreach (var node in handlers.Nodes)
                MinimizeCalculations(node);
        }

        /// <summary>
        /// Replaces the lambda text with the new variable in the usage values only, three levels
        /// below the Send (section, action, usage); section and action values are not touched.
        /// </summary>
        private static void IntroduceVariable(MetaTextLine send, string varname, string p)
        {
            foreach (var section in send.Nodes)
                foreach (var action in section.Nodes)
                    foreach (var usage in action.Nodes)
                    {
                        usage.KeyValue = Refactor.Replace(usage.KeyValue, p, varname);
                    }
        }

        /// <summary>
        /// Counts each distinct lambda value of the form &lt;name:...&gt; at usage level. A second
        /// sweep then adds one for every other usage that contains it as a substring. Example:
        /// usages &lt;a:x&gt; and &lt;b:&lt;a:x&gt;&gt; both start at 1; &lt;a:x&gt; gains 1 for
        /// appearing inside the other, so it reaches 2 and gets hoisted.
        /// </summary>
        private static Dictionary<string, int> BuildCalculationsMap(MetaTextLine send)
        {
            var map = new Dictionary<string, int>();

            foreach (var section in send.Nodes)
                foreach (var action in section.Nodes)
                    foreach (var usage in action.Nodes)
                    {
                        if (usage.KeyValue.StartsWith("<") && usage.KeyValue.EndsWith(">") &&
                            usage.KeyValue.IndexOf(":") > 0)
                        {
                            if (map.ContainsKey(usage.KeyValue))
                            {
                                map[usage.KeyValue] += 1;
                            }
                            else map[usage.KeyValue] = 1;
                        }
                    }

            // The loop runs over a copy because the counts in map are updated inside it, and
            // changing a Dictionary during enumeration throws.
            foreach (var pair in new Dictionary<string, int>(map))
            {
                foreach (var section in send.Nodes)
                    foreach (var action in section.Nodes)
                        foreach (var usage in action.Nodes)
                        {
                            if (usage.KeyValue.StartsWith("<") && usage.KeyValue.EndsWith(">") &&
                                usage.KeyValue.IndexOf(":") > 0)
                            {
                                if (usage.KeyValue != pair.Key && usage.KeyValue.Contains(pair.Key))
                                {
                                    map[pair.Key] += 1;
                                }
                            }
                        }
            }

            return map;
        }

        /// <summary>
        /// Gives each handler its own empty set of known values, so facts never leak between
        /// handlers.
        /// </summary>
        private static void RemoveRedundandCalculations(MetaTextLine handlers)
        {
            foreach (var h in handlers.Nodes)
            {
                foreach (var handler in h.Nodes)
                {
                    var knownValues = new Dictionary<string, string>();
                    RemoveRedundandCalculationsInHandler(handler, knownValues);
                }
            }
        }

        /// <summary>
        /// Replaces expressions whose value is already known from a matched check with that
        /// constant. Verify sections start from their own facts; Receive sections inherit the
        /// ?activator facts and add ?event facts; other nodes are rewritten through
        /// Refactor.UpdateValue and then descended into.
        /// </summary>
        private static void RemoveRedundandCalculationsInHandler(MetaTextLine handler,
            Dictionary<string, string> knownValues)
        {
            switch (handler.Key)
            {
                case "Verify":
                    foreach (var f in handler.Nodes)
                    {
                        if (f.Key == "Default") continue;
                        var facts = new Dictionary<string, string>();
                        foreach (var item in f.Nodes)
                            if (!H.IsKeyword(item.Key))
                            {
                                if (item.Key.StartsWith(@"?activator.")) continue;
                                foreach (var field in item.Nodes)
                                {
                                    if (IsConstant(field.KeyValue))
                                    {
                                        // Example: a check Msg.Ping with a field Kind : 3 records
                                        // ?activator.Kind = 3, so a reaction value ?activator.Kind
                                        // in that section can be replaced with 3. Checks keyed
                                        // ?activator.* and fields holding *, an empty value aside,
                                        // or a lambda are skipped.
                                        facts[@"?activator." + field.Key] = field.KeyValue;
                                    }
                                }
                            }
                        foreach (var otherSection in f.Nodes)
                        {
                            if (H.IsKeyword(otherSection.Key))
                            {
                                RemoveRedundandCalculationsInHandler(otherSection, facts);
                            }
                        }
                    }
                    break;
                case "Receive":
                    foreach (var f in handler.Nodes)
                    {
                        if (f.Key == "Default") continue;
                        var facts = new Dictionary<string, string>();
                        // Only ?activator facts cross into Receive, because ?event facts from an
                        // outer Receive describe a different message.
                        foreach (var pair in knownValues)
                        {
                            if (pair.Key.StartsWith(@"?activator.")) facts.Add(pair.Key, pair.Value);
                        }
                        foreach (var item in f.Nodes)
                            if (!H.IsKeyword(item.Key))
                            {
                                foreach (var field in item.Nodes)
                                {
                                    if (IsConstant(field.KeyValue))
                                    {
                                        facts[@"?event." + field.Key] = field.KeyValue;
                                    }
                                }
                            }
                        foreach (var otherSection in f.Nodes)
                        {
                            if (H.IsKeyword(otherSection.Key))
                            {
                                RemoveRedundandCalculationsInHandler(otherSection, facts);
                            }
                        }
                    }
                    break;
                default:
                    // Any node other than Verify or Receive gets its value rewritten and passes
                    // the same facts down to its children.
                    var value = handler.KeyValue;
                    handler.KeyValue = Refactor.UpdateValue(value, knownValues);

                    foreach (var item in handler.Nodes)
                        RemoveRedundandCalculationsInHandler(item, knownValues);
                    break;
            }
        }

        /// <summary>
        /// A value counts as constant unless it has a colon after its first character or trims to
        /// *. Example: 5 and Ping are constant, &lt;len:x&gt; and * are not, and an empty string
        /// counts as constant.
        /// </summary>
        private static bool IsConstant(string p)
        {
            if (p.IndexOf(":", StringComparison.Ordinal) > 0) return false;
            return p.Trim() != @"*";
        }

        /// <summary>
        /// Dissolves a Verify that has a single section whose non-reaction children all have no
        /// children of their own. Its Raise or Send (Raise preferred), Set and Store are merged
        /// into the Verify's parent and the Verify is removed. On other nodes, a Verify child is
        /// handled directly; otherwise every child is searched.
        /// </summary>
        private static void RemoveRedundantVerify(MetaTextLine handlers)
        {
            if (handlers.Key == "Verify")
            {
                if (handlers.Nodes.Count != 1) return;
                var section = handlers.Nodes[0];
                foreach (var child in section.Nodes)
                {
                    switch (child.Key)
                    {
                        case "Set":
                        case "Store":
                        case "Send":
                        case "Raise":
                            continue;
                    }
                    // A check with fields, such as a generation or payload condition, keeps the
                    // Verify.
                    if (child.Nodes.Count > 0) return;
                }
                // Only one of Raise and Send is hoisted; when a section has both, the Send is
                // dropped along with the Verify.
                var reaction = section.QueryNode("Raise") ?? section.QueryNode("Send");
                if (reaction != null)
                {
                    handlers.Parent.AddOrMergeChildren(reaction);
                }

                var set = section.QueryNode("Set");
                if (set != null)
                {
                    handlers.Parent.AddOrMergeChildren(set);
                }

                var store = section.QueryNode("Store");
                if (store != null)
                {
                    handlers.Parent.AddOrMergeChildren(store);
                }

                handlers.Parent.RemoveNode("Verify");
            }
            else
            {
                var verify = handlers.QueryNode("Verify");
                if (verify != null) RemoveRedundantVerify(verify);
                else
                    foreach (var node in handlers.Nodes)
                        RemoveRedundantVerify(node);
            }
        }

        /// <summary>
        /// Turns an Invoke into a Send step with a generated Receive for its answer. The
        /// continuation blocks (Await, Send, Raise, Invoke, Set, Select) are first pulled out of
        /// the Invoke. The Invoke then becomes a Send, or is appended as the next section of an
        /// existing Send. A Receive built from the continuations is added under that Send.
        /// </summary>
        private static void ExpandAsync(MetaTextLine line)
        {
            var send = line.QueryNode("Send");
            var invoke = line.QueryNode("Invoke");

            if (invoke != null)
            {
                var await = invoke.QueryNode("Await");

                var send2 = invoke.QueryNode("Send");
                var raise2 = invoke.QueryNode("Raise");
                var invoke2 = invoke.QueryNode("Invoke");
                var set2 = invoke.QueryNode("Set");
                var select = invoke.QueryNode("Select");

                if (send2 != null) invoke.RemoveNode(send2);
                if (raise2 != null) invoke.RemoveNode(raise2);
                if (await != null) invoke.RemoveNode(await);
                if (invoke2 != null) invoke.RemoveNode(invoke2);
                if (set2 != null) invoke.RemoveNode(set2);
                if (select != null) invoke.RemoveNode(select);

                // An Invoke holding only continuations ends the whole call here, without recursing
                // into line's children.
                if (invoke.Nodes.Count == 0) return;

                if (send != null)
                {
                    // A single-target Send, one with a value, is converted to the multi-target
                    // form: its value becomes section 00, which takes over the Send's child. Any
                    // other child count throws.
                    if (send.KeyValue != string.Empty)
                    {
                        if (send.NodesCount != 1)
                            throw new Exception("Invalid Syntax Construction");
                        var subs = new List<MetaTextLine>();
                        subs.AddRange(send.Nodes);
                        send.Nodes.Clear();
                        var send1 = send.AddChildren("00", send.KeyValue);
                        send1.AddRange(subs);
                        send.KeyValue = "";
                    }

                    // The Invoke is moved under the Send with the next section index from
                    // Refactor.QueryNextSectionIndex.
                    line.RemoveNode(invoke);
                    invoke.Key = Refactor.QueryNextSectionIndex(send);
                    send.AddChildren(invoke);
                }
                else
                {
                    send = invoke;
                    send.Key = "Send";
                }

                // Восстанавливаем узел Receive заново
                var activator = invoke.Nodes[0].Key;
                // The awaited answer defaults to the first invoked message plus an Answer suffix.
                // Example: an Invoke child Svc.Get : X gives Svc.GetAnswer : X; an Await value
                // overrides this, and an empty result is reported through RegisterError.
                var receiveAnswer = activator + "Answer : " + invoke.Nodes[0].KeyValue;

                if (await != null) receiveAnswer = await.KeyValue;

                if (string.IsNullOrEmpty(receiveAnswer))
                {
                    RegisterError(@"E0080044 Неверное оформление конструкции Await Образ не будет работоспособен");
                }

                var receive = new MetaTextLine(0, "Receive");
                // Without Select there is one section 01 matching * that holds the answer, the
                // Await fields and the continuations.
                if (select == null)
                {
                    var section = receive.AddChildren("01", "*");
                    var answer = new MetaTextLine(0, receiveAnswer);
                    if (await != null) answer.AddRange(await.Nodes);
                    section.AddChildren(answer);
                    if (send2 != null) section.AddChildren(send2);
                    if (raise2 != null) section.AddChildren(raise2);
                    if (invoke2 != null) section.AddChildren(invoke2);
                    if (set2 != null) section.AddChildren(set2);
                }
                else
                {
                    // With Select, each Select child gets its own section numbered from 1. Each
                    // section's answer carries the Select value as key and the child's key as
                    // value, followed by the child's own nodes cloned and the shared
                    // continuations.
                    var sectionIndex = 1;
                    foreach (var selection in select.Nodes)
                    {
                        var section = receive.AddChildren(sectionIndex.ToString(), "*");
                        var answer = new MetaTextLine(0, receiveAnswer);
                        if (await != null)
                        {
                            answer.AddRange(await.Nodes);
                        }
                        answer.AddChildren(select.KeyValue, selection.Key);
                        section.AddChildren(answer);
                        foreach (var a in selection.Nodes) section.AddChildren(a.Clone());
                        if (send2 != null) section.AddChildren(send2);
                        if (raise2 != null) section.AddChildren(raise2);
                        if (invoke2 != null) section.AddChildren(invoke2);
                        if (set2 != null) section.AddChildren(set2);
                        sectionIndex++;
                    }

                }

                send.AddChildren(receive);
            }

            foreach (var node in line.Nodes)
                ExpandAsync(node);
        }

        /// <summary>
        /// Does for a Send that already has an Await what ExpandAsync does for Invoke. The Await
        /// and continuation blocks are pulled out and placed in a new Receive under the same Send,
        /// with one section or one section per Select child.
        /// </summary>
        private static void ExpandAwait(MetaTextLine line)
        {
            foreach (var node in line.Nodes)
            {
                if (node.Key == "Send")
                {
                    var await = node.QueryNode("Await");
                    if (await != null)
                    {
                        var send2 = node.QueryNode("Send");
                        var raise2 = node.QueryNode("Raise");
                        var invoke2 = node.QueryNode("Invoke");
                        var set2 = node.QueryNode("Set");
                        var select = node.QueryNode("Select");

                        if (send2 != null) node.RemoveNode(send2);
                        if (raise2 != null) node.RemoveNode(raise2);
                        node.RemoveNode(await);
                        if (invoke2 != null) node.RemoveNode(invoke2);
                        if (set2 != null) node.RemoveNode(set2);
                        if (select != null) node.RemoveNode(select);

                        // A Send left with no children ends the whole call, so the remaining
                        // siblings and their subtrees are not visited in this run.
                        if (node.Nodes.Count == 0) return;

                        var receiveAnswer = await.KeyValue;
                        if (string.IsNullOrEmpty(receiveAnswer))
                        {
                            RegisterError(
                                @"E0080044 Неверное оформление конструкции Await Образ не будет работоспособен");
                        }
                        var receive = new MetaTextLine(0, "Receive");
                        if (select == null)
                        {
                            var section = receive.AddChildren("01", "*");
                            var answer = new MetaTextLine(0, receiveAnswer);
                            if (await != null)
                            {
                                answer.AddRange(await.Nodes);
                            }
                            section.AddChildren(answer);
                            if (send2 != null) section.AddChildren(send2);
                            if (raise2 != null) section.AddChildren(raise2);
                            if (invoke2 != null) section.AddChildren(invoke2);
                            if (set2 != null) section.AddChildren(set2);
                        }
                        else
                        {
                            var sectionIndex = 1;
                            foreach (var selection in select.Nodes)
                            {
                                var section = receive.AddChildren(sectionIndex.ToString(), "*");
                                var answer = new MetaTextLine(0, receiveAnswer);
                                if (await != null)
                                {
                                    answer.AddRange(await.Nodes);
                                }
                                answer.AddChildren(select.KeyValue, selection.Key);
                                section.AddChildren(answer);
                                foreach (var a in selection.Nodes) section.AddChildren(a.Clone());
                                if (send2 != null) section.AddChildren(send2);
                                if (raise2 != null) section.AddChildren(raise2);
                                if (invoke2 != null) section.AddChildren(invoke2);
                                if (set2 != null) section.AddChildren(set2);
                                sectionIndex++;
                            }
                        }
                        node.AddChildren(receive);
                    }
                }
                ExpandAwait(node);
            }
        }

        /// <summary>
        /// Renames a Receive sitting directly under a handler to Verify, so expanded On blocks
        /// become the handler's entry checks.
        /// </summary>
        private static void UpdateStartSection(MetaTextLine handlers)
        {
            foreach (var h in handlers.Nodes)
                foreach (var handler in h.Nodes)
                {
                    var receive = handler.QueryNode("Receive");
                    if (receive != null) receive.Key = "Verify";
                }
        }

        /// <summary>
        /// Expands On blocks into numbered Receive sections under the On node's parent. Each On
        /// gives a section N : * holding an activator line, with N taken from FCounter. Send,
        /// Raise, Set and Invoke children become reactions of the section; other children become
        /// fields of the activator line. Example: with FCounter 0, On Msg.Ping with Id : 5 and a
        /// Send gives 1 : * holding Msg.Ping (with Id : 5) and the Send.
        /// </summary>
        private static void ExpandOn(MetaTextLine line)
        {
            var toRemove = new List<MetaTextLine>();

            foreach (var node in line.Nodes)
            {
                if (node.Key == "On")
                {
                    var activator = node.KeyValue.Trim();
                    FCounter++;
                    var newRcv = new MetaTextLine(0, FCounter + " : *");
                    var section = newRcv.AddNode(activator);
                    foreach (var child in node.Nodes)
                    {
                        if (child.Key == "Send" || child.Key == "Raise" || child.Key == "Set" || child.Key == "Invoke")
                            newRcv.AddChildren(child);
                        else
                            section.AddChildren(child);
                    }

                    node.Clear();
                    // The first On under a parent without a Receive becomes that Receive itself;
                    // later On nodes join it and are removed after the loop, since the list cannot
                    // change while being enumerated.
                    var recv = node.Parent.QueryNode("Receive");
                    if (recv == null)
                    {
                        node.Value = "Receive";
                        recv = node;
                    }
                    else
                        toRemove.Add(node);
                    recv.AddChildren(newRcv);
                    ExpandOn(newRcv);
                }
                else if (node.Value.Trim().StartsWith("On "))
                {
                    // This branch covers On written as text in the line, such as On Msg.Ping;
                    // Substring(2) drops the two letters before trimming.
                    var activator = node.Value.Trim().Substring(2).Trim();
                    FCounter++;
                    var newRcv = new MetaTextLine(0, FCounter + " : *");
                    var section = newRcv.AddNode(activator);
                    foreach (var child in node.Nodes)
                    {
                        if (child.Key == "Send" || child.Key == "Raise" || child.Key == "Set" || child.Key == "Invoke")
                            newRcv.AddChildren(child);
                        else
                            section.AddChildren(child);
                    }

                    node.Clear();
                    var recv = node.Parent.QueryNode("Receive");
                    if (recv == null)
                    {
                        node.Value = "Receive";
                        recv = node;
                    }
                    else
                        toRemove.Add(node);
                    recv.AddChildren(newRcv);
                    ExpandOn(newRcv);

                }
                else ExpandOn(node);
            }

            // The new section is expanded right away, so On blocks nested inside it are expanded
            // too.
            line.RemoveNodes(toRemove);
        }


        /// <summary>
        /// Returns the name of the directory two levels above root. Example: /a/b/c/d gives b.
        /// </summary>
        private static string FindGoal(string root)
        {
            return Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(root)));
        }

        /// <summary>
        /// Reads root/module.utx and, from the node named after root's last path segment, records
        /// each connection and property as a global written &lt;name&gt;. Connection types come
        /// from their Type children. FGlobalVariableTypes is reset on each call, but
        /// FGlobalVariables is only appended to.
        /// </summary>
        private static void LoadGlobalVariables(string root)
        {
            FGlobalVariableTypes.Clear();
            var goal = Path.GetFileName(root);
            var module = root + Path.DirectorySeparatorChar + "module.utx";
            if (File.Exists(module))
            {
                var modulesDesc = MetaTextParser.ParseFile(module, null);
                var goalDesc = modulesDesc.QueryNode(goal);
                if (goalDesc != null)
                {
                    var connections = goalDesc.QueryNode("Connections");
                    var properties = goalDesc.QueryNode("Properties");
                    if (connections != null)
                    {
                        foreach (var node in connections.Nodes)
                        {
                            FGlobalVariables.Add(@"<" + node.Key + @">");
                            FGlobalVariableTypes[@"<" + node.Key + @">"] = DetectPossibleTypes(node);
                        }
                    }

                    if (properties != null)
                    {
                        foreach (var node in properties.Nodes)
                        {
                            FGlobalVariables.Add(@"<" + node.Key + @">");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the keys under the node's Type child, or returns an empty list when there is
        /// none.
        /// </summary>
        private static List<string> DetectPossibleTypes(MetaTextLine l)
        {
            var types = new List<string>();
            var type = l.QueryNode("Type");
            if (type != null)
            {
                foreach (var node in type.Nodes) types.Add(node.Key);
            }
            return types;
        }

        /// <summary>
        /// Writes obj/module.utx from root's module.utx. Each connection and property whose
        /// bracketed name FVariables maps gets a Variable child with its register, and a Goal child
        /// with the goal name is added. Nothing is written when module.utx or the node named after
        /// root is missing.
        /// </summary>
        private static void RewriteModuleUtx(string root, string obj, string goal)
        {
            var goalName = Path.GetFileName(root);
            var module = root + Path.DirectorySeparatorChar + "module.utx";
            if (File.Exists(module))
            {
                var modulesDesc = MetaTextParser.ParseFile(module);
                var goalDesc = modulesDesc.QueryNode(goalName);
                if (goalDesc != null)
                {
                    var connections = goalDesc.QueryNode("Connections");
                    var properties = goalDesc.QueryNode("Properties");
                    if (connections != null)
                    {
                        foreach (var node in connections.Nodes)
                        {
                            string value;
                            if (FVariables.TryGetValue("<" + node.Key + ">", out value))
                                node.AddChildren("Variable", value);
                        }
                    }

                    if (properties != null)
                    {
                        foreach (var node in properties.Nodes)
                        {
                            string value;
                            if (FVariables.TryGetValue("<" + node.Key + ">", out value))
                                node.AddChildren("Variable", value);
                        }
                    }

                    FixParents(goalDesc);
                    // Parents are fixed before adding Goal so the new child attaches to a
                    // consistent tree.
                    goalDesc.AddChildren("Goal", goal);

                    var content = modulesDesc.Serialize().TrimStart();
                    File.WriteAllBytes(obj + Path.DirectorySeparatorChar + "module.utx",
                        System.Text.Encoding.GetEncoding(1251).GetBytes(content)
                    );
                }
            }
        }

        private static void RewriteStateMachine(MetaTextLine machine)
        {
            var states = machine.QueryNode("States");
            if (states == null) return;
            foreach (var state in states.Nodes)
            {
                var transitions = state.QueryNode("Transitions");
                if (transitions == null)
                {
                    continue;
                }

                // Example: a state whose Default uses handler H and whose Msg.Ping also uses H
                // loses Msg.Ping. States without Transitions, a Default, or a Default Handler are
                // left alone.
                var def = transitions.QueryNode("Default");
                if (def == null)
                {
                    continue;
                }

                var handler = def.QueryNode("Handler");
                if (handler == null)
                {
                    continue;
                }

                var toRemove = new List<MetaTextLine>();
                foreach (var transition in transitions.Nodes)
                {
                    if (transition.Key == "Default")
                    {
                        continue;
                    }

                    var transitionHandler = transition.QueryNode("Handler");
                    if (transitionHandler == null)
                    {
                        continue;
                    }
                    if (transitionHandler.KeyValue == handler.KeyValue) toRemove.Add(transition);
                }
                transitions.RemoveNodes(toRemove);
            }
            FixParents(machine);
            var toStore = new List<KeyValuePair<MetaTextLine, MetaTextLine>>(); // [0] = А, [1] = B, нужно слить в А
            do
            {
                toStore.Clear();
                var toProcess = new List<MetaTextLine>();
                foreach (var state in states.Nodes)
                {
                    if (state.Key.StartsWith(@"@es")) toProcess.Add(state);
                }

                for (var i = 0; i < toProcess.Count - 1; i++)
                {
                    for (var j = i + 1; j < toProcess.Count; j++)
                    {
                        if (CompareStates(toProcess[i], toProcess[j]))
                        {
                            toStore.Add(new KeyValuePair<MetaTextLine, MetaTextLine>(toProcess[i], toProcess[j]));
                        }
                    }
                }

                // Example: if @es1, @es2 and @es3 are identical, the pairs (1,2), (1,3) and (2,3)
                // all match. @es2 and @es3 are removed and relinked to @es1, and the later pair
                // (2,3) relinks nothing once RemoveNode reports the state is already gone.
                foreach (var c in toStore)
                {
                    if (states.RemoveNode(c.Value)) ChangeLinksTo(c.Value.Key, c.Key.Key, states);
                }

                toProcess.Clear();
                foreach (var state in states.Nodes)
                {
                    if (state.Key.StartsWith(@"@es")) toProcess.Add(state);
                }
                FixParents(machine);
                toStore.Clear();
                // The state list is rebuilt and parents fixed before the second comparison,
                // because the first stage removed states and changed link targets.
                for (var i = 0; i < toProcess.Count - 1; i++)
                {
                    for (var j = i + 1; j < toProcess.Count; j++)
                    {
                        if (CompareStates(toProcess[i], toProcess[j], states))
                        {
                            toStore.Add(new KeyValuePair<MetaTextLine, MetaTextLine>(toProcess[i], toProcess[j]));
                        }
                    }
                }

                // Only the first compatible pair is merged, since merging changes the incoming
                // links on which CompareStates' conflict check depends.
                foreach (var c in toStore)
                {
                    MergeOutputLinks(c.Key, c.Value);
                    if (states.RemoveNode(c.Value)) ChangeLinksTo(c.Value.Key, c.Key.Key, states);
                    break;
                }
            } while (toStore.Count > 0);
        }


        /// <summary>
        /// Copies each transition of the removed state whose key the kept state lacks, then clears
        /// the removed state's Transitions. Transitions with keys already present keep the kept
        /// state's version.
        /// </summary>
        private static void MergeOutputLinks(MetaTextLine toStore, MetaTextLine toRemove)
        {
            var storeTransitions = toStore.QueryNode("Transitions");
            var removeTransitions = toRemove.QueryNode("Transitions");

            foreach (var transition in removeTransitions.Nodes)
            {
                if (storeTransitions.QueryNode(transition.Key) == null)
                {
                    storeTransitions.AddChildren(transition);
                }
            }

            removeTransitions.Clear();
        }

        /// <summary>
        /// A transition's value is the target state name, so renaming the target in every state
        /// redirects all links to the merged state.
        /// </summary>
        private static void ChangeLinksTo(string oldName, string newName, MetaTextLine states)
        {
            foreach (var state in states.Nodes)
            {
                var transitions = state.QueryNode("Transitions");
                if (transitions == null)
                {
                    continue;
                }
                foreach (var transition in transitions.Nodes)
                {
                    if (transition.KeyValue == oldName) transition.KeyValue = newName;
                }
            }
        }

        private static bool CompareStates(MetaTextLine s1, MetaTextLine s2, MetaTextLine states)
        {
            var n1 = s1.QueryNode("IsEndState");
            var n2 = s2.QueryNode("IsEndState");
            if (n1 == null || n2 == null || n1.KeyValue != n2.KeyValue) return false;

            var t1 = s1.QueryNode("Transitions");
            var t2 = s2.QueryNode("Transitions");

            if (t1 == null || t2 == null) return false;
            if (t1.KeyValue != t2.KeyValue) return false;

            var key = "";
            var equal = false;

            // key is the common target; the first transition in s1 sets it, and any transition in
            // either state with a different target rejects the merge.
            foreach (var transition in t1.Nodes)
            {
                if (string.IsNullOrEmpty(key)) key = transition.KeyValue;
                else if (key != transition.KeyValue) return false;

                var v2 = t2.QueryNode(transition.Key);

                if (v2 != null)
                {
                    if (!MetaTextLine.IsEqual(v2, transition)) return false;
                    equal = true;
                }

                // Stripping the 8 characters of .Default leaves the prefix without its dot.
                // Example: Msg.Default in one state blocks Msg.Ping in the other, and because the
                // dot is gone it also blocks MsgX.Ping.
                foreach (var other in t2.Nodes)
                {
                    if (transition.Key.EndsWith(@".Default") &&
                        other.Key.StartsWith(transition.Key.Substring(0, transition.Key.Length - 8))) return false;

                    if (other.Key.EndsWith(@".Default") &&
                        transition.Key.StartsWith(other.Key.Substring(0, other.Key.Length - 8))) return false;
                }
            }

            if (!equal) return false;

            if (string.IsNullOrEmpty(key)) return false;

            foreach (var transition in t2.Nodes)
            {
                if (key != transition.KeyValue) return false;
            }

            var operations1 = new List<MetaTextLine>();
            var operations2 = new List<MetaTextLine>();

            // Every transition in the machine pointing at s1 or s2 is gathered, so incoming links
            // with the same activator but different handlers prevent the merge.
            foreach (var state in states.Nodes)
            {
                foreach (var transition in state.QueryNode("Transitions").Nodes)
                {
                    if (transition.KeyValue == s1.Key) operations1.Add(transition);
                    else if (transition.KeyValue == s2.Key) operations2.Add(transition);
                }
            }

            foreach (var transition in operations1)
            {
                if (FindConflict(operations2, transition)) return false;
            }

            return true;
        }

        /// <summary>
        /// Two transitions conflict when they share an activator key but have different Handler
        /// children, or when one is a .Default whose prefix, minus the dot, starts the other's key.
        /// </summary>
        private static bool FindConflict(IEnumerable<MetaTextLine> transitions, MetaTextLine transition)
        {
            foreach (var t in transitions)
            {
                if (t.Key == transition.Key)
                {
                    var m1 = t.QueryNode("Handler");
                    var m2 = transition.QueryNode("Handler");
                    if (!MetaTextLine.IsEqual(m1, m2)) return true;
                }

                if (t.Key.EndsWith(@".Default"))
                {
                    if (transition.Key.StartsWith(t.Key.Substring(0, t.Key.Length - 8))) return true;
                }
                if (transition.Key.EndsWith(@".Default"))
                {
                    if (t.Key.StartsWith(transition.Key.Substring(0, transition.Key.Length - 8))) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Exact duplicate test: the same number of children, the same IsEndState value, and
        /// Transitions blocks of equal size that MetaTextLine.IsEqual accepts.
        /// </summary>
        private static bool CompareStates(MetaTextLine s1, MetaTextLine s2)
        {
            if (s1.Nodes.Count != s2.Nodes.Count) return false;
            var n1 = s1.QueryNode("IsEndState");
            var n2 = s2.QueryNode("IsEndState");
            if (n1 == null || n2 == null || n1.KeyValue != n2.KeyValue) return false;

            var t1 = s1.QueryNode("Transitions");
            var t2 = s2.QueryNode("Transitions");

            if (t1 == null || t2 == null || t1.Nodes.Count != t2.Nodes.Count) return false;

            return MetaTextLine.IsEqual(t1, t2);
        }

        /// <summary>
        /// One optimization round over handlers and machine, which returns how many rewrites it
        /// applied; Convert calls it again until it returns 0. Each stage collects candidates first
        /// and rewrites afterwards, so lists are not changed while enumerated. Rewritten handlers
        /// get machine transitions pointing at generated HlrN handlers and are removed from main.
        /// </summary>
        private static int RunOptimization(MetaTextLine handlers, MetaTextLine main, MetaTextLine machine)
        {
            var countOpts = 0;
            // Each handler with a Default section counts once. The section is renamed to a
            // numbered * section, so the next round finds no Default there.
            foreach (var node in handlers.Nodes)
            {
                if (node.Key == "<root>") continue;
                foreach (var handler in node.Nodes)
                {
                    if (RemoveDefaultSectionInVerify(handler, machine))
                        countOpts++;
                }
            }

            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    SimplifyActivatorUsage(handler);
                    SimplifyActivatorUsageInSendRaise(handler);
                }
            }

            FixParents(handlers);

            // Handlers whose Verify checks two or more distinct activators, with no Default, "-"
            // or .Default, are replaced by one shrunk handler per activator.
            var toSplit = new List<MetaTextLine>();
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    if (CanDisjoinHandler(handler))
                    {
                        Console.WriteLine(@"[WARRIOR] Splitting handler : " + handler.Key);
                        toSplit.Add(handler);
                    }
                }
            }
            foreach (var handler in toSplit)
            {
                SplitHandler(handler, main, machine);
                main.RemoveNode(handler);
                countOpts++;
            }

            toSplit.Clear();

            // VerifyStateMachineForDisjoin runs during detection, before SplitHandler, so the
            // explicit transitions it adds next to .Default ones are redirected with all the
            // others.
            var toDisjoin = new List<KeyValuePair<MetaTextLine, HashSet<string>>>();
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    var updated = CanDisjoinHandlerWithDefaultSection(handler);
                    if (updated.Count > 0)
                    {
                        Console.WriteLine(@"[WARRIOR] Splitting handler : " + handler.Key);
                        toDisjoin.Add(new KeyValuePair<MetaTextLine, HashSet<string>>(handler, updated));
                        VerifyStateMachineForDisjoin(handler, updated, machine);
                    }
                }
            }

            foreach (var pair in toDisjoin)
            {
                SplitHandler(pair, main, machine);
                main.RemoveNode(pair.Key);
                countOpts++;
            }

            toSplit.Clear();

            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    if (CanSplitSendReceiveHandler(handler))
                    {
                        Console.WriteLine(@"[WARRIOR] Splitting handler : " + handler.Key);
                        toSplit.Add(handler);
                    }
                }
            }

            // SplitSendReceiveHandler rewires only the first transition that names the handler.
            // The handler stays while other transitions still reference it, and it is removed in a
            // later round once none does.
            foreach (var handler in toSplit)
            {
                if (!SplitSendReceiveHandler(handler, main, machine))
                {
                    main.RemoveNode(handler);
                }
                countOpts++;
            }

            toSplit.Clear();

            // Each simplified handler adds to the count both when found and when rewritten.
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    if (CanSimplifyHandler(handler))
                    {
                        Console.WriteLine(@"[WARRIOR] Updating handler : " + handler.Key);
                        toSplit.Add(handler);
                        countOpts++;
                    }
                }
            }

            foreach (var handler in toSplit)
            {
                SimplifyHandler(handler, main, machine);
                main.RemoveNode(handler);
                countOpts++;
            }

            toSplit.Clear();

            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    if (CanSimplifyVerifyHandler(handler))
                    {
                        Console.WriteLine(@"[WARRIOR] Rewriting handler : " + handler.Key);
                        toSplit.Add(handler);
                        countOpts++;
                    }
                }
            }

            // TrySimplifyVerify runs on every handler after the candidates for
            // SimplifyVerifyHandler were chosen, so those handlers are rewritten in the shape they
            // have after the trim.
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    TrySimplifyVerify(handler);
                }
            }



            foreach (var handler in toSplit)
            {
                SimplifyVerifyHandler(handler, main, machine);
                main.RemoveNode(handler);
                countOpts++;
            }

            FixParents(handlers);
            RemoveRedundantVerify(handlers);

            // Within each group, every handler identical to an earlier one, by CompareHandlers, is
            // mapped to that earlier one. Handlers already marked are skipped as the left side of
            // a comparison.
            var removeHandlers = new Dictionary<string, string>();

            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                var toRemove = new List<bool>();
                for (var count = 0; count < h.Nodes.Count; count++) toRemove.Add(false);
                for (var i = 0; i < h.Nodes.Count; i++)
                {
                    if (toRemove[i]) continue;
                    var j = i + 1;
                    while (j < h.Nodes.Count)
                    {
                        if (CompareHandlers(h.Nodes[i], h.Nodes[j]))
                        {
                            removeHandlers.Add(h.Nodes[j].Key, h.Nodes[i].Key);
                            toRemove[j] = true;
                        }
                        j++;
                    }
                }
            }

            // Transitions are redirected to the surviving handler before the duplicate is removed
            // from main.
            foreach (var rh in removeHandlers)
            {
                ChangeHandlerTo(machine, rh.Value, rh.Key);
                Console.WriteLine(@"[WARRIOR] Removing handler : " + rh.Key);
                main.RemoveNode(rh.Key);
                countOpts++;
            }

            // Ищем для убирания
            toSplit.Clear();

            // Handlers whose Default section stands beside single-activator sections are
            // regenerated per transition by SimplifyVerifyHandlerWithDefault.
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    if (CanDisjoinDefaultSection(handler))
                    {
                        Console.WriteLine(@"[WARRIOR] Splitting default section in handler : " + handler.Key);
                        toSplit.Add(handler);
                    }
                }
            }

            foreach (var handler in toSplit)
            {
                SimplifyVerifyHandlerWithDefault(handler, main, machine);
                main.RemoveNode(handler);
                countOpts++;
            }

            // Sections with the same reaction as Default are dropped when no later section shares
            // their activator; see MergeVerifySections.
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    if (MergeVerifySections(handler)) countOpts++;
                }
            }

            FixParents(handlers);
            RemoveRedundantVerify(handlers);

            FixParents(handlers);
            UpdateStepNumbers(handlers);

            // DetectRedundantHandlers only records keys in FHandlersToDelete. The loop below
            // strips the Handler child from every transition naming them, so the transition
            // remains but runs no handler.
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    DetectRedundantHandlers(handler);
                }
            }

            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var deleted in FHandlersToDelete)
                {
                    foreach (var state in states.Nodes)
                    {
                        var transitions = state.QueryNode("Transitions");
                        if (transitions != null)
                            foreach (var transition in transitions.Nodes)
                            {
                                var h = transition.QueryNode("Handler");
                                if (h != null)
                                {
                                    if (h.KeyValue == deleted)
                                    {
                                        transition.RemoveNode("Handler");
                                    }
                                }
                            }
                    }
                }
            }

            // Register lengths such as $B.Length become <sizeof:$B> before the last merging
            // stages.
            FixLengthOnRegister(handlers);

            foreach (var h in handlers.Nodes)
            {
                if (h.Key == @"<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    if (TryMergeVerifySections(handler)) countOpts++;
                }
            }

            FixParents(handlers);

            // Handlers whose Verify sections all wait on Receive blocks that can be merged are
            // split into a send-half and a receive-half.
            var toModify = new List<MetaTextLine>();
            var toRemove2 = new List<MetaTextLine>();

            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    var mergedReceive = CanReceiveBeDisjoined(handler);
                    if (mergedReceive != null)
                    {
                        Console.WriteLine(@"Disjoining receive sections from {0} handler", handler.Key);
                        toModify.AddRange(DisjoinReceiveFromHandler(handler, mergedReceive, machine));
                        toRemove2.Add(handler);
                        countOpts++;
                    }
                }
            }

            // The replacement handlers are added to, and the originals removed from, only the
            // first group other than <root>.
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                h.RemoveNodes(toRemove2);
                h.AddRange(toModify);
                break;
            }

            toModify.Clear();
            toRemove2.Clear();

            // Two-section Verify handlers whose first section waits on a Receive are turned into a
            // chain through MakeChainFromHandler; the results again go into the first group only.
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    if (CanVerifyBeSplitted(handler))
                    {
                        Console.WriteLine(@"Splitting verify in handler {0}", handler.Key);
                        toModify.AddRange(MakeChainFromHandler(handler, machine));
                        toRemove2.Add(handler);
                    }
                }
            }

            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                h.RemoveNodes(toRemove2);
                h.AddRange(toModify);
                break;
            }

            FixParents(handlers);

            // For start handlers bound to exactly one activator, "-" sections made of plain
            // ?activator.* checks are rewritten into normal checks on that activator.
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    if (handler.KeyValue != "1") continue;
                    var activators = GetActivatorsListForHandler(handler.Key, machine);
                    if (activators.Count == 1)
                    {
                        var verify = handler.QueryNode("Verify");
                        if (verify != null) if (SimplifyVerifySectionsType(verify, activators.First())) countOpts++;
                    }
                }
            }

            return countOpts;
        }

        /// <summary>
        /// Rewrites each section that CanStandartizeSection accepts. A check line activator : 0 is
        /// added, and every ?activator.X line is moved under it as X with its value; the section's
        /// value then becomes *. Example: "-" holding ?activator.Kind : 3 and a Send becomes *
        /// holding Msg.Ping : 0 (with Kind : 3) and the Send.
        /// </summary>
        private static bool SimplifyVerifySectionsType(MetaTextLine verify, string activator)
        {
            var result = false;
            foreach (var section in verify.Nodes)
            {
                if (CanStandartizeSection(section))
                {
                    var target = section.AddChildren(activator, "0");
                    var toDelete = new List<MetaTextLine>();
                    foreach (var node in section.Nodes)
                    {
                        if (node.Key.StartsWith("?activator."))
                        {
                            target.AddChildren(node.Key.Substring(11), node.KeyValue);
                            toDelete.Add(node);
                        }
                    }
                    section.RemoveNodes(toDelete);
                    section.KeyValue = "*";
                    result = true;
                }                
            }
            return result;
        }

        /// <summary>
        /// Only sections marked "-" qualify. Every non-keyword child must be a childless
        /// ?activator.* line, so the fields can be regrouped under one activator.
        /// </summary>
        private static bool CanStandartizeSection(MetaTextLine section)
        {
            if (section.KeyValue != "-") return false;
            foreach (var node in section.Nodes)
            {
                if (!H.IsKeyword(node.Key) && (!node.Key.StartsWith("?activator.") || node.Nodes.Count != 0))
                    return false;
            }
            return true;
        }

        private static IEnumerable<MetaTextLine> DisjoinReceiveFromHandler(MetaTextLine handler, MetaTextLine mergedReceive,
            MetaTextLine machine)
        {
            var result = new List<MetaTextLine>();
            // Создаем обработчик Hlr1
            var h1 = handler.Clone();
            h1.Key = "Hlr" + FGeneratedHandlersCount;
            FGeneratedHandlersCount++;
            var verify = h1.QueryNode("Verify");

            // CanReceiveBeDisjoined only returns a result when every section has a Receive under
            // Send or, lacking Send, under Raise, so send is set here.
            foreach (var section in verify.Nodes)
            {
                var send = section.QueryNode("Send") ?? section.QueryNode("Raise");
                send.RemoveNode("Receive");
            }

            // Создаем обработчик Hlr2
            var h2 = new MetaTextLine(0, @"H : 2");
            h2.Key = "Hlr" + FGeneratedHandlersCount;
            FGeneratedHandlersCount++;
            h2.AddChildren(mergedReceive);

            // Определяем список активаторов для данного обработчика
            var flags = new HashSet<string>();
            foreach (var node in mergedReceive.Nodes)
            {
                foreach (var flag in FindActivatorsInSection(node)) flags.Add(flag);
            }

            // flags is the union of activators across the merged sections, so the waiting @es
            // state has one transition per activator.
            MakeChainInMachine(machine, handler.Key, h1.Key, h2.Key, flags);

            result.Add(h1);
            result.Add(h2);
            return result;
        }

        /// <summary>
        /// Returns one Verify built from all Receive blocks, or null when the sections cannot be
        /// merged. Every Verify section must reach a Receive through its reaction, and no Verify or
        /// Receive section may be Default or "-". Sections from the first Receive are taken as they
        /// are; later ones must be equal to a taken section or share no activator with those before
        /// it.
        /// </summary>
        private static MetaTextLine CanReceiveBeDisjoined(MetaTextLine h)
        {
            // Проверяем, что все секции начинаются с Receive
            var verify = h.QueryNode("Verify");
            if (verify == null) return null;

            var sections = new List<MetaTextLine>();

            foreach (var section in verify.Nodes)
            {
                if (section.Key == "Default") return null;
                var receive = QueryReceiveFromReaction(section);
                if (receive == null) return null;

                foreach (var node in receive.Nodes)
                {
                    if (node.Key == "Default") return null;
                    if (node.KeyValue == "-") return null;
                }
                sections.Add(receive);
            }

            // Example: Receive blocks with sections for Msg.Ok and Msg.Fail, and for Msg.Ok
            // (equal) and Msg.Done, merge into Ok, Fail, Done. A second Msg.Ok with different
            // content returns null.
            var unified = new MetaTextLine(0, "Verify");
            var c = 0;
            // мержим секции
            foreach (var receive in sections)
            {
                foreach (var section in receive.Nodes)
                {
                    if (c == 0)
                    {
                        unified.AddChild(section);
                    }
                    else if (!MergeSectionInto(unified, section)) // отстутствуют возможности слиять
                    {
                        return null;
                    }
                }
                c++;
            }
            // Sections with a .Default activator are moved to the end, so specific checks come
            // before the catch-all ones.
            SortSections(unified);
            return unified;
        }

        /// <summary>
        /// Removes every section that has an activator ending in .Default and re-appends it with a
        /// fresh index from Refactor.QueryNextSectionIndex, keeping their relative order.
        /// </summary>
        private static void SortSections(MetaTextLine unified)
        {
            var defaultSections = new List<MetaTextLine>();

            foreach (var section in unified.Nodes)
            {
                var activators = FindActivatorsInSection(section);
                foreach (var f in activators)
                    if (f.EndsWith(".Default"))
                    {
                        defaultSections.Add(section);
                        break;
                    }
            }

            foreach (var section in defaultSections)
            {
                unified.RemoveNode(section.Key);
                section.Parent = null;
            }

            foreach (var section in defaultSections)
            {
                section.Key = Refactor.QueryNextSectionIndex(unified);
                unified.AddChildren(section);
            }
        }

        /// <summary>
        /// Adds a clone of s under the next free index unless an equal section already exists;
        /// returns false on an activator conflict, leaving unified unchanged.
        /// </summary>
        private static bool MergeSectionInto(MetaTextLine unified, MetaTextLine s)
        {
            bool needAdd;
            if (DetectSectionsConflict(unified, s, out needAdd))
            {
                return false;
            }
            if (needAdd)
            {
                var clone = s.Clone();
                clone.Key = Refactor.QueryNextSectionIndex(unified);
                unified.AddChildren(clone);
            }

            return true;
        }

        /// <summary>
        /// Scans unified in order. The first equal section means nothing needs adding, and the
        /// first section sharing an activator means a conflict. A scan that finds neither asks for
        /// s to be added.
        /// </summary>
        private static bool DetectSectionsConflict(MetaTextLine unified, MetaTextLine s, out bool needAdd)
        {
            foreach (var f in unified.Nodes)
            {
                if (IsSectionsEqual(f, s))
                {
                    needAdd = false;
                    return false;
                }

                var activators1 = FindActivatorsInSection(f);
                var activators2 = FindActivatorsInSection(s);

                if (DetectConditionsConflict(activators1, activators2))
                {
                    needAdd = false;
                    return true;
                }
            }

            needAdd = true;
            return false;
        }

        /// <summary>
        /// True when any activator name appears in both lists.
        /// </summary>
        private static bool DetectConditionsConflict(IEnumerable<string> s1A, IEnumerable<string> s2A)
        {
            var hs = new HashSet<string>(s1A);
            foreach (var c in s2A) if (hs.Contains(c)) return true;
            return false;
        }

        /// <summary>
        /// Sections are equal when their values match and each child of h1 has an IsEqual
        /// counterpart with the same key in h2, with child counts equal.
        /// </summary>
        private static bool IsSectionsEqual(MetaTextLine h1, MetaTextLine h2)
        {
            if (h1.KeyValue != h2.KeyValue) return false;
            if (h1.Nodes.Count != h2.Nodes.Count) return false;
            foreach (var node in h1.Nodes)
            {
                var a = h2.QueryNode(node.Key);
                if (a == null || !MetaTextLine.IsEqual(node, a)) return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the Receive under Send when a Send exists, even if absent, and looks under Raise
        /// only when there is no Send.
        /// </summary>
        private static MetaTextLine QueryReceiveFromReaction(MetaTextLine section)
        {
            var send = section.QueryNode("Send");
            if (send != null) return send.QueryNode("Receive");

            send = section.QueryNode("Raise");

            if (send != null) return send.QueryNode("Receive");

            return null;
        }

        private static List<MetaTextLine> MakeChainFromHandler(MetaTextLine handler, MetaTextLine machine)
        {
            var result = new List<MetaTextLine>();
            // Создаем обработчик Hlr1
            var h1 = handler.Clone();
            h1.Key = "Hlr" + FGeneratedHandlersCount;
            FGeneratedHandlersCount++;

            var first = h1.QueryNode("Verify").Nodes[0].QueryNode("Send") ??
                        h1.QueryNode("Verify").Nodes[0].QueryNode("Raise");

            var data = first.QueryNode("Receive");

            first.RemoveNode(data);

            // Создаем обработчик Hlr2

            var h2 = new MetaTextLine(0, @"H : 2");
            h2.Key = "Hlr" + FGeneratedHandlersCount;
            FGeneratedHandlersCount++;

            data.Key = "Verify";

            h2.AddChildren(data);

            // Определяем список активаторов для данного обработчика
            var flags = new HashSet<string>();
            foreach (var node in data.Nodes)
            {
                foreach (var flag in FindActivatorsInSection(node)) flags.Add(flag);
            }

            MakeChainInMachine(machine, handler.Key, h1.Key, h2.Key, flags);

            // A multi-target Send gets an extra section; a single-target Send is wrapped as
            // section 01 with Kernel.Shift as 02. A Raise gets a Kernel.Shift child, and a section
            // with neither gets a new Raise.
            var last = h1.QueryNode("Verify").Nodes[1].QueryNode("Send");
            if (last != null)
            {
                if (string.IsNullOrEmpty(last.KeyValue))
                {
                    last.AddChildren(Refactor.QueryNextSectionIndex(last), H.Registers.Self).AddChildren("Kernel.Shift", "1");
                }
                else
                {
                    h1.QueryNode("Verify").Nodes[1].RemoveNode(last);
                    var send = h1.QueryNode("Verify").Nodes[1].AddChildren("Send", "");
                    last.Key = "01";
                    send.AddChildren(last);
                    send.AddChildren("02", H.Registers.Self).AddChildren("Kernel.Shift", "1");
                }
            }
            else
            {
                last = h1.QueryNode("Verify").Nodes[1].QueryNode("Raise");
                if (last != null)
                {
                    last.AddChildren("Kernel.Shift", "1");
                }
                else h1.QueryNode("Verify").Nodes[1].AddChildren("Raise", "").AddChildren("Kernel.Shift", "1");
            }
            result.Add(h1);
            result.Add(h2);
            return result;
        }

        /// <summary>
        /// Finds the first transition, across all states, whose Handler child names the handler. It
        /// requires every state to have Transitions.
        /// </summary>
        private static bool FindLink(string handler, MetaTextLine machine, out MetaTextLine state,
            out MetaTextLine transition)
        {
            foreach (var s in machine.QueryNode("States").Nodes)
            {
                foreach (var t in s.QueryNode("Transitions").Nodes)
                {
                    var p = t.QueryNode("Handler");
                    if (p != null)
                    {
                        if (p.KeyValue == handler)
                        {
                            state = s;
                            transition = t;
                            return true;
                        }
                    }
                }
            }
            state = null;
            transition = null;
            return false;
        }

        private static void MakeChainInMachine(MetaTextLine machine, string handler, string handler1, string handler2,
            HashSet<string> activators)
        {
            MetaTextLine state;
            MetaTextLine transition;
            while (FindLink(handler, machine, out state, out transition))
            {
                var storeState = @"@es" + FGeneratedHandlersCount;
                FGeneratedHandlersCount++;

                var oldTransition = transition.KeyValue;

                transition.KeyValue = storeState;
                transition.QueryNode("Handler").KeyValue = handler1;

                // Создаем stop state, обработчик перехода и таблицу переходов для проверки генерации
                var sections = machine.QueryNode("States");
                var store = sections.AddChildren(storeState, "");

                store.AddChildren("IsEndState", "False");

                var transitions = store.AddChildren("Transitions", "1");

                // Example: Msg.Ping : S2 with handler H becomes Msg.Ping : @es7 with Hlr5, and
                // @es7 holds Msg.Done : S2 with Hlr6 and Kernel.Shift : S2.
                foreach (var activator in activators) transitions.AddChildren(activator, oldTransition).AddChildren("Handler", handler2);

                transitions.AddChildren("Kernel.Shift", oldTransition);
            }
        }

        /// <summary>
        /// Selects handlers for MakeChainFromHandler, which relies on exactly two Verify sections,
        /// a Send or Raise in each, and a Receive only in the first.
        /// </summary>
        private static bool CanVerifyBeSplitted(MetaTextLine h)
        {
            var verify = h.QueryNode("Verify");
            if (verify == null) return false;
            if (verify.Nodes.Count != 2) return false;
            if (verify.Nodes[0].KeyValue == "-") return false;
            if (verify.Nodes[1].KeyValue == "-") return false;
            // Получаем последнюю операцию в первом разделе
            var verifySend = verify.Nodes[0].QueryNode("Send") ?? verify.Nodes[0].QueryNode("Raise");
            if (verifySend == null) return false;
            // Получаем первую операцию во втором разделе
            var verify2Send = verify.Nodes[1].QueryNode("Send") ?? verify.Nodes[1].QueryNode("Raise");
            if (verify2Send == null) return false;
            // Получаем операцию Receive для первого раздела
            var receive = verifySend.QueryNode("Receive");
            // Если вообще нет Receive - откланяем это
            if (receive == null) return false;
            foreach (var node in receive.Nodes)
            {
                // Если внутри задан -, то откланяем это
                if (node.KeyValue == "-") return false;
            }
            // Получаем операцию Receive для второго раздела
            var receive2 = verify2Send.QueryNode("Receive");
            // Если обнаружили Receive - откланяем
            if (receive2 != null) return false;
            // В любом другом случае - подходит
            return true;
        }

        /// <summary>
        /// Turns a Verify's Default section into an explicit numbered * section. For each activator
        /// the machine links to the handler, it checks the one generation all sections agree on, or
        /// generation 0 when they disagree or never mention it. It returns true whenever a Default
        /// was found.
        /// </summary>
        private static bool RemoveDefaultSectionInVerify(MetaTextLine j, MetaTextLine machine)
        {
            var verifySection = j.QueryNode("Verify");
            if (verifySection == null) return false;
            var verifyDefault = verifySection.QueryNode("Default");
            if (verifyDefault == null) return false;
            var nextIndex = Refactor.QueryNextSectionIndex(verifySection);
            // The Default node is relabelled by rewriting its whole Value text, so both its key
            // and value change.
            verifyDefault.Value = nextIndex + " : *";

            var handlerName = j.Key;
            var activators = GetActivatorsListForHandler(handlerName, machine);
            foreach (var activator in activators)
            {
                // Получаем все установки для активатора во всех секциях
                var gens = DetectGenerations(activator, verifySection);
                // Example: Msg.Ping checked as 2 in two sections gives Msg.Ping : 2; Msg.Stop
                // checked nowhere, or as both 1 and 2, gives Msg.Stop : 0.
                if (gens.Count != 1)
                {
                    verifyDefault.AddChildren(activator, "0");
                    continue;
                }
                foreach (var p in gens)
                {
                    verifyDefault.AddChildren(activator, p);
                }
            }

            return true;
        }

        /// <summary>
        /// Collects the distinct values of the activator's check line across the Verify sections.
        /// </summary>
        private static HashSet<string> DetectGenerations(string activator, MetaTextLine verify)
        {
            var result = new HashSet<string>();
            foreach (var node in verify.Nodes)
            {
                var check = node.QueryNode(activator);
                if (check != null) result.Add(check.KeyValue);
            }
            return result;
        }

        /// <summary>
        /// Returns the keys of all transitions, in every state, whose Handler names the handler.
        /// These activator names are what trigger it.
        /// </summary>
        private static HashSet<string> GetActivatorsListForHandler(string handleName, MetaTextLine machine)
        {
            var result = new HashSet<string>();
            foreach (var state in machine.QueryNode("States").Nodes)
            {
                foreach (var transition in state.QueryNode("Transitions").Nodes)
                {
                    var p = transition.QueryNode("Handler");
                    if (p != null)
                    {
                        if (p.KeyValue == handleName) result.Add(transition.Key);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Merges the last two sections of a handler that is just a Verify. Both must have value *
        /// and equal Send, Raise, Set and Store blocks. Their check lines are combined when no key
        /// repeats, the last section is removed, and the second-to-last gets the combined checks.
        /// </summary>
        private static bool TryMergeVerifySections(MetaTextLine j)
        {
            if (j.Nodes.Count != 1) return false;

            var section = j.Nodes[0];

            if (section.Key != "Verify") return false;

            var count = section.NodesCount;

            if (count < 2) return false;

            // Only the final pair is tried; each round of RunOptimization can merge one more pair.
            var s1 = section.Nodes[count - 2];
            var s2 = section.Nodes[count - 1];

            if (s1.KeyValue != @"*") return false;
            if (s2.KeyValue != @"*") return false;
            if (!CompareReactions(s1, s2)) return false;

            var unifiedcheck = TryMergeConditionSections(s1, s2);
            if (unifiedcheck == null) return false;
            section.RemoveNode(s2);
            ChangeConditionSection(s1, unifiedcheck);
            Console.WriteLine(@"[ALDADEX] Merging verify sections in handler {0}", j.Key);
            return true;
        }

        /// <summary>
        /// Replaces every non-keyword child of the section with the merged check lines, keeping its
        /// reaction blocks.
        /// </summary>
        private static void ChangeConditionSection(MetaTextLine section, List<MetaTextLine> unifiedcheck)
        {
            var forAdd = new List<MetaTextLine>();
            foreach (var a in section.Nodes)
                if (!H.IsKeyword(a.Key))
                    forAdd.Add(a);
            section.RemoveNodes(forAdd);
            section.AddRange(unifiedcheck);
        }

        /// <summary>
        /// Returns the check lines of both sections, or null when the same activator appears in
        /// both. A childless X.Default check then absorbs other X.* checks that have the same
        /// generation.
        /// </summary>
        private static List<MetaTextLine> TryMergeConditionSections(MetaTextLine section1, MetaTextLine section2)
        {
            var conditions = new List<MetaTextLine>();

            foreach (var condition in section1.Nodes)
            {
                if (!H.IsKeyword(condition.Key)) conditions.Add(condition);
            }

            foreach (var condition in section2.Nodes)
            {
                if (!H.IsKeyword(condition.Key))
                {
                    if (DetectConflict(conditions, condition)) return null;
                    conditions.Add(condition);
                }
            }

            // Example: Msg.Default : 1 with Msg.Ping : 1 and Msg.Stop : 2 reduces to Msg.Default :
            // 1 and Msg.Stop : 2.
            var defaults = FindDefaultMessage(conditions);
            foreach (var v in defaults)
            {
                conditions = ReduceCondition(conditions, v.Key, v.KeyValue);
            }

            return conditions;
        }

        /// <summary>
        /// Keeps lines outside the prefix, lines with another generation, and the .Default line
        /// itself. Replacing .Default with a dot turns Msg.Default into the prefix Msg.
        /// </summary>
        private static List<MetaTextLine> ReduceCondition(List<MetaTextLine> conditions, string prefix, string gen)
        {
            var remaining = new List<MetaTextLine>();
            prefix = prefix.Replace(@".Default", ".");
            foreach (var l in conditions)
            {
                if (!l.Key.StartsWith(prefix) || l.KeyValue != gen || l.Key == prefix + "Default")
                    remaining.Add(l);
            }
            return remaining;
        }

        /// <summary>
        /// Childless check lines ending in .Default are the ones that can absorb other checks.
        /// </summary>
        private static List<MetaTextLine> FindDefaultMessage(List<MetaTextLine> conditions)
        {
            var result = new List<MetaTextLine>();
            foreach (var l in conditions) if (l.Key.EndsWith(@".Default") && l.Nodes.Count == 0) result.Add(l);
            return result;
        }

        /// <summary>
        /// Checks are in conflict when they have the same key, whatever their values.
        /// </summary>
        private static bool DetectConflict(List<MetaTextLine> included, MetaTextLine l)
        {
            foreach (var c in included)
            {
                if (c.Key == l.Key)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Two missing blocks compare as equal; one missing block makes them differ.
        /// </summary>
        private static bool CompareBlock(MetaTextLine a, MetaTextLine b)
        {
            if (a == null && b == null) return true;
            if (a == null) return false;
            if (b == null) return false;
            return MetaTextLine.IsEqual(a, b);
        }

        /// <summary>
        /// The reaction is the Send, Raise, Set and Store blocks; each must be absent in both
        /// sections or equal in both.
        /// </summary>
        private static bool CompareReactions(MetaTextLine section1, MetaTextLine section2)
        {
            if (!CompareBlock(section1.QueryNode("Send"), section2.QueryNode("Send"))) return false;
            if (!CompareBlock(section1.QueryNode("Raise"), section2.QueryNode("Raise"))) return false;
            if (!CompareBlock(section1.QueryNode("Set"), section2.QueryNode("Set"))) return false;
            if (!CompareBlock(section1.QueryNode("Store"), section2.QueryNode("Store"))) return false;
            return true;
        }

        /// <summary>
        /// Rewrites the first register length in a value, such as $B.Length, to &lt;sizeof:$B&gt;,
        /// and recurses. Example: &lt;add:$B.Length,1&gt; becomes &lt;add:&lt;sizeof:$B&gt;,1&gt;.
        /// Replace covers every $B.Length in that value, but only the register after the first $ is
        /// checked.
        /// </summary>
        private static void FixLengthOnRegister(MetaTextLine line)
        {
            var value = line.KeyValue;
            if (!string.IsNullOrEmpty(value) && value.Contains("$"))
            {
                var ix = value.IndexOf("$", StringComparison.Ordinal);
                // Needs 9 characters from the $: the $, one register letter and the 7 characters
                // of .Length.
                if (value.Length >= ix + 9 &&
                    value.Substring(ix + 2, 7) == ".Length")
                {
                    var register = value.Substring(ix, 2);
                    value = value.Replace(register + ".Length", @"<sizeof:" + register + @">");
                    line.KeyValue = value;
                }
            }

            foreach (var node in line.Nodes) FixLengthOnRegister(node);
        }

        /// <summary>
        /// Marks a handler for deletion when it has no children, or when it is a Verify with one
        /// section that holds one childless non-keyword check and nothing else.
        /// </summary>
        private static void DetectRedundantHandlers(MetaTextLine handler)
        {
            // Если у нас нет кода
            if (handler.Nodes.Count == 0)
            {
                FHandlersToDelete.Add(handler.Key);
                return;
            }
            var verify = handler.QueryNode("Verify");
            if (verify == null) return;
            if (verify.Key == "Verify")
            {
                // A second section, a reaction, or fields under the check mean the handler still
                // does something, so it is kept.
                if (verify.Nodes.Count != 1) return;
                var section = verify.Nodes[0];
                if (section.Nodes.Count != 1) return;
                var word = section.Nodes[0];
                if (word.Nodes.Count != 0) return;
                if (H.IsKeyword(word.Key)) return;
                FHandlersToDelete.Add(verify.Parent.Key);
            }
        }

        /// <summary>
        /// Adds explicit transitions next to each .Default transition that runs this handler, one
        /// per listed activator with the same prefix, so the handler can then be split per
        /// activator. New lines copy the target and handler, skip keys already present, and are
        /// appended after the loop.
        /// </summary>
        private static void VerifyStateMachineForDisjoin(MetaTextLine handler, HashSet<string> activators,
            MetaTextLine machine)
        {
            var states = machine.QueryNode("States");
            if (states == null) return;

            foreach (var state in states.Nodes)
            {
                var transitions = state.QueryNode("Transitions");
                if (transitions == null) continue;

                var addonRecord = new List<MetaTextLine>();

                foreach (var transition in transitions.Nodes)
                {
                    if (transition.Key.EndsWith(@".Default"))
                    {
                        var transitionHandler = transition.QueryNode("Handler");
                        if (transitionHandler != null)
                        {
                            if (transitionHandler.KeyValue == handler.Key)
                            {
                                var flags = FilterActivators(activators, transition.Key);
                                foreach (var flag in flags)
                                {
                                    if (transitions.QueryNode(flag) == null)
                                    {
                                        var link = new MetaTextLine(0, flag + " : " + transition.KeyValue);
                                        link.AddChildren("Handler", transitionHandler.KeyValue);
                                        addonRecord.Add(link);
                                    }
                                }
                            }
                        }
                    }
                }

                // Example: Msg.Default : S3 with handler H and activators {Msg.Ping} adds Msg.Ping
                // : S3 with handler H.
                transitions.AddRange(addonRecord);
            }
        }

        /// <summary>
        /// Drops the 8-character .Default suffix and keeps the activators that start with what
        /// remains. Example: Msg.Default keeps Msg.Ping and also MsgX.Ping.
        /// </summary>
        private static HashSet<string> FilterActivators(IEnumerable<string> activators, string p)
        {
            p = p.Substring(0, p.Length - 8);
            var result = new HashSet<string>();
            foreach (var a in activators)
            {
                if (a.StartsWith(p)) result.Add(a);
            }
            return result;
        }

        /// <summary>
        /// A handler without a Verify whose Send carries a Receive can be cut into a send-half and
        /// a receive-half.
        /// </summary>
        private static bool CanSplitSendReceiveHandler(MetaTextLine l)
        {
            if (l.QueryNode("Verify") != null) return false;
            var send = l.QueryNode("Send");
            if (send == null) return false;
            var receive = send.QueryNode("Receive");
            return receive != null;
        }

        /// <summary>
        /// Drops a handler's Verify sections whose reaction duplicates the Default section's. A
        /// section is removed only when every Default child has an IsEqual counterpart in it, its
        /// other children are all non-keyword checks, and no later section shares one of its
        /// activators. Any "-" section prevents this.
        /// </summary>
        private static bool MergeVerifySections(MetaTextLine h)
        {
            if (h.Nodes.Count != 1) return false;
            if (h.Nodes[0].Key != "Verify") return false;
            var defaultSection = h.Nodes[0].QueryNode("Default");
            if (defaultSection == null) return false;
            var remove = new List<MetaTextLine>();
            foreach (var node in h.Nodes[0].Nodes)
            {
                if (node.KeyValue == "-") return false;
                if (node.Key == "Default") continue;
                if (CompareReaction(node, defaultSection))
                {
                    remove.Add(node);
                }
            }
            var countOpts = 0;
            // Removal is tested one section at a time against the current list, so an earlier
            // removal can let a later candidate qualify as last.
            foreach (var section in remove)
            {
                if (IsLastSection(h.Nodes[0].Nodes, section))
                {
                    h.Nodes[0].RemoveNode(section);
                    countOpts++;
                }
            }
            return countOpts != 0;
        }

        /// <summary>
        /// True when no section after l shares an activator with it; l must be in the list.
        /// </summary>
        private static bool IsLastSection(IList<MetaTextLine> list, MetaTextLine l)
        {
            var last = list.Count;
            var ix = 0;
            while (list[ix] != l) ix++;
            ix++;
            var activators = FindActivatorsInSection(l);
            while (ix < last)
            {
                var otherActivators = FindActivatorsInSection(list[ix]);

                if (otherActivators.Intersect(activators).Any()) return false;

                ix++;
            }
            return true;
        }

        /// <summary>
        /// True when the section contains an IsEqual copy of every Default child and its remaining
        /// children are all non-keyword checks. Example: Default holding Send X, and a section
        /// holding Msg.Ping plus Send X, match; an extra Set in the section does not.
        /// </summary>
        private static bool CompareReaction(MetaTextLine section1, MetaTextLine dfltSection)
        {
            var srcSeg = new List<MetaTextLine>();
            foreach (var node in section1.Nodes)
            {
                srcSeg.Add(node);
            }

            foreach (var expected in dfltSection.Nodes)
            {
                var actual = section1.QueryNode(expected.Key);
                if (actual == null) return false;
                if (!MetaTextLine.IsEqual(actual, expected)) return false;
                srcSeg.Remove(actual);
            }

            foreach (var n in srcSeg)
            {
                if (H.IsKeyword(n.Key)) return false;
            }
            return true;
        }

        /// <summary>
        /// In start handlers that are just a Verify, rewrites reads of ?activator.X in each
        /// single-activator section's Send or Raise into Store variables. Existing Store entries
        /// map X to their variable; new reads get ?gvN names from FCounter and are added to the
        /// Store. Send and Set are then rewritten through TransformExpression. Example: with no
        /// Store and FCounter 3, a Send value ?activator.Size becomes ?gv3 and Size : ?gv3 is
        /// stored.
        /// </summary>
        private static void SimplifyActivatorUsage(MetaTextLine l)
        {
            if (l.KeyValue.Trim() != "1" && l.KeyValue.Trim() != "") return;
            if (l.Nodes.Count != 1) return;
            if (l.Nodes[0].Key != "Verify") return;
            foreach (var node in l.Nodes[0].Nodes)
            {
                if (node.Key == "Default" || node.KeyValue == "-") continue;
                var activators = new List<string>(FindActivatorsInSection(node));
                if (activators.Count != 1) continue;
                var send = node.QueryNode("Send") ?? node.QueryNode("Raise");
                if (send == null) continue;

                var toStore = new Dictionary<string, string>();
                var store = node.QueryNode("Store");
                var c = 0;
                if (store != null)
                {
                    foreach (var stored in store.Nodes)
                    {
                        toStore.Add(stored.Key, MakeVariableName(stored.KeyValue));
                    }
                    c = store.Nodes.Count;
                }
                // Depth starts at 0 on the Send, so new variables are made only down to
                // grandchildren; deeper reads reuse an existing mapping or stay.
                RemoveActivatorInCodeTree(send, toStore, 0);
                if (toStore.Count > c)
                {
                    if (store == null) store = node.AddNode("Store");
                    foreach (var pair in toStore)
                    {
                        if (store.QueryNode(pair.Key) == null)
                            store.AddChildren(pair.Key, pair.Value);
                    }
                }

                // Store names also cover dotted reads such as ?activator.Hdr.Len, which
                // TransformExpression rewrites as the variable plus .Len.
                if (store != null)
                {
                    UpdateCodeTree(send, store);
                    var set = node.QueryNode("Set");
                    if (set != null) UpdateCodeTree(set, store);
                }
            }
        }

        /// <summary>
        /// The same activator-to-Store rewrite as SimplifyActivatorUsage, done on a start handler's
        /// own Send or Raise. Afterwards, any Send value equal to a Set entry's value is replaced
        /// by that entry's name in angle brackets, through UpdateCodeTreeSet.
        /// </summary>
        private static void SimplifyActivatorUsageInSendRaise(MetaTextLine l)
        {
            if (l.KeyValue.Trim() != "1" && l.KeyValue.Trim() != "") return;
            var store = l.QueryNode("Store");
            var set = l.QueryNode("Set");
            var send = l.QueryNode("Send") ?? l.QueryNode("Raise");
            if (send == null) return;
            var toStore = new Dictionary<string, string>();
            var c = 0;
            if (store != null)
            {
                foreach (var stored in store.Nodes)
                {
                    toStore.Add(stored.Key, stored.KeyValue);
                }
                c = store.Nodes.Count;
            }

            RemoveActivatorInCodeTree(send, toStore, 0);
            if (toStore.Count > c)
            {
                if (store == null)
                {
                    store = l.AddNode("Store");
                }
                foreach (var pair in toStore)
                {
                    if (store.QueryNode(pair.Key) == null)
                    {
                        store.AddChildren(pair.Key, MakeVariableName(pair.Value));
                    }
                }
            }

            if (store != null)
            {
                if (send != null) UpdateCodeTree(send, store);
                if (set != null) UpdateCodeTree(set, store);
            }

            // Example: Set entry Len : <len:?buf> and a Send value <len:?buf> turn the Send value
            // into <Len>.
            if (set != null && send != null)
            {
                UpdateCodeTreeSet(send, set);
            }
        }

        /// <summary>
        /// Uses the first Set entry with an equal value. Only lambdas and ?-expressions are
        /// replaced; an equal plain value is reported with a warning and left alone.
        /// </summary>
        private static void UpdateCodeTreeSet(MetaTextLine l, MetaTextLine set)
        {
            var value = l.KeyValue.Trim();
            foreach (var ch in set.Nodes)
            {
                if (value == ch.KeyValue)
                {
                    if (IsLambdaOrExpression(value))
                        l.KeyValue = "<" + ch.Key + ">";
                    else
                        Console.WriteLine(@"[Warning] Not replaced: " + ch.KeyValue);
                    break;
                }
            }

            foreach (var node in l.Nodes)
            {
                UpdateCodeTreeSet(node, set);
            }
        }

        /// <summary>
        /// Values starting with ?, or enclosed in &lt; and &gt;, count as expressions.
        /// </summary>
        private static bool IsLambdaOrExpression(string expression)
        {
            return expression.StartsWith(@"?") ||
                   (expression.StartsWith(@"<") && expression.EndsWith(@">"));
        }

        /// <summary>
        /// Rewrites each value in the subtree that TransformExpression changes.
        /// </summary>
        private static void UpdateCodeTree(MetaTextLine l, MetaTextLine store)
        {
            var value = l.KeyValue.Trim();
            string newval;
            if (TransformExpression(value, store, out newval))
            {
                l.KeyValue = newval;
            }
            foreach (var node in l.Nodes)
            {
                UpdateCodeTree(node, store);
            }
        }

        /// <summary>
        /// Returns true with a new value when the expression reads a stored activator field. An
        /// exact ?activator.X becomes X's variable; ?activator.X.rest becomes the variable plus
        /// .rest; the arguments of a lambda are rewritten recursively. Example: with Hdr :
        /// &lt;hdr&gt; in Store, ?activator.Hdr.Len becomes &lt;hdr&gt;.Len.
        /// </summary>
        private static bool TransformExpression(string expr, MetaTextLine store, out string newval)
        {
            if (string.IsNullOrEmpty(expr))
            {
                newval = "";
                return false;
            }
            foreach (var stored in store.Nodes)
            {
                if (expr.Trim() == @"?activator." + stored.Key)
                {
                    newval = stored.KeyValue;
                    return true;
                }
                // The 11 is the length of ?activator., so the substring keeps the dotted tail
                // after the field name.
                if (expr.Trim().StartsWith(@"?activator." + stored.Key + "."))
                {
                    newval = stored.KeyValue + expr.Trim().Substring(stored.Key.Length + 11);
                    return true;
                }
            }

            // A rebuilt lambda counts as changed whenever its text differs, which includes spacing
            // that ParseInstructions trimmed from arguments.
            if (expr.StartsWith(@"<") && expr.EndsWith(@">"))
            {
                var k = expr.IndexOf(':');
                if (k > 0)
                {
                    var key = expr.Substring(1, k - 1);
                    var instr = ParseInstructions(expr.Substring(k + 1, expr.Length - k - 2));
                    var lambda = "<" + key + ":";
                    foreach (var f in instr)
                    {
                        string transformed;
                        if (!TransformExpression(f, store, out transformed)) transformed = f;
                        lambda += transformed;
                        lambda += ",";
                    }
                    if (lambda.EndsWith(",")) lambda = lambda.Substring(0, lambda.Length - 1);
                    lambda += ">";
                    newval = lambda;
                    return newval != expr;
                }
            }

            newval = expr;
            return false;
        }

        /// <summary>
        /// Replaces whole values of the form ?activator.X with Store variables, creating ?gvN names
        /// from FCounter for new fields above depth 3. Lambda values containing ?activator. are
        /// rebuilt through CompressLambda. Here X is the whole tail, dots included, so
        /// ?activator.Hdr.Len is keyed as Hdr.Len.
        /// </summary>
        private static void RemoveActivatorInCodeTree(MetaTextLine l, IDictionary<string, string> tostore, int depth)
        {
            var value = l.KeyValue.Trim();
            if (value.StartsWith(@"?activator."))
            {
                var val = value.Substring(11);
                if (!string.IsNullOrEmpty(val))
                {
                    string store;
                    // Below depth 3, reads are rewritten only when their field already has a
                    // variable.
                    if (!tostore.ContainsKey(val) && depth < 3)
                    {
                        store = "?gv" + FCounter;
                        FCounter++;
                        tostore.Add(val, store);
                    }
                    if (tostore.ContainsKey(val))
                    {
                        store = tostore[val];
                        l.KeyValue = store;
                    }
                }
            }
            else if (value.Contains(@"?activator.") && value.StartsWith(@"<") && value.EndsWith(@">"))
            {
                var k = value.IndexOf(':');
                if (k > 0)
                {
                    l.KeyValue = CompressLambda(tostore, depth, value, k);
                }
            }

            foreach (var node in l.Nodes)
            {
                RemoveActivatorInCodeTree(node, tostore, depth + 1);
            }
        }

        /// <summary>
        /// Rebuilds a lambda and swaps each ?activator.X argument for a Store variable, creating
        /// ?gvN names regardless of depth. Arguments with a dot after the prefix are kept as
        /// written, and nested lambdas are handled recursively. Example: with FCounter 0,
        /// &lt;f:?activator.Id,1&gt; becomes &lt;f:?gv0,1&gt;.
        /// </summary>
        private static string CompressLambda(IDictionary<string, string> tostore, int depth, string expression, int k)
        {
            var key = expression.Substring(1, k - 1);
            var instr = ParseInstructions(expression.Substring(k + 1, expression.Length - k - 2));
            var lambda = "<" + key + ":";
            foreach (var f in instr)
            {
                if (f.StartsWith(@"?activator."))
                {
                    var val = f.Substring(11);
                    // Only simple fields qualify here, unlike whole values in
                    // RemoveActivatorInCodeTree.
                    if (!string.IsNullOrEmpty(val) && !val.Contains("."))
                    {
                        string store;
                        if (!tostore.ContainsKey(val))
                        {
                            store = "?gv" + FCounter;
                            FCounter++;
                            tostore.Add(val, store);
                        }
                        if (tostore.ContainsKey(val))
                        {
                            store = tostore[val];
                            lambda += store;
                        }
                        else lambda += f;
                    }
                    else lambda += f;
                }
                else
                {
                    if (f.Contains(@"?activator.") && f.StartsWith(@"<") && f.EndsWith(@">"))
                    {
                        var m = f.IndexOf(':');
                        if (m > 0)
                        {
                            lambda += CompressLambda(tostore, depth, f, m);
                        } else lambda += f;
                    }
                    else lambda += f;
                }
                lambda += ",";
            }
            if (lambda.EndsWith(",")) lambda = lambda.Substring(0, lambda.Length - 1);
            lambda += ">";
            return lambda;
        }

        /// <summary>
        /// Gives every transition that runs this handler a version reduced to its own activator
        /// through RegenerateHandlerWithDefault. FNewHandlers lets transitions with the same
        /// activator key share one generated handler.
        /// </summary>
        private static void SimplifyVerifyHandlerWithDefault(MetaTextLine handler, MetaTextLine handlers,
            MetaTextLine machine)
        {
            FNewHandlers.Clear();

            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var old = transition.QueryNode("Handler");
                            if (old != null)
                            {
                                if (old.KeyValue == handler.Key)
                                {
                                    old.KeyValue = RegenerateHandlerWithDefault(handlers, handler, transition.Key);
                                    FixParents(handlers);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In a handler that is just a Verify with one non-"-" section of exactly two children,
        /// drops the childless child that is not Send, Raise, Set or Continue. This leaves a
        /// section whose remaining line no longer checks an activator.
        /// </summary>
        private static void TrySimplifyVerify(MetaTextLine h)
        {
            if (h.Nodes.Count != 1) return;
            if (h.Nodes[0].Key != "Verify") return;
            if (h.Nodes[0].Nodes.Count != 1) return;

            var section = h.Nodes[0].Nodes[0];
            if (section.KeyValue == @"-") return;
            if (section.Nodes.Count != 2) return;

            MetaTextLine toDelete = null;

            for (var i = 0; i < section.Nodes.Count; i++)
            {
                if (section.Nodes[i].Key != @"Send" && section.Nodes[i].Key != @"Raise" &&
                    section.Nodes[i].Key != @"Set" && section.Nodes[i].Key != @"Continue")
                {
                    if (section.Nodes[i].Nodes.Count == 0) toDelete = section.Nodes[i];
                }
            }
            if (toDelete != null) section.RemoveNode(toDelete);
        }

        private static void SimplifyVerifyHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();
            var toUpdate = new List<MetaTextLine>();

            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var old = transition.QueryNode("Handler");
                            if (old != null)
                            {
                                if (old.KeyValue == handler.Key)
                                {
                                    old.KeyValue = GetVerifySection(handlers, handler);
                                    FixParents(handlers);
                                    toUpdate.Add(transition);
                                }
                            }
                        }
                    }
                }

                // All transitions share the same two generated handlers because both are cached in
                // FNewHandlers, under the handler key and under the key with V.
                foreach (var transition in toUpdate)
                {
                    var p = transition.KeyValue;
                    var storeState = @"@es" + FGeneratedHandlersCount;
                    FGeneratedHandlersCount++;
                    transition.KeyValue = storeState;

                    // Создаем stop state, обработчик перехода и таблицу переходов для проверки генерации
                    var store = states.AddNode(storeState);

                    store.AddChildren("IsEndState", "False");

                    var transitions = store.AddChildren("Transitions", "1");
                    transitions.AddChildren("Kernel.Shift", p);

                    var verifyHandler = GetVerifyReceiveSection(handlers, handler);
                    var activators = GetVerifyReceiveActivatorsSection(handler);

                    foreach (var activator in activators)
                    {
                        transitions.AddChildren(activator, p).AddChildren("Handler", verifyHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the activators of the Receive under the first section's Send, skipping "-"
        /// sections, plus the name Default when a Default section exists.
        /// </summary>
        private static IEnumerable<string> GetVerifyReceiveActivatorsSection(MetaTextLine handler)
        {
            var activators = new HashSet<string>();
            var receive = handler.Nodes[0].Nodes[0].QueryNode("Send").QueryNode("Receive");

            foreach (var section in receive.Nodes)
            {
                if (section.KeyValue != "-") activators.UnionWith(FindActivatorsInSection(section));
            }

            if (receive.QueryNode("Default") != null) activators.Add("Default");

            return activators;
        }

        /// <summary>
        /// Makes, once per original handler, a HlrN : 2 handler whose only child is the first
        /// section's Receive, renamed Verify.
        /// </summary>
        private static string GetVerifyReceiveSection(MetaTextLine handlers, MetaTextLine handler)
        {
            if (FNewHandlers.ContainsKey(handler.Key + "V"))
            {
                return FNewHandlers[handler.Key + "V"];
            }

            var newH = handler.Clone();
            newH.Value = "Hlr" + FGeneratedHandlersCount + " : 2";
            handlers.AddChildren(newH);
            FGeneratedHandlersCount++;
            var receive = newH.Nodes[0].Nodes[0].QueryNode("Send").QueryNode("Receive");
            newH.Clear();
            newH.AddChildren(receive);
            receive.Key = "Verify";

            FNewHandlers.Add(handler.Key + "V", newH.Key);
            return newH.Key;
        }

        /// <summary>
        /// Makes, once per original handler, a clone without the Receive under the first section's
        /// Send. Its value is 1 when the original's was 1 and 2 otherwise, and it is added under
        /// handlers.
        /// </summary>
        private static string GetVerifySection(MetaTextLine handlers, MetaTextLine handler)
        {
            if (FNewHandlers.ContainsKey(handler.Key))
            {
                return FNewHandlers[handler.Key];
            }

            var newH = handler.Clone();
            if (handler.KeyValue != "1")
                newH.Value = "Hlr" + FGeneratedHandlersCount + " : 2";
            else
                newH.Value = "Hlr" + FGeneratedHandlersCount + " : 1";
            handlers.AddChildren(newH);
            FGeneratedHandlersCount++;
            newH.Nodes[0].Nodes[0].QueryNode("Send").RemoveNode("Receive");
            FNewHandlers.Add(handler.Key, newH.Key);
            return newH.Key;
        }

        /// <summary>
        /// Accepts a handler that is a single Verify with one section, whose Send has a Receive,
        /// with no Ignore block in the Verify and no Continue in the section.
        /// </summary>
        private static bool CanSimplifyVerifyHandler(MetaTextLine l)
        {
            if (l.Nodes.Count != 1) return false;
            if (l.Nodes[0].Key != "Verify") return false;
            if (l.Nodes[0].Nodes.Count != 1) return false;
            if (l.Nodes[0].QueryNode("Ignore") != null) return false;
            if (l.Nodes[0].Nodes[0].QueryNode("Send") == null) return false;
            if (l.Nodes[0].Nodes[0].QueryNode("Send").QueryNode("Receive") == null) return false;
            foreach (var section in l.Nodes[0].Nodes)
            {
                if (section.QueryNode("Continue") != null) return false;
            }

            return true;
        }

        /// <summary>
        /// Points every transition whose Handler names toRemove at newHandler instead.
        /// </summary>
        private static void ChangeHandlerTo(MetaTextLine machine, string newHandler, string toRemove)
        {
            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var old = transition.QueryNode("Handler");
                            if (old != null)
                            {
                                if (old.KeyValue == toRemove)
                                {
                                    old.KeyValue = newHandler;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handlers are duplicates when their values and child counts match and every child has an
        /// IsEqual counterpart with the same key.
        /// </summary>
        private static bool CompareHandlers(MetaTextLine h1, MetaTextLine h2)
        {
            if (h1.Nodes.Count != h2.Nodes.Count || h1.KeyValue != h2.KeyValue) return false;
            foreach (var node in h1.Nodes)
            {
                var a = h2.QueryNode(node.Key);
                if (a == null || !MetaTextLine.IsEqual(node, a)) return false;
            }
            return true;
        }

        /// <summary>
        /// Same split as SimplifyVerifyHandler, for handlers that consist of one Send or Raise with
        /// a Receive. The copy without Receive comes from GetSendSection, and the Receive handler
        /// from GetReceiveSection.
        /// </summary>
        private static void SimplifyHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();
            var toUpdate = new List<MetaTextLine>();

            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var old = transition.QueryNode("Handler");
                            if (old != null)
                            {
                                if (old.KeyValue == handler.Key)
                                {
                                    old.KeyValue = GetSendSection(handlers, handler);
                                    FixParents(handlers);
                                    toUpdate.Add(transition);
                                }
                            }
                        }
                    }
                }

                foreach (var transition in toUpdate)
                {
                    var p = transition.KeyValue;
                    var storeState = @"@es" + FGeneratedHandlersCount;
                    FGeneratedHandlersCount++;
                    transition.KeyValue = storeState;

                    // Создаем stop state, обработчик перехода и таблицу переходов для проверки генерации
                    var store = states.AddNode(storeState);

                    store.AddChildren("IsEndState", "False");

                    var transitions = store.AddChildren("Transitions", "1");
                    transitions.AddChildren("Kernel.Shift", p);

                    var verifyHandler = GetReceiveSection(handlers, handler);
                    var activators = GetReceiveActivatorsSection(handler);

                    foreach (var activator in activators)
                    {
                        transitions.AddChildren(activator, p).AddChildren("Handler", verifyHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the activators of every section in the handler's top Receive, "-" sections
        /// included, plus Default when a Default section exists.
        /// </summary>
        private static IEnumerable<string> GetReceiveActivatorsSection(MetaTextLine handler)
        {
            var activators = new HashSet<string>();
            var receive = handler.Nodes[0].QueryNode("Receive");

            foreach (var section in receive.Nodes)
            {
                activators.UnionWith(FindActivatorsInSection(section));
            }

            if (receive.QueryNode("Default") != null) activators.Add("Default");

            return activators;
        }

        /// <summary>
        /// Makes, once per original handler, a clone with the Receive removed from its Send or
        /// Raise, keeping value 1 for start handlers and 2 for the others.
        /// </summary>
        private static string GetSendSection(MetaTextLine handlers, MetaTextLine handler)
        {
            if (FNewHandlers.ContainsKey(handler.Key))
            {
                return FNewHandlers[handler.Key];
            }

            var newH = handler.Clone();
            if (handler.KeyValue != "1")
                newH.Value = "Hlr" + FGeneratedHandlersCount + " : 2";
            else
                newH.Value = "Hlr" + FGeneratedHandlersCount + " : 1";
            handlers.AddChildren(newH);
            FGeneratedHandlersCount++;
            newH.Nodes[0].RemoveNode("Receive");
            FNewHandlers.Add(handler.Key, newH.Key);
            return newH.Key;
        }

        /// <summary>
        /// Makes, once per original handler, a HlrN : 2 handler whose only child is the Receive,
        /// renamed Verify.
        /// </summary>
        private static string GetReceiveSection(MetaTextLine handlers, MetaTextLine handler)
        {
            if (FNewHandlers.ContainsKey(handler.Key + "V"))
            {
                return FNewHandlers[handler.Key + "V"];
            }

            var newH = handler.Clone();
            newH.Value = "Hlr" + FGeneratedHandlersCount + " : 2";
            handlers.AddChildren(newH);
            FGeneratedHandlersCount++;
            var receive = newH.Nodes[0].QueryNode("Receive");
            newH.Clear();
            newH.AddChildren(receive);
            receive.Key = "Verify";

            FNewHandlers.Add(handler.Key + "V", newH.Key);
            return newH.Key;
        }

        /// <summary>
        /// Accepts a handler with one child, a Send or Raise that carries a Receive with no Ignore
        /// block and no Continue in any section.
        /// </summary>
        private static bool CanSimplifyHandler(MetaTextLine l)
        {
            if (l.Nodes.Count != 1) return false;
            if (l.Nodes[0].Key != @"Send" && l.Nodes[0].Key != @"Raise") return false;
            var receive = l.Nodes[0].QueryNode("Receive");
            if (receive == null) return false;
            if (receive.QueryNode(@"Ignore") != null) return false;
            foreach (var section in receive.Nodes)
            {
                if (section.QueryNode("Continue") != null) return false;
            }
            return true;
        }

        private static bool SplitSendReceiveHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();

            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var old = transition.QueryNode("Handler");
                            if (old != null)
                            {
                                if (old.KeyValue == handler.Key)
                                {
                                    old.KeyValue = GetFirstHandler(handlers, handler);
                                    var p = transition.KeyValue;

                                    // Example: Msg.Start : S1 with handler H becomes Msg.Start :
                                    // @es9 with Hlr3, and @es9 holds Msg.Done : S1 with Hlr4.
                                    var storeState = @"@es" + FGeneratedHandlersCount;
                                    FGeneratedHandlersCount++;

                                    transition.KeyValue = storeState;

                                    // Создаем stop state, обработчик перехода и таблицу переходов для проверки генерации
                                    var store = states.AddNode(storeState);
                                    var transitions2 = store.AddChildren("Transitions", "1");
                                    store.AddChildren("IsEndState", "False");

                                    IEnumerable<string> activators;
                                    var handlerVerify = GetSecondHandler(handlers, handler, out activators);

                                    foreach (var activator in activators)
                                    {
                                        transitions2.AddChildren(activator, p).AddChildren("Handler", handlerVerify);
                                    }

                                    FixParents(handlers);
                                    FixParents(states);
                                    FCounter++;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Adds a HlrN handler, with value 1 if the original's value is 1 and 2 otherwise, holding
        /// clones of the original's children without their Receive.
        /// </summary>
        private static string GetFirstHandler(MetaTextLine handlers, MetaTextLine handler)
        {
            var newH = handler.KeyValue != "1" ? handlers.AddChildren("Hlr" + FGeneratedHandlersCount, "2") :
             handlers.AddChildren("Hlr" + FGeneratedHandlersCount, "1");

            FGeneratedHandlersCount++;
            newH.AddRange(ExtractFirstSection(handler));
            return newH.Key;
        }

        /// <summary>
        /// Adds a HlrN : 2 handler holding the Receive, renamed Verify, and reports its activators,
        /// with Default standing for a Default section.
        /// </summary>
        private static string GetSecondHandler(MetaTextLine handlers, MetaTextLine handler, out IEnumerable<string> activators)
        {
            var newH = handlers.AddChildren("Hlr" + FGeneratedHandlersCount, "2");
            FGeneratedHandlersCount++;
            var found = new HashSet<string>();
            var verify = ExtractReceiveSection(handler);
            newH.AddChildren(verify);
            foreach (var node in verify.Nodes)
            {
                if (node.Key == "Default") found.Add("Default");
                else found.UnionWith(FindActivatorsInSection(node));
            }
            activators = found;
            return newH.Key;
        }

        /// <summary>
        /// Clones every child of the handler and removes Receive from each clone, so the original
        /// stays untouched.
        /// </summary>
        private static List<MetaTextLine> ExtractFirstSection(MetaTextLine handler)
        {
            var result = new List<MetaTextLine>();
            foreach (var node in handler.Nodes)
            {
                var clone = node.Clone();
                clone.RemoveNode("Receive");
                result.Add(clone);
            }
            return result;
        }

        /// <summary>
        /// Clones the Receive under the handler's Send and renames it Verify. Callers ensure the
        /// Send and the Receive exist.
        /// </summary>
        private static MetaTextLine ExtractReceiveSection(MetaTextLine handler)
        {
            var send = handler.QueryNode("Send");
            var data = send.QueryNode("Receive").Clone();
            data.Key = "Verify";
            return data;
        }

        /// <summary>
        /// Splits a handler that has a Default section. Transitions whose activator is in the set
        /// get a handler reduced to that activator. Other transitions get a copy without the
        /// sections made only of set activators, so they keep the Default and any remaining
        /// sections. Both kinds are cached per transition key in FNewHandlers.
        /// </summary>
        private static void SplitHandler(KeyValuePair<MetaTextLine, HashSet<string>> handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();

            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var old = transition.QueryNode("Handler");
                            if (old != null)
                            {
                                if (old.KeyValue == handler.Key.Key)
                                {
                                    // The set comes from CanDisjoinHandlerWithDefaultSection:
                                    // childless, non-.Default activators of single-activator
                                    // sections.
                                    if (handler.Value.Contains(transition.Key))
                                    {
                                        old.KeyValue = RegenerateHandler(handlers, handler.Key, transition.Key);
                                        FixParents(handlers);
                                    }
                                    else
                                    {
                                        old.KeyValue = RegenerateHandler(handlers, handler.Key, handler.Value, transition.Key);
                                        FixParents(handlers);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives every transition running the handler a version reduced to that transition's
        /// activator. Transitions with the same key reuse one generated handler.
        /// </summary>
        private static void SplitHandler(MetaTextLine handler, MetaTextLine handlers, MetaTextLine machine)
        {
            FNewHandlers.Clear();

            var states = machine.QueryNode("States");
            if (states != null)
            {
                foreach (var state in states.Nodes)
                {
                    var transitions = state.QueryNode("Transitions");
                    if (transitions != null)
                    {
                        foreach (var transition in transitions.Nodes)
                        {
                            var old = transition.QueryNode("Handler");
                            if (old != null)
                            {
                                if (old.KeyValue == handler.Key)
                                {
                                    old.KeyValue = RegenerateHandler(handlers, handler, transition.Key);
                                    FixParents(handlers);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached handler for this activator, or builds one with ShrinkHandler and then
        /// removes a Verify left with one trivial section.
        /// </summary>
        private static string RegenerateHandler(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            if (FNewHandlers.ContainsKey(activator))
            {
                return FNewHandlers[activator];
            }
            var newH = ShrinkHandler(handlers, handler, activator);
            // Дефолт не требуется
            SimplifyVerify(newH, activator);
            return newH.Key;
        }

        /// <summary>
        /// Same as RegenerateHandler, but the new handler keeps every section not made only of
        /// removed activators.
        /// </summary>
        private static string RegenerateHandler(MetaTextLine handlers, MetaTextLine handler, HashSet<string> toRemove, string activator)
        {
            if (FNewHandlers.ContainsKey(activator))
            {
                return FNewHandlers[activator];
            }
            var newH = ShrinkHandler(handlers, handler, toRemove, activator);
            // Дефолт не требуется
            SimplifyVerify(newH, activator);
            return newH.Key;
        }

        /// <summary>
        /// Same as RegenerateHandler, but falls back to the Default section when no section
        /// mentions the activator.
        /// </summary>
        private static string RegenerateHandlerWithDefault(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            if (FNewHandlers.ContainsKey(activator))
            {
                return FNewHandlers[activator];
            }
            var newH = ShrinkHandlerWithDefault(handlers, handler, activator);
            // Дефолт не требуется
            SimplifyVerify(newH, activator);
            return newH.Key;
        }


        /// <summary>
        /// Removes the Verify when it has one section. A Default section's children are lifted into
        /// the handler. A * section with exactly two children is replaced by whichever child is not
        /// the activator's check line. Example: * with Msg.Ping and a Send leaves just the Send.
        /// </summary>
        private static MetaTextLine SimplifyVerify(MetaTextLine handler, string activator)
        {
            var verify = handler.QueryNode("Verify");
            if (verify != null)
            {
                if (verify.Nodes.Count == 1)
                {
                    if (verify.Nodes[0].Key == @"Default")
                    {
                        handler.AddRange(verify.Nodes[0].Nodes);
                        handler.RemoveNode(verify);
                    }
                    else
                    {
                        // Sections with a condition value, or with more than one check or
                        // reaction, keep their Verify.
                        if (verify.Nodes[0].KeyValue != "*") return handler;
                        if (verify.Nodes[0].Nodes.Count != 2) return handler;
                        var data = FindReaction(verify.Nodes[0], activator);
                        handler.RemoveNode(verify);
                        handler.AddChildren(data);
                    }
                }
            }
            return handler;
        }

        /// <summary>
        /// Returns the first child whose key is not the activator; in a two-child section this is
        /// the reaction.
        /// </summary>
        private static MetaTextLine FindReaction(MetaTextLine l, string activator)
        {
            foreach (var node in l.Nodes)
            {
                if (node.Key != activator) return node;
            }
            return null;
        }

        /// <summary>
        /// Creates a HlrN handler whose Verify keeps clones of only the sections that check the
        /// activator. Other activators' checks are removed from those clones. Example: a section
        /// checking A and B with a Send becomes one checking A with the Send, for activator A.
        /// </summary>
        private static MetaTextLine ShrinkHandler(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            var newH = handler.KeyValue != "1" ? handlers.AddChildren("Hlr" + FGeneratedHandlersCount, "2") :
                handlers.AddChildren("Hlr" + FGeneratedHandlersCount, "1");
            FGeneratedHandlersCount++;
            var newVerify = newH.AddNode("Verify");
            var verify = handler.QueryNode("Verify");
            if (verify != null)
            {
                foreach (var section in verify.Nodes)
                {
                    if (FindActivatorsInSection(section).Contains(activator))
                    {
                        var cloned = section.Clone();
                        var toRemove = new List<MetaTextLine>();
                        foreach (var node in cloned.Nodes)
                            if (!H.IsKeyword(node.Key) && node.Key != activator) toRemove.Add(node);
                        cloned.RemoveNodes(toRemove);
                        newVerify.AddChildren(cloned);
                    }
                }
            }
            FNewHandlers.Add(activator, newH.Key);
            return newH;
        }

        /// <summary>
        /// Creates a HlrN handler whose Verify keeps clones of all sections except those whose
        /// activators all lie in remove. Sections with no activator, such as Default, are kept.
        /// </summary>
        private static MetaTextLine ShrinkHandler(MetaTextLine handlers, MetaTextLine handler, HashSet<string> remove,
            string activator)
        {
            var newH = handler.KeyValue != "1" ? handlers.AddChildren("Hlr" + FGeneratedHandlersCount, "2") :
                handlers.AddChildren("Hlr" + FGeneratedHandlersCount, "1");
            FGeneratedHandlersCount++;
            var newVerify = newH.AddNode("Verify");
            var verify = handler.QueryNode("Verify");
            if (verify != null)
            {
                foreach (var section in verify.Nodes)
                {
                    var sectionActivators = FindActivatorsInSection(section);
                    if (!IsIncluded(sectionActivators, remove))
                    {
                        newVerify.AddChildren(section.Clone());
                    }
                }
            }
            FNewHandlers.Add(activator, newH.Key);
            return newH;
        }

        /// <summary>
        /// True only when the section has at least one activator and every one of them is in
        /// remove. Example: {A} in {A,B} gives true, {A,C} gives false, and an empty list gives
        /// false.
        /// </summary>
        private static bool IsIncluded(IEnumerable<string> sectionActivators, HashSet<string> remove)
        {
            var hasAny = false;
            foreach (var f in sectionActivators)
            {
                if (!remove.Contains(f)) return false;
                hasAny = true;
            }
            return hasAny;
        }

        /// <summary>
        /// Like ShrinkHandler, but ignores the Default section when searching. When no section
        /// mentions the activator, it moves the original's Default under the new Verify so the
        /// transition still has a reaction.
        /// </summary>
        private static MetaTextLine ShrinkHandlerWithDefault(MetaTextLine handlers, MetaTextLine handler, string activator)
        {
            var newH = handler.KeyValue != "1" ? handlers.AddChildren("Hlr" + FGeneratedHandlersCount, "2") :
                handlers.AddChildren("Hlr" + FGeneratedHandlersCount, "1");
            FGeneratedHandlersCount++;
            var newVerify = newH.AddNode("Verify");
            var verify = handler.QueryNode("Verify");
            if (verify != null)
            {
                foreach (var section in verify.Nodes)
                {
                    if (section.Key == "Default") continue;
                    if (FindActivatorsInSection(section).Contains(activator))
                    {
                        var cloned = section.Clone();
                        var toRemove = new List<MetaTextLine>();
                        foreach (var node in cloned.Nodes)
                            if (!H.IsKeyword(node.Key) && node.Key != activator) toRemove.Add(node);
                        cloned.RemoveNodes(toRemove);
                        newVerify.AddChildren(cloned);
                    }
                }
                // The Default node is added as it is, not cloned.
                if (newVerify.Nodes.Count == 0)
                {
                    newVerify.AddChildren(verify.QueryNode("Default"));
                }
            }
            FNewHandlers.Add(activator, newH.Key);
            return newH;
        }

        /// <summary>
        /// Accepts a Verify with a Default section, no "-" section, and at most one activator per
        /// section, all of which share the same key. At least one section must check nothing, or
        /// check the activator without fields. Example: Default, Msg.Ping : 1 with fields, and bare
        /// Msg.Ping qualify; adding Msg.Stop does not.
        /// </summary>
        private static bool CanDisjoinDefaultSection(MetaTextLine l)
        {
            var section = l.QueryNode("Verify");
            if (section == null) return false;
            if (section.QueryNode("Default") == null) return false;
            if (section.Nodes.Count == 0) return false;
            var archetipe = string.Empty;
            var defaultBit = false;
            foreach (var node in section.Nodes)
            {
                if (node.KeyValue == "-") return false;
                if (node.Key == "Default") continue;
                var activators = FindActivators(node);
                if (activators == null) return false;
                if (activators.Count > 1) return false;
                if (activators.Count == 0) defaultBit = true;
                else
                {
                    if (activators[0].Nodes.Count == 0) defaultBit = true;
                    if (string.IsNullOrEmpty(archetipe)) archetipe = activators[0].Key;
                    else if (archetipe != activators[0].Key) return false;
                }
            }
            return defaultBit;
        }

        /// <summary>
        /// Returns the check lines themselves, the children for which H.IsKeyword is false;
        /// FindActivatorsInSection returns only their keys.
        /// </summary>
        private static IList<MetaTextLine> FindActivators(MetaTextLine section)
        {
            var result = new List<MetaTextLine>();
            foreach (var node in section.Nodes)
            {
                if (!H.IsKeyword(node.Key)) result.Add(node);
            }
            return result;
        }

        /// <summary>
        /// Activators are the keys of the section's children for which H.IsKeyword is false;
        /// duplicates are kept.
        /// </summary>
        private static IEnumerable<string> FindActivatorsInSection(MetaTextLine section)
        {
            var result = new List<string>();
            foreach (var node in section.Nodes)
            {
                if (!H.IsKeyword(node.Key)) result.Add(node.Key);
            }
            return result;
        }

        /// <summary>
        /// True for a Verify with no Default and no "-" section whose sections together check at
        /// least two distinct activators, none ending in .Default.
        /// </summary>
        private static bool CanDisjoinHandler(MetaTextLine l)
        {
            var verify = l.QueryNode("Verify");

            if (verify == null) return false;
            if (verify.QueryNode("Default") != null) return false;

            var activators = new HashSet<string>();

            foreach (var section in verify.Nodes)
            {
                if (section.KeyValue == "-") return false;
                activators.UnionWith(FindActivatorsInSection(section));
            }

            if (activators.Count <= 1) return false;

            foreach (var activator in activators)
                if (activator.EndsWith(".Default")) return false;

            return true;
        }

        /// <summary>
        /// Returns the activators that can get their own handler when a Verify with a Default is
        /// split, or an empty set when the split is not possible. Every non-Default section must
        /// check exactly one activator. At least two distinct names, counting Default, and two
        /// checks are needed. Example: bare Msg.Ping, Msg.Pong with fields, and Default give
        /// {Msg.Ping}.
        /// </summary>
        private static HashSet<string> CanDisjoinHandlerWithDefaultSection(MetaTextLine l)
        {
            var verify = l.QueryNode("Verify");

            if (verify == null) return new HashSet<string>();
            if (verify.Nodes.Count == 1) return new HashSet<string>();

            var activators = new HashSet<string>();
            var toUpdate = new HashSet<string>();

            var totalCount = 0;

            foreach (var section in verify.Nodes)
            {
                if (section.KeyValue == "-") return new HashSet<string>();

                if (section.Key == "Default")
                {
                    activators.Add("Default");
                    continue;
                }

                var updates = new HashSet<string>();

                var activatorCount = 0;
                foreach (var node in section.Nodes)
                {
                    if (!H.IsKeyword(node.Key))
                    {
                        if (node.Nodes.Count == 0 && !node.Key.EndsWith(@".Default")) updates.Add(node.Key);
                        activators.Add(node.Key);
                        totalCount++;
                        activatorCount++;
                    }
                }
                if (activatorCount == 1) toUpdate.UnionWith(updates);
                if (activatorCount != 1) return new HashSet<string>();
            }

            if (activators.Count <= 1) return new HashSet<string>();
            if (totalCount <= 1) return new HashSet<string>();
            return toUpdate;
        }

        /// <summary>
        /// Replays every recorded ?event.Field use. A Store entry for the field is ensured in the
        /// recorded section, named ?ev plus the field when new, and the text ?event.Field in the
        /// recorded line is replaced by that entry's value. Example: ?event.Size gives a Store
        /// entry Size : ?evSize and the line reads ?evSize.
        /// </summary>
        private static void RemoveEventVariable(MetaTextLine handlers)
        {
            foreach (var injection in FInjections)
            {
                var store = injection.Section.QueryNode("Store");

                if (store == null) store = injection.Section.AddNode("Store");

                var target = store.QueryNode(injection.Field);

                if (target == null)
                {
                    target = store.AddChildren(injection.Field, "?ev" + injection.Field);
                }

                var variable = target.KeyValue;

                injection.Line.Value = injection.Line.Value.Replace("?event." + injection.Field, variable);
                FixParents(handlers);
            }
        }

        /// <summary>
        /// Records an InjectionType for each ?event.Field occurrence in the node's value, then
        /// recurses. The field is cut after the 7-character ?event. prefix. When no enclosing
        /// section is found, a message is printed and the rest of that value is skipped.
        /// </summary>
        private static void OptimizeEventUsage(MetaTextLine l)
        {
            var data = l.KeyValue;

            var ix = data.IndexOf(@"?event.", StringComparison.Ordinal);

            while (ix >= 0)
            {
                var end = ix + 7;

                // The field ends at a dot, space, >, comma, ) or [. Example:
                // <add:?event.Size.Lo,1> yields Size.
                while (end < data.Length &&
                       data[end] != '.' &&
                       data[end] != ' ' &&
                       data[end] != '>' &&
                       data[end] != ',' &&
                       data[end] != ')' &&
                       data[end] != '[') end++;

                var field = data.Substring(ix + 7, end - ix - 7);

                var send = FallBackToSend(l);

                if (send != null)
                {
                    FInjections.Add(new InjectionType(field, send, l));
                    ix = data.IndexOf(@"?event.", end, StringComparison.Ordinal);
                }
                else
                {
                    Console.WriteLine(@"[FATAL] Невозможно найти блок Receive для переменных ?event.* в блоке " + data + @". Модификатор доступа ?event использован неправомерно?");
                    break;
                }
            }

            foreach (var node in l.Nodes)
                OptimizeEventUsage(node);
        }

        /// <summary>
        /// Climbs Parent links until it reaches a Send, or a node whose parent is Receive. For a
        /// Send it returns the section holding the Send; otherwise it returns that Receive section.
        /// A node that is its own parent ends the climb with null.
        /// </summary>
        private static MetaTextLine FallBackToSend(MetaTextLine l)
        {
            while (l.Key != "Send" && l.Parent.Key != "Receive")
            {
                l = l.Parent;
                if (l == l.Parent) return null;
            }
            return l.Key == "Send" ? l.Parent : l;
        }

        /// <summary>
        /// Adds the usage of every known global in the key and in the value of each node in the
        /// subtree.
        /// </summary>
        private static void CountGlobalVariables(MetaTextLine l)
        {
            DetectVariables(l.Key);
            DetectVariables(l.KeyValue);

            foreach (var node in l.Nodes)
            {
                CountGlobalVariables(node);
            }
        }

        /// <summary>
        /// Counts non-overlapping occurrences by splitting on the name. Example:
        /// &lt;a&gt;+&lt;a&gt; split on &lt;a&gt; gives three parts, so 2; an empty string gives 0.
        /// </summary>
        private static int CountUsage(string s, string v)
        {
            var parts = s.Split(new string[] { v }, StringSplitOptions.None);
            return parts.Count() - 1;
        }

        /// <summary>
        /// Adds this string's count to each global in FGlobalVariables, creating the entry at zero
        /// usage when needed.
        /// </summary>
        private static void DetectVariables(string p)
        {
            foreach (var variable in FGlobalVariables)
            {
                if (FGlobalVariablesUsage.ContainsKey(variable))
                {
                    FGlobalVariablesUsage[variable] = FGlobalVariablesUsage[variable] + CountUsage(p, variable);
                }
                else FGlobalVariablesUsage[variable] = CountUsage(p, variable);
            }
        }

        /// <summary>
        /// Applies the global-to-register map to every key and value in the subtree. Set entries
        /// with a bare key are also tried in bracket form, so Count under Set maps like
        /// &lt;Count&gt;. It reads Parent, which FixParents must have set.
        /// </summary>
        private static void OptimizeGlobalVariables(MetaTextLine l)
        {
            // Применяем ко всем переменным
            var data = l.Key;
            var updated = ReplaceVariables(data);
            if (updated != data) l.Key = updated;
            data = l.KeyValue;
            updated = ReplaceVariables(data);
            if (updated != data) l.KeyValue = updated;
            // Example: with <Count> mapped to $F, a Set line Count : 0 becomes $F : 0.
            if (l.Parent.Key == "Set")
            {
                if (!l.Key.StartsWith("<"))
                {
                    updated = ReplaceVariables("<" + l.Key + ">");
                    if (updated != "<" + l.Key + ">") l.Key = updated;
                }
            }

            foreach (var node in l.Nodes)
            {
                OptimizeGlobalVariables(node);
            }
        }

        /// <summary>
        /// Applies every pair as a plain substring replacement in dictionary order.
        /// </summary>
        private static string ReplaceVariables(string s)
        {
            foreach (var variable in FVariables)
            {
                s = s.Replace(variable.Key, variable.Value);
            }
            return s;
        }

        /// <summary>
        /// Walks the whole tree and points each child's Parent at the node holding it. When the
        /// link is already right, RebuildIndex is called on the holder instead. Passes that move,
        /// clone or create nodes run this before anything reads Parent.
        /// </summary>
        private static void FixParents(MetaTextLine l)
        {
            foreach (var node in l.Nodes)
            {
                if (node.Parent != l) node.Parent = l;
                else
                    l.RebuildIndex();
                FixParents(node);
            }
        }

        /// <summary>
        /// Moves SetTo assignments on * fields into Store. For each child of l with value * and a
        /// SetTo, a Store line keyed by the child with the SetTo value is added to l's parent. The
        /// SetTo is removed, and the child too when nothing else is left. Example: under check
        /// Msg.Ping, field Size : * with SetTo ?n gives the section a Store line Size : ?n.
        /// </summary>
        private static void ExpandStoreSections(MetaTextLine l)
        {
            var toRemove = new List<string>();
            foreach (var node in l.Nodes)
            {
                var data = node.KeyValue.Trim();
                if (data == "*" && node.QueryNode("SetTo") != null)
                {
                    var setTo = node.QueryNode("SetTo");
                    var store = l.Parent.QueryNode("Store") ?? l.Parent.AddNode("Store");
                    store.AddChildren(node.Key, setTo.KeyValue);
                    node.RemoveNode("SetTo");
                    if (node.Nodes.Count == 0) toRemove.Add(node.Key);
                }
            }

            foreach (var node in toRemove)
            {
                l.RemoveNode(node);
            }

            for (var i = 0; i < l.Nodes.Count; i++)
                ExpandStoreSections(l.Nodes[i]);
        }

        /// <summary>
        /// Normalizes &lt;concat:...&gt; and &lt;Format:...&gt; values. With no argument, the value
        /// becomes empty; with one, it becomes that argument. With more, a concat is flattened one
        /// level through MakeLambda and adjacent string literals are joined by MergeStrings, while
        /// Format is rebuilt with trimmed arguments.
        /// </summary>
        private static void UpdateLambdas(MetaTextLine l)
        {
            var data = l.KeyValue.Trim();
            if (data.StartsWith("<") && data.EndsWith(">"))
            {
                var k = data.IndexOf(':');
                if (k > 0)
                {
                    var key = data.Substring(1, k).Trim();
                    if (key == "concat:")
                    {
                        var instr = ParseInstructions(data.Substring(k + 1, data.Length - k - 2));
                        string val;
                        switch (instr.Length)
                        {
                            case 0:
                                val = "";
                                break;
                            case 1:
                                val = instr[0];
                                break;
                            default:
                                // Example: <concat:"a",<concat:"b",?x>> flattens to
                                // <concat:"a","b",?x> and merges to <concat:"ab",?x>. If merging
                                // leaves one argument, the 8-character <concat: prefix and the >
                                // are stripped, leaving only the literal.
                                val = MakeLambda(instr);
                                instr = MergeStrings(ParseInstructions(val.Substring(8, val.Length - 8 - 1)));
                                val = MakeLambda(instr);
                                if (instr.Length == 1) val = val.Substring(8, val.Length - 8 - 1);
                                break;
                        }
                        l.KeyValue = val;
                    }
                    else if (key == "Format:")
                    {
                        var instr = ParseInstructions(data.Substring(k + 1, data.Length - k - 2));
                        string val;
                        switch (instr.Length)
                        {
                            case 0:
                                val = "";
                                break;
                            case 1:
                                val = instr[0];
                                break;
                            default:
                                val = "<Format:";
                                foreach (var f in instr)
                                {
                                    val += f;
                                    val += ",";
                                }
                                if (val.EndsWith(",")) val = val.Substring(0, val.Length - 1);
                                val += ">";
                                break;
                        }
                        l.KeyValue = val;
                    }
                }
            }

            foreach (var node in l.Nodes)
                UpdateLambdas(node);
        }

        /// <summary>
        /// Builds a &lt;concat:...&gt; from the arguments, inlining the arguments of any argument
        /// that is itself a concat lambda and keeping all others as written.
        /// </summary>
        private static string MakeLambda(string[] data)
        {
            var lambda = "<concat:";
            foreach (var dt in data)
            {
                if (dt.StartsWith("<") && dt.EndsWith(">"))
                {
                    var i = dt.IndexOf(':');
                    if (i != -1)
                    {
                        var name = dt.Substring(1, i).Trim();
                        if (name == "concat:")
                        {
                            var k = ParseInstructions(dt.Substring(i + 1, dt.Length - i - 2));
                            foreach (var v in k)
                            {
                                lambda += v;
                                lambda += ",";
                            }
                        }
                        else
                        {
                            lambda += dt;
                            lambda += ",";
                        }
                    }
                    else
                    {
                        lambda += dt;
                        lambda += ",";
                    }
                }
                else
                {
                    lambda += dt;
                    lambda += ",";
                }

            }
            if (lambda.EndsWith(",")) lambda = lambda.Substring(0, lambda.Length - 1);
            lambda += ">";
            return lambda;
        }

        /// <summary>
        /// Joins consecutive quoted literals by dropping the closing quote of the text so far and
        /// the opening quote of the next. Example: "a", "b", ?x give "ab" and ?x. The result is
        /// split again with ParseInstructions.
        /// </summary>
        private static string[] MergeStrings(string[] p)
        {
            var s = "";
            var joining = false;
            for (var i = 0; i < p.Length; i++)
            {
                if (p[i].StartsWith("\"") && p[i].EndsWith("\""))
                {
                    if (joining) s = s.Substring(0, s.Length - 1) + p[i].Substring(1);
                    else
                    {
                        if (!string.IsNullOrEmpty(s)) s += ",";
                        s += p[i];
                        joining = true;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(s)) s += ",";
                    s += p[i];
                    joining = false;
                }
            }
            return ParseInstructions(s);
        }

        /// <summary>
        /// Splits a lambda argument list at top-level commas, skipping quoted text and nested
        /// &lt;...&gt; groups, and trims each piece. Example: ?a, &lt;f:x,y&gt;, "p,q" gives three
        /// pieces. An empty input gives none, and a trailing comma adds no empty piece.
        /// </summary>
        private static string[] ParseInstructions(string val)
        {
            var instr = new List<string>();
            var i = 0;
            var length = val.Length;
            var startIndex = i;
            while (i < length && val[i] == ' ') i++;

            while (i < length)
            {
                var ch = val[i];
                switch (ch)
                {
                    // A quoted run ends at the next quote, so commas inside quotes do not split.
                    case '"':
                    {
                        i++;
                        var depth = 1;
                        while (i < length && depth > 0)
                        {
                            if (val[i] == '"') depth--;
                            i++;
                        }
                        break;
                    }

                    case ',':
                    {
                        instr.Add(val.Substring(startIndex, i - startIndex).Trim());
                        i++;
                        while (i < length && val[i] == ' ') i++;
                        startIndex = i;
                        break;
                    }

                    // Angle brackets are counted so the commas inside nested lambdas stay in their
                    // piece.
                    case '<':
                    {
                        i++;
                        var depth = 1;
                        while (i < length && depth > 0)
                        {
                            ch = val[i];
                            switch (ch)
                            {
                                case '<':
                                    depth++;
                                    break;
                                case '>':
                                    depth--;
                                    break;
                            }
                            i++;
                        }
                        break;
                    }
                    default:
                        i++;
                        break;
                }
            }

            if (startIndex < i)
            {
                instr.Add(val.Substring(startIndex, i - startIndex).Trim());
            }

            return instr.ToArray();
        }

        /// <summary>
        /// Validates each top node of the machine file other than &lt;root&gt; and returns the last
        /// one, which Convert uses as the state machine.
        /// </summary>
        private static MetaTextLine ValidateHandlersUsage(MetaTextLine sm)
        {
            MetaTextLine main = null;
            foreach (var line in sm.Nodes)
            {
                if (line.Key != "<root>")
                {
                    ValidateStateMachine(line);
                    main = line;
                }
            }
            return main;
        }

        /// <summary>
        /// Checks the binding between handlers and transitions. When FHandlers is non-empty, a
        /// Handler naming an unknown handler is reported. Every handler in FHandlers that no
        /// transition names is reported and queued in FHandlersToDelete. Errors only set FCode;
        /// processing continues.
        /// </summary>
        private static void ValidateStateMachine(MetaTextLine line)
        {
            // Загружаем флаги обработчиков из секции States
            var flags = new HashSet<string>();

            var states = line.QueryNode("States");
            if (states == null)
                RegisterError("E0020002 Нарушение формата - требуется секция States");
            else
            {
                foreach (var node in states.Nodes)
                {
                    var transitions = node.QueryNode("Transitions");
                    foreach (var transition in transitions.Nodes)
                    {
                        var handler = transition.QueryNode("Handler");
                        if (handler != null)
                        {
                            if (FHandlers.Count > 0 && !FHandlers.ContainsKey(handler.KeyValue))
                            {
                                RegisterError("E0020003 Такой обработчик не определен " + handler.KeyValue);
                            }
                            else flags.Add(handler.KeyValue);
                        }
                    }
                }

                foreach (var k in FHandlers)
                {
                    if (!flags.Contains(k.Key))
                    {
                        RegisterError("E0020004 Такой обработчик не привязан к переходам " + k.Key);
                        FHandlersToDelete.Add(k.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Prints the message and sets FCode to 1; it does not stop processing.
        /// </summary>
        private static void RegisterError(string p)
        {
            Console.WriteLine(@"[ERROR] " + p);
            FCode = 1;
        }

        /// <summary>
        /// Inlines procedure calls. The Call name, after the four-letter keyword and optional angle
        /// brackets, selects root/Templates/name.utx. Its Procedure children give default
        /// arguments, the Call node's children override them by key, and
        /// Refactor.UpdateProcedureBody substitutes them into the Template body. Example: Call
        /// &lt;Login&gt; with User : ?u loads Templates/Login.utx and binds User to ?u.
        /// </summary>
        private static void ExpandCall(string root, MetaTextLine line)
        {
            MetaTextLine callPoint = null;
            foreach (var node in line.Nodes)
            {
                var key = node.Key;
                // Only the last Call among children is expanded; FChanged makes Convert run
                // another round for the rest.
                if (key.StartsWith("Call"))
                {
                    callPoint = node;
                }
                else ExpandCall(root, node);
            }

            if (callPoint != null)
            {
                var key = callPoint.Key;
                // Substring(4) skips the keyword Call; an empty name is reported and the expansion
                // stops at this node.
                var subroutineName = key.Substring(4).Trim();
                if (subroutineName.StartsWith("<") && subroutineName.EndsWith(">"))
                    subroutineName = subroutineName.Substring(1, subroutineName.Length - 2);

                if (string.IsNullOrEmpty(subroutineName))
                {
                    RegisterError("[ERROR] Не указано имя процедуры: " + callPoint.Key + ", line: " + line.Key);
                    return;
                }
                var module = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + @"Templates" +
                                                      Path.DirectorySeparatorChar + subroutineName + ".utx");

                var procedure = module.QueryNode("Procedure");

                if (procedure != null)
                {
                    var arguments = new Dictionary<string, string>();

                    foreach (var variable in procedure.Nodes)
                    {
                        arguments.Add(variable.Key, variable.KeyValue);
                    }

                    foreach (var variable in callPoint.Nodes)
                    {
                        arguments[variable.Key] = variable.KeyValue;
                    }

                    var procedureBody = module.QueryNode("Template");

                    Refactor.UpdateProcedureBody(procedureBody, arguments);

                    callPoint.Clear();

                    // The Call node becomes the body's first node in place, keeping its position
                    // among siblings. Further body nodes are appended at the end of the Call's
                    // parent, and the first node's children move under the reused node.
                    callPoint.Key = procedureBody.Nodes[0].Key;

                    callPoint.KeyValue = procedureBody.Nodes[0].KeyValue;

                    if (procedureBody.Nodes.Count > 1)
                    {
                        for (var i = 1; i < procedureBody.Nodes.Count; i++)
                            callPoint.Parent.AddChildren(procedureBody.Nodes[i]);
                    }

                    callPoint.AddRange(procedureBody.Nodes[0].Nodes);
                    FChanged = true;

                    // After an expansion the parent's children are walked again, so Calls inside
                    // the inlined body are expanded in the same call.
                    foreach (var node in line.Nodes)
                    {
                        ExpandCall(root, node);
                    }
                }
                else
                {
                    throw new Exception(@"Ошибка обработки " + root + Path.DirectorySeparatorChar + @"handlers.utx : Процедура " + subroutineName + @" не определена.");
                }
            }
        }

        /// <summary>
        /// Renames ?-locals in each node's key and value through UpdateVariable, then recurses. A
        /// value in angle brackets that is assigned, through a SetTo line or a Store entry, is
        /// appended to FGlobalVariables so it gets ranked for a register. It reads Parent.
        /// </summary>
        private static void RefreshLocalVariableNames(MetaTextLine l)
        {
            var data = l.Key;
            var updated = UpdateVariable(data);
            if (updated != data) l.Key = updated;

            // The decision uses the key before renaming; keys SetTo and Store contain no ? and are
            // never renamed.
            var assign = (data == "SetTo") || l.Parent.Key == "Store";

            data = l.KeyValue;
            updated = UpdateVariable(data);

            if (updated != data)
            {
                l.KeyValue = updated;
            }

            if (data.StartsWith("<") && data.EndsWith(">") && assign)
            {
                FGlobalVariables.Add(data);
            }

            foreach (var node in l.Nodes)
            {
                RefreshLocalVariableNames(node);
            }
        }

        /// <summary>
        /// Finds each ? in s and cuts the name at the nearest dot, space, comma, [ or &gt;, or at
        /// the end. Each new name gets a replacement numbered from FCounter, and then the whole map
        /// is applied to s. Example with registers and limit 9: in &lt;f:?len,?buf.Size&gt;, ?len
        /// becomes $B and ?buf becomes $C; without registers they become ?v01 and ?v02.
        /// </summary>
        private static string UpdateVariable(string s)
        {
            var ix = 0;
            while (ix != -1)
            {
                var pos = s.IndexOf("?", ix, StringComparison.Ordinal);
                if (pos >= 0)
                {
                    var part1 = s.IndexOf(".", pos, StringComparison.Ordinal);
                    var part2 = s.IndexOf(" ", pos, StringComparison.Ordinal);
                    int end;
                    if (part1 >= 0)
                    {
                        if (part2 >= 0)
                        {
                            if (part1 > part2)
                                end = part2;
                            else
                                end = part1;
                        }
                        else end = part1;
                    }
                    else
                    {
                        end = part2;
                    }
                    if (end <= 0) end = s.Length;


                    part2 = s.IndexOf(",", pos, StringComparison.Ordinal);
                    if (part2 >= 0) end = Math.Min(end, part2);

                    part2 = s.IndexOf("[", pos, StringComparison.Ordinal);
                    if (part2 >= 0) end = Math.Min(end, part2);

                    part2 = s.IndexOf(">", pos, StringComparison.Ordinal);
                    if (part2 >= 0) end = Math.Min(end, part2);

                    var name = s.Substring(pos, end - pos);

                    // Pieces containing a quote or = are not names. The bare prefixes ?activator
                    // and ?event, which stop at their dot, are left as written.
                    if (!name.Contains("\"") && !name.Contains("="))
                    {
                        if (!FVariables.ContainsKey(name) && name != "?activator" && name != "?event")
                        {
                            FCounter++;
                            // (char)(FCounter + 65) makes FCounter 1 into B; the register range
                            // ends before FMaxLocalVariableIndex. With registers on, later names
                            // get unpadded ?vN.
                            if (FCounter < FMaxLocalVariableIndex && FUseRegisters)
                                FVariables.Add(name, "$" + (char) (FCounter + 65));
                            else if(FUseRegisters)
                                FVariables.Add(name, "?v" + FCounter);
                            else
                                FVariables.Add(name, "?v" + FCounter.ToString().PadLeft(2, '0'));
                        }
                    }
                }
                if (pos >= 0) ix = pos + 1;
                else ix = pos;
            }

            // Every name known for the current handler is replaced, not only those found in s; the
            // replacement is a plain substring replace.
            foreach (var variable in FVariables)
            {
                s = s.Replace(variable.Key, variable.Value);
            }

            return s;
        }

        /// <summary>
        /// Splits a value of the form target -&gt; expression at its first top-level arrow. The
        /// target stays as the value, and the expression becomes a SetTo child. An arrow at the
        /// start gives the target *. Example: Size : -&gt; ?n becomes Size : * with SetTo ?n, which
        /// ExpandStoreSections later moves into Store.
        /// </summary>
        private static void ExpandSetTo(MetaTextLine line)
        {
            if (!string.IsNullOrEmpty(line.Value))
            {
                var predestination = line.KeyValue;

                var arrow = FindArrow(predestination);

                if (arrow == 0)
                {
                    var key = "*";
                    var value = predestination.Substring(arrow + 2).Trim();

                    line.KeyValue = key;
                    line.AddChildren("SetTo", value);
                }
                else if (arrow > 0)
                {
                    var key = predestination.Substring(0, arrow).Trim();
                    var value = predestination.Substring(arrow + 2).Trim();

                    line.KeyValue = key;
                    line.AddChildren("SetTo", value);
                }
            }

            foreach (var node in line.Nodes)
                ExpandSetTo(node);
        }

        /// <summary>
        /// Returns the index of the first -&gt; outside any &lt;&gt;, () or {} nesting, or -1.
        /// Closing brackets never push a depth below zero. Example: &lt;f:a-&gt;b&gt; -&gt; ?x
        /// gives the index of the second arrow. Arrows that appear only inside brackets are printed
        /// as skipped.
        /// </summary>
        private static int FindArrow(string x)
        {
            int i = 0, angles = 0, parens = 0, braces = 0;
            while (i < x.Length)
            {
                switch (x[i])
                {
                    case '<':
                        angles++;
                        break;
                    case '>':
                        if(angles > 0) angles--;
                        break;
                    case '(':
                        parens++;
                        break;
                    case ')':
                        if(parens > 0) parens--;
                        break;
                    case '{':
                        braces++;
                        break;
                    case '}':
                        if(braces > 0) braces--;
                        break;
                    case '-':
                        if (angles == 0 && parens == 0 && braces == 0 && i + 1 < x.Length && x[i + 1] == '>')
                            return i;
                        break;
                }
                i++;
            }
            if (x.IndexOf("->", StringComparison.Ordinal) != -1) Console.WriteLine(@"Skipped: " + x);
            return -1;
        }

        /// <summary>
        /// Renumbers the sections of Receive and Verify blocks from 0, padded to the width of the
        /// child count; Default, Ignore and Set keep their keys. In each section's children it
        /// removes childless fields whose value is *. A multi-target Send gets its non-Receive
        /// children renumbered the same way, which gives CollapseSend its section 0.
        /// </summary>
        private static void UpdateStepNumbers(MetaTextLine line)
        {
            if (line.Key == "Receive" || line.Key == "Verify")
            {
                var count = line.Nodes.Count;
                var width = count.ToString().Length;
                var index = 0;
                foreach (var node in line.Nodes)
                {
                    if (node.Key != "Default" && node.Key != "Ignore" && node.Key != "Set")
                    {
                        node.Key = index.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(width, '0');
                        index++;
                    }

                    // Example: the field Size : * under a check line is removed, because it places
                    // no condition.
                    foreach (var node2 in node.Nodes)
                    {
                        var wildcards = new List<MetaTextLine>();
                        foreach (var node1 in node2.Nodes)
                        {
                            if (node1.KeyValue == @"*" && node1.Nodes.Count == 0)
                            {
                                wildcards.Add(node1);
                            }
                        }
                        node2.RemoveNodes(wildcards);
                    }
                }
            } else if (line.Key == "Send" && string.IsNullOrEmpty(line.KeyValue))
            {
                // Example: a Send with three targets and a Receive has count 4, width 1, and
                // sections 0, 1 and 2.
                var count = line.Nodes.Count;
                var width = count.ToString(System.Globalization.CultureInfo.InvariantCulture).Length;
                var index = 0;
                foreach (var node in line.Nodes)
                {
                    if (node.Key != "Receive")
                    {
                        node.Key = index.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(width, '0');
                        index++;
                    }
                }
            }

            foreach (var node in line.Nodes)
                UpdateStepNumbers(node);
        }


        /// <summary>
        /// Collapses a multi-target Send left with one target, ignoring its Set and Receive, into
        /// single-target form. Section 0's value becomes the Send value, and the section's children
        /// are inserted at the front of the Send. Any Send whose value is ?activator.TargetId is
        /// then turned into a Raise by rewriting its Value text.
        /// </summary>
        private static void CollapseSend(MetaTextLine line)
        {
            if (line.Key == "Send")
            {
                if (string.IsNullOrEmpty(line.KeyValue))
                {
                    var n = line.Nodes.Count;

                    if (line.QueryNode("Set") != null) n--;

                    if (line.QueryNode("Receive") != null) n--;

                    if (n == 1)
                    {
                        var step = line.QueryNode("0");
                        line.KeyValue = step.KeyValue;
                        line.RemoveNode(step);
                        foreach (var f in step.Nodes)
                        {
                            line.Insert(0, f);
                        }
                    }
                }
                if (line.KeyValue == "?activator.TargetId") line.Value = "Raise";
            }

            foreach (var node in line.Nodes)
                CollapseSend(node);
        }

        /// <summary>
        /// Replaces a Try block and its Except with the flattened Verify built by InstrumentTry,
        /// then continues into the children.
        /// </summary>
        private static void ExpandTryExcept(string root, MetaTextLine line)
        {
            var try1 = line.QueryNode("Try");
            var except = line.QueryNode("Except");
            if (try1 != null)
            {
                var flatten = InstrumentTry(root, try1, except);
                line.RemoveNode(try1);
                line.RemoveNode(except);
                line.AddChildren(flatten);
            }

            foreach (var node in line.Nodes)
                ExpandTryExcept(root, node);
        }

        /// <summary>
        /// Restarts section numbering and builds the flattened form under a new Verify node;
        /// Instrument moves the active node deeper as Send and Receive steps are met.
        /// </summary>
        private static MetaTextLine InstrumentTry(string root, MetaTextLine pTry, MetaTextLine pExcept)
        {
            if (pTry == null) return null;
            FSections = 0;
            var result = new MetaTextLine(0, "Verify");
            var active = result;
            Instrument(root, ref active, pTry, pExcept);
            return result;
        }

        /// <summary>
        /// Flattens a Try body step by step into nested Send, Receive and Raise blocks, with active
        /// marking where the next step attaches. Example: a line valued Send Svc turns the top
        /// Verify into a Send with section 1 : Svc. A following Receive Svc.Ok adds a Receive under
        /// it, holding 2: Svc.Ok, and moves active into that section.
        /// </summary>
        private static MetaTextLine Instrument(string root, ref MetaTextLine active, MetaTextLine pTry, MetaTextLine except)
        {
            foreach (var node in pTry.Nodes)
            {
                if (node.Key == "Try" || node.Key == "Except") continue;
                var value = node.KeyValue.Trim();
                // Substring(7) drops the word Receive, leaving the activator text that becomes the
                // section's value.
                if (value.StartsWith("Receive"))
                {
                    value = value.Substring(7);
                    if (active.Key != "Verify")
                    {
                        active = active.AddNode("Receive");
                    }
                    FSections++;
                    var section = new MetaTextLine(0, FSections + @":" + value);
                    section.AddRange(node.Nodes);
                    active.AddChildren(section);

                    // Создаем отказной раздел
                    // Инстурментируем каждый раздел Except, который нацелен на конкретный IntraActivatorError
                    if (active.QueryNode("Default") == null && except != null)
                    {
                        // Error sections are added once per Receive block. Several Except entries
                        // become numbered sections, or keep Default when so keyed. A single entry
                        // becomes a Default section holding its clone.
                        if (except.Nodes.Count != 1)
                        {
                            foreach (var errorSection in except.Nodes)
                            {
                                MetaTextLine section2;
                                if (errorSection.Key == "Default") section2 = new MetaTextLine(0, errorSection.Value);
                                else
                                {
                                    FSections++;
                                    section2 = new MetaTextLine(0, FSections + @" : " + errorSection.KeyValue);
                                }
                                foreach (var n in errorSection.Nodes) section2.AddChildren(n.Clone());
                                active.AddChildren(section2);
                            }
                        }
                        else // Будет работать в любых случаях, хоть на интра-процессе, хоть на интер-процессе
                        {
                            var section2 = new MetaTextLine(0, "Default");
                            foreach (var errorSection in except.Nodes)
                            {
                                section2.AddChildren(errorSection.Clone());
                            }
                            active.AddChildren(section2);
                        }
                    }

                    // The new section becomes active, so later steps of the body nest inside this
                    // reply.
                    active = section;
                }
                else if (value.StartsWith("Send"))
                {
                    // A Send directly after the top Verify reuses that node as the Send; otherwise
                    // a Send block is opened under the current section.
                    value = value.Substring(4).Trim();
                    if (active.Key != "Send")
                    {
                        if (active.Key == "Verify")
                            active.Key = "Send";
                        else
                        {
                            active = active.AddNode("Send");
                        }
                    }
                    FSections++;
                    var section = active.AddChildren(FSections.ToString(), value);
                    section.AddRange(node.Nodes);
                }
                else if (value.StartsWith("foreach"))
                {
                    // Example: foreach (?x in {A,B}) strips the parentheses and finds ?x before
                    // the spaced in and {A,B} after it. The body is then cloned and instrumented
                    // twice, once with ?x replaced by A and once by B.
                    var def = value.Substring(7).Trim();
                    if (def.StartsWith("(") && def.EndsWith(")")) def = def.Substring(1, def.Length - 2);
                    // Assumes "name in {list}" form; the body is repeated per value. The keyword
                    // is the spaced " in ", so an "in" inside the name is passed over.
                    var i = def.IndexOf(" in ", StringComparison.Ordinal) + 1;

                    var varname = def.Substring(0, i).Trim();
                    var name = def.Substring(i + 2).Trim();

                    foreach (string k in ParseArray(name))
                    {
                        var regs = new Dictionary<string, string>();
                        regs.Add(varname, k);
                        var body = node.Clone();
                        Refactor.UpdateProcedureBody(body, regs);
                        active = Instrument(root, ref active, body, except);
                    }
                }
                else if (value.StartsWith("Call"))
                {
                    // Call inside Try loads the same Templates procedure file as ExpandCall and
                    // instruments the substituted Template body in place, so its Send and Receive
                    // steps join the chain.
                    var subroutineName = value.Substring(4).Trim();

                    if (subroutineName.StartsWith("<") && subroutineName.EndsWith(">")) subroutineName = subroutineName.Substring(1, subroutineName.Length - 2);

                    var module = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + @"Templates" +
                                                          Path.DirectorySeparatorChar + subroutineName + ".utx");

                    var procedure = module.QueryNode("Procedure");

                    if (procedure != null)
                    {
                        var arguments = new Dictionary<string, string>();

                        foreach (var variable in procedure.Nodes)
                        {
                            arguments.Add(variable.Key, variable.KeyValue);
                        }

                        foreach (var variable in node.Nodes)
                        {
                            arguments[variable.Key] = variable.KeyValue;
                        }

                        var procedureBody = module.QueryNode("Template");

                        Refactor.UpdateProcedureBody(procedureBody, arguments);

                        active = Instrument(root, ref active, procedureBody, except);
                    }
                    else
                    {
                        throw new Exception(@"Ошибка обработки " + root + Path.DirectorySeparatorChar + @"handlers.utx : Процедура " + subroutineName + @" не определена.");
                    }
                }
                else if (value.StartsWith("Raise"))
                {
                    // Raise steps reuse or open a Raise block, and all of the line's children are
                    // appended to it.
                    if (active.Key != "Raise")
                    {
                        if (active.Key == "Verify")
                            active.Key = "Raise";
                        else
                        {
                            active = active.AddNode("Raise");
                        }
                    }
                    active.AddRange(node.Nodes);
                }
            }
            return active;
        }

        /// <summary>
        /// Strips one pair of surrounding braces and splits on every comma with trimming; nested
        /// lists and quoted commas are not recognised. Example: {A, B} gives A and B.
        /// </summary>
        private static IEnumerable<object> ParseArray(string array)
        {
            if (array.StartsWith("{") && array.EndsWith("}")) array = array.Substring(1, array.Length - 2);
            var values = new List<string>();
            var p = array.Split(new[] { ',' });
            foreach (var t in p)
            {
                values.Add(t.Trim());
            }
            return values.ToArray();
        }

        /// <summary>
        /// Copies every top-level .utx file into obj, retrying a failed copy once after 800 ms. For
        /// each copied file named module.utx in any case, it writes module.utx again with
        /// RewriteModuleUtx, using the FVariables map as it currently stands.
        /// </summary>
        private static void ConvertProtocol(string root, string debug, string obj)
        {
            var modules = new List<string>();

            foreach (var file in Directory.EnumerateFiles(root, "*.utx"))
            {
                var fileName = Path.GetFileName(file);

                var target = obj + Path.DirectorySeparatorChar + fileName;
                try
                {
                    File.Copy(
                        file, target
                        );
                }
                catch (IOException)
                {
                    Console.WriteLine(@"[WARNING] Проблема доступа к файлу: " + file);
                    System.Threading.Thread.Sleep(800);
                    File.Copy(
                        file, target
                    );
                }

                if (fileName.ToLower() == "module.utx")
                    modules.Add(target);
            }

            foreach (var module in modules)
            {
                Console.WriteLine(@"Processing protocol: {0}", module);
                RewriteModuleUtx(root, obj, FindGoal(root));
            }
        }

        /// <summary>
        /// One pending rewrite of an ?event.Field use. Section is where the Store entry goes, as
        /// found by FallBackToSend, and Line is the node whose text gets the variable.
        /// </summary>
        public class InjectionType
        {
            public InjectionType(string field, MetaTextLine section, MetaTextLine line)
            {
                Field = field;
                Section = section;
                Line = line;
            }

            public string Field { get; set; }

            public MetaTextLine Section { get; set; }

            public MetaTextLine Line { get; set; }
        }
    }
}
