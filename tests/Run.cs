/*
 * Shared helpers that locate the repository, start processes with Mono path mapping and extra
 * environment variables, wait for them with a time limit, and make fresh temporary folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the built programs and scripts as their user does, from the repository.</summary>
    static class Run
    {
        /// <summary>
        /// Four levels above the test output folder is taken as the repository root.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Stubs = Path.Combine(Repo, "stubs");

        public static Process Start(string file, string args, string workDir, params string[] env)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = workDir };
            // MONO_IOMAP=all makes Mono map backslashes and case differences in the programs'
            // paths to real files.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // env holds name/value pairs, read two at a time. An odd count would index past the
            // end.
            for (int i = 0; i < env.Length; i += 2)
                info.EnvironmentVariables[env[i]] = env[i + 1];
            return Process.Start(info);
        }

        public static int Wait(Process p)
        {
            // A process still running after 60 seconds fails the test instead of hanging it.
            // ExitCode is read only after the exit.
            Assert.True(p.WaitForExit(60000), "timed out");
            return p.ExitCode;
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so each call makes a new, empty
            // folder.
            string dir = Path.Combine(Path.GetTempPath(), "vspd-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A missing file counts as empty text, so tests can compare against "" before anything has
        /// been written.
        /// </summary>
        public static string ReadOrEmpty(string path) => File.Exists(path) ? File.ReadAllText(path) : "";
    }
}
