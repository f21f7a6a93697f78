/*
 * Checks how CommandLineArgumentsParser turns flag and value pairs into a CommandLineArguments
 * object.
 */
using Xunit;
using Zalnovel.Platform;
using Zalnovel.Tools.ALDADEX;

namespace ALDADEX.Tests
{
    public class PlatformTests
    {
        [Fact]
        public void ArgumentsParserReadsMandatoryAndOptionalOptions()
        {
            // Without -corepath the whole parse returns null, so that option is required.
            Assert.Null(CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(new[] { "-mode", "m", "-inputdir", "i", "-output", "o" }));
            var plain = CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(new[] { "-mode", "m", "-inputdir", "i", "-output", "o", "-corepath", "c" });
            Assert.Equal("i", plain.Input);
            Assert.Equal("c", plain.CorePath);
            // Native is an empty string when the option is absent.
            Assert.Equal("", plain.Native);
            // The token after -native is taken as its value even though it begins with a dash.
            var small = CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(new[] { "-native", "-native", "-mode", "m", "-inputdir", "i", "-output", "o", "-corepath", "c" });
            Assert.Equal("-native", small.Native);
            // A trailing -mode with no value still parses and leaves Mode empty.
            var last = CommandLineArgumentsParser.ParseArguments<CommandLineArguments>(new[] { "-inputdir", "i", "-output", "o", "-corepath", "c", "-mode" });
            Assert.Equal("", last.Mode);
        }
    }
}
