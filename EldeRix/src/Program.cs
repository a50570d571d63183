/*
 * The program entry point. In an interactive session it installs or uninstalls this executable as
 * a Windows service through ManagedInstallerClass. Otherwise it runs EldeRixService under the
 * service control manager and writes startup errors to program.log.
 */
using EldeRix.Log;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

namespace EldeRix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(params string[] args)
        {
            // Runs before either branch, so it also runs for install and uninstall.
            TordeMex.ConfigurationMessages.ClientPcMessageHelper.Init();
            if (Environment.UserInteractive)
            {
                // The arguments are joined and lower-cased, so "--INSTALL" matches, as do the two
                // arguments "--in" and "stall". Any other input, including none, does nothing and
                // exits.
                switch (string.Concat(args).ToLower())
                {
                    case "--install":
                        {
                            ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });
                            break;
                        }
                    case "--uninstall":
                        {
                            ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location });
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            else
            {
                ILogger log = Logger.GetLogger(Logger.LoggerTypes.File, typeof(Program), "program");
                log.WriteLine("Попытка запуска сервиса");
                try
                {
                    // Run blocks until the service stops. An exception from it is logged, and the
                    // log is flushed and closed in the finally block.
                    ServiceBase.Run(new EldeRixService());
                }
                catch (Exception ex)
                {
                    log.WriteLine(string.Format("Ошибка при запуске сервиса. {0}", ex));
                }
                finally
                {
                    log.Save();
                    log.Close();
                }
            }
        }

        /// <summary>
        /// Sends Debug output to the console and builds the service. After a console line is read,
        /// it calls ServiceBase.Stop, which goes through OnStop.
        /// </summary>
        private static void ConsoleRun()
        {
            Debug.Listeners.Add(new ConsoleTraceListener());
            EldeRixService service = new EldeRixService();
            Console.ReadLine();
            service.Stop();
        }
    }
}
