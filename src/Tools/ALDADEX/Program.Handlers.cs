/*
 * Drives the conversion of one source directory. Every top-level .utx file in root is copied into
 * obj, and handlers.utx is parsed and pushed through a fixed sequence of expansion, renaming and
 * optimization passes. The expansion of DSL templates, Call and SetTo repeats until a round leaves
 * FChanged false. Renaming each group then fills FVariables, which RewriteModuleUtx reads when it
 * writes module.utx. When a machine file named after root exists, it is validated and optimized
 * together with the handlers until no rewrite fires. Results are written to obj in code page 1251,
 * and because the passes share static fields, their order matters.
 */
using Zalnovel.Core;
using Zalnovel.Refactoring;
using Zalnovel.Model;
using Zalnovel.Parsing;
using System.Collections.Generic;
using System.IO;
using System;

namespace Zalnovel.Tools.ALDADEX
{
    public partial class Program
    {
        private static void Convert(string root, string output, string obj, bool bSmallOptimization)
        {
            // Only files directly inside root are copied. The copy of handlers.utx is later
            // overwritten in obj by WriteAllBytes, and so are module.utx and the machine file when
            // they are rewritten.
            var files = Directory.GetFiles(root, "*.utx");
            foreach (var file in files)
            {
                try
                {
                    // Copy runs without the overwrite flag, so a target already present in obj
                    // raises IOException just as a locked file does.
                    File.Copy(
                        file, obj + Path.DirectorySeparatorChar + Path.GetFileName(file));
                }
                catch (IOException err)
                {
                    // After one IOException the copy is retried once following a one-second pause;
                    // a second failure is not caught and ends Convert.
                    Console.WriteLine(@"[FATAL] " + err);
                    Console.WriteLine(@"[ALDADEX] Ожидаем 1 секунду и повторяем попытку");
                    System.Threading.Thread.Sleep(1000);
                    File.Copy(
                        file, obj + Path.DirectorySeparatorChar + Path.GetFileName(file));
                }
            }

            var handlers = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + @"handlers.utx");
            // A null parse result stops the conversion with only the copied files in obj.
            if (handlers == null) return;
            // Globals and their connection types are loaded before DSL templates run, because
            // ExpandDslTemplates hands FGlobalVariableTypes to each template's IsApplicable.
            // Multiline selector and dictionary lambdas are joined first, so later passes see each
            // lambda on a single line.
            LoadGlobalVariables(root);
            FixMultilineLambdaSelector(handlers);
            ExpandTryExcept(root, handlers);
            LoadDsl(root);
            // FChanged starts true, so this loop runs at least once. ExpandDslTemplates applies
            // one template per call and ExpandCall one Call per parent node, and both set
            // FChanged, so rounds repeat until a whole round expands nothing.
            while (FChanged)
            {
                FChanged = false;

                RemoveRaise(handlers);
                ExpandDslTemplates(handlers);
                FixParents(handlers);
                ExpandSetTo(handlers);
                FixParents(handlers);
                ExpandCall(root, handlers);
                FixParents(handlers);
            }

            ExpandSetTo(handlers);
            FixParents(handlers);
            ExpandCall(root, handlers);
            FixParents(handlers);

            Console.WriteLine(@"[AI] Применение правил трансформации");
            Console.WriteLine(@"[AI] Сработало правил: {0}", FTransformator.Fire(handlers));

