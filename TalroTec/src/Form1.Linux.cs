namespace TalroTec
{
  partial class Form1
  {
    /// <summary>
    /// Mono's NotifyIcon(IContainer) does not join the container, so Dispose never reaches it and its
    /// finalizer later touches the closed X11 connection and kills the process at exit.
    /// </summary>
    internal void ReleaseTrayIcon()
    {
      notifyIcon1.Visible = false;
      notifyIcon1.Dispose();
    }
  }
}
