/*
 * Runs the built command-line program through dotnet and checks its exit codes, stdout and stderr.
 * Help exits 0, no arguments exits 2 with usage text, and licence status on an empty licence
 * folder prints inactive JSON with exit 1. inspect and clean are stopped by the licence check
 * without writing any output. Each run points HOME, XDG_DATA_HOME and LOCALAPPDATA at the test's
 * own temporary folder, so no licence saved elsewhere on the machine is seen.
 */
using System.Diagnostics;
using System.Text.Json;

namespace MetaClean.Licensing.Tests;

/// <summary>Runs the built MetaClean.Cli as a process, on a fresh licence folder each time.</summary>
public sealed class CliTests : IDisposable
{
    readonly string _home = Directory.CreateTempSubdirectory("metaclean-cli-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    [Fact]
    public void HelpExitsZeroAndABareCallExitsTwo()
    {
        Assert.Equal(0, Run("help").Code);
        var bare = Run();
        Assert.Equal(2, bare.Code);
        Assert.StartsWith("Usage: MetaClean.Cli", bare.Output);
    }

    [Fact]
    public void LicenseStatusOnAFreshMachineIsInactiveJsonWithExitOne()
    {
        var (code, output, _) = Run("license", "status");

        Assert.Equal(1, code);
        var state = JsonDocument.Parse(output).RootElement;
        Assert.False(state.GetProperty("isActive").GetBoolean());
        Assert.Equal("A valid license is required.", state.GetProperty("displayMessage").GetString());
    }

    [Fact]
    public void InspectAndCleanStopAtTheLicenceCheck()
    {
        var source = Path.Combine(_home, "photo.jpg");
        var destination = Path.Combine(_home, "clean.jpg");
        // Four bytes, JPEG start and end markers only, enough for the file to look like a JPEG.
        File.WriteAllBytes(source, [0xFF, 0xD8, 0xFF, 0xD9]);

        foreach (var (code, output, error) in new[] { Run("inspect", source), Run("clean", source, "--output", destination, "--all") })
        {
            Assert.Equal(1, code);
            Assert.Equal("", output);
            // Unreachable, refusing or untrusted, the licence service never lets the command through.
            Assert.Matches("^metaclean: .*license", error);
        }
        // clean was refused before writing, so the destination does not exist.
        Assert.False(File.Exists(destination));
    }

    (int Code, string Output, string Error) Run(params string[] args)
    {
        // tests/MetaClean.Licensing.Tests/bin/<Configuration>/net10.0/ -> 003_part/bin/<Configuration>/net10.0/
        var build = new DirectoryInfo(AppContext.BaseDirectory);
        // From net10.0, five parents up passes the configuration, bin, the test project and tests,
        // reaching the repository root.
        var root = build.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["XDG_DATA_HOME"] = _home, ["HOME"] = _home, ["LOCALAPPDATA"] = _home }
        };
        // build.Parent.Name is the configuration folder, so the program is run from the same
        // configuration the tests were built with.
        start.ArgumentList.Add(Path.Combine(root, "003_part", "bin", build.Parent.Name, "net10.0", "MetaClean.Cli.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Stdout is read asynchronously while stderr is drained on this thread, so neither pipe
        // can fill up and block the program.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Both streams are trimmed, so assertions compare text without trailing newlines.
        return (process.ExitCode, output.Result.Trim(), error.Trim());
    }
}
