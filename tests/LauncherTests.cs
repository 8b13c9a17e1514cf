using System.Diagnostics;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace YouTubeAutomationPro.Tests;

// Runs the built launcher with mono as a user runs it, in a fresh install folder that holds the
// stand-ins of stubs/, with its own HOME. One class, so no two error dialogs are open at once.
[SupportedOSPlatform("linux")]
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own install folder and HOME,
    /// and Dispose removes both.
    /// </summary>
    readonly string app = Directory.CreateTempSubdirectory().FullName;
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    string Exe => Path.Combine(app, "YouTubeAutomationPro.exe");

    /// <summary>
    /// Reads a value the test assembly carries as AssemblyMetadata; First throws if no attribute
    /// has that key.
    /// </summary>
    static string Setting(string key) =>
        typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value!;

    public LauncherTests()
    {
        foreach (string file in Directory.GetFiles(Setting("Launcher")))
            File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
        // The start command may have laid a server.js beside the built exe: the stand-in wins.
        File.Copy(Path.Combine(Setting("Stubs"), "server.js"), Path.Combine(app, "server.js"), true);
        Directory.CreateDirectory(Path.Combine(app, "runtime"));
        File.Copy(Path.Combine(Setting("Stubs"), "runtime", "node.exe"), Path.Combine(app, "runtime", "node.exe"));
    }

    public void Dispose()
    {
        Directory.Delete(app, true);
        Directory.Delete(home, true);
    }

    // Returns what the launcher and the server stand-in, which inherits its stdout, wrote there;
    // neither may write to stderr. Any error dialog is answered with Return; whether one opened
    // must match expectDialog.
    string Run(string[] args, string? cwd = null, bool expectDialog = false)
    {
        // Stderr is redirected only so that Run can assert it stays empty.
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = cwd ?? home, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Exe);
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        psi.Environment["HOME"] = home;
        // Dropping the XDG_ variables makes per-user folders such as .local/share follow the
        // temporary HOME.
        foreach (string key in psi.Environment.Keys.Where(k => k.StartsWith("XDG_")).ToList())
            psi.Environment.Remove(key);
        using var launcher = Process.Start(psi)!;
        var output = launcher.StandardOutput.ReadToEndAsync();
        var errors = launcher.StandardError.ReadToEndAsync();
        bool dialog = false;
        for (var deadline = DateTime.Now.AddSeconds(60); !Task.WhenAll(output, errors).Wait(500) && DateTime.Now < deadline;)
            foreach (string window in Xdotool("search", "--name", "YouTube Automation Pro").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                dialog = true;
                Xdotool("key", "--window", window, "Return");
            }
        // Kills the whole process tree, so a launcher that hung past the deadline is stopped
        // before the assertions report it.
        launcher.Kill(true);
        Assert.True(output.IsCompleted && errors.IsCompleted, "the launcher did not end");
        Assert.Equal("", errors.Result);
        Assert.Equal(expectDialog, dialog);
        return output.Result;
    }

    static string Xdotool(params string[] args)
    {
        using var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        string text = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return text;
    }

    static JsonElement Server(string output) => JsonDocument.Parse(output).RootElement;

    static string[] Args(JsonElement server) =>
        server.GetProperty("args").EnumerateArray().Select(a => a.GetString()!).ToArray();

    [Fact]
    public void Launch_StartsServerWithArgumentsUnchanged()
    {
        // These arguments hold a space, a backslash before a quote, a trailing backslash and an
        // empty string, the cases that command-line quoting can alter.
        string[] args = ["hello", "a b", "a\\\"b", "ab\\", ""];
        var server = Server(Run(args));
        Assert.Equal(args, Args(server));
        Assert.Equal(app, server.GetProperty("appDir").GetString());
        Assert.Equal(Exe, server.GetProperty("appExe").GetString());
        Assert.Equal(app, server.GetProperty("cwd").GetString());
    }

    [Fact]
    public void Launch_FallsBackToProgramFilesNode_WhenRuntimeIsAbsent()
    {
        // Under Mono, ProgramFiles is empty, so the fallback path is relative to the current folder.
        string programFiles = Directory.CreateTempSubdirectory().FullName;
        Directory.Move(Path.Combine(app, "runtime"), Path.Combine(programFiles, "nodejs"));
        // The working folder is programFiles, so a relative nodejs fallback resolves to the folder
        // moved there.
        try { Assert.Equal(["x"], Args(Server(Run(["x"], programFiles)))); }
        finally { Directory.Delete(programFiles, true); }
    }

    [Fact]
    public void MissingServer_ShowsErrorAndStartsNothing()
    {
        File.Delete(Path.Combine(app, "server.js"));
        Assert.Equal("", Run(["x"], expectDialog: true));
    }

    [Fact]
    public void StartFailure_ShowsErrorAndStartsNothing()
    {
        // Without the execute bit, starting node.exe fails.
        File.SetUnixFileMode(Path.Combine(app, "runtime", "node.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Assert.Equal("", Run(["x"], expectDialog: true));
    }

    [Fact]
    public void Launch_RecordsInstallFolderAndVersion()
    {
        Run([]);
        // Mono keeps CurrentUser registry values in this XML file under HOME.
        var values = XDocument.Load(Path.Combine(home, ".mono/registry/CurrentUser/software/mivatix/youtube/values.xml"))
            .Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
        Assert.Equal(app, values["InstallDir"]);
        Assert.Equal("v2.9.48", values["Version"]);
    }

    [Fact]
    public void Launch_CopiesIconOncePerVersion()
    {
        string icon = Path.Combine(app, "icon.ico");
        string copy = Path.Combine(home, ".local/share/mivatix/youtube/youtube_icon_v2.9.48.ico");
        byte[] original = File.ReadAllBytes(icon);
        Run([]);
        Assert.Equal(original, File.ReadAllBytes(copy));
        // Changes the source icon after the first copy. The copy staying the same shows that the
        // second run did not copy the icon again while the versioned file existed.
        File.WriteAllBytes(icon, [1, 2, 3]);
        Run([]);
        Assert.Equal(original, File.ReadAllBytes(copy));
    }

    [Fact]
    public void Launch_DeletesLegacyFilesOnly()
    {
        string[] legacy = ["YouTubeAutomationPro_v2.9.47.exe", "Launcher.exe", "update_and_restart.bat", "x.tmp", "a.old"];
        string[] kept = ["notes.txt", "tool.exe", "runtime/setup.exe", "YouTubeAutomationPro.exe"];
        // Names that already exist, such as the launcher exe, are left as they are.
        // runtime/setup.exe goes into the runtime folder the constructor made.
        foreach (string name in legacy.Concat(kept).Where(n => !File.Exists(Path.Combine(app, n))))
            File.WriteAllText(Path.Combine(app, name), "");
        // A read-only file must be deleted too.
        File.SetAttributes(Path.Combine(app, "a.old"), FileAttributes.ReadOnly);
        Run([]);
        Assert.All(legacy, name => Assert.False(File.Exists(Path.Combine(app, name)), name));
        Assert.All(kept, name => Assert.True(File.Exists(Path.Combine(app, name)), name));
    }
}
