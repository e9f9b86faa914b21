/*
 * Tests the tool's command-line parsing and help output, and provides the console-capturing runner
 * that the end-to-end program tests reuse. Run executes the real entry point in-process and
 * returns everything it printed.
 */
using System;
using System.IO;
using Xunit;

namespace Garranix.Tools.ACAFRS.Tests
{
    public class CmdParamsTests
    {
        /// <summary>
        /// Runs the assembly's entry point with the given arguments, as if started from the command
        /// line, and returns its console output.
        /// </summary>
        internal static string Run(params string[] args)
        {
            TextWriter oldOut = Console.Out;
            StringWriter writer = new StringWriter();
            // Console.Out is process-wide, so it is redirected only for the length of this call.
            Console.SetOut(writer);
            try
            {
                typeof(CmdParams).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored in finally so that an exception from the entry point does not leave
                // later tests writing into this writer.
                Console.SetOut(oldOut);
            }
            return writer.ToString();
        }

        [Fact]
        public void HelpListsTheOptions()
        {
            foreach (string sArg in new[] { "/?", "-h" })
            {
                string sOutput = Run(sArg);
                Assert.Contains("ACAFRS [options]", sOutput);
                foreach (string sOption in new[] { "/L or /Log", "/V or /Verbose", "/K: or /Key:", "/D: or /Dir:" })
                {
                    Assert.Contains(sOption, sOutput);
                }
            }
        }

        [Fact]
        public void ParsesFormsValuesAndRepeats()
        {
            // Covers a value in the next argument, "=" and ":" separators, stripped double and
            // single quotes, bare switches and a repeat of "c" in upper case.
            CmdParams Params = new CmdParams(new[] { "-a", "1", "--b=2", "/c:\"x y\"", "/C:3", "-e", "/F", "-G", "'7'", "-k", @"C:\x=y" });
            Assert.Equal("1", Params["a"]);
            Assert.Equal("2", Params["b"]);
            // The repeated "/C:3" is ignored: keys are matched case-insensitively and the first
            // value wins.
            Assert.Equal("x y", Params["c"]);
            Assert.Equal("true", Params["e"]);
            Assert.Equal("true", Params["f"]);
            Assert.Equal("7", Params["g"]);
            // Only the first separator splits an argument; the ":" and "=" inside the value are
            // kept.
            Assert.Equal(@"C:\x=y", Params["k"]);
            Assert.Null(Params["x"]);
            // Seven distinct keys remain (a, b, c, e, f, g, k), because "C" merged into "c".
            Assert.Equal(7, Params.Count);
        }
    }
}
