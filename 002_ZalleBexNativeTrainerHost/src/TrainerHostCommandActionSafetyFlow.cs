/*
 * Declares a callback that reads a target identity from maintenance data, giving an identity or an
 * error.
 */
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Native.TrainerHost
{
    internal delegate bool TryReadRuntimeTargetIdentity(HostActionMaintenanceDto maintenance, out string identity, out string error);
}
