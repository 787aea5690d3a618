/*
 * Test helper: a product folder in TEMP with the sample exec.pack, its local execution section
 * sealed in, and the stand-in runtime kit, plus on request a stand-in game process, a copy of sleep
 * started under the pack's target process name. It creates host clients for the product and finds
 * the TrainerHost processes serving it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Host;
using ZalleBex.HostClient;

namespace ZalleBex.Tests.TrainerHost;

/// <summary>
/// A product folder in TEMP (the sample exec.pack and the stand-in runtime kit) and, on request, a
/// stand-in game process: a copy of sleep started under the exec pack's target process name.
/// </summary>
internal sealed class TrainerHostTestProduct : IDisposable
{
    private Process game;

    public TrainerHostTestProduct(bool withRuntimeKit = true)
    {
        Root = Path.Combine(Path.GetTempPath(), "zallebex-host-test-" + Guid.NewGuid().ToString("N"));
        TargetProcess = "zbg" + Guid.NewGuid().ToString("N").Substring(0, 9);
        Directory.CreateDirectory(Root);
        // The free actions' executions are sealed into the pack's local execution section, as the
        // pack build does.
        string sample = Path.Combine(AppContext.BaseDirectory, "TrainerHost", "SampleProduct");
        JsonSerializerOptions options = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        ExecPackDocument pack = JsonSerializer.Deserialize<ExecPackDocument>(File.ReadAllText(Path.Combine(sample, "exec.pack")).Replace("TARGET_PROCESS", TargetProcess), options);
        pack.LocalExecutionEnvelope = ExecPackLocalExecutionProtector.Protect(pack, JsonSerializer.Deserialize<ExecPackLocalExecutionSection>(File.ReadAllText(Path.Combine(sample, "local-execution.json")), options));
        File.WriteAllText(Path.Combine(Root, "exec.pack"), JsonSerializer.Serialize(pack, options));
        if (withRuntimeKit)
        {
            string kit = Path.Combine(Root, "runtime-kit");
            Directory.CreateDirectory(kit);
            foreach (string file in new[] { "ZalleBex.Stubs.GameRuntimeKit.dll", "runtime-kit.manifest.json", "capability-report.json", "game-state.json" })
            {
                File.Copy(Path.Combine(BuildOutput("stubs/GameRuntimeKit", "net48"), file), Path.Combine(kit, file));
            }
        }
    }

    public string Root { get; }
    public string TargetProcess { get; }

    public static string TrainerHostExecutablePath => Path.Combine(BuildOutput("002_ZalleBexNativeTrainerHost", "net48"), "TrainerHost.exe");

    public TrainerHostSessionClient CreateClient(Func<HostLicenseContextDto> licenseContextResolver = null)
    {
        return new TrainerHostSessionClient(new HostClientOptions
        {
            TrainerHostExecutablePath = TrainerHostExecutablePath,
            ExecPackPath = Root,
            TargetProcess = TargetProcess + ".exe",
            ProductId = "sample-game",
            VariantId = "standard",
            LicenseContextResolver = licenseContextResolver
        });
    }

    public void StartGame()
    {
        string path = Path.Combine(Root, TargetProcess);
        File.Copy("/bin/sleep", path, true);
        game = Process.Start(path, "300");
    }

    public void StopGame()
    {
        if (game != null && !game.HasExited)
        {
            game.Kill();
            game.WaitForExit();
        }
    }

    /// <summary>
    /// Ids of the TrainerHost processes serving this product (matched on the command line).
    /// </summary>
    public int[] HostProcessIds()
    {
        return Directory.GetDirectories("/proc")
            .Select(directory => int.TryParse(Path.GetFileName(directory), out int id) ? id : 0)
            .Where(id => id > 0)
            .Where(id =>
            {
                try
                {
                    string commandLine = File.ReadAllText("/proc/" + id + "/cmdline");
                    return commandLine.Contains("TrainerHost.exe") && commandLine.Contains(Root);
                }
                catch (IOException)
                {
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            })
            .ToArray();
    }

    public void Dispose()
    {
        StopGame();
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }

    private static string BuildOutput(string project, string targetFramework)
    {
        DirectoryInfo testOutput = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string configuration = testOutput.Parent.Name;
        DirectoryInfo root = testOutput;
        while (!File.Exists(Path.Combine(root.FullName, "ZalleBex.sln")))
        {
            root = root.Parent;
        }

        return Path.Combine(root.FullName, project, "bin", configuration, targetFramework);
    }
}
