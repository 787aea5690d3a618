/*
 * Tests of the pack codecs and loaders: a sealed pack round-trips and refuses a changed product
 * id or payload, a runtime context pack reads back from its file or from the codec's envelope,
 * and the loaders find packs from the file, its folder or a root holding app/product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Tests.Contracts;

public sealed class PackCodecTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "zallebex-packs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void SealedPackRoundTripsAndRefusesTampering()
    {
        var codec = new SealedProductPackCodec();
        var document = new CatalogPackDocument
        {
            ProductId = "p1",
            Catalogs = { new CatalogPackCatalog { CatalogId = "items", Entries = { new CatalogPackItem { Key = "k1", Name = "长剑", Level = 3 } } } }
        };

        SealedProductPackEnvelope envelope = codec.Encode(document, "catalog-pack", "zallebex.catalog-pack.v1", "p1", "v1", "1.0.0");
        CatalogPackDocument decoded = codec.Decode<CatalogPackDocument>(envelope, "catalog-pack", "zallebex.catalog-pack.v1");
        Assert.Equal("长剑", decoded.Catalogs[0].Entries[0].Name);
        Assert.Equal(3, decoded.Catalogs[0].Entries[0].Level);

        // Another product id derives other keys, so the MAC fails; so does a changed payload.
        envelope.Header.ProductId = "p2";
        Assert.Throws<InvalidDataException>(() => codec.Decode<CatalogPackDocument>(envelope, "catalog-pack", "zallebex.catalog-pack.v1"));
        envelope.Header.ProductId = "p1";
        envelope.Payload = (envelope.Payload[0] == 'A' ? "B" : "A") + envelope.Payload.Substring(1);
        Assert.Throws<InvalidDataException>(() => codec.Decode<CatalogPackDocument>(envelope, "catalog-pack", "zallebex.catalog-pack.v1"));
    }

    [Fact]
    public void RuntimeContextPackWritesAndReadsBack()
    {
        string path = Path.Combine(root, "runtime-context.pack");
        new RuntimeContextPackCodec().Write(path, CreateRuntimeContext());

        RuntimeContextPackDocument read = new RuntimeContextPackCodec().Read(path);

        Assert.Equal("p1", read.ProductId);
        Assert.Equal("Game.exe", read.RuntimeContext.Runtime.TargetProcess);
        Assert.Equal("bundle-1", read.RuntimeContext.Bridge.BundleId);

        // Read also takes the codec's own envelope.
        string envelopePath = Path.Combine(root, "envelope", "runtime-context.pack");
        Directory.CreateDirectory(Path.GetDirectoryName(envelopePath)!);
        File.WriteAllText(envelopePath, JsonSerializer.Serialize(new RuntimeContextPackCodec().Encode(CreateRuntimeContext())));
        Assert.Equal("profile-1", new RuntimeContextPackCodec().Read(envelopePath).RuntimeContext.Source.ProfileId);
    }

    [Fact]
    public void LoadersFindPacksByFileFolderAndAppProduct()
    {
        string productDirectory = Path.Combine(root, "app", "product");
        var execPack = new ExecPackDocument
        {
            PackVersion = "zallebex.exec-pack.v1",
            ProductId = "p1",
            FeatureActions = { new ExecPackFeatureAction { FeatureId = "speed", ActionId = "speed.apply" } }
        };
        new SealedProductPackCodec().Write(
            Path.Combine(productDirectory, "exec.pack"), execPack, "exec-pack", "zallebex.exec-pack.v1", "p1", "v1", "1.0.0");
        new RuntimeContextPackCodec().Write(Path.Combine(productDirectory, "runtime-context.pack"), CreateRuntimeContext());

        foreach (string source in new[] { Path.Combine(productDirectory, "exec.pack"), productDirectory, root })
        {
            PackLoadResult<ExecPackDocument> exec = new ExecPackLoader().Load(source);
            Assert.True(exec.Success, string.Join("; ", exec.Errors));
            Assert.Equal("speed.apply", exec.Document.FeatureActions[0].ActionId);
            Assert.Empty(exec.Warnings);
        }

        foreach (string source in new[] { Path.Combine(productDirectory, "runtime-context.pack"), productDirectory, root })
        {
            PackLoadResult<RuntimeContextPackDocument> runtime = new RuntimeContextPackLoader().Load(source);
            Assert.True(runtime.Success, string.Join("; ", runtime.Errors));
            Assert.Equal("v1", runtime.Document.VariantId);
        }

        Assert.False(new ExecPackLoader().Load(Path.Combine(root, "missing")).Success);
    }

    private static RuntimeContextPackDocument CreateRuntimeContext()
    {
        return new RuntimeContextPackDocument
        {
            SchemaVersion = "zallebex.runtime-context-pack.v1",
            ProductId = "p1",
            VariantId = "v1",
            ProductVersion = "1.0.0",
            RuntimeContext = new ProductRuntimeContextDocument
            {
                SchemaVersion = "trainer-platform.runtime-context.v1",
                Source = new ProductRuntimeContextSource { ProfileId = "profile-1", SourceFactHash = "hash-1" },
                Runtime = new ProductRuntimeContextRuntime { Family = "mono", Architecture = "x64", TargetProcess = "Game.exe" },
                Bridge = new ProductRuntimeContextBridge { ProtocolVersion = "1", BundleId = "bundle-1", MinBundleVersion = "1.0" }
            }
        };
    }
}
