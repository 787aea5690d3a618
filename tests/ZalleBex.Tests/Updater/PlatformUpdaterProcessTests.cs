/*
 * Tests of the built platform updater run as a process: a broken bundle fails with exit code 1 and
 * its failure is recorded in the update state, and a valid bundle installs with exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;
using ZalleBex.Tests.PlatformCore;

namespace ZalleBex.Tests.Updater;

public sealed class PlatformUpdaterProcessTests
{
    /// <summary>
    /// Runs the built updater the way the README starts it: dotnet PlatformUpdater.dll.
    /// </summary>
    private static (int ExitCode, JsonElement Result, JsonElement State) RunUpdater(string installRoot, string bundle, string resultPath)
    {
        var updater = Path.Combine(Path.GetDirectoryName(typeof(PlatformUpdaterProcessTests).Assembly.Location)!, "PlatformUpdater.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { updater, "--install-root", installRoot, "--bundle", bundle, "--no-shell-integration", "--no-launch", "--json-output", resultPath })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120_000))
        {
            process.Kill(true);
            throw new TimeoutException("The updater did not finish in time.");
        }

        var statePath = Path.Combine(installRoot, "user-data", "platform", "platform-update-state.json");
        return (process.ExitCode,
            JsonDocument.Parse(File.ReadAllBytes(resultPath)).RootElement,
            JsonDocument.Parse(File.ReadAllBytes(statePath)).RootElement);
    }

    [Fact]
    public void InstallsABundleAndRecordsAFailedOne()
    {
        using var releases = new PlatformTestReleases();
        var root = releases.InstallRoot;
        var badBundle = Path.Combine(releases.Root, "bad.zip");
        File.WriteAllText(badBundle, "not a bundle");

        var failed = RunUpdater(root, badBundle, Path.Combine(releases.Root, "failed.json"));
        Assert.Equal(1, failed.ExitCode);
        Assert.False(failed.Result.GetProperty("success").GetBoolean());
        Assert.Equal("InvalidDataException", failed.State.GetProperty("lastFailureCode").GetString());
        Assert.Equal("apply", failed.State.GetProperty("lastFailureStage").GetString());

        var installed = RunUpdater(root, releases.Bundle("host v1", 1), Path.Combine(releases.Root, "installed.json"));
        Assert.Equal(0, installed.ExitCode);
        Assert.True(installed.Result.GetProperty("ok").GetBoolean());
        Assert.Equal(1, installed.Result.GetProperty("releaseSequence").GetInt64());
        Assert.Equal(string.Empty, installed.State.GetProperty("lastFailureCode").GetString());
        Assert.True(File.Exists(Path.Combine(root, "platform.current.json")));
    }
}
