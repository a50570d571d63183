/*
 * Keeps a hidden form alive as a tray icon that shows and controls one Windows service, switching
 * the icon and menu between running and stopped states. The constructor reads the service status
 * once. From that status it either starts a 5-second watchdog, polls until the service starts, or
 * warns and exits when the service is missing. Start, stop and restart make blocking
 * ServiceController calls on task threads, and icon, menu and balloon changes made after
 * construction are queued to the dispatcher captured at construction. ServerStarted records the
 * state last shown, so the UI changes only on a transition.
 */
using System;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Threading;
using System.ServiceProcess;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;

namespace TalroTec
{
  public partial class Form1 : Form
  {
    /// <summary>
    /// While this is false, SetVisibleCore ignores every request, so the form never appears and
    /// only the tray icon is seen.
    /// </summary>
    protected bool IsVisibilityChangeAllowed { get; set; }
    protected override void SetVisibleCore(bool value)
    {
      if (IsVisibilityChangeAllowed)
        base.SetVisibleCore(value);
    }

    ServiceController ServerService { get; }
    Timer CheckStartedServerTimer { get; set; }
    Timer WaitStartingServerTimer { get; set; }
    Dispatcher MainDispatcher { get; }
    bool ServerStarted { get; set; }

    public Form1(bool startServer)
    {
      InitializeComponent();

      this.Visible = false;
      IsVisibilityChangeAllowed = false;

      // Captures the constructing thread's dispatcher; timer and task threads queue UI work
      // through it.
      MainDispatcher = Dispatcher.CurrentDispatcher;

      const string ServiceAppName = "EldeRixService";
      ServerService = new ServiceController(ServiceAppName);

      // Refresh failures are ignored here; a missing service surfaces as the
      // InvalidOperationException from reading Status below.
      try
      {
        ServerService.Refresh();
      }
      catch (Exception e)
      {
        
      }
      
      try
      {
        if (ServerService.Status == ServiceControllerStatus.Running)
        {
          ServerStarted = true;

          StartBtn.Visible = false;

          notifyIcon1.Icon = Properties.Resources.IconON;
          StopBtn.Visible = true;

          StartCheckStartedServerTimer();
        }
        else if (ServerService.Status == ServiceControllerStatus.Stopped)
        {
          ServerStarted = false;

          StopBtn.Visible = false;
          notifyIcon1.Icon = Properties.Resources.IconOFF;
          StartBtn.Visible = true;

          // The service is not started directly: the watchdog's first tick, 5 s later, sees
          // Stopped and restarts it.
          if (startServer)
          {
            StartCheckStartedServerTimer();
          }
          else
          {
            // Created without a due time, so it stays idle until the Change call below arms it,
            // after this field is assigned for the callback to dispose.
            WaitStartingServerTimer = new Timer(state =>
            {
              try
              {
                ServerService.Refresh();

                if (ServerService.Status == ServiceControllerStatus.Running)
                {
                  // Seen once: from here the watchdog checks the service.
                  WaitStartingServerTimer.Dispose();
                  // The menu and icon switch on the UI thread: Mono's tray icon set from this timer
                  // thread fails to paint and ends the app.
                  CheckServiceStatus();

                  StartCheckStartedServerTimer();
                }
              }
              catch (Exception e)
              {

              }
            });
            // Polls with the watchdog's period for a service started by other means.
            WaitStartingServerTimer.Change(5 * 1000, 5 * 1000);
          }
        }
      }
      catch (InvalidOperationException ex)
      {
        StopBtn.Visible = false;
        StartBtn.Visible = false;
        ContextMenuExitButton.Visible = true;
        notifyIcon1.Icon = Properties.Resources.IconOFF;
        
        ShowToolTipMessage("Ошибка", "Сервер не найден. Попробуйте переустановить приложение", ToolTipIcon.Error, 10000);

        // The field is reused for a one-shot timer: due in 10 s with period -1, it exits once, as
        // the 10 s balloon ends.
        CheckStartedServerTimer = new Timer(state =>
        {
          Application.Exit();
        });
        CheckStartedServerTimer.Change(10000, -1);
      }
    }

    void CheckStartedServerTimer_Callback(object state)
    {
      CheckServiceStatus();

      // CheckServiceStatus only queues its Refresh, so this reads the status from an earlier
      // Refresh. A service removed since then throws here; CheckServiceStatus reports it.
      try
      {
        if (ServerService.Status == ServiceControllerStatus.Stopped)
        {
          // Not awaited; the restart task disposes this timer first, so later ticks cannot start a
          // second restart.
          RestartServerAsync();
        }
      }
      catch (InvalidOperationException)
      {
      }
    }

