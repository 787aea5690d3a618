using System.Security.Cryptography;
using System.Security.Principal;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Native.HostCore
{
    public interface ICompatibilityWarmupPlan
    {
        string PlanId { get; }
        int Priority { get; }
    }
}
