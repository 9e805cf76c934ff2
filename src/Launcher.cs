/*
 * Starts a bundled Node.js server, waits until it answers a health check, then keeps a tray icon
 * that opens Edge windows on it. A named mutex lets only one copy run. Main sets the static
 * server, edge and profile fields before WaitForServer or OpenWindow reads them. The finally block
 * kills and disposes the server on every exit path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class Launcher {
    private const string Address = "http://127.0.0.1:4450/";

    private static Process server;
    private static string edge;
    private static string profile;

    [STAThread]
    private static void Main(string[] args) {
        bool started;
        // The out flag is false when another process already owns the mutex. That copy then
        // returns at once, setting exit code 1 only in smoke-test mode.
        using (var instance = new Mutex(true, @"Local\LandaVan.Windows.Preview", out started)) {
            if (!started) {
                if (args.Length == 1 && args[0] == "--smoke-test") Environment.ExitCode = 1;
                return;
            }
            try {
                var root = AppDomain.CurrentDomain.BaseDirectory;
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                profile = Path.Combine(local, "LandaVan", "BrowserProfile");
                // Edge is located before node is spawned, so a missing browser fails into the
                // catch block without starting a server.
                edge = LocateEdge();
                // A new random token for each run. It goes to the server through the environment
                // and comes back in the health-check header.
                var probe = Guid.NewGuid().ToString("N");
                var start = new ProcessStartInfo("node.exe", Quote(Path.Combine(root, "web", "server.mjs"))) {
                    WorkingDirectory = root,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // These inherited variables are removed so that the parent's values for them do
                // not reach the child. The port is pinned to match Address.
                start.EnvironmentVariables.Remove("BRIVATRO_SYNC_DB");
                start.EnvironmentVariables.Remove("BRIVATRO_SYNC_ACCOUNTS");
                start.EnvironmentVariables.Remove("NODE_OPTIONS");
                start.EnvironmentVariables["BRIVATRO_PORT"] = "4450";
                start.EnvironmentVariables["BRIVATRO_DESKTOP_PROBE"] = probe;
                server = Process.Start(start);
                WaitForServer(probe);
                // Smoke-test success returns here with exit code 0, and the finally block still
                // stops the server.
                if (args.Length == 1 && args[0] == "--smoke-test") return;
                Directory.CreateDirectory(profile);
                Application.EnableVisualStyles();
                using (var tray = new NotifyIcon())
                using (var menu = new ContextMenuStrip()) {
                    tray.Icon = System.Drawing.SystemIcons.Application;
                    tray.Text = "خرم سوئیت";
                    menu.Items.Add("باز کردن خرم سوئیت", null, delegate(object sender, EventArgs eventArgs) { OpenWindow(); });
                    menu.Items.Add("خروج از خرم سوئیت", null, delegate(object sender, EventArgs eventArgs) { Application.ExitThread(); });
                    tray.ContextMenuStrip = menu;
                    tray.DoubleClick += delegate(object sender, EventArgs eventArgs) { OpenWindow(); };
                    tray.Visible = true;
                    OpenWindow();
                    // Runs a message loop with no form. It ends when the quit menu item calls
                    // ExitThread.
                    Application.Run();
                    tray.Visible = false;
                }
            } catch (Exception failure) {
                if (args.Length == 1 && args[0] == "--smoke-test") {
                    Environment.ExitCode = 1;
                    return;
                }
                MessageBox.Show("اجرای خرم سوئیت ممکن نشد. نصب Node.js و Edge و آزاد بودن پورت ۴۴۵۰ را بررسی کنید.\n\n" + failure.Message, "خرم سوئیت", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // This stays null if the failure happened before Process.Start assigned it.
                if (server != null) {
                    if (!server.HasExited) {
                        server.Kill();
                        server.WaitForExit(3000);
                    }
                    server.Dispose();
                }
            }
        }
    }

    private static string LocateEdge() {
        // The locations are checked in this order, and the first msedge.exe found wins.
        var roots = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.LocalApplicationData };
        foreach (var root in roots) {
            var path = Path.Combine(Environment.GetFolderPath(root), "Microsoft", "Edge", "Application", "msedge.exe");
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("Microsoft Edge");
    }

    private static string Quote(string value) {
        return "\"" + value + "\"";
    }

    private static void OpenWindow() {
        Process.Start(new ProcessStartInfo(edge, "--no-first-run --user-data-dir=" + Quote(profile) + " --app=" + Address) { UseShellExecute = false }).Dispose();
    }

    private static void WaitForServer(string probe) {
        // There are up to 30 tries, each with a 500 ms request timeout and a 150 ms pause, so
        // about 19.5 s at most. The loop stops early if node exits.
        for (var attempt = 0; attempt < 30 && !server.HasExited; attempt++) {
            try {
                var request = WebRequest.Create(Address + "__desktop_health");
                // Without a proxy, the loopback request goes straight to the local server.
                request.Proxy = null;
                request.Timeout = 500;
                request.Headers["X-Brivatro-Desktop-Probe"] = probe;
                using (var response = (HttpWebResponse)request.GetResponse()) {
                    // Only 204 counts as ready. Other success codes fall through to a retry, and
                    // error statuses raise WebException, which is swallowed.
                    if (response.StatusCode == HttpStatusCode.NoContent) return;
                }
            } catch (WebException) {}
            Thread.Sleep(150);
        }
        // Reached after 30 failed tries or once node has exited.
        throw new IOException("سرور محلی راه\u200Cاندازی نشد.");
    }
}
