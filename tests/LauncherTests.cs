using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

/// Runs the built launcher as its user would, from a copy of its folder, with fake browsers that
/// record their arguments. The tests of one class run one at a time: port 47323 is shared.
public class LauncherTests : IDisposable
{
    const string Chrome = "Google/Chrome/Application/chrome.exe";
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes. xUnit builds one instance per test, so
    /// each test gets its own folder, and Dispose uses this path as the text that pkill and pgrep
    /// match.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "kbp-" + Guid.NewGuid().ToString("N"));
    readonly string app, script, programs, data;

    public LauncherTests()
    {
        app = Path.Combine(temp, "KeyBridge Platform");
        script = Path.Combine(app, "src", "server.js");
        programs = Path.Combine(temp, "programs");
        data = Path.Combine(temp, "data");
        string built = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string file in new[] { "KeyBridgePlatform", "KeyBridgePlatform.exe", "System.Management.dll", "node/node.exe", "src/server.js" })
        {
            // File.Copy creates no folders, so the node and src subfolders are made first. A file
            // missing from the build output makes File.Copy throw before the test starts.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, file)));
            File.Copy(Path.Combine(built, file), Path.Combine(app, file));
        }
    }

    public void Dispose()
    {
        // Every process a test made names the temporary folder in its command line. A launcher
        // killed while it starts the browser can leave that child behind, so this repeats.
        Until(() => { Run("pkill", "-KILL -f " + temp); return Run("pgrep", "-f " + temp) == ""; }, 5);
        Directory.Delete(temp, true);
    }

    [Fact]
    public void StartOpensTheWindowAndStopsTheServerWhenItCloses()
    {
        string chrome = Browser(Chrome, true);
        Process launcher = Launch();
        Assert.True(Until(() => PageAnswers() && File.Exists(chrome + ".log"), 20));
        // Node returns /proc/<pid>. Its environ file holds NUL-separated NAME=value entries, so
        // splitting on '\0' lets the test match one exact entry.
        Assert.Contains("NO_BROWSER=1", File.ReadAllText(Node(script) + "/environ").Split('\0'));
        Thread.Sleep(13000);   // past the launcher's wait for the window
        Assert.False(launcher.HasExited);
        // With 0 seconds, Until runs the search once and then returns, because any elapsed time is
        // past the deadline.
        Assert.Null(MessageBox(0));
        // The stop file ends the fake browser's loop, which the launcher sees as its window
        // closing.
        File.WriteAllText(chrome + ".stop", "");
        Assert.True(launcher.WaitForExit(10000));
        Assert.False(PageAnswers());
    }

    [Fact]
    public void MissingFileShowsAMessageAndStartsNothing()
    {
        File.Delete(Path.Combine(app, "node", "node.exe"));
        Process launcher = Launch();
        CloseMessageBox(20);
        Assert.True(launcher.WaitForExit(5000));
        Assert.False(PageAnswers());
    }

    [Fact]
    public void FailedStartShowsAMessageAndLeavesNoServer()
    {
        // Without the execute bit, node fails to start at all, which is a different case from a
        // missing file.
        Run("chmod", "-x \"" + Path.Combine(app, "node", "node.exe") + "\"");
        Process launcher = Launch();
        CloseMessageBox(8);   // at once, not after the wait for the page
        Assert.True(launcher.WaitForExit(5000));
        Assert.False(PageAnswers());

        Run("chmod", "+x \"" + Path.Combine(app, "node", "node.exe") + "\"");
        // This script keeps node alive but never listens, so the page never answers. The launcher
        // must stop this node by the time its message is closed.
        File.WriteAllText(script, "setInterval(() => {}, 1000);");
        launcher = Launch();
        Assert.True(Until(() => Node(script) != null, 10));
        CloseMessageBox(40);
        Assert.Null(Node(script));
        Assert.True(launcher.WaitForExit(5000));
    }

    [Fact]
    public void RunningServerIsReused()
    {
        string own = Path.Combine(temp, "own.js");
        File.Copy(script, own);
        // PORT=47323 makes this separate copy serve the page. Its path differs from script, so
        // Node(script) finds only a server the launcher starts itself.
        Start("node", "\"" + own + "\"", "47323");
        Assert.True(Until(PageAnswers, 10));
        string chrome = Browser(Chrome, true);
        Process launcher = Launch();
        Assert.True(Until(() => File.Exists(chrome + ".log"), 20));
        Assert.Null(Node(script));
        File.WriteAllText(chrome + ".stop", "");
        Assert.True(launcher.WaitForExit(10000));
        // The server the test started outlives the launcher.
        Assert.True(PageAnswers());
    }

    [Fact]
    public void EdgeIsPreferredAndGetsTheAppWindowProfile()
    {
        string edge = Browser("Microsoft/Edge/Application/msedge.exe", true);
        string chrome = Browser(Chrome, true);
        string profile = Path.Combine(data, "MideLor", "window");
        Directory.CreateDirectory(profile);
        // An existing file in the profile must survive. The launcher is expected to add an empty
        // FirstLaunchAfterInstallation.
        File.WriteAllText(Path.Combine(profile, "First Run"), "kept");
        Launch();
        Assert.True(Until(() => File.Exists(edge + ".log"), 20));
        string args = File.ReadAllText(edge + ".log");
        // The script logs "$*", which joins the arguments with spaces. The trailing space shows
        // that the argument ends exactly there.
        Assert.Contains("--app=http://127.0.0.1:47323/ ", args);
        Assert.Contains("--user-data-dir=" + profile + " ", args);
        Assert.Contains("--window-size=1120,800", args);
        Assert.False(File.Exists(chrome + ".log"));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(profile, "First Run")));
        Assert.Equal("", File.ReadAllText(Path.Combine(profile, "FirstLaunchAfterInstallation")));
    }

    [Fact]
    public void SecondCopyLeavesAtOnceAndAWindowNeverSeenStopsTheServer()
    {
        string chrome = Browser(Chrome, true);
        Process first = Launch();
        Assert.True(Until(() => File.Exists(chrome + ".log"), 20));
        Process second = Launch();
        Assert.True(second.WaitForExit(5000));
        // One line per run: the second launch opened the browser again and then exited, while the
        // first launcher kept waiting.
        Assert.Equal(2, File.ReadAllLines(chrome + ".log").Length);
        Assert.False(first.HasExited);
        File.WriteAllText(chrome + ".stop", "");
        Assert.True(first.WaitForExit(10000));

        // Rewritten without the wait loop, the script exits at once, so no window ever shows.
        Browser(Chrome, false);
        Process launcher = Launch();
        CloseMessageBox(40);
        Assert.False(PageAnswers());
        Assert.True(launcher.WaitForExit(5000));
    }

    [Fact]
    public void InstalledCopiesAreStoppedBeforeANewServerStarts()
    {
        // A copy of sleep placed at an installed-style path keeps that path in its command line
        // for 60 seconds.
        string old = Path.Combine(temp, "old", "KeyBridge Platform", "node", "node.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(old));
        File.Copy("/bin/sleep", old);
        Process copy = Start(old, "60");
        Browser(Chrome, true);
        Launch();
        Assert.True(Until(PageAnswers, 20));
        Assert.True(copy.HasExited);
    }

    /// Writes a fake browser under ProgramFiles that records its arguments and, when it stays,
    /// runs until the test writes its ".stop" file.
    string Browser(string path, bool stays)
    {
        string file = Path.Combine(programs, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // $0 is the script's own path, so its .log and .stop files sit beside it. Each run appends
        // one line.
        File.WriteAllText(file, "#!/bin/sh\necho \"$*\" >> \"$0.log\"\n"
            + (stays ? "while [ ! -e \"$0.stop\" ]; do sleep 0.2; done\n" : ""));
        Run("chmod", "+x \"" + file + "\"");
        return file;
    }

    Process Launch()
    {
        // Runs the file named KeyBridgePlatform with the quoted .exe path as its one argument. The
        // quotes are needed because the folder name holds a space.
        return Start(Path.Combine(app, "KeyBridgePlatform"), "\"" + Path.Combine(app, "KeyBridgePlatform.exe") + "\"");
    }

    Process Start(string file, string args, string port = null)
    {
        // EnvironmentVariables only applies when UseShellExecute is false.
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = temp };
        info.EnvironmentVariables["ProgramFiles"] = programs;
        info.EnvironmentVariables["XDG_DATA_HOME"] = data;
        if (port != null) info.EnvironmentVariables["PORT"] = port;
        return Process.Start(info);
    }

    /// The /proc folder of a node process whose command line holds the text, or null.
    static string Node(string text)
    {
        foreach (string dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
        {
            try
            {
                // The comm file ends with a newline, hence Trim. cmdline separates arguments with
                // NULs, but Contains still finds text inside a single argument.
                if (File.ReadAllText(dir + "/comm").Trim() == "node"
                    && File.ReadAllText(dir + "/cmdline").Contains(text)) return dir;
            }
            catch (IOException) { }
        }
        return null;
    }

    /// Finds the launcher's message box within the given seconds, and closes it with Return.
    static void CloseMessageBox(int seconds)
    {
        string box = MessageBox(seconds);
        Assert.NotNull(box);
        Run("xdotool", "key --window " + box + " Return");
    }

    static string MessageBox(int seconds)
    {
        string box = null;
        // The search prints one window id per line, and empty output means no box yet. The lambda
        // runs before any deadline check, so box is never null afterwards.
        Until(() => (box = Run("xdotool", "search --name \"^KeyBridge Platform$\"")).Length > 0, seconds);
        return box.Length > 0 ? box.Split('\n')[0] : null;
    }

    static bool PageAnswers()
    {
        try
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:47323/");
            // An 800 ms timeout makes a hung server count as silent. Error statuses throw a
            // WebException and also give false.
            request.Timeout = 800;
            using (var response = (HttpWebResponse)request.GetResponse())
                return response.StatusCode == HttpStatusCode.OK;
        }
        catch (WebException) { return false; }
    }

    static bool Until(Func<bool> done, int seconds)
    {
        // Checks done first, then the deadline, then sleeps 200 ms. For example, 20 seconds allows
        // about 100 checks.
        for (var watch = Stopwatch.StartNew(); !done(); Thread.Sleep(200))
            if (watch.Elapsed.TotalSeconds > seconds) return false;
        return true;
    }

    static string Run(string file, string args)
    {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(info))
        {
            // The output is read to the end before WaitForExit, so a full pipe cannot stall the
            // child process.
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }
    }
}
