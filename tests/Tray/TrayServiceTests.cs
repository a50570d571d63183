/*
 * Builds the tray's Form1 against the service named by three environment variables and drives it
 * through reflection, calling its private fields, properties and timer callback by name.
 * Application.DoEvents pumps the updates Form1 queues. One test points at a build that does not
 * exist; the others point at the repo build run by mono-service. The status file is always the
 * lock file's path plus ".status", shared by the tray and the hand-started service. Each test
 * disposes the tray icon and the timers it does not want to fire, since these belong to the form,
 * not to the test host.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TalroTec;
using Xunit;

namespace Tests.Tray
{
    /// <summary>
    /// Form1 created as Program creates it, on an X display (Xvfb, DISPLAY set), watching EldeRix from the repo build
    /// (EldeRix/bin/Debug/net48) run under mono-service through the service manager stand-in.
    /// </summary>
    public class TrayServiceTests
    {
        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, and the loop climbs its
        /// folders until one holds AlarmMonitoring.slnx.
        /// </summary>
        private static string RepoRoot([CallerFilePath] string source = "")
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(source));
            while (!File.Exists(Path.Combine(dir.FullName, "AlarmMonitoring.slnx")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static T Member<T>(Form1 form, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // A non-public field of that name is tried first, then a property of that name.
            object value = typeof(Form1).GetField(name, flags)?.GetValue(form) ?? typeof(Form1).GetProperty(name, flags).GetValue(form);
            return (T)value;
        }

        /// <summary>Runs the UI thread's queued updates (Form1 posts them through its dispatcher) until done or timeout.</summary>
        private static void PumpUntil(Func<bool> done, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
        }

        private static string Read(string path)
        {
            // A missing lock or status file reads as "", the same as an empty one.
            try { return File.ReadAllText(path).Trim(); }
            catch (IOException) { return ""; }
        }

        private static void UseService(string exe, string lockFile)
        {
            // These are set in this process before each Form1 is built, and a test switches them
            // again while the form lives.
            Environment.SetEnvironmentVariable("ELDERIXSERVICE_ASSEMBLY", exe);
            Environment.SetEnvironmentVariable("ELDERIXSERVICE_LOCKFILE", lockFile);
            Environment.SetEnvironmentVariable("ELDERIXSERVICE_STATUSFILE", lockFile + ".status");
        }

        [Fact]
        public void ServiceNotInstalledHidesStartAndStop()
        {
            UseService("/nonexistent/EldeRix.exe", "/nonexistent/EldeRix.lock");
            Form1 form = new Form1(false);
            // Its 10 s Application.Exit belongs to the app, not to the test host.
            Member<System.Threading.Timer>(form, "CheckStartedServerTimer").Dispose();

            // With no service at that path, Start and Stop are hidden and only Exit stays
            // available.
            Assert.False(Member<ToolStripMenuItem>(form, "StartBtn").Available);
            Assert.False(Member<ToolStripMenuItem>(form, "StopBtn").Available);
            Assert.True(Member<ToolStripMenuItem>(form, "ContextMenuExitButton").Available);
            Member<NotifyIcon>(form, "notifyIcon1").Dispose();
        }

        [Fact]
        public void WatchdogTickAfterTheServiceWasRemovedDoesNotThrow()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), "tray-test-" + Guid.NewGuid().ToString("N") + ".lock");
            string exe = Path.Combine(RepoRoot(), "EldeRix", "bin", "Debug", "net48", "EldeRix.exe");
            UseService(exe, lockFile);
            Form1 form = new Form1(false);
            // The other timer is disposed so that only the direct call below runs the check.
            Member<System.Threading.Timer>(form, "WaitStartingServerTimer").Dispose();
            try
            {
                UseService("/nonexistent/EldeRix.exe", lockFile);
                // After the variables point at a missing build, the refreshed controller no longer
                // finds the service, and the callback, called directly with a null state, must not
                // throw.
                Member<System.ServiceProcess.ServiceController>(form, "ServerService").Refresh();
                typeof(Form1).GetMethod("CheckStartedServerTimer_Callback", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { null });
            }
            finally
            {
                UseService(exe, lockFile); // the UI check it queued finds the service again
                Member<NotifyIcon>(form, "notifyIcon1").Dispose();
            }
        }

        [Fact]
        public void SeesHandStartedServiceWatchdogRestartsKilledOneMenuStopsAndStarts()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), "tray-test-" + Guid.NewGuid().ToString("N") + ".lock");
            string exe = Path.Combine(RepoRoot(), "EldeRix", "bin", "Debug", "net48", "EldeRix.exe");
            UseService(exe, lockFile);
            Form1 form = new Form1(false);
            try
            {
                Assert.True(Member<ToolStripMenuItem>(form, "StartBtn").Available);

                // Started by hand as the README starts the server, with the same lock and status files.
                var hand = new System.Diagnostics.ProcessStartInfo("mono-service", $"-l:{lockFile} -d:{Path.GetDirectoryName(exe)} EldeRix.exe") { UseShellExecute = false };
                hand.EnvironmentVariables["MONO_SERVICE_STATUS_FILE"] = lockFile + ".status";
                System.Diagnostics.Process.Start(hand);
                PumpUntil(() => Member<bool>(form, "ServerStarted"), 20);
                Assert.True(Member<bool>(form, "ServerStarted"));
                Assert.Equal("4", Read(lockFile + ".status"));
                Assert.True(Member<ToolStripMenuItem>(form, "StopBtn").Available);

                // The lock file holds the service's process id, which kill -9 ends without any
                // shutdown.
                string pid = Read(lockFile);
                System.Diagnostics.Process.Start("kill", "-9 " + pid).WaitForExit();
                // Recovery means the lock file holds a different, non-empty id and the status
                // reads 4 again, within 40 s.
                PumpUntil(() => Read(lockFile) != "" && Read(lockFile) != pid && Read(lockFile + ".status") == "4", 40);
                Assert.NotEqual(pid, Read(lockFile));
                Assert.NotEqual("", Read(lockFile));
                PumpUntil(() => false, 1); // lets the restart task re-arm the watchdog before the stop disarms it

                // After the menu stop the lock file must be gone and Start must be offered again.
                form.StopServer();
                PumpUntil(() => !Member<bool>(form, "ServerStarted"));
                Assert.False(Member<bool>(form, "ServerStarted"));
                Assert.False(File.Exists(lockFile));
                Assert.True(Member<ToolStripMenuItem>(form, "StartBtn").Available);

                form.StartServer();
                PumpUntil(() => Member<bool>(form, "ServerStarted"));
                Assert.True(Member<bool>(form, "ServerStarted"));
                Assert.Equal("4", Read(lockFile + ".status"));
            }
            finally
            {
                // Whatever state the test ended in, the watchdog timer is disposed first, and a
                // service left running is sent the default signal of kill.
                Member<System.Threading.Timer>(form, "CheckStartedServerTimer")?.Dispose();
                if (Read(lockFile) != "")
                    System.Diagnostics.Process.Start("kill", Read(lockFile)).WaitForExit();
                Member<NotifyIcon>(form, "notifyIcon1").Dispose();
                File.Delete(lockFile + ".status");
            }
        }
    }
}
