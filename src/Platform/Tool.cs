/*
 * Runs external executables and returns their exit code. The public overload builds the executable
 * path from a folder, a name, the platform separator and the executable extension, then waits for
 * the process to finish. The private overload hides the window and redirects either standard error
 * or standard output. It drains that stream line by line, waits for exit, and returns the exit
 * code. It returns -1 when the process does not start and -2 when anything throws.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Zalnovel.Platform {
    public static class Tool {
        /// <summary>
        /// Example: root "bin" and name "tool" become bin, the separator, tool, a dot and the
        /// platform extension; the result is whatever ExecuteAndWait returns.
        /// </summary>
        public static int Execute(string root, string name, string arguments) {
            return
                new BackgroundProcess
                        {
                            StartInfo =
                                {
                                    Arguments = arguments,
                                    FileName = root + Os.Separator + name + "." + Os.Executable
                                }
                        }.ExecuteAndWait();
        }

        private static int Execute(string command, string arguments, string workingDirectory, bool catchStdErr = true) {
            try {
                var process = new BackgroundProcess();
                // Exactly one stream is redirected: standard error when catchStdErr is true,
                // otherwise standard output.
                process.StartInfo.RedirectStandardOutput = !catchStdErr;
                process.StartInfo.RedirectStandardError = catchStdErr;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = command;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.WorkingDirectory = workingDirectory;

                if (!catchStdErr) {
                    // Code page 866 applies only to redirected standard output; standard error
                    // keeps the default decoding.
                    process.StartInfo.StandardOutputEncoding = Encoding.GetEncoding(866);
                }

                if (!process.Start()) {
                    return -1;
                }

                string output = "";

                // The redirected stream is read to its end, and the exit awaited, before ExitCode is
                // read, so the child cannot stall on a full pipe.
                if (catchStdErr) {
                    while (!process.StandardError.EndOfStream) {
                        if (process.StandardError.Peek() != -1) {
                            output += process.StandardError.ReadLine() + Environment.NewLine;
                        }
                    }

                    // Any text still buffered after EndOfStream is appended with ReadToEnd.
                    if (process.StandardError.Peek() != -1) {
                        output += process.StandardError.ReadToEnd();
                    }
                }
                else {
                    while (!process.StandardOutput.EndOfStream) {
                        if (process.StandardOutput.Peek() != -1) {
                            output += process.StandardOutput.ReadLine() + Environment.NewLine;
                        }
                    }

                    if (process.StandardOutput.Peek() != -1) {
                        output += process.StandardOutput.ReadToEnd();
                    }
                }

                process.WaitForExit();
                return process.ExitCode;
            }
            catch (Exception) {
            }

            // -2 marks an exception, which keeps it distinct from -1 for a process that did not
            // start.
            return -2;
        }
    }
}
