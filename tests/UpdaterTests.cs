/*
 * Integration tests that copy the built updater into a new temporary folder, put test files in
 * that folder, run the updater there under Mono, and check its exit code, standard output and the
 * files left behind. xUnit creates one instance per test, so each test gets its own folder from
 * the field initializer and constructor. Update can also find a message box by its title with
 * xdotool and press Return, so the updater can go on and exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DTALauncherUpdater.Tests
{
    /// <summary>
    /// Runs the built updater under Mono in a fresh game folder, as a user starts it there.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Goes up four levels from the test binary folder to the repository root, where the built
        /// updater and the stub launcher are found.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string Stub = Path.Combine(Root, "stubs/launcher");
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public UpdaterTests()
        {
            File.Copy(Path.Combine(Root, "src/bin/Debug/net48/DTALauncherUpdater.exe"), Path.Combine(dir, "DTALauncherUpdater.exe"));
        }

        void Put(string name, string from = null)
        {
            // Without a source file, the file holds only the text old, so it exists but its
            // content differs from the stub's.
            if (from == null)
                File.WriteAllText(Path.Combine(dir, name), "old");
            else
                File.Copy(from, Path.Combine(dir, name));
        }

        static string Run(string file, params string[] args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true });
            // Output is read before waiting, so a full pipe cannot block the child from exiting.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        // Starts the updater; with a box title, waits for that box and closes it.
        (int exitCode, string output) Update(string boxTitle = null)
        {
            var info = new ProcessStartInfo("mono", "DTALauncherUpdater.exe") { WorkingDirectory = dir, RedirectStandardOutput = true };
            // Lets Mono match file names without regard to case, as Windows does.
            info.Environment["MONO_IOMAP"] = "all";
            var p = Process.Start(info);
            // Output is read in the background while the test polls for the box.
            var output = p.StandardOutput.ReadToEndAsync();
            if (boxTitle != null)
            {
                string id = "";
                // Checks every 100 ms, up to 600 times (about 60 seconds), until a window id is
                // found or the updater exits.
                for (int i = 0; i < 600 && id == "" && !p.HasExited; i++, Thread.Sleep(100))
                    id = Run("xdotool", "search", "--name", boxTitle).Trim();
                Assert.NotEqual("", id);
                Run("xdotool", "key", "--window", id, "Return");
            }
            // Fails the test if the updater is still running after 60 seconds.
            Assert.True(p.WaitForExit(60000));
            return (p.ExitCode, output.Result);
        }

        bool Exists(string name) => File.Exists(Path.Combine(dir, name));

        [Fact]
        public void UpdatesTheLauncherOnceItHasExited()
        {
            Put("DTA.exe");
            Put("Launcher.exe_u", Stub);
            Put("DTA", "/bin/sleep");
            // This copy of sleep runs for 5 seconds, so the updater starts while this process is
            // still alive.
            var launcher = Process.Start(Path.Combine(dir, "DTA"), "5");

            var (exitCode, output) = Update();

            Assert.True(launcher.HasExited);
            Assert.Equal(0, exitCode);
            Assert.False(Exists("Launcher.exe_u"));
            Assert.Equal(File.ReadAllText(Stub), File.ReadAllText(Path.Combine(dir, "DTA.exe")));
            Assert.Contains("Launcher started in " + dir, output);
        }

        [Fact]
        public void WithTheOldLauncherPresentDeletesItAndInstallsTheUpdate()
        {
            Put("DTA_Launcher.exe");
            Put("Launcher.exe_u", Stub);
            Put("DTA.exe");

            var (exitCode, output) = Update();

            Assert.Equal(0, exitCode);
            Assert.False(Exists("DTA_Launcher.exe"));
            Assert.False(Exists("Launcher.exe_u"));
            Assert.Equal(File.ReadAllText(Stub), File.ReadAllText(Path.Combine(dir, "DTA.exe")));
            Assert.Contains("Launcher started in " + dir, output);
        }

        [Fact]
        public void WithoutAnUpdateFileSaysSoAndExits()
        {
            // With no files put in the folder, the updater must show this box and then exit with
            // code 0.
            Assert.Equal(0, Update("No client executable").exitCode);
        }

        [Fact]
        public void AFailedUpdateShowsTheError()
        {
            Put("DTA_Launcher.exe");
            // Both files hold only the placeholder text, and the test expects the failure box and
            // the error text in the output.
            Put("Launcher.exe_u");

            Assert.Contains("Returned error was:", Update("Client update failed").output);
        }
    }
}
