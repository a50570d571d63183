// Stand-in for the Windows service manager as seen through System.ServiceProcess.ServiceController
// (Mono's throws NotImplementedException on Linux). It drives the service's exe under mono-service:
//   Start  runs `setsid mono-service -l:<lock file> -d:<exe folder> <exe>` with
//          MONO_SERVICE_STATUS_FILE=<status file> (the advapi32 stand-in writes the state the
//          service reports with SetServiceStatus there: 1 stopped, 2 start pending, 3 stop pending, 4 running);
//   Stop   sends SIGTERM to the pid in the lock file (mono-service then calls OnStop);
//   Status reads the lock file, the pid and the status file.
// "Installed" means the configured exe exists. Paths come from appSettings "<ServiceName>:Assembly"
// (relative to the app's folder), "<ServiceName>:LockFile" (default /tmp/<ServiceName>.lock) and
// "<ServiceName>:StatusFile" (default <lock file>.status); env <SERVICENAME>_ASSEMBLY, _LOCKFILE
// and _STATUSFILE override them.
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        private ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private string Setting(string key, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(ServiceName.ToUpperInvariant() + "_" + key.ToUpperInvariant())
                           ?? ConfigurationManager.AppSettings[ServiceName + ":" + key];
            if (string.IsNullOrEmpty(value))
                return fallback;
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value));
        }

        private string ExePath => Setting("Assembly", null);
        private string LockFile => Setting("LockFile", "/tmp/" + ServiceName + ".lock");
        private string StatusFile => Setting("StatusFile", LockFile + ".status");

        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                    status = ReadStatus();
                return status.Value;
            }
        }

        public void Refresh()
        {
            status = null;
        }

        private ServiceControllerStatus ReadStatus()
        {
            if (ExePath == null || !File.Exists(ExePath))
                throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
            if (ServicePid() == 0)
                return ServiceControllerStatus.Stopped;
            string state = File.Exists(StatusFile) ? File.ReadAllText(StatusFile).Trim() : "";
            switch (state)
            {
                case "2": return ServiceControllerStatus.StartPending;
                // The service reported Stopped but its process has not ended yet.
                case "1":
                case "3": return ServiceControllerStatus.StopPending;
                default: return ServiceControllerStatus.Running;
            }
        }

        /// <summary>The pid in the lock file if it is a live mono-service process, else 0.</summary>
        private int ServicePid()
        {
            int pid;
            try
            {
                if (!int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) || pid <= 0)
                    return 0;
                return File.ReadAllText($"/proc/{pid}/cmdline").Contains("mono-service") ? pid : 0;
            }
            catch (IOException)
            {
                return 0;
            }
        }

        public void Start()
        {
            Refresh();
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.");
            // A lock left by a killed service blocks mono-service's next start.
            File.Delete(LockFile);
            File.Delete(StatusFile);
            string exe = ExePath;
            if (File.Exists(Path.Combine(Path.GetDirectoryName(exe), "libadvapi32.so")))
                File.WriteAllText(StatusFile, "2\n");
            var info = new ProcessStartInfo("setsid",
                $"mono-service -l:{LockFile} -d:{Path.GetDirectoryName(exe)} {Path.GetFileName(exe)}")
            {
                UseShellExecute = false
            };
            info.EnvironmentVariables["MONO_SERVICE_STATUS_FILE"] = StatusFile;
            // The mono-service script puts the service in the background and returns at once.
            using (Process process = Process.Start(info))
                process.WaitForExit();
            Refresh();
        }

        public void Stop()
        {
            int pid = ServicePid();
            if (pid == 0 || kill(pid, 15) != 0)
                throw new InvalidOperationException($"Cannot stop service {ServiceName} on computer '.'.");
            Refresh();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                Refresh();
                if (Status == desiredStatus)
                    return;
                if (watch.Elapsed > timeout)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }
    }
}
