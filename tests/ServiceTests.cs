using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>LHService started by the README's command, in a fresh run folder each test.</summary>
    public class ServiceTests
    {
        readonly string root = Run.NewFolder();

        // mono-service catches SIGTERM only once OnStart has returned; then the stop runs OnStop.
        void StartAndStop(string words = "")
        {
            // The script gets the run folder, then any extra words such as --unstartLHClient.
            Process service = Run.Start("bash", "LHService/start-service.sh " + root + " " + words, Run.Repo);
            DateTime end = DateTime.Now.AddSeconds(60);
            // The loop polls every 100 ms for up to 60 seconds. It fails early if the service
            // exits before it is ready for SIGTERM.
            while (!CatchesSigterm(service))
            {
                Assert.True(DateTime.Now < end && !service.HasExited, "the service did not start");
                Thread.Sleep(100);
            }
            Run.Wait(Process.Start("kill", "-TERM " + service.Id));
            Assert.Equal(0, Run.Wait(service));
        }

        static bool CatchesSigterm(Process p)
        {
            // SigCgt in /proc/<pid>/status is a hex mask of caught signals, where bit n-1 stands
            // for signal n. Bit 14 is therefore signal 15, SIGTERM.
            string mask = File.ReadAllLines("/proc/" + p.Id + "/status").First(l => l.StartsWith("SigCgt:")).Substring(7).Trim();
            return (Convert.ToUInt64(mask, 16) & (1UL << 14)) != 0;
        }

        string StandIns => Run.ReadOrEmpty(Path.Combine(root, "stand-ins.log"));
        string Pairs => Run.ReadOrEmpty(Path.Combine(root, "vspd_pairs.txt"));
        /// <summary>
        /// name is a format string filled with the current time, for example
        /// "Service{0:yyyyMMdd}.log" for today's service log.
        /// </summary>
        string Log(string name) => Run.ReadOrEmpty(Path.Combine(root, "log", string.Format(name, DateTime.Now)));

        // The client runs on its own, so its record may come a moment after the service started.
        bool ClientStarted()
        {
            // This waits up to about 5 seconds (50 × 100 ms) for the client's record.
            for (int i = 0; i < 50 && !StandIns.Contains("LHClient"); i++)
                Thread.Sleep(100);
            return StandIns.Contains("LHClient");
        }

        [Fact]
        public void FirstStart_InstallsDriver_CreatesPair_StartsClient()
        {
            StartAndStop();
            Assert.True(ClientStarted());
            // The expected order is a driver status check, the driver setup and then the client.
            // Each record ends in a newline.
            Assert.Equal("devcon status VSBC7\nvsbsetup\nLHClient\n", StandIns);
            Assert.Equal("COM5 COM6\n", Pairs);
            Assert.Contains("success to create vspd_pairs COM5 and COM6", Log("Service{0:yyyyMMdd}.log"));
            Assert.Contains("success to create COM5,COM6!", Log("{0:yyyyMMdd}.txt"));
        }

        [Fact]
        public void SecondStart_LogsInstalled()
        {
            StartAndStop();
            StartAndStop();
            Assert.Contains("Installed!", Log("Service{0:yyyyMMdd}.log"));
            // Exactly one line may equal vsbsetup, so the second start must not run the setup
            // again.
            Assert.Single(StandIns.Split('\n'), "vsbsetup");
        }

        [Fact]
        public void UnstartLHClient_DoesNotStartClient()
        {
            StartAndStop("--unstartLHClient");
            Assert.Contains("success to create vspd_pairs COM5 and COM6", Log("Service{0:yyyyMMdd}.log"));
            Assert.False(ClientStarted());
        }

        [Fact]
        public void KeyMissingFromConfig_NoPair()
        {
            // The config goes into the run folder with herSerialPortName removed, before the
            // service starts.
            File.WriteAllText(Path.Combine(root, "config.ini"), ConfigTests.Shipped.Replace("herSerialPortName=COM6\n", ""));
            StartAndStop();
            Assert.Contains("Failed to open sqliteDB vspd_pairs.", Log("Service{0:yyyyMMdd}.log"));
            // With the key missing, no pair is written, so the pairs file stays absent or empty.
            Assert.Equal("", Pairs);
        }
    }
}
