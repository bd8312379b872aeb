using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using LHService;
using Xunit;

namespace Tests
{
    /// <summary>ProjectInstaller after install, with the sc of the folder put first on PATH.</summary>
    public class ProjectInstallerTests
    {
        readonly string dir = Run.NewFolder();

        // installutil creates the installer and commits the install; Mono's Installer.Commit
        // raises no event, so this raises Committed on each installer as .NET's Commit does.
        static void InstallAndCommit(string scFolder, string standInDir)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // The colon separator is the Unix PATH form. Putting the folder first means its sc is
            // found before any other.
            Environment.SetEnvironmentVariable("PATH", scFolder + ":" + path);
            Environment.SetEnvironmentVariable("STANDIN_DIR", standInDir);
            try
            {
                // OnCommitted is protected, so it is reached through reflection. An empty
                // Hashtable stands for the saved install state.
                MethodInfo onCommitted = typeof(Installer).GetMethod("OnCommitted", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (Installer installer in new ProjectInstaller().Installers)
                    onCommitted.Invoke(installer, new object[] { new Hashtable() });
            }
            finally
            {
                // The finally block restores PATH and clears STANDIN_DIR even if a handler throws.
                // These variables are process-wide and would otherwise leak into later tests.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("STANDIN_DIR", null);
            }
        }

        [Fact]
        public void Commit_SetsRestartOnFailure_ThenStartsService()
        {
            InstallAndCommit(Run.Stubs, dir);
            // The recovery options must be set before the start. These two lines are the only
            // records expected in the log.
            Assert.Equal(new[] { "sc failure LHService reset= 9 actions= restart/60000", "sc start LHService" },
                File.ReadAllLines(Path.Combine(dir, "stand-ins.log")));
        }

        [Fact]
        public void Commit_ScFails_LogsBothExitCodes()
        {
            // Because sc links to /bin/false, every sc call exits with code 1.
            Process.Start("ln", "-s /bin/false " + Path.Combine(dir, "sc")).WaitForExit();
            string log = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"..\..\log\Service" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            // Deleting the dated log first means the text read afterwards comes only from this
            // commit.
            File.Delete(log);
            InstallAndCommit(dir, dir);
            string text = File.ReadAllText(log);
            Assert.Contains("Failed set recovery options. exitCode=1", text);
            // Both messages must appear, so a failure to set recovery options must not stop the
            // start attempt.
            Assert.Contains("Failed to start LHService after install. exitCode=1", text);
        }
    }
}
