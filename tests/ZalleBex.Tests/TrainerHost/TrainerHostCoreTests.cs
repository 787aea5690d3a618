/*
 * Tests of the host-side cores without a host process: the session gate, licence gates on the
 * client, the dispatch context's tickets, passes and proofs, the value codec, warm-up, the identity
 * monitor, native load diagnostics and the CE runtime locator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Xunit;
using ZalleBex.Contracts.Host;
using ZalleBex.HostClient;
using ZalleBex.Native.HostCore;
using ZalleBex.Native.RuntimeCore;
using ZalleBex.Native.TrainerHost;

namespace ZalleBex.Tests.TrainerHost;

public sealed class TrainerHostCoreTests
{
    [Fact]
    public void ASecondHostForTheSameProductIsRefusedByTheSessionGate()
    {
        using TrainerHostTestProduct product = new(withRuntimeKit: false);
        using TrainerHostSessionGate first = TrainerHostSessionGate.TryAcquire(TrainerHostRuntimeServices.Load(product.Root));
        TrainerHostSessionGate second = null;
        Thread otherHost = new(() => second = TrainerHostSessionGate.TryAcquire(TrainerHostRuntimeServices.Load(product.Root)));
        otherHost.Start();
        otherHost.Join();

        Assert.True(first.Acquired);
        Assert.False(second.Acquired);
        Assert.StartsWith("已有一个 TrainerHost session", second.Message);
    }

    [Fact]
    public void ClientLicenceGatesNeedASignedActiveUnexpiredTicketForThisProduct()
    {
        static HostClientOptions Options(Action<HostLicenseContextDto> change)
        {
            HostLicenseContextDto context = new()
            {
                ProductId = "p",
                VariantId = "v",
                LicenseStatus = "active",
                TicketSignatureValid = true,
                SignedTicketJson = "{}",
                ExpiresAtUtc = DateTime.UtcNow.AddDays(1),
                GrantedLicenseGates = { " Pro " }
            };
            change(context);
            return new HostClientOptions { ProductId = "p", VariantId = "v", LicenseContextResolver = () => context };
        }

        Assert.True(HostClientLicenseContextResolver.IsGateGranted(Options(_ => { }), "pro"));
        Assert.False(HostClientLicenseContextResolver.IsGateGranted(Options(_ => { }), "cheats"));
        Assert.True(HostClientLicenseContextResolver.IsGateGranted(Options(c => c.GrantedLicenseGates.Add("all")), "cheats"));
        Assert.False(HostClientLicenseContextResolver.IsGateGranted(Options(c => c.TicketSignatureValid = false), "pro"));
        Assert.False(HostClientLicenseContextResolver.IsGateGranted(Options(c => c.VariantId = "other"), "pro"));
        Assert.False(HostClientLicenseContextResolver.IsGateGranted(Options(c => c.LicenseStatus = "revoked"), "pro"));
        Assert.False(HostClientLicenseContextResolver.IsGateGranted(Options(c => c.ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1)), "pro"));
        Assert.True(HostClientLicenseContextResolver.IsGateGranted(Options(c => c.TicketSignatureValid = false), " "));
    }

    [Fact]
    public void DispatchContextGrantsOnlyUngatedActionsWithoutAValidTicketAndRefusesTamperedProofs()
    {
        HostActionDispatchContext unlicensed = Context(null);
        HostActionDispatchContext badTicket = Context(new HostLicenseContextDto { SignedTicketJson = "{\"grantedLicenseGates\":[\"all\"]}", GrantedLicenseGates = { "all" } });
        HostActionHandlerDescriptorDto descriptor = new() { ActionId = "a", FeatureId = "f", LicenseGate = "pro" };
        HostActionExecutionRequestDto request = new() { ActionId = "a", FeatureId = "f", RequestKind = "apply", LicenseGate = "pro" };
        unlicensed.IssueExecutionAuthorizationProof(request, descriptor);

        Assert.True(unlicensed.IsLicenseGateGranted(string.Empty));
        Assert.Equal("license_required", unlicensed.ResolveAccessErrorCode("pro"));
        Assert.Equal("license_signature_invalid", badTicket.ResolveAccessErrorCode("pro"));
        Assert.Null(request.AuthorizationProof);
        Assert.False(unlicensed.TryValidateExecutionAuthorizationProof(request, descriptor, out string errorCode));
        Assert.Equal("authorization_proof_invalid", errorCode);

        byte[] key = HostExecutionAuthorizationProof.CreateKey();
        request.AuthorizationProof = HostExecutionAuthorizationProof.Create(request, unlicensed, descriptor, "pro", key);
        Assert.True(HostExecutionAuthorizationProof.TryValidate(request, unlicensed, descriptor, "pro", key, out _));
        request.AuthorizationProof.FeatureId = "other";
        Assert.False(HostExecutionAuthorizationProof.TryValidate(request, unlicensed, descriptor, "pro", key, out _));
        request.AuthorizationProof.FeatureId = "f";
        request.AuthorizationProof.Digest = new string('0', 64);
        Assert.False(HostExecutionAuthorizationProof.TryValidate(request, unlicensed, descriptor, "pro", key, out errorCode));
        Assert.Equal("authorization_proof_invalid", errorCode);
    }

    [Fact]
    public void AVerifiedTicketThatRequiresARuntimePassRequiresOneWhateverTheUnsignedField()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The Shell links its own copy of HostMachineBinding, so the host's is reached by reflection.
        Type bindingType = typeof(HostActionDispatchContext).Assembly.GetType("ZalleBex.Native.HostCore.HostMachineBinding");
        object binding = bindingType.GetMethod("Create").Invoke(null, new object[] { "p", "v" });
        string deviceIdHash = HostSignedRuntimePassValidator.HashDevice((string)bindingType.GetProperty("DeviceId").GetValue(binding), (string)bindingType.GetProperty("Fingerprint").GetValue(binding));
        HostActionDispatchContext Signed(bool runtimePassRequired)
        {
            Dictionary<string, object> ticket = new()
            {
                ["productId"] = "p",
                ["variantId"] = "v",
                ["clientVersion"] = "1.0",
                ["deviceIdHash"] = deviceIdHash,
                ["licenseStatus"] = "active",
                ["grantedLicenseGates"] = new[] { "pro" },
                ["runtimePassRequired"] = runtimePassRequired
            };
            ticket["signature"] = Convert.ToBase64String(key.SignData(JsonSerializer.SerializeToUtf8Bytes(ticket), HashAlgorithmName.SHA256));
            HostLicenseContextDto licenseContext = new() { SignedTicketJson = JsonSerializer.Serialize(ticket), RuntimePassRequired = false };
            return new HostActionDispatchContext("p", "v", "1.0", "mono", "game", null, string.Empty, key.ExportSubjectPublicKeyInfoPem(), string.Empty, false, null, null, licenseContext, attachedProcessId: 42);
        }

        HostActionDispatchContext required = Signed(true);

        Assert.Equal(string.Empty, Signed(false).ResolveAccessErrorCode("pro"));
        Assert.True(required.RuntimePassRequired);
        Assert.Equal("runtime_pass_required", required.ResolveAccessErrorCode("pro"));
    }

    [Fact]
    public void RuntimePassValidatorRefusesMissingAndUnsignedPasses()
    {
        HostSignedRuntimePassValidationResult missing = HostSignedRuntimePassValidator.Validate("p", "v", "1.0", "k", "pem", null, new HostLicenseContextDto());
        HostSignedRuntimePassValidationResult unsigned = HostSignedRuntimePassValidator.Validate(
            "p", "v", "1.0", "k", "-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----", null,
            new HostLicenseContextDto { RuntimePassJson = "{\"passVersion\":\"runtime-pass.v1\",\"signingKeyId\":\"k\",\"productId\":\"p\",\"signature\":\"AAAA\"}" });

        Assert.False(missing.RuntimePassProvided);
        Assert.True(unsigned.RuntimePassProvided);
        Assert.False(unsigned.IsValid);
        Assert.Equal("runtime_pass_invalid", unsigned.ErrorCode);
    }

    [Fact]
    public void CeSymbolCodecEncodesLittleEndianAndRejectsUnknownTypes()
    {
        Assert.Equal(new byte[] { 0x2C, 0x01 }, ProductCeSymbolValueCodec.Encode("i16", 300));
        Assert.Equal((sbyte)-1, ProductCeSymbolValueCodec.Decode("int8", ProductCeSymbolValueCodec.Encode("int8", -1)));
        Assert.Equal(true, ProductCeSymbolValueCodec.Decode("boolean", ProductCeSymbolValueCodec.Encode("bool", "1")));
        Assert.Throws<ArgumentException>(() => ProductCeSymbolValueCodec.Decode("double", new byte[4]));
        Assert.Throws<InvalidOperationException>(() => ProductCeSymbolValueCodec.GetSize("vector3"));
    }

    [Fact]
    public void WarmupIsPartialWhenAFeatureQueryFailsAndCompletedOtherwise()
    {
        TestWarmupReader reader = new(new Dictionary<string, long> { ["base"] = 0x1000, ["hp"] = 5, ["zero"] = 0 });
        ManagedMetadataWarmupQuery runtimeQuery = new("base", "base", "u64", requireNonZero: true);
        ManagedFeatureWarmupRequest healthy = new("hp", "hp.apply", "生命", new[] { new ManagedMetadataWarmupQuery("hp", "hp", "i32") });
        ManagedFeatureWarmupRequest broken = new("speed", "speed.apply", "速度", new[] { new ManagedMetadataWarmupQuery("zero", "zero", "int32", requireNonZero: true), new ManagedMetadataWarmupQuery("hp", "hp", "i32") });

        ManagedMetadataWarmupEvaluationResult partial = ManagedMetadataWarmupEvaluator.Evaluate(new ManagedMetadataWarmupPlan(new[] { runtimeQuery }, new[] { healthy, broken }), reader, CancellationToken.None);
        ManagedMetadataWarmupEvaluationResult completed = ManagedMetadataWarmupEvaluator.Evaluate(new ManagedMetadataWarmupPlan(new[] { runtimeQuery }, new[] { healthy }), reader, CancellationToken.None);

        Assert.Equal("partial", partial.State);
        Assert.Equal(2, partial.ProbedQueryCount);
        Assert.Equal(new[] { "ready", "suspect" }, new[] { partial.FeatureResults[0].Status, partial.FeatureResults[1].Status });
        Assert.Equal("速度 校验未通过：zero / zero resolved to 0.", partial.FeatureResults[1].Message);
        Assert.Equal(new[] { "zero" }, partial.FeatureResults[1].CheckLabels);
        Assert.Equal("completed", completed.State);
        Assert.Throws<InvalidOperationException>(() => ManagedMetadataWarmupEvaluator.Evaluate(
            new ManagedMetadataWarmupPlan(new[] { new ManagedMetadataWarmupQuery("missing", "missing", "u64") }, null), reader, CancellationToken.None));
    }

    [Fact]
    public void IdentityMonitorReportsChangesCachesReadsAndCountsFailures()
    {
        Queue<string> identities = new(new[] { "A", "B", null });
        RuntimeTargetIdentityMonitor monitor = new((HostActionMaintenanceDto _, out string identity, out string error) =>
        {
            identity = identities.Dequeue();
            error = identity == null ? "read failed" : string.Empty;
            return identity != null;
        }, TimeSpan.FromMinutes(1));
        HostActionMaintenanceDto maintenance = new() { IdentityQuery = " hp ", IdentityValueType = "Int32" };

        RuntimeTargetIdentityObservation first = monitor.Observe(maintenance, allowCached: false);
        RuntimeTargetIdentityObservation cached = monitor.Observe(maintenance, allowCached: true);
        RuntimeTargetIdentityObservation changed = monitor.Observe(maintenance, allowCached: false);
        RuntimeTargetIdentityObservation failed = monitor.Observe(maintenance, allowCached: false);

        Assert.Equal("hp\nint32", first.MonitorKey);
        Assert.True(first.Success);
        Assert.False(first.Changed);
        Assert.True(cached.FromCache);
        Assert.True(changed.Changed);
        Assert.Equal("A", changed.PreviousIdentity);
        Assert.False(failed.Success);
        Assert.Equal("read failed", failed.Error);
        Assert.False(monitor.Observe(new HostActionMaintenanceDto(), allowCached: true).Success);
    }

    [Fact]
    public void LoadDiagnosticsDescribeTheFileTheCodeAndAHint()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "TrainerRuntime.dll");

        System.ComponentModel.Win32Exception exception = NativeRuntimeLoadDiagnostics.CreateLoadLibraryException("TrainerRuntime.dll", path, 126);

        Assert.Equal(126, exception.NativeErrorCode);
        Assert.Contains("加载 TrainerRuntime.dll 失败: " + path, exception.Message);
        Assert.Contains("Win32错误码: 126 (0x0000007E)", exception.Message);
        Assert.Contains("文件存在: 否", exception.Message);
        Assert.Contains("- VCRUNTIME140.dll: 未找到", exception.Message);
        Assert.EndsWith("优先安装/修复 Microsoft Visual C++ Redistributable x64，并检查安全软件是否隔离 RuntimeKit 文件。", exception.Message);
    }

    [Fact]
    public void CeRuntimeLocatorFallsBackToTheLegacyBundleDirectory()
    {
        string legacy = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(legacy, "TrainerCeCore.dll"), new byte[1]);

        Assert.Equal(Path.Combine(legacy, "TrainerCeCore.dll"), ProductCeRuntimeLocator.Resolve(legacy));
        Assert.Equal(string.Empty, ProductCeRuntimeLocator.Resolve(Path.GetTempPath()));
        Directory.Delete(legacy, true);
    }

    private static HostActionDispatchContext Context(HostLicenseContextDto licenseContext)
    {
        return new HostActionDispatchContext("p", "v", "1.0", "mono", "game", null, string.Empty, string.Empty, string.Empty, false, null, new[] { "all" }, licenseContext, attachedProcessId: 42);
    }

    private sealed class TestWarmupReader : IManagedMetadataWarmupReader
    {
        private readonly Dictionary<string, long> values;

        public TestWarmupReader(Dictionary<string, long> values)
        {
            this.values = values;
        }

        public int ReadInt32Value(string query, CancellationToken cancellationToken) => (int)Read(query);

        public ulong ReadUInt64Value(string query, CancellationToken cancellationToken) => (ulong)Read(query);

        private long Read(string query) => values.TryGetValue(query, out long value) ? value : throw new InvalidOperationException(query + " not found");
    }
}
