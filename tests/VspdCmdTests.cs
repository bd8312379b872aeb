/*
 * Runs vspdCmd64 and vspdCmd under mono in a fresh folder for each test. The driver's pair list is
 * kept in pairs.txt, named by VSPD_PAIRS, and the native library comes from the stubs folder
 * unless a test leaves it out. Tests check the pair file and the dated log, where each record must
 * start with a timestamp.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>vspdCmd64 and vspdCmd, each copied into a fresh folder and run with mono.</summary>
    public class VspdCmdTests
    {
        /// <summary>
        /// Each log record starts at the beginning of a line with ## and a date-time down to
        /// milliseconds.
        /// </summary>
        const string Stamp = @"^##\d{4}-\d\d-\d\d \d\d:\d\d:\d\d:\d{3} ";
        readonly string dir = Run.NewFolder();

        /// <summary>
        /// The program is copied into the test folder once and then reused. An empty
        /// LD_LIBRARY_PATH leaves the stub library out of the search path.
        /// </summary>
        int Cmd(string program, string args, bool withLibrary = true)
        {
            string exe = Path.Combine(dir, program + ".exe");
            if (!File.Exists(exe))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program + ".exe"), exe);
            return Run.Wait(Run.Start("mono", exe + " " + args, dir,
                "VSPD_PAIRS", Path.Combine(dir, "pairs.txt"),
                "LD_LIBRARY_PATH", withLibrary ? Path.Combine(Run.Stubs, "bin") : ""));
        }

        string Pairs => Run.ReadOrEmpty(Path.Combine(dir, "pairs.txt"));
        string Log => Run.ReadOrEmpty(Path.Combine(dir, "log", DateTime.Now.ToString("yyyyMMdd") + ".txt"));

        [Fact]
        public void CreatePair_DriverHoldsPair_LogHasSuccessLine()
        {
            Assert.Equal(0, Cmd("vspdCmd64", "createpair COM5 COM6"));
            Assert.Equal("COM5 COM6\n", Pairs);
            // Multiline lets ^ and $ match at each line. \r? accepts lines ending in CRLF.
            Assert.Matches(new Regex(Stamp + @"success to create COM5,COM6!\r?$", RegexOptions.Multiline), Log);
        }

        [Theory]
        [InlineData("vspdCmd64")]
        [InlineData("vspdCmd")]
        public void CreatePairThenDeleteAll_DriverEmpty(string program)
        {
            Assert.Equal(0, Cmd(program, "createpair COM5 COM6"));
            Assert.Equal("COM5 COM6\n", Pairs);
            Assert.Equal(0, Cmd(program, "deleteall"));
            Assert.Equal("", Pairs);
        }

        [Fact]
        public void MissingLibrary_ErrRecordEndsItsLine_ExitsNormally()
        {
            // Without the library, deleteall still exits with 0 and logs a DllNotFoundException
            // record.
            Assert.Equal(0, Cmd("vspdCmd64", "deleteall", withLibrary: false));
            Assert.Equal(0, Cmd("vspdCmd64", "createpair COM5 COM6"));
            Assert.Matches(new Regex(Stamp + @"err:System.DllNotFoundException", RegexOptions.Multiline), Log);
            // The success record must start its own line after the error record, which shows that
            // the error record ended its line.
            Assert.Matches(new Regex(Stamp + @"success to create COM5,COM6!\r?$", RegexOptions.Multiline), Log);
        }

        [Fact]
        public void QueryBus_LogsEachPortWithPartner_ThenNoPortAfterDeleteAll()
        {
            // Exit codes of the setup calls are not checked here. Only querybus's exit code and
            // log lines are asserted.
            Cmd("vspdCmd64", "createpair COM5 COM6");
            Cmd("vspdCmd64", "createpair COM7 COM8");
            Assert.Equal(0, Cmd("vspdCmd64", "querybus"));
            // Each pair is listed from both ends, so two pairs give four lines.
            foreach (string line in new[] { "COM5 connected to COM6", "COM6 connected to COM5", "COM7 connected to COM8", "COM8 connected to COM7" })
                Assert.Matches(new Regex(Stamp + "port " + line + @"\r?$", RegexOptions.Multiline), Log);
            Cmd("vspdCmd64", "deleteall");
            Assert.Equal(0, Cmd("vspdCmd64", "querybus"));
            // After deleteall, querybus logs a single no-port line instead of port lines.
            Assert.Matches(new Regex(Stamp + @"no port on the bus!\r?$", RegexOptions.Multiline), Log);
        }
    }
}
