using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Threading;
using System.Windows.Forms;

/// The KeyBridge Platform launcher.
///
/// Double-clicking the shortcut runs this. It starts the Node server in the
/// background, then opens the screen as its own window. When that window
/// closes, the Node server stops too.
class Program
{
    [STAThread]
    static void Main()
    {
        // BaseDirectory ends in a backslash; trimming it keeps the joined paths free of doubled
        // separators.
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        string node = Path.Combine(dir, "node", "node.exe");
        string script = Path.Combine(dir, "src", "server.js");

        if (!File.Exists(node) || !File.Exists(script))
        {
            MessageBox.Show("KeyBridge Platform is missing a file. Download it again from https://www.launcher-download.example",
                            "KeyBridge Platform");
            return;
        }

        // Only the first copy of the launcher watches the window and stops
        // the Node server; a second copy just opens the window and leaves.
        bool firstCopy = !OtherLauncher();

        Process nodeProcess = null;
        if (PageIsOpen())
        {
            // A KeyBridge Platform server is already running. Reuse it: start no
            // second one (it would collide on port 47323).
        }
        else
        {
            // Stop Node servers left running from an installed copy, so the
            // new one gets port 47323.
            StopInstalledCopies();
            try { nodeProcess = StartNode(dir, node, script); }
            catch (Exception ex)
            { MessageBox.Show("KeyBridge Platform did not start. " + ex.Message, "KeyBridge Platform"); return; }

            if (!WaitForPage())
            {
                // The server just started is stopped first, then any installed copy that may still
                // hold the port.
                KillNode(nodeProcess);
                StopInstalledCopies();
                MessageBox.Show("KeyBridge Platform did not open. Double-click the shortcut again.",
                                "KeyBridge Platform");
                return;
            }
        }

        OpenBrowser("http://127.0.0.1:47323/");

        // Keep the launcher open while the KeyBridge window is open. When it
        // closes, stop the Node server.
        if (!firstCopy) return;
        if (!WaitForWindow())
        {
            KillNode(nodeProcess);
            StopInstalledCopies();
            MessageBox.Show("KeyBridge Platform did not open. Double-click the shortcut again.",
                            "KeyBridge Platform");
            return;
        }
        while (WindowOpen()) Thread.Sleep(500);
        // When an already-running server was reused, nodeProcess is null and KillNode does
        // nothing. Only StopInstalledCopies can stop that server, and only if it runs from an
        // installed folder.
        KillNode(nodeProcess);
        StopInstalledCopies();
    }

    /// Start the Node server hidden.
    static Process StartNode(string dir, string node, string script)
    {
        var info = new ProcessStartInfo();
        info.FileName = node;
        // The path is quoted because the install folder can contain spaces.
        info.Arguments = "\"" + script + "\"";
        info.WorkingDirectory = dir;
        // EnvironmentVariables only reach the child when UseShellExecute is false.
        info.UseShellExecute = false;
        info.CreateNoWindow = true;   // no console window
        info.EnvironmentVariables["PORT"] = "47323";
        info.EnvironmentVariables["NO_BROWSER"] = "1";   // the launcher opens the browser
        return Process.Start(info);
    }