            FixParents(handlers);
            // FCounter restarts here, so ExpandOn numbers the Receive sections it generates from
            // 1.
            FCounter = 0;
            ExpandOn(handlers);
            FixParents(handlers);
            ExpandAsync(handlers);
            FixParents(handlers);
            ExpandAwait(handlers);
            FixParents(handlers);
            // ExpandOn places Receive blocks under the parent of each On node; UpdateStartSection
            // renames the ones sitting directly under a handler to Verify.
            UpdateStartSection(handlers);
            ExpandSetTo(handlers);
            FixParents(handlers);
            TryMinimizeSetSections(handlers);
            FixParents(handlers);
            RemoveRedundandCalculations(handlers);
            FixParents(handlers);
            UpdateStepNumbers(handlers);
            ExpandSetTo(handlers);
            CollapseSend(handlers);
            MinimizeCalculations(handlers);
            FixParents(handlers);
            UpdateLambdas(handlers);
            FixParents(handlers);
            ExpandStoreSections(handlers);
            FixParents(handlers);
            OptimizeEventUsage(handlers);
            RemoveEventVariable(handlers);
            FixParents(handlers);
            MinimizeSetSections(handlers);
            FixParents(handlers);
            RemoveUnusedLocalVariables(handlers);
            FixParents(handlers);
            EvaluateStaticLambdas(handlers);
            FixParents(handlers);

            MetaTextLine goal = null;

            var localVariableCounter = 0;

            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                foreach (var handler in h.Nodes)
                {
                    SimplifyActivatorUsage(handler);
                    SimplifyActivatorUsageInSendRaise(handler);
                    // Start handlers, whose value is 1 or empty at this point, get their
                    // ?activator.* Set entries moved into Store before any renaming.
                    if (handler.KeyValue == "1" || string.IsNullOrEmpty(handler.KeyValue)) ExpandStore(handler);
                }
            }

            FixParents(handlers);

            // Each top-level group other than <root> is renamed separately. goal ends up as the
            // last group processed, and RunOptimization later receives it as main.
            foreach (var h in handlers.Nodes)
            {
                if (h.Key == "<root>") continue;
                FUseRegisters = false;
                goal = h;

                foreach (var handler in h.Nodes)
                {
                    // The first renaming runs without registers, giving zero-padded ?vNN names,
                    // and registers every handler in FHandlers; a key seen twice makes
                    // Dictionary.Add throw. It also sets every handler's value to 1, so later
                    // checks for value 1 see them all alike until CalculateHandlerTypes overwrites
                    // the value.
                    FVariables.Clear();
                    FHandlers.Add(handler.Key, handler);
                    FCounter = 0;
                    RefreshLocalVariableNames(handler);
                    localVariableCounter = Math.Max(FCounter, localVariableCounter);
                    handler.KeyValue = "1";
                }

                // A second pass in the same mode rebuilds the map from scratch. FCounter restarts
                // for each handler, so numbering is per handler, and localVariableCounter keeps
                // the largest count seen.
                foreach (var handler in h.Nodes)
                {
                    FVariables.Clear();
                    FCounter = 0;
                    RefreshLocalVariableNames(handler);
                    localVariableCounter = Math.Max(FCounter, localVariableCounter);
                }

                FUseRegisters = true;

                if (bSmallOptimization)
                    FMaxLocalVariableIndex = 25;

                foreach (var handler in h.Nodes)
                {
                    FVariables.Clear();
                    FCounter = 0;
                    RefreshLocalVariableNames(handler);
                    localVariableCounter = Math.Max(FCounter, localVariableCounter);
                }

                FixParents(handlers);

                // <Self> is removed from the globals before counting, so it is not ranked; it is
                // mapped to H.Registers.Self afterwards.
                FGlobalVariables.Remove("<Self>");

                foreach (var handler in h.Nodes)
                {
                    CountGlobalVariables(handler);
                }

                // Globals are sorted by usage in ascending order, and only the last key entries
                // keep a register. Example: localVariableCounter 4 gives key 20 and FCounter 70,
                // so the 20 most used globals get $F through $Y. With 9 or more locals, key stays
                // 0 and the list is emptied. FGlobalVariablesUsage is not cleared here, so counts
                // from earlier groups add up.
                if (!bSmallOptimization)
                {
                    var variables = new List<KeyValuePair<string, int>>(FGlobalVariablesUsage);

                    variables.Sort(
                        (firstPair, nextPair) => firstPair.Value.CompareTo(nextPair.Value)
                    );

                    FVariables.Clear();

                    var key = 0;
                    if (localVariableCounter < 9)
                        key = 24 - localVariableCounter;

                    while (variables.Count > key)
                        variables.RemoveAt(0);

                    FCounter = 66 + localVariableCounter;

                    foreach (var variable in variables)
                    {
                        FVariables.Add(variable.Key, "$" + (char) FCounter);
                        FCounter++;
                    }

                    FVariables.Add("<Self>", H.Registers.Self);

                    foreach (var handler in h.Nodes)
                    {
                        OptimizeGlobalVariables(handler);
                    }
                }
                else
                {
                    FVariables.Clear();
                    FVariables.Add("<Self>", H.Registers.Self);
                    foreach (var handler in h.Nodes)
                    {
                        OptimizeGlobalVariables(handler);
                    }
                }

                // module.utx is re-read from root for every group, so only the last group's
                // FVariables mapping ends up in obj. The Goal written there is the name of the
                // directory two levels above root.
                RewriteModuleUtx(root, obj, FindGoal(root));
            }

