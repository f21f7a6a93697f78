/*
 * The attributes map each command-line flag to a property: mode, input folder, output, core
 * program path, and a native switch that Run compares against -native.
 */
using Zalnovel.Model;
using Zalnovel.Platform;

namespace Zalnovel.Tools.ALDADEX {
    public class CommandLineArguments {
        [CommandLineArgument("-mode",       "")]        public string Mode { get; set; }
        [CommandLineArgument("-inputdir",   "")]        public string Input { get; set; }
        [CommandLineArgument("-output",     "")]        public string Output { get; set; }
        [CommandLineArgument("-corepath",   "")]        public string CorePath { get; set; }
        [CommandLineArgument("-native",     "", "")]    public string Native { get; set; }
    }
}
