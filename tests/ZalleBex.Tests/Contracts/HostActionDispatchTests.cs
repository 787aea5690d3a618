/*
 * Tests of the host action dispatch factories: a descriptor drops blank and duplicate input ids
 * and request kinds and sorts its issue codes, a failed result that did not execute is marked not
 * applied with a failure severity, and the severity resolver and licence error check are probed.
 */
using System.Collections.Generic;
using Xunit;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Tests.Contracts;

public sealed class HostActionDispatchTests
{
    [Fact]
    public void DescriptorAndResultAreNormalizedAndFailuresClassified()
    {
        HostActionHandlerDescriptorDto descriptor = HostActionDispatchDtoFactory.CreateDescriptor(
            new HostActionRegistryEntryDto { ActionId = "speed.apply", FeatureId = "speed", LicenseGate = "pro", InputIds = { "Amount", "amount", " ", "Speed" } },
            "mono",
            "module-1",
            "handler-1",
            new[] { "toggle", "Toggle", "apply" },
            implementationIssueCodes: new[] { "b", "a", "A" });
        Assert.Equal(new[] { "Amount", "Speed" }, descriptor.InputIds);
        Assert.Equal(new[] { "toggle", "apply" }, descriptor.SupportedRequestKinds);
        Assert.Equal(new[] { "a", "b" }, descriptor.ImplementationIssueCodes);

        var route = new ExecPackFeatureRoute("speed", "speed.apply", "toggle", string.Empty, true, "pro", new[] { "amount" });
        HostActionExecutionRequestDto request = HostActionExecutionDtoFactory.Create(
            "toggle", route, new Dictionary<string, object?> { ["amount"] = 5 }, true);
        HostActionDispatchResultDto failed = HostActionDispatchDtoFactory.CreateResult(
            request, "failed", true, true, false, "mono", "module-1", "handler-1", "timeout",
            errorCode: HostActionDispatchErrorCodes.RuntimeTimeout);
        Assert.Equal("not-applied", failed.RuntimeApplicationState);
        Assert.Equal(true, failed.DesiredEnabled);
        Assert.Equal("transient", failed.FailureSeverity);
        Assert.Equal("pro", failed.LicenseGate);

        Assert.Equal("session-lost", HostActionFailureSeverityResolver.Resolve(null, "environment", "retry"));
        Assert.Equal("permanent", HostActionFailureSeverityResolver.Resolve("license_expired", null, null));
        Assert.True(HostActionDispatchErrorCodes.IsLicenseError(HostActionDispatchErrorCodes.AuthorizationProofInvalid));
        Assert.False(HostActionDispatchErrorCodes.IsLicenseError("LICENSE_EXPIRED"));
        Assert.False(HostActionDispatchErrorCodes.IsLicenseError(HostActionDispatchErrorCodes.RuntimeTimeout));
    }
}