            // The machine file carries the root directory's own name; for example, a root ending
            // in Pump gives Pump.utx.
            var machinePath = root + Path.DirectorySeparatorChar + Path.GetFileName(root) + ".utx";
            if (File.Exists(machinePath))
            {
                var machine = MetaTextParser.ParseFile(machinePath);
                var stateMachine = ValidateHandlersUsage(machine);
                // Handlers that ValidateStateMachine found unbound to any transition are removed
                // from the last group before optimizing.
                if (goal != null) goal.RemoveNodes(FHandlersToDelete);
                RemoveActivatorSourceId(handlers);
                FixParents(handlers);
                // RunOptimization repeats until a round reports zero applied rewrites.
                while (RunOptimization(handlers, goal, stateMachine) > 0)
                {
                }

                if (goal != null)
                {
                    goal.RemoveNodes(FHandlersToDelete);
                }

                // In small optimization mode, locals are renamed once more, still with registers,
                // so that handlers produced by the splitting passes are covered too.
                if (bSmallOptimization)
                {
                    foreach (var h in handlers.Nodes)
                    {
                        if (h.Key == "<root>") continue;
                        foreach (var handler in h.Nodes)
                        {
                            FVariables.Clear();
                            FCounter = 0;
                            RefreshLocalVariableNames(handler);
                            localVariableCounter = Math.Max(FCounter, localVariableCounter);
                        }
                    }
                }

                // For each group, FOptimizer runs first, and then CalculateHandlerTypes replaces
                // each handler's value with its type bit mask, using the machine to look up
                // activators.
                foreach (var h in handlers.Nodes)
                {
                    if (h.Key == "<root>") continue;
                    Console.WriteLine(@"[AI] Оптимизация обработчиков");
                    Console.WriteLine(@"[AI] Сработало правил: {0}", FOptimizer.Fire(h.Nodes));
                    CalculateHandlerTypes(h, stateMachine);
                }

                // RewriteStateMachine merges and prunes states before the machine is serialized
                // into obj.
                FixParents(stateMachine);
                RewriteStateMachine(stateMachine);
                var machineCode = machine.Serialize().TrimStart();
                File.WriteAllBytes(obj + Path.DirectorySeparatorChar + Path.GetFileName(root) + ".utx",
                    System.Text.Encoding.GetEncoding(1251).GetBytes(machineCode)
                );
            }

            // handlers.utx is written whether or not a machine file existed.
            var handlerCode = handlers.Serialize().TrimStart();

            File.WriteAllBytes(obj + Path.DirectorySeparatorChar + @"handlers.utx",
                System.Text.Encoding.GetEncoding(1251).GetBytes(handlerCode)
            );
        }
    }
}
