/*
 * Starts a local Node.js server and shows a small Windows Forms window with its live output. Main
 * checks that server.js sits beside the exe, only opens the admin page if port 8788 already
 * answers, and runs a login dialog when config.json is missing. The form's Shown event starts
 * node, and with a "mock" argument a mock companion first, piping both processes' output into the
 * log box. Closing the form kills those process trees. Static fields hold the form, its controls
 * and both processes so event handlers can reach them.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

static class Launcher {
  const string AdminUrl = "http://127.0.0.1:8788/";
  static Form form;
  static TextBox log;
  static Label status;
  static Process node, mock;

  [STAThread]
  static int Main(string[] args) {
    string dir = AppDomain.CurrentDomain.BaseDirectory;
    // The relative script paths given to node (server.js, set-admin.js, mock/mock-companion.js)
    // resolve against this folder.
    Directory.SetCurrentDirectory(dir);
    Application.EnableVisualStyles();

    if (!File.Exists(Path.Combine(dir, "server.js"))) {
      MessageBox.Show("server.js not found next to PresenterLink.exe.\nKeep the exe inside the PresenterLink folder.", "Presenter Link");
      return 1;
    }

    // Already running: just open the page instead of starting a second copy.
    if (PortOpen(8788)) {
      Open();
      return 0;
    }

    // First run: set the admin login before starting.
    if (!File.Exists(Path.Combine(dir, "config.json")) && !FirstRunSetup()) {
      return 1; // cancelled
    }

    // Only the first argument is checked, case-insensitively, so "MOCK" also enables it.
    bool useMock = args.Length > 0 && args[0].ToLower() == "mock";

    BuildForm(useMock);
    // Starting on Shown means the window handle exists, so Spawn's IsHandleCreated check does not
    // drop the server's first output lines.
    form.Shown += delegate { StartServer(useMock); };
    form.FormClosing += delegate { StopAll(); };
    Application.Run(form);
    return 0;
  }

  static void BuildForm(bool useMock) {
    form = new Form();
    form.Text = "Presenter Link" + (useMock ? " (MOCK: nothing reaches PowerPoint)" : "");
    form.Width = 640;
    form.Height = 420;
    form.StartPosition = FormStartPosition.CenterScreen;
    try { form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

    status = new Label();
    status.Text = "Starting...";
    status.Dock = DockStyle.Top;
    status.Height = 28;
    status.Padding = new Padding(10, 6, 0, 0);
    status.Font = new Font("Segoe UI", 10f, FontStyle.Bold);

    FlowLayoutPanel buttons = new FlowLayoutPanel();
    buttons.Dock = DockStyle.Top;
    buttons.Height = 44;
    buttons.Padding = new Padding(8, 6, 0, 0);

    Button openBtn = new Button();
    openBtn.Text = "Open admin page";
    openBtn.Width = 150;
    openBtn.Height = 30;
    openBtn.Click += delegate { Open(); };

    Button stopBtn = new Button();
    stopBtn.Text = "Stop and quit";
    stopBtn.Width = 120;
    stopBtn.Height = 30;
    stopBtn.Click += delegate { form.Close(); };

    buttons.Controls.Add(openBtn);
    buttons.Controls.Add(stopBtn);

    log = new TextBox();
    log.Multiline = true;
    log.ReadOnly = true;
    log.ScrollBars = ScrollBars.Vertical;
    log.Dock = DockStyle.Fill;
    log.Font = new Font("Consolas", 9f);
    log.BackColor = Color.White;

    form.Controls.Add(log);
    form.Controls.Add(buttons);
    form.Controls.Add(status); // added last so it docks at the very top
  }

  static void StartServer(bool useMock) {
    try {
      if (useMock) {
        mock = Spawn("mock/mock-companion.js", null, null);
        Append("MOCK MODE: presses go to the fake Companion, not PowerPoint.");
      }
      node = Spawn("server.js", useMock ? "http://127.0.0.1:8001" : null, null);
      node.EnableRaisingEvents = true;
      // Exited is raised off the UI thread, so the label update is marshalled back with
      // BeginInvoke.
      node.Exited += delegate {
        form.BeginInvoke((Action)(() => {
          status.Text = "Stopped (the server exited). Close this window and start again.";
          status.ForeColor = Color.Firebrick;
        }));
      };

      // Set as soon as the process starts; it does not confirm the server is listening yet.
      status.Text = "Running. Admin page: " + AdminUrl;
      status.ForeColor = Color.ForestGreen;

      // Give the server a moment, then open the admin page.
      Timer t = new Timer();
      t.Interval = 3000;
      // A Forms timer ticks on the UI thread; stopping it in the first tick opens the page once,
      // three seconds after start.
      t.Tick += delegate { t.Stop(); Open(); };
      t.Start();
    } catch (Exception e) {
      // Process.Start throws here when the node executable cannot be started.
      status.Text = "Could not start: " + e.Message + " (is Node.js installed?)";
      status.ForeColor = Color.Firebrick;
    }
  }

  /// <summary>
  /// Runs node with the script as its only argument, hidden, with stdout and stderr redirected;
  /// each non-null line is posted to the UI thread and appended to the log.
  /// </summary>
  static Process Spawn(string script, string companion, string[] extraEnv) {
    ProcessStartInfo si = new ProcessStartInfo("node", script);
    si.UseShellExecute = false;
    si.CreateNoWindow = true;
    si.RedirectStandardOutput = true;
    si.RedirectStandardError = true;
    if (companion != null) si.EnvironmentVariables["PRESENTER_LINK_COMPANION"] = companion;

    Process p = Process.Start(si);
    DataReceivedEventHandler onData = delegate(object s, DataReceivedEventArgs e) {
      if (e.Data != null && form != null && form.IsHandleCreated) {
        form.BeginInvoke((Action)(() => Append(e.Data)));
      }
    };
    p.OutputDataReceived += onData;
    p.ErrorDataReceived += onData;
    p.BeginOutputReadLine();
    p.BeginErrorReadLine();
    return p;
  }

  static void Append(string line) {
    // Keeps the box bounded: at 60010 characters the first 30000 are dropped, leaving 30010 before
    // the new line is added.
    if (log.TextLength > 60000) log.Text = log.Text.Substring(30000);
    log.AppendText(line + Environment.NewLine);
  }

  static void StopAll() {
    if (node != null) node.EnableRaisingEvents = false; // the window is closing: no "server exited" status
    foreach (Process p in new Process[] { node, mock }) {
      try {
        if (p != null && !p.HasExited) {
          // /T /F forcibly ends the process and any children it started. Waiting at most 5 seconds
          // per process keeps closing from hanging. An exception only skips that one process.
          Process t = Process.Start(new ProcessStartInfo("taskkill", "/PID " + p.Id + " /T /F") { CreateNoWindow = true, UseShellExecute = false });
          t.WaitForExit(5000);
        }
      } catch {}
    }
  }

  /// <summary>
  /// Returns true only after set-admin.js exits with code 0. Invalid input or a failed run shows
  /// the dialog again. Closing it returns false, and Main then exits with 1.
  /// </summary>
  static bool FirstRunSetup() {
    Form f = new Form();
    f.Text = "Presenter Link: set admin login";
    f.Width = 380;
    f.Height = 210;
    f.StartPosition = FormStartPosition.CenterScreen;
    f.FormBorderStyle = FormBorderStyle.FixedDialog;
    f.MaximizeBox = false;
    f.MinimizeBox = false;

    TextBox user = new TextBox(); user.Left = 120; user.Top = 20; user.Width = 220;
    TextBox pass = new TextBox(); pass.Left = 120; pass.Top = 55; pass.Width = 220; pass.UseSystemPasswordChar = true;
    Button save = new Button(); save.Text = "Save"; save.Left = 120; save.Top = 100; save.Width = 90; save.DialogResult = DialogResult.OK;

    f.Controls.Add(new Label { Text = "Username", Left = 15, Top = 23, Width = 100 });
    f.Controls.Add(user);
    f.Controls.Add(new Label { Text = "Password (8+)", Left = 15, Top = 58, Width = 100 });
    f.Controls.Add(pass);
    f.Controls.Add(save);
    f.AcceptButton = save;

    while (f.ShowDialog() == DialogResult.OK) {
      if (user.Text.Length == 0 || pass.Text.Length < 8) {
        MessageBox.Show("Enter a username and a password of at least 8 characters.");
        continue;
      }
      ProcessStartInfo si = new ProcessStartInfo("node", "set-admin.js");
      si.UseShellExecute = false;
      si.CreateNoWindow = true;
      // The login reaches set-admin.js only through this child's environment.
      si.EnvironmentVariables["SET_ADMIN_USER"] = user.Text;
      si.EnvironmentVariables["SET_ADMIN_PASS"] = pass.Text;
      try {
        using (Process p = Process.Start(si)) {
          p.WaitForExit();
          if (p.ExitCode == 0) return true;
        }
      } catch {}
      MessageBox.Show("Could not save the login. Is Node.js installed?");
    }
    return false;
  }

  static void Open() {
    // Shell execute hands the URL to the default browser; failures are ignored.
    try { Process.Start(new ProcessStartInfo(AdminUrl) { UseShellExecute = true }); } catch {}
  }

  static bool PortOpen(int port) {
    try {
      using (TcpClient c = new TcpClient()) {
        IAsyncResult r = c.BeginConnect("127.0.0.1", port, null, null);
        // A connection not made within 500 ms counts as closed, as does any exception.
        if (r.AsyncWaitHandle.WaitOne(500) && c.Connected) {
          c.EndConnect(r);
          return true;
        }
      }
    } catch {}
    return false;
  }
}
