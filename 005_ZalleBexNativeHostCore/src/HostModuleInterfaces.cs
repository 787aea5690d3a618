/*
 * Declares four module contracts; only the context-aware warm-up extends another, so one module
 * class can implement any mix of them.
 */
using System.Collections.Generic;
using System.Threading;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Native.HostCore
{
    public interface IHostActionModule
    {
        string ModuleId { get; }

        IReadOnlyCollection<string> ExpectedActionIds { get; }

        IReadOnlyCollection<IHostActionHandler> CreateHandlers(HostActionRegistryDto actionRegistry);
    }

    public interface IHostInitializationWarmupModule
    {
        HostInitializationWarmupResult Warmup(CancellationToken cancellationToken);
    }

    /// <summary>
    /// An implementer must also provide the inherited context-free Warmup, because both overloads
    /// belong to this contract.
    /// </summary>
    public interface IHostInitializationWarmupModuleWithContext : IHostInitializationWarmupModule
    {
        HostInitializationWarmupResult Warmup(HostActionDispatchContext context, CancellationToken cancellationToken);
    }
    public interface IHostLicenseInvalidationModule
    {
        void InvalidateLicense();
    }
}
