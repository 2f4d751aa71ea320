using System.Diagnostics;
using System.IO.Compression;

namespace WelneLia.Enterprise.Tests;

/// <summary>
/// Drives the real WinForms setup (net48 under Mono, in a private Xvfb) like a user would:
/// type a target folder, press Install, and check that the payload was unpacked.
/// </summary>
public class SetupTests
{
    private readonly List<Process> _started = [];
    private readonly string _dir = Directory.CreateTempSubdirectory("welnelia-setup-").FullName;
    private string _display = "";

    [Fact]
    public void Install_UnpacksPayloadAndReplacesExistingFiles()
    {
        try
        {
            var exe = Path.Combine(TestServer.RepoRoot, "003_WelneLiaEnterpriseSetup", "bin", "Debug",
                "net48", "WelneLiaEnterpriseSetup.exe");
            File.Copy(exe, Path.Combine(_dir, "Setup.exe"));
            using (var zip = ZipFile.Open(Path.Combine(_dir, "enterprise-payload.zip"),
                ZipArchiveMode.Create))
            {
                Write(zip, "readme.txt", "new readme");
                Write(zip, "agent/agent.cfg", "port=8443");
            }

            var target = Path.Combine(_dir, "target");
            var readme = Path.Combine(target, "readme.txt");
            var cfg = Path.Combine(target, "agent", "agent.cfg");
            Directory.CreateDirectory(target);
            File.WriteAllText(readme, "old content");
            Directory.CreateDirectory(Path.Combine(_dir, "home"));

            // -displayfd 1 makes Xvfb pick a free display and print its number.
            var line = Start("Xvfb", "-displayfd", "1", "-screen", "0", "1024x768x24")
                .StandardOutput.ReadLine();
            Assert.NotNull(line);
            _display = ":" + line.Trim();

            Start("mono", "Setup.exe");
            var search = Start("xdotool", "search", "--sync", "--name", "WelneLia Enterprise Setup");
            Assert.True(search.WaitForExit(30_000), "Setup window did not appear.");
            var window = search.StandardOutput.ReadToEnd().Split('\n')[0].Trim();
            Assert.NotEqual("", window);
            Thread.Sleep(1000); // let the form finish its first layout and paint

            // Without a window manager keyboard focus follows the pointer, so click the text
            // box (client Left 16, Top 70) first, then the Install button (Left 286, Top 120).
            // "type" takes all remaining arguments, so the Install click is a second call.
            Run("mousemove", "--window", window, "60", "78", "click", "1",
                "key", "ctrl+a", "type", "--delay", "20", target);
            Run("mousemove", "--window", window, "336", "130", "click", "1");

            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline && !(Read(readme) == "new readme" && Read(cfg) == "port=8443"))
            {
                Thread.Sleep(250);
            }

            Assert.Equal("new readme", Read(readme));
            Assert.Equal("port=8443", Read(cfg));
        }
        finally
        {
            foreach (var p in Enumerable.Reverse(_started))
            {
                try { if (!p.HasExited) p.Kill(entireProcessTree: true); p.WaitForExit(5000); }
                catch (InvalidOperationException) { }
                p.Dispose();
            }

            try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
        }
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }

    private static string? Read(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return null; }
    }

    private void Run(params string[] args) =>
        Assert.True(Start("xdotool", args).WaitForExit(30_000), "xdotool did not finish.");

    private Process Start(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file, args)
        {
            WorkingDirectory = _dir,
            RedirectStandardOutput = true,
        };
        info.Environment["HOME"] = Path.Combine(_dir, "home");
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["DISPLAY"] = _display;
        var process = Process.Start(info)!;
        _started.Add(process);
        return process;
    }
}
