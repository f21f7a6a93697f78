/*
 * Main parses the command line into CommandLineArguments and hands them to Run. Run registers
 * rules, picks a conversion path from what the input folder holds, and writes results into
 * Debug/obj under that folder. It then starts the program at CorePath to pack obj into the output.
 * The scheme path copies each top-level .utx into obj, expands template instances from Templates
 * into their schemes, turns per-instance Links into numbered link sections, and rewrites each copy
 * in code page 1251. FCode carries the conversion result into the exit code, and any exception
 * that reaches Run's try block becomes -1.
 */
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using Zalnovel.Refactoring;
using System.Collections.Generic;
using System.IO;
using System;

namespace Zalnovel.Tools.ALDADEX
{
    public partial class Program
    {
        private static int Run(CommandLineArguments args)
        {
            // Rules are registered before the try block, so an exception thrown here is not turned
            // into -1.
            FTransformator.AddRule(new RaiseActivatorTransform());
            FTransformator.AddRule(new RaiseEventTransform());
            FTransformator.AddRule(new AnswerTransform());
            FTransformator.AddRule(new AnswerShortTransform());
            FTransformator.AddRule(new SentToTargetTransform());
            FTransformator.AddRule(new SentSelfTargetTransform());
            FTransformator.AddRule(new SentSelfRegisterTransform());

            FOptimizer.AddRule(new MinimizeVerificationsTransform());
            FOptimizer.AddRule(new MinimizeVerificationsTransformDual());

            try
            {
                var input = args.Input;
                var output = args.Output;
                var corePath = args.CorePath;

                // Strips one double quote from each end, so an input of "proj" (with the quotes)
                // becomes proj; output and corePath are left as given. A null Input throws here,
                // and the catch returns -1.
                if (input.StartsWith("\"")) input = input.Substring(1);
                if (input.EndsWith("\"")) input = input.Substring(0, input.Length - 1);

                var proc = new System.Diagnostics.Process();

                // Redirecting standard output needs UseShellExecute false, which is set below
                // before Start.
                proc.StartInfo.RedirectStandardOutput = true;

                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.UseShellExecute = false;

                // A handlers.utx file in the input folder selects Convert. Otherwise a Templates
                // folder or a scheme.utx / Scheme.utx file selects the scheme path, and anything
                // else goes to ConvertProtocol.
                if (File.Exists(input + Path.DirectorySeparatorChar + @"handlers.utx"))
                {
                    var debug = input + Path.DirectorySeparatorChar + "Debug";
                    var obj = input + Path.DirectorySeparatorChar + @"Debug" + Path.DirectorySeparatorChar +
                              @"obj";

                    // Each branch empties Debug and recreates Debug and obj before anything is
                    // written into obj, so output left from an earlier run is removed first.
                    PrepareTemporaryFolder(debug, obj);


                    // Native must equal the literal -native to pass true; any other value,
                    // including null, passes false.
                    var smallOptimization = args.Native == @"-native";
                    Convert(input, debug, obj, smallOptimization);

                    // Only this path checks FCode before printing. The core is still started
                    // afterwards, and a nonzero FCode is kept over the core's exit code.
                    if (FCode == 0)
                        Console.WriteLine("Conversion completed.");
                    else
                        Console.WriteLine("[FATAL] Conversion failed.");

                    proc.StartInfo.CreateNoWindow = true;
                    // All three paths give the core the same request: pack mode over obj, writing
                    // to output, with both paths quoted so that spaces survive.
                    proc.StartInfo.Arguments =
                        @"-main Eldavel.Framework.UtxTransformer.Scheme -mode ""pack"" -inputdir """ + obj +
                        @""" -output """ + output + @"""";
                }
                else
                {
                    var debug = input + Path.DirectorySeparatorChar + "Debug";
                    var obj = input + Path.DirectorySeparatorChar + "Debug" + Path.DirectorySeparatorChar + @"obj";

                    PrepareTemporaryFolder(debug, obj);

                    if (Directory.Exists(input + Path.DirectorySeparatorChar + @"Templates") || 
                        File.Exists(input + Path.DirectorySeparatorChar + @"scheme.utx") ||
                        File.Exists(input + Path.DirectorySeparatorChar + @"Scheme.utx"))
                    {
                        // Completion is printed here without looking at FCode.
                        ConvertScheme(input, debug, obj);
                        Console.WriteLine("Conversion completed.");
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.Arguments =
                            @"-main Eldavel.Framework.UtxTransformer.Scheme -mode ""pack"" -inputdir """ + obj +
                            @""" -output """ + output + @"""";
                    }
                    else
                    {
                        ConvertProtocol(input, debug, obj);
                        Console.WriteLine("Conversion completed.");
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.Arguments =
                            @"-main Eldavel.Framework.UtxTransformer.Scheme -mode ""pack"" -inputdir """ + obj +
                            @""" -output """ + output + @"""";
                    }
                }

                // CorePath is used as given, with no quote stripping; an empty path makes Start
                // throw, which ends in -1.
                proc.StartInfo.FileName = corePath;

                Console.WriteLine(@"Starting : {0}", corePath);

                if (proc.Start())
                {
                    // Output is read to its end, which waits until the core closes it.
                    Console.Write(proc.StandardOutput.ReadToEnd());
                    // Output is read before waiting because waiting first could stall both
                    // processes once the redirected pipe buffer fills.
                    proc.WaitForExit();
                    // A conversion failure takes precedence, and the core's exit code is used only
                    // while FCode is still 0. If Start returns false, FCode is returned unchanged.
                    if (FCode == 0) FCode = proc.ExitCode;
                }

                // Returns FCode, set to 1 on any registered error, else the core's exit code.
                return FCode;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Works on copies: every .utx directly in root (not those in Templates) is copied into
        /// obj, and only the copies are rewritten. File.Copy throws if a name already exists in
        /// obj, which the earlier emptying of Debug prevents.
        /// </summary>
        private static void ConvertScheme(string root, string debug, string obj)
        {
            var modules = new List<string>();

            foreach (var file in Directory.GetFiles(root, "*.utx"))
            {
                var fileName = Path.GetFileName(file);

                File.Copy(
                    file, obj + Path.DirectorySeparatorChar + fileName
                );

                var lowerName = fileName.ToLower();

                // ToLower makes the exclusion case-insensitive, so Module.UTX is also copied but
                // not processed.
                if (lowerName != @"module.utx" && lowerName != @"watermark.utx" && lowerName != @"ui.utx")
                {
                    modules.Add(obj + Path.DirectorySeparatorChar + fileName);
                }
            }

            foreach (var module in modules)
            {
                Console.WriteLine(@"Processing scheme: {0}", module);
                UpdateScheme(root, module);
            }

            RewriteModuleUtx(root, obj, FindGoal(root));
        }

        /// <summary>
        /// Each child of a top-level node other than &lt;root&gt; is treated as a scheme. Templates
        /// are expanded before links, so instances brought in from a template can carry their own
        /// Links for ExpandSchemeLinks to convert. If parsing returns null, the copy in obj stays
        /// as it was copied.
        /// </summary>
        private static void UpdateScheme(string root, string s)
        {
            var file = MetaTextParser.ParseFile(s);
            if (file == null) return;
            foreach (var node in file.Nodes)
            {
                if (node.Key == "<root>") continue;
                foreach (var scheme in node.Nodes)
                {
                    UpdateSchemeHive(root, scheme);
                    ExpandSchemeLinks(scheme);
                }
            }
            Console.WriteLine(@"Writing file: {0}", s);
            // The serialized text is trimmed at its start and written over the copy as code page
            // 1251 bytes, replacing the whole file.
            var content = file.Serialize().TrimStart();

            File.WriteAllBytes(s, System.Text.Encoding.GetEncoding(1251).GetBytes(content));
        }

        /// <summary>
        /// Turns each instance's Links children into directed link sections, then renumbers all
        /// links. With three existing links and instance Pump holding a child Valve with value
        /// inlet, section 4 gets To Valve, From Pump, Role inlet; with an empty value the role
        /// would be Valve. A Create child's value is copied over when present. A missing Instances
        /// or Links section throws NullReferenceException, which Run turns into -1.
        /// </summary>
        private static void ExpandSchemeLinks(MetaTextLine l)
        {
            var instances = l.QueryNode("Instances");
            var links = l.QueryNode("Links");

            // Counting starts at the existing link count, so new section keys follow on from it.
            FSections = links.Nodes.Count;

            var removeLinks = new List<MetaTextLine>();

            foreach (var instance in instances.Nodes)
            {
                var moreLinks = instance.QueryNode("Links");
                if (moreLinks != null)
                {
                    removeLinks.Add(instance);
                    foreach (var section in moreLinks.Nodes)
                    {
                        FSections++;

                        var linkSection = links.AddChildren(FSections.ToString(), "directed");
                        linkSection.AddChildren("To", section.Key);
                        linkSection.AddChildren("From", instance.Key);

                        var role = string.IsNullOrEmpty(section.KeyValue) ? section.Key : section.KeyValue;

                        linkSection.AddChildren("Role", role);

                        var create = section.QueryNode("Create");

                        if (create != null) linkSection.AddChildren("Create", create.KeyValue);

                    }
                }
            }

            // The Links children are removed only after all their sections were copied out,
            // leaving each instance without one.
            foreach (var instance in removeLinks)
            {
                instance.RemoveNode("Links");
            }

            var index = 0;
            var filler = 2;

            // Keys become 01, 02 and so on, or 001 to 100 once there are more than 99 links.
            // PadLeft never truncates, so a thousandth link would get 1000.
            if (links.Nodes.Count > 99) filler = 3;

            foreach (var link in links.Nodes)
            {
                index++;
                link.Key = index.ToString().PadLeft(filler, '0');
            }

            FixParents(instances);
            FixParents(links);
        }

        /// <summary>
        /// Replaces each instance whose value names Templates/&lt;value&gt;.utx with the template's
        /// instances and links, placed under the instance key. Candidates are collected first
        /// because the loop below removes and adds nodes in Instances. A template that fails to
        /// parse is skipped. A template lacking Template, Instances or Links prints an error and
        /// returns at once, leaving later instances unexpanded and the links not renumbered.
        /// </summary>
        private static void UpdateSchemeHive(string root, MetaTextLine l)
        {
            var processList = new List<MetaTextLine>();

            var instances = l.QueryNode("Instances");
            var links = l.QueryNode("Links");

            foreach (var instance in instances.Nodes)
            {
                var templateFile = root + Path.DirectorySeparatorChar + @"Templates" + Path.DirectorySeparatorChar +
                                   instance.KeyValue + ".utx";
                if (File.Exists(templateFile))
                {
                    processList.Add(instance);
                }
            }

            foreach (var instance in processList)
            {
                Console.WriteLine(@"Expanding template " + instance.KeyValue + " for node " + instance.Key);
                var module =
                    MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + @"Templates" +
                                             Path.DirectorySeparatorChar + instance.KeyValue + ".utx");

                if (module == null) continue;

                var template = module.QueryNode("Template");
                if (template == null)
                {
                    Console.WriteLine(@"[ERROR] Template file {0} is malformed!", instance.KeyValue + ".utx");
                    return;
                }

                var remap = new Dictionary<string, string>();

                // Загружаем свойства по умолчанию
                var properties = template.QueryNode("Properties");
                // A template without Properties gets an empty section, so every instance value
                // then produces a warning.
                if (properties == null) properties = template.AddNode("Properties");
                // Instance child nodes override the template defaults with the same key, and an
                // unknown key only warns. remap.Add below throws on a repeated property key, which
                // ends in -1 from Run.
                foreach (var node in instance.Nodes)
                {
                    var property = properties.QueryNode(node.Key);
                    if (property == null)
                    {
                        Console.WriteLine(@"[WARNING] Template {0} does not have property {1}!", instance.KeyValue,
                            node.Key);
                    } else property.KeyValue = node.KeyValue;
                }

                foreach (var node in properties.Nodes)
                {
                    remap.Add(node.Key, node.KeyValue);
                }

                // Заменяем имена на новые
                var templateInstances = template.QueryNode("Instances");
                if (templateInstances == null)
                {
                    Console.WriteLine(@"[ERROR] Could not find Instances section in scheme template {0}!", instance.KeyValue + ".utx");
                    return;
                }
                Refactor.UpdateProcedureBody(templateInstances, remap);
                var templateLinks = template.QueryNode("Links");
                if (templateLinks == null)
                {
                    Console.WriteLine(@"[ERROR] Could not find Links section in scheme template {0}!", instance.KeyValue + ".utx");
                    return;
                }
                Refactor.UpdateProcedureBody(templateLinks, remap);

                // The instance is removed only after all three sections were found; on an early
                // return it stays in Instances unexpanded.
                instances.RemoveNode(instance);
                // Заменяем имена ссылок
                foreach (var link in templateLinks.Nodes)
                {
                    var from = link.QueryNode("From");
                    var to = link.QueryNode("To");

                    if (from != null)
                    {
                        // Only names defined inside the template get the prefix: with instance
                        // Gate and inner Timer, From Timer becomes Gate.Timer, while a name from
                        // outside stays as it is. This lookup must run before the inner instances
                        // are renamed below, since it needs their unprefixed keys.
                        if (templateInstances.QueryNode(from.KeyValue) != null) from.KeyValue = instance.Key + "." + from.KeyValue;
                    }
                    if (to != null)
                        if (templateInstances.QueryNode(to.KeyValue) != null) to.KeyValue = instance.Key + "." + to.KeyValue;

                    // Sets a temporary key from the template name, the instance key and the link
                    // count plus 1, for example Door_Gate_5 with four links. The renumbering after
                    // the loop replaces it.
                    link.Key = instance.KeyValue + "_" + instance.Key + "_" + (links.Nodes.Count + 1);

                    links.AddChildren(link);
                }

                foreach (var inner in templateInstances.Nodes)
                {
                    // Inner instances get the same prefix as the link ends above, so From and To
                    // keep pointing at them.
                    inner.Key = instance.Key + "." + inner.Key;

                    instances.AddChildren(inner);
                }

            }

            // Same renumbering as in ExpandSchemeLinks, which runs after this and renumbers again.
            var index = 0;
            var filler = 2;

            if (links.Nodes.Count > 99) filler = 3;

            foreach (var link in links.Nodes)
            {
                index++;
                link.Key = index.ToString().PadLeft(filler, '0');
            }

            FixParents(instances);
            FixParents(links);
        }

        private static void ClearFolder(string folderName)
        {
            try
            {
                Directory.Delete(folderName, true);
            }
            catch (Exception)
            {
            }

            // When the recursive delete succeeds the folder is gone, so GetFiles throws
            // DirectoryNotFoundException, which PrepareTemporaryFolder ignores. The file-by-file
            // loops run only when that delete failed, and errors they hit propagate.
            var directory = new DirectoryInfo(folderName);

            foreach (var file in directory.GetFiles())
            {
                file.Delete();
            }

            foreach (var subDirectory in directory.GetDirectories())
            {
                ClearFolder(subDirectory.FullName);
                subDirectory.Delete();
            }
        }

        private static void PrepareTemporaryFolder(string debug, string obj)
        {
            try
            {
                if (Directory.Exists(debug)) ClearFolder(debug);
            }
            catch (Exception err)
            {
                // Any other exception is printed as fatal and rethrown to Run, which returns -1.
                if (!(err is DirectoryNotFoundException))
                {
                    Console.WriteLine(@"[FATAL] {0}", err.Message);
                    throw;
                }
            }

            // Backslashes are swapped for the platform separator first. CreateDirectory also
            // creates missing parents and does nothing for a folder that exists.
            Directory.CreateDirectory(debug.Replace("\\", Path.DirectorySeparatorChar.ToString()));
            Directory.CreateDirectory(obj.Replace("\\", Path.DirectorySeparatorChar.ToString()));
        }

        private static int Main(string[] args)
        {
            ConsoleExtensions.SetConsoleFont("Lucida Console");
            // Console output uses code page 1251, the same encoding UpdateScheme writes its files
            // in.
            Console.OutputEncoding = System.Text.Encoding.GetEncoding(1251);
            Console.WriteLine(@"[ZALNOVEL] Компилятор ALDADEX [Code Warrior]");
            Console.WriteLine(@"Версия: " + BuildInfo.BuildId);
            Console.WriteLine(@"© 2000-2016, Zalnovel Softworks");
            Console.WriteLine();
            Console.WriteLine(@"Анализ параметров командной строки:");

            var arguments = CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(args);
            // A null parse result prints the usage text and returns 0x70000001 without running any
            // conversion.
            if (arguments == null)
            {
                Console.WriteLine(@"[ERROR] Ошибка разбора параметров командной строки");
                CommandLineArgumentsParser.PrintDocumentation<CommandLineArguments>("aldadex.exe");
                return 0x70000001;
            }

            return Run(arguments);
        }

        /// <summary>
        /// Maps ExitCodes.Ok to 0; every other code prints an unknown-error message and returns
        /// 0x70000000, whatever the code was.
        /// </summary>
        private static int Fail(ExitCodes code)
        {
            if (code == ExitCodes.Ok) return 0;

            Console.WriteLine(@"[ERROR] Неизвестная ошибка");
            return 0x70000000;
        }
    }
}
