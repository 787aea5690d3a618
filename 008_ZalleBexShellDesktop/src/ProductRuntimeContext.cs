/*
 * Everything the shell needs to run one product's features: the product, the host client options
 * built from the product manifest and its exec pack, the route projection of the exec pack, and the
 * client that starts TrainerHost.exe and talks to it. The transport is "trainerhost-preview" only
 * when a TrainerHost.exe was found; otherwise requests fail with the client's host_unavailable
 * error. Dispose ends the host process.
 */
using System;
using System.Linq;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.Runtime;

namespace ZalleBex.Shell.Desktop;

internal sealed class ProductRuntimeContext : IDisposable
{
    private ProductRuntimeContext(
        ProductDefinition product,
        HostClientOptions options,
        ExecPackHostRouteProjection routeProjection,
        ITrainerHostClient client)
    {
        Product = product;
        Options = options;
        RouteProjection = routeProjection;
        Client = client;
    }

    public ProductDefinition Product { get; }

    public HostClientOptions Options { get; }

    public ExecPackHostRouteProjection RouteProjection { get; }

    public ITrainerHostClient Client { get; }

    /// <summary>
    /// The exec pack's product, variant and target process win over the manifest's, because the
    /// host loads the pack. The licence resolver is left for the caller to set.
    /// </summary>
    public static ProductRuntimeContext Create(ProductDefinition product)
    {
        var routeProjection = ExecPackHostRouteProjector.Project(product);
        var execPack = product?.ExecPack;
        var execPackPath = product?.ExecPackPath ?? string.Empty;
        var hostExecutablePath = DesktopTrainerHostExecutableResolver.ResolveCandidatePaths(execPackPath).FirstOrDefault() ?? string.Empty;
        var options = new HostClientOptions
        {
            ProductId = FirstNonEmpty(execPack?.ProductId, product?.Manifest?.ProductId),
            VariantId = FirstNonEmpty(execPack?.VariantId, product?.Manifest?.VariantId),
            RuntimeFamily = execPack?.RuntimeFamily ?? string.Empty,
            TargetProcess = FirstNonEmpty(execPack?.TargetProcess, product?.Manifest?.TargetProcess),
            TransportKind = string.IsNullOrWhiteSpace(hostExecutablePath) ? "stub" : "trainerhost-preview",
            SourceKind = product?.SourceKind ?? string.Empty,
            ExecPackPath = execPackPath,
            ExecPackLoaded = execPack is not null,
            TrainerHostExecutablePath = hostExecutablePath,
            RouteProjection = routeProjection
        };
        return new ProductRuntimeContext(product, options, routeProjection, new TrainerHostSessionClient(options));
    }

    public void Dispose()
    {
        Client.Dispose();
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }
}
