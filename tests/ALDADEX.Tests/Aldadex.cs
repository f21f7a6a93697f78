/*
 * Shared helpers for the end-to-end tests. Folder makes a fresh project folder and Write puts
 * source files into it. Run builds the standard command line and hands it to Start, which launches
 * the tool and captures stdout and the exit code. Read fetches a compiled file from the Debug/obj
 * folder the tool writes under the project. Output places the archive one level above the project
 * folder, inside the same unique temp root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ALDADEX.Tests
{
    /// <summary>
    /// Starts the built aldadex.exe under mono in a child process, on input folders laid out as
    /// &lt;tmp&gt;/g/x/&lt;name&gt;, so the goal is "g". Files are written and read in Windows-1251.
    /// </summary>
    static class Aldadex
    {
        public static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

        public static string Core
        {
            get
            {
                // Walks up from the test binary folder until a stubs/core file is found. If no
                // ancestor has one, the walk reaches the filesystem root, where GetDirectoryName
                // returns null and Path.Combine throws.
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "core"))) dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs", "core");
            }
        }

        public static string Folder(string name)
        {
            // A new GUID per call gives each test its own tree.
            var root = Path.Combine(Path.GetTempPath(), "aldadex-" + Guid.NewGuid().ToString("N"));
            var folder = Path.Combine(root, "g", "x", name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void Write(string folder, string file, params string[] lines)
        {
            var path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Lines are joined with \n and end with one, so the written sources never contain \r.
            File.WriteAllBytes(path, Cp1251.GetBytes(string.Join("\n", lines) + "\n"));
        }

        public static string Read(string folder, string file)
        {
            // Strips \r so that assertions can use \n whatever line ending the tool writes.
            return Cp1251.GetString(File.ReadAllBytes(Path.Combine(folder, "Debug", "obj", file))).Replace("\r", "");
        }

        public static int Start(out string output, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aldadex.exe");
            // Arguments are joined with spaces as given, so callers must quote paths themselves,
            // as Run does for the input folder and the output.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Cp1251
            };
            using (var process = Process.Start(info))
            {
                // Reading stdout to the end before WaitForExit keeps the child from stalling on a
                // full pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static int Run(string folder, out string output, params string[] extra)
        {
            // Fixed options come first and extras follow -corepath. For example, "-native" gives
            // "... -corepath <core> -native".
            var args = new[] { "-mode", "x", "-inputdir", "\"" + folder + "\"", "-output", "\"" + Output(folder) + "\"", "-corepath", Core };
            var all = new string[args.Length + extra.Length];
            args.CopyTo(all, 0);
            extra.CopyTo(all, args.Length);
            return Start(out output, all);
        }

        public static string Output(string folder)
        {
            return Path.Combine(Path.GetDirectoryName(folder), "out.tar");
        }
    }
}
