namespace TalroTec
{
  partial class Form1
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
      this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.StartBtn = new System.Windows.Forms.ToolStripMenuItem();
      this.StopBtn = new System.Windows.Forms.ToolStripMenuItem();
      this.оПрограммеToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.ContextMenuExitButton = new System.Windows.Forms.ToolStripMenuItem();
      this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
      this.contextMenuStrip1.SuspendLayout();
      this.SuspendLayout();
      // 
      // contextMenuStrip1
      // 
      this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.StartBtn,
            this.StopBtn,
            this.оПрограммеToolStripMenuItem,
            this.ContextMenuExitButton});
      this.contextMenuStrip1.Name = "contextMenuStrip1";
      this.contextMenuStrip1.Size = new System.Drawing.Size(180, 114);
      // 
      // StartBtn
      // 
      this.StartBtn.Image = global::TalroTec.Properties.Resources.Start;
      this.StartBtn.Name = "StartBtn";
      this.StartBtn.Size = new System.Drawing.Size(179, 22);
      this.StartBtn.Text = "Запустить сервер";
      this.StartBtn.Click += new System.EventHandler(this.StartBtn_Click);
      // 
      // StopBtn
      // 
      this.StopBtn.Image = global::TalroTec.Properties.Resources.Stop;
      this.StopBtn.Name = "StopBtn";
      this.StopBtn.Size = new System.Drawing.Size(179, 22);
      this.StopBtn.Text = "Остановить сервер";
      this.StopBtn.Click += new System.EventHandler(this.StopBtn_Click);
      // 
      // оПрограммеToolStripMenuItem
      // 
      this.оПрограммеToolStripMenuItem.Name = "оПрограммеToolStripMenuItem";
      this.оПрограммеToolStripMenuItem.Size = new System.Drawing.Size(179, 22);
      this.оПрограммеToolStripMenuItem.Text = "О программе";
      this.оПрограммеToolStripMenuItem.Visible = false;
      // 
      // ContextMenuExitButton
      // 
      this.ContextMenuExitButton.Name = "ContextMenuExitButton";
      this.ContextMenuExitButton.Size = new System.Drawing.Size(179, 22);
      this.ContextMenuExitButton.Text = "Выход";
      this.ContextMenuExitButton.Visible = false;
      this.ContextMenuExitButton.Click += new System.EventHandler(this.ContextMenuExitButton_Click);
      // 
      // notifyIcon1
      // 
      this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
      this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
      this.notifyIcon1.Text = "TalroTec";
      this.notifyIcon1.Visible = true;
      // 
      // Form1
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(284, 262);
      this.Name = "Form1";
      this.ShowInTaskbar = false;
      this.Text = "Form1";
      this.contextMenuStrip1.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    #endregion

    private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
    private System.Windows.Forms.ToolStripMenuItem StartBtn;
    private System.Windows.Forms.ToolStripMenuItem StopBtn;
    private System.Windows.Forms.ToolStripMenuItem оПрограммеToolStripMenuItem;
    private System.Windows.Forms.NotifyIcon notifyIcon1;
    private System.Windows.Forms.ToolStripMenuItem ContextMenuExitButton;
  }
}
