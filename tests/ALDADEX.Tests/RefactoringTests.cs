/*
 * Exercises three Refactor text helpers: renaming a name, substituting arguments and advancing a
 * step label.
 */
using System.Collections.Generic;
using Xunit;
using Zalnovel.Refactoring;

namespace ALDADEX.Tests
{
    public class RefactoringTests
    {
        [Fact]
        public void ReplaceMatchesWholeNamesOnly()
        {
            // x is renamed wherever it stands alone, including inside <f:x> and before .a, but not
            // inside xy.
            Assert.Equal("z, xy, <f:z>, z.a, z", Refactor.Replace("x, xy, <f:x>, x.a, x", "x", "z"));
            Assert.Equal("xx", Refactor.Replace("x", "x", "xx"));
        }

        [Fact]
        public void UpdateValueFollowsOneLevelOfArguments()
        {
            var arguments = new Dictionary<string, string> { { "a", "<b>" }, { "b", "5" }, { "?t", "$B" } };
            // <a> maps to <b>, which then becomes 5, while ?t maps straight to $B.
            Assert.Equal("<f:5,5,$B>", Refactor.UpdateValue("<f:<a>,<b>,?t>", arguments));
        }

        [Fact]
        public void IncreaseStepKeepsWidthAndBumpsLetters()
        {
            // 09 carries to 10 and keeps two digits.
            Assert.Equal("10", Refactor.IncreaseStep("09"));
            Assert.Equal("03", Refactor.IncreaseStep("02"));
            // A final letter advances, and z appends a new a instead of wrapping.
            Assert.Equal("1b", Refactor.IncreaseStep("1a"));
            Assert.Equal("1za", Refactor.IncreaseStep("1z"));
        }
    }
}
