/*
 * Checks whether the process's .NET runtime was told to load outside code: startup hooks in
 * DOTNET_STARTUP_HOOKS, or CORECLR_ENABLE_PROFILING or COR_ENABLE_PROFILING set to 1. The result
 * passes, or fails with a message asking the user to close such tools and restart; the Shell
 * refuses to start on a failure.
 */
using System;

namespace ZalleBex.PlatformCore;

/// <summary>
/// Refuses to start the Shell in a process whose runtime has been told to load outside code:
/// startup hooks or a CLR profiler.
/// </summary>
public static class ReleaseRuntimeEnvironmentGuard
{
    public static ReleaseRuntimeEnvironmentCheckResult Check()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DOTNET_STARTUP_HOOKS")) ||
            Environment.GetEnvironmentVariable("CORECLR_ENABLE_PROFILING") == "1" ||
            Environment.GetEnvironmentVariable("COR_ENABLE_PROFILING") == "1")
        {
            return new ReleaseRuntimeEnvironmentCheckResult(false, "检测到外部程序正在注入 .NET 运行时（启动钩子或性能分析器），请关闭相关工具后重新启动。");
        }

        return new ReleaseRuntimeEnvironmentCheckResult(true, string.Empty);
    }
}

public sealed class ReleaseRuntimeEnvironmentCheckResult
{
    public ReleaseRuntimeEnvironmentCheckResult(bool passed, string message)
    {
        Passed = passed;
        Message = message;
    }

    public bool Passed { get; }

    public string Message { get; }
}