    /// <summary>
    /// Created lazily and reused; calling again only resets the schedule to a first tick in 5 s,
    /// then every 5 s.
    /// </summary>
    void StartCheckStartedServerTimer()
    {
      if (CheckStartedServerTimer == null)
        CheckStartedServerTimer = new Timer(CheckStartedServerTimer_Callback);

      CheckStartedServerTimer?.Change(5 * 1000, 5 * 1000);
    }

    void StopCheckStartedServerTimer()
    {
      CheckStartedServerTimer?.Dispose();
      // Nulled so the next start builds a new timer instead of calling Change on a disposed one.
      CheckStartedServerTimer = null;
    }

    void CheckServiceStatus()
    {
      MainDispatcher.BeginInvoke(new Action(() =>
      {
        try
        {
          ServerService.Refresh();
          // Refresh only drops the cached status; a missing service throws when Status is read.
          _ = ServerService.Status;
        }
        catch (Exception e)
        {
          MessageBox.Show("Ошибка. Попробуйте переустановить сервер");
          return;
        }
        
        // Comparing with ServerStarted means repeated ticks with an unchanged status touch
        // nothing; pending states match neither branch.
        if (ServerService.Status == ServiceControllerStatus.Running && ServerStarted == false)
        {
          ServerStarted = true;

          StartBtn.Visible = false;

          notifyIcon1.Icon = Properties.Resources.IconON;
          StopBtn.Visible = true;
        }
        else if (ServerService.Status == ServiceControllerStatus.Stopped && ServerStarted == true)
        {
          ServerStarted = false;

          StopBtn.Visible = false;
          notifyIcon1.Icon = Properties.Resources.IconOFF;
          StartBtn.Visible = true;
        }
      }));
    }

    public void StartServer() 
    {
      try
      {
        ServerService.Start();
        // Blocks up to 60 s; a timeout throws, so the success balloon and watchdog re-arm happen
        // only once the service is Running.
        ServerService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
        
        ShowToolTipMessage(ServerService.ServiceName, "Сервер успешно запущен", ToolTipIcon.Info);

        StartCheckStartedServerTimer();

        CheckServiceStatus();
      }
      catch
      {
        ShowToolTipMessage("Ошибка", "Ошибка при запуске сервера", ToolTipIcon.Error);
      }
    }

    /// <summary>
    /// Runs the blocking StartServer on a task thread so the menu click returns at once.
    /// </summary>
    public Task StartServerAsync()
    {
      return Task.Factory.StartNew(StartServer);
    }

    public void StopServer()
    {
      // Stopped first, so the watchdog does not see the deliberate stop as a failure and restart
      // the service.
      StopCheckStartedServerTimer();

      try
      {
        ServerService.Stop();
        ServerService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
        
        ShowToolTipMessage(ServerService.ServiceName, "Сервер успешно остановлен", ToolTipIcon.Info);

        CheckServiceStatus();
      }
      catch
      {
        ShowToolTipMessage("Ошибка", "Ошибка при остановке сервера", ToolTipIcon.Error);

        // The stop failed, so the service may still run and the watchdog resumes.
        StartCheckStartedServerTimer();

        return;
      }
    }

    void ShowToolTipMessage(string title, string message, ToolTipIcon icon)
    {
      // Uses a default display time of 5000 ms.
      ShowToolTipMessage(title, message, icon, 5000);
    }

    void ShowToolTipMessage(string title, string message, ToolTipIcon icon, int timeout)
    {
      // Shown from the UI thread: Mono leaves a balloon shown from a task thread unpainted.
      MainDispatcher.BeginInvoke(new Action(() => notifyIcon1.ShowBalloonTip(timeout, title, message, icon)));
    }

    public Task StopServerAsync()
    {
      return Task.Factory.StartNew(StopServer);
    }

    public Task RestartServerAsync()
    {
      return Task.Factory.StartNew(() =>
      {
        StopCheckStartedServerTimer();

        try
        {
          ServerService.Stop();
          ServerService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));

          CheckServiceStatus();
        }
        catch
        {

        }

        StartServer();
      });
    }
    
    private void StartBtn_Click(object sender, EventArgs e)
    {
      StartServerAsync();
    }

    private void StopBtn_Click(object sender, EventArgs e)
    {
      if (sender == null)
        throw new ArgumentNullException(nameof(sender));

      StopServerAsync();
    }

    private void ContextMenuExitButton_Click(object sender, EventArgs e)
    {
      Application.Exit();
    }
  }
}
