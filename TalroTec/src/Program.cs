using System;
using System.Windows.Forms;

namespace TalroTec
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application. "--start" makes Form1 start the server when it
    /// finds it stopped (matched as EldeRix matches its own switches).
    /// </summary>
    [STAThread]
    static void Main(params string[] args)
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Form1 form = new Form1(string.Concat(args).ToLower() == "--start");
      // Mono's message loop ignores Application.Exit while the main form has no window handle, and
      // Form1 never lets itself be shown, so the handle is made here without showing it.
      _ = form.Handle;
      Application.Run(form);
      form.ReleaseTrayIcon();
    }
  }
}
