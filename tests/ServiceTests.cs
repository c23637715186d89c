using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

// Runs the built service as a user does, under mono-service, with the stand-in driver's VISA_RESOURCES.
public class ServiceTests
{
    [DllImport("libc")]
    private static extern int kill(int pid, int signal);

    private const int SIGTERM = 15;

    [Theory]
    [InlineData("PXI::CHASSIS1::SLOT10", "", false, "internal")]
    [InlineData("PXI::CHASSIS1::SLOT10", "/shared /externalref", true, "external")]
    [InlineData("M9300A", "", false, "internal")] // the slot address is missing: the alias is opened
    public void StartSetsReferenceAndStopCloses(string present, string args, bool shared, string reference)
    {
        var (exitCode, output) = Run(present, args);

        Assert.Equal(0, exitCode);
        Assert.Equal($"open {present} shared={shared}\ninitialize {present}\nreference {reference} {present}\nclose {present}\n", output);
    }

    [Fact]
    public void StartFailsWhenNoModuleIsPresent()
    {
        var (exitCode, output) = Run("", "");

        Assert.NotEqual(0, exitCode);
        Assert.Equal("", output);
        Assert.False(File.Exists("/tmp/ReferenceService.exe.lock"));
    }

    // Starts the service, stops it with SIGTERM, and returns what it printed.
    private static (int ExitCode, string Output) Run(string resources, string args)
    {
        var testDir = new DirectoryInfo(AppContext.BaseDirectory); // tests/bin/<Configuration>/net10.0/
        string exeDir = Path.Combine(testDir.Parent.Parent.Parent.Parent.FullName, "src", "bin", testDir.Parent.Name, "net48");
        var info = new ProcessStartInfo("mono-service", "--no-daemon ReferenceService.exe " + args)
        {
            WorkingDirectory = exeDir,
            RedirectStandardOutput = true,
        };
        info.Environment["VISA_RESOURCES"] = resources;
        using var process = Process.Start(info);
        // A SIGTERM sent before mono-service handles it kills the service without OnStop, and one sent just as
        // its handler is installed can be missed: send it only once handled, and again while the service runs.
        for (var deadline = DateTime.Now.AddSeconds(30); !process.HasExited && DateTime.Now < deadline;)
        {
            bool sent = CatchesSigterm(process.Id) && kill(process.Id, SIGTERM) == 0;
            process.WaitForExit(sent ? 2000 : 50);
        }
        if (!process.HasExited)
            process.Kill();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static bool CatchesSigterm(int pid)
    {
        try
        {
            string caught = File.ReadLines($"/proc/{pid}/status").First(line => line.StartsWith("SigCgt:"));
            return (Convert.ToUInt64(caught.Substring(7).Trim(), 16) & (1UL << (SIGTERM - 1))) != 0;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
