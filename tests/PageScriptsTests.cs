/*
 * Runs the page-script check with bash and passes only when it exits with 0, giving the script's
 * whole output as the failure message.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

namespace Stacking.Tests;

/// <summary>picker.js and drops.js, run in headless Chromium by tests/scripts/check.sh.</summary>
public class PageScriptsTests
{
    [Fact]
    public void PageScriptsPostWhatThePlugInParses()
    {
        // The script is found beside this source file through its compile-time path, so the
        // working directory does not matter.
        var check = Path.Combine(Path.GetDirectoryName(Here())!, "scripts", "check.sh");
        using var run = Process.Start(new ProcessStartInfo("bash", check) { RedirectStandardOutput = true })!;
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.True(run.ExitCode == 0, output);
    }

    /// <summary>
    /// CallerFilePath fills in this file's path when the call is compiled.
    /// </summary>
    private static string Here([CallerFilePath] string path = "") => path;
}