    /// Wait until the Node server is answering on its page.
    static bool WaitForPage()
    {
        // 50 tries 200 ms apart, each try taking up to 800 ms, gives the server roughly 10 to 50
        // seconds to answer.
        for (int i = 0; i < 50; i++)
        {
            if (PageIsOpen()) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    /// Wait until the KeyBridge window is open, so the launcher only starts
    /// checking for it once it actually exists.
    static bool WaitForWindow()
    {
        // 50 tries 200 ms apart give the browser about 10 seconds plus WMI query time to show the
        // window.
        for (int i = 0; i < 50; i++)
        {
            if (WindowOpen()) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    /// True when another copy of this launcher is running on the PC — usually a
    /// second shortcut double-click while the first one is still up.
    static bool OtherLauncher()
    {
        int id = Process.GetCurrentProcess().Id;
        foreach (Process p in Process.GetProcessesByName("KeyBridgePlatform"))
        {
            // Reading Id can throw if the process exits during the loop; that process is treated
            // as not another launcher.
            try { if (p.Id != id) return true; } catch { }
        }
        return false;
    }

    /// True while a browser process runs with the KeyBridge window's own
    /// profile folder.
    static bool WindowOpen()
    {
        try
        {
            using (var search = new ManagementObjectSearcher(
                "SELECT CommandLine FROM Win32_Process WHERE Name = 'msedge.exe' OR Name = 'chrome.exe'"))
            using (ManagementObjectCollection found = search.Get())
            {
                foreach (ManagementObject p in found)
                {
                    // CommandLine can come back null for processes this user cannot read;
                    // Convert.ToString turns null into an empty string, so those processes simply
                    // don't match.
                    string line = Convert.ToString(p["CommandLine"]) ?? "";
                    // Each ManagementObject is disposed as soon as its command line is read.
                    p.Dispose();
                    // This substring is the profile folder that OpenBrowser passes as
                    // --user-data-dir, so any Edge or Chrome process started with that profile
                    // counts as the window. Change both places together.
                    if (line.IndexOf(Path.Combine("MideLor", "window"), StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// Stop the Node server this launcher started, if it is still running.
    static void KillNode(Process process)
    {
        try
        {
            if (process != null && !process.HasExited)
            { process.Kill(); process.WaitForExit(3000); }
        }
        catch { }
    }

    /// Stop Node servers running from an installed KeyBridge Platform folder.
    static void StopInstalledCopies()
    {
        foreach (Process p in Process.GetProcessesByName("node"))
        {
            try
            {
                // MainModule throws for processes this launcher cannot inspect, such as other
                // users' or other-bitness processes. Those are skipped by the empty catch.
                string exe = p.MainModule.FileName ?? "";
                if (exe.IndexOf(Path.DirectorySeparatorChar + Path.Combine("KeyBridge Platform", "node", "node.exe"),
                                StringComparison.OrdinalIgnoreCase) >= 0)
                { p.Kill(); p.WaitForExit(3000); }
            }
            catch { }
        }
        Thread.Sleep(300);   // let a stopped copy release port 47323
    }

    /// Is anything already answering at the KeyBridge Platform address?
    static bool PageIsOpen()
    {
        try
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:47323/");
            request.Timeout = 800;
            request.Method = "GET";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // GetResponse throws on 4xx and 5xx statuses, so anything but a 200 reply ends up
                // false.
                return response.StatusCode == HttpStatusCode.OK;
            }
        }
        catch { return false; }
    }

    /// Open the KeyBridge screen as its own window. Where Microsoft Edge is not
    /// installed, use Google Chrome, then the browser Windows shows.
    static void OpenBrowser(string url)
    {
        string programs86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string programs = Environment.GetEnvironmentVariable("ProgramFiles");
        string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] installs = new string[] {
            Path.Combine(programs86, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(programs, "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(programs, "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(localApp, "Google", "Chrome", "Application", "chrome.exe")
        };

        string browser = "";
        foreach (string install in installs)
        {
            // Edge is preferred over Chrome, and the system-wide installs over the per-user
            // Chrome.
            if (!String.IsNullOrEmpty(install) && File.Exists(install)) { browser = install; break; }
        }

        if (browser.Length == 0)
        {
            // The URL opens in the default browser here, without the app window or its profile.
            Process.Start(url);
            return;
        }

        // The KeyBridge window's own browser keeps its profile folder across
        // runs. The first-run marker files keep the browser from showing its
        // welcome pages.
        string profile = Path.Combine(localApp, "MideLor", "window");
        Directory.CreateDirectory(profile);
        foreach (string mark in new string[] { "First Run", "FirstLaunchAfterInstallation" })
        {
            string file = Path.Combine(profile, mark);
            // Existing marker files are left as they are; new ones are written empty.
            if (!File.Exists(file)) File.WriteAllText(file, "");
        }

        var window = new ProcessStartInfo();
        window.FileName = browser;
        window.UseShellExecute = true;
        window.Arguments = "--app=" + url
            + " --user-data-dir=\"" + profile + "\""
            + " --no-first-run --no-default-browser-check --disable-extensions --disable-sync"
            + " --window-size=1120,800";
        Process.Start(window);
    }
}
