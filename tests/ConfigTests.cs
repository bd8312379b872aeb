/*
 * Checks how MyUtils reads, writes and validates config.ini, with the repository's shipped
 * config.ini as the starting text for each test. Each test writes its own copy at the path MyUtils
 * reads, and Dispose deletes it afterwards, so no test sees another's file. ServiceTests also
 * reuses Shipped to write a config with a key removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using LHService;
using Xunit;

namespace Tests
{
    /// <summary>The config.ini rules that the service's start rests on, in MyUtils.</summary>
    public class ConfigTests : IDisposable
    {
        // Where MyUtils reads config.ini: two folders above the running program's folder.
        static readonly string Ini = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"..\..\config.ini";
        /// <summary>
        /// Shipped comes from the repository's LHService folder, not from the output folder, so
        /// tests use the config as it ships.
        /// </summary>
        internal static readonly string Shipped = File.ReadAllText(Path.Combine(Run.Repo, "LHService", "config.ini"));

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it, so the ini file is removed
        /// after every test.
        /// </summary>
        public void Dispose() => File.Delete(Ini);

        [Fact]
        public void CheckIni_FailsForMissingFileOrKey()
        {
            // Deleting the file first gives the missing-file case. The later steps then rewrite
            // the file before each CheckIni call.
            File.Delete(Ini);
            Assert.False(MyUtils.CheckIni());
            File.WriteAllText(Ini, Shipped);
            Assert.True(MyUtils.CheckIni());
            // Removing the whole empty scanEndKey line shows that CheckIni fails when a key is
            // missing, even when its value would be empty.
            File.WriteAllText(Ini, Shipped.Replace("scanEndKey=\n", ""));
            Assert.False(MyUtils.CheckIni());
        }

        [Fact]
        public void UpdateIni_ThenSelectIni_KeepsEachTypeAndTheOtherKeys()
        {
            // The non-ASCII printer name tests that text outside ASCII survives the writes that
            // UpdateIni makes to other keys.
            File.WriteAllText(Ini, Shipped.Replace("printerName=\n", "printerName=收银打印机\n"));
            Assert.Equal(true, MyUtils.SelectIni("Common", "supportLog", typeof(bool)));
            MyUtils.UpdateIni("Common", "tickInterval", -5);
            MyUtils.UpdateIni("Device", "printerBaudrate", 115200u);
            MyUtils.UpdateIni("Common", "supportLog", false);
            MyUtils.UpdateIni("CaptureAmount", "serialPortParity", Parity.Even);
            MyUtils.UpdateIni("CaptureAmount", "serialPortInName", "COM9");
            Assert.Equal(-5, MyUtils.SelectIni("Common", "tickInterval", typeof(int)));
            Assert.Equal(115200u, MyUtils.SelectIni("Device", "printerBaudrate", typeof(uint)));
            Assert.Equal(false, MyUtils.SelectIni("Common", "supportLog", typeof(bool)));
            Assert.Equal(Parity.Even, MyUtils.SelectIni("CaptureAmount", "serialPortParity", typeof(Parity)));
            Assert.Equal("COM9", MyUtils.SelectIni("CaptureAmount", "serialPortInName", typeof(string)));
            // herSerialPortName is never updated. It must still hold its shipped value after the
            // writes to its section.
            Assert.Equal("COM6", MyUtils.SelectIni("CaptureAmount", "herSerialPortName", typeof(string)));
            Assert.Equal("收银打印机", MyUtils.SelectIni("Device", "printerName", typeof(string)));
            // The section header must still come first in the file after the updates.
            Assert.StartsWith("[Common]", File.ReadAllText(Ini, Encoding.ASCII));
            Assert.True(MyUtils.CheckIni());
        }

        [Fact]
        public void SelectIni_UnknownParityLetter_Throws()
        {
            // Only the letter's case changes. The lowercase letter is not a key in SelectIni's
            // lookup, so the read throws instead of returning a Parity.
            File.WriteAllText(Ini, Shipped.Replace("serialPortParity=N", "serialPortParity=n"));
            Assert.Throws<KeyNotFoundException>(() => MyUtils.SelectIni("CaptureAmount", "serialPortParity", typeof(Parity)));
        }
    }
}
