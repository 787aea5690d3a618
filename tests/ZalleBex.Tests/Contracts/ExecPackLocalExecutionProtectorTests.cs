/*
 * Tests of the exec pack's protected local execution section: compatibility queries and dynamic
 * catalog configurations read back after protection, while a tampered envelope, or one moved to a
 * pack of another product, is refused.
 */
using System.IO;
using System.Text.Json;
using Xunit;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Tests.Contracts;

public sealed class ExecPackLocalExecutionProtectorTests
{
    [Fact]
    public void ProtectedSectionRoundTripsAndTamperedEnvelopeIsRefused()
    {
        ExecPackDocument pack = CreatePack();
        pack.LocalExecutionEnvelope = ExecPackLocalExecutionProtector.Protect(pack, CreateSection());

        Assert.Equal("query://target=auto", ExecPackLocalExecutionProtector.UnprotectCompatibilityQuery(pack, pack.CompatibilityPlans[0].Probes[0]));
        Assert.Equal(
            "items.provider",
            ExecPackLocalExecutionProtector.UnprotectDynamicCatalogConfiguration(pack, pack.DynamicCatalogs[0]).ProviderId);

        ExecPackDocument tampered = CreatePack();
        tampered.LocalExecutionEnvelope = ExecPackLocalExecutionProtector.Protect(tampered, CreateSection());
        byte[] payload = System.Convert.FromBase64String(tampered.LocalExecutionEnvelope.Payload);
        payload[0] ^= 1;
        tampered.LocalExecutionEnvelope.Payload = System.Convert.ToBase64String(payload);
        Assert.Throws<InvalidDataException>(() => ExecPackLocalExecutionProtector.UnprotectCompatibilityQuery(tampered, tampered.CompatibilityPlans[0].Probes[0]));

        // An envelope moved to a pack of another product is refused by its identity fields.
        ExecPackDocument other = CreatePack();
        other.ProductId = "p2";
        other.LocalExecutionEnvelope = pack.LocalExecutionEnvelope;
        Assert.Throws<InvalidDataException>(() => ExecPackLocalExecutionProtector.UnprotectCompatibilityQuery(other, other.CompatibilityPlans[0].Probes[0]));
    }

    private static ExecPackDocument CreatePack()
    {
        return new ExecPackDocument
        {
            ProductId = "p1",
            VariantId = "v1",
            ProductVersion = "1.0.0",
            RuntimeFamily = "mono",
            TargetProcess = "Game.exe",
            CompatibilityPlans = { new ExecPackCompatibilityPlan { Probes = { new ExecPackCompatibilityProbe { LocalExecutionReference = "probe-1" } } } },
            DynamicCatalogs = { new ExecPackDynamicCatalog { Id = "items", LocalExecutionReference = "catalog-1" } }
        };
    }

    private static ExecPackLocalExecutionSection CreateSection()
    {
        var section = new ExecPackLocalExecutionSection();
        section.CompatibilityQueries["probe-1"] = "query://target=auto";
        section.DynamicCatalogConfigurations["catalog-1"] = new ExecPackDynamicCatalogRuntimeConfiguration
        {
            ProviderId = "items.provider",
            RouteActionIdPrefix = "catalog.items",
            RouteHiddenInputIds = JsonDocument.Parse("[\"slot\"]").RootElement
        };
        return section;
    }
}
