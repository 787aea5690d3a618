/*
 * Tests of the platform command-line parser: values given as "--name value" or "--name=value",
 * bare flags, names that ignore case, bool and int reads, defaults for missing names, and the
 * install root taken from --install-root.
 */
using System;
using Xunit;
using ZalleBex.PlatformCore;

namespace ZalleBex.Tests.PlatformCore;

public sealed class PlatformCommandLineTests
{
    [Fact]
    public void ParsesValuesFlagsAndNumbers()
    {
        var commandLine = PlatformCommandLine.Parse(new[]
        {
            "--install-root", "/tmp/zbx root", "--silent", "--wait-pid", "4120", "--Repair=false", "--no-launch"
        });

        Assert.Equal("/tmp/zbx root", commandLine.Get("install-root", string.Empty));
        Assert.True(commandLine.GetBool("silent", false));
        Assert.True(commandLine.GetBool("no-launch", false));
        Assert.False(commandLine.GetBool("repair", true));
        Assert.Equal(4120, commandLine.GetInt("wait-pid", 0));
        Assert.False(commandLine.Has("bundle"));
        Assert.Equal("fallback", commandLine.Get("bundle", "fallback"));
        Assert.Equal("/tmp/zbx root", PlatformCommandLine.ResolveInstallRoot(commandLine, AppContext.BaseDirectory));
    }
}
