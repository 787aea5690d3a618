/*
 * Builds a session identity from an ExecPack file. It joins product, runtime family and target
 * process when the pack loads and all three are present. Otherwise it returns the resolved full
 * pack path, and failing that, the raw argument or an empty string.
 */
using System.IO;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Native.TrainerHost
{
    internal static class TrainerHostSessionIdentityResolver
    {
        public static string Resolve(string execPackPath)
        {
            var load = new ExecPackLoader().Load(execPackPath);
            var document = load.Document;
            if (load.Success && document != null)
            {
                var identity = string.Join(
                    "|",
                    "zallebex-host-session",
                    document.ProductId ?? string.Empty,
                    document.RuntimeFamily ?? string.Empty,
                    document.TargetProcess ?? string.Empty);
                // A successful load with any blank field falls through to the path-based identity.
                if (!string.IsNullOrWhiteSpace(document.ProductId)
                    && !string.IsNullOrWhiteSpace(document.RuntimeFamily)
                    && !string.IsNullOrWhiteSpace(document.TargetProcess))
                {
                    return identity;
                }
            }

            var resolvedPath = ExecPackLoader.ResolvePackPath(execPackPath);
            if (!string.IsNullOrWhiteSpace(resolvedPath))
            {
                return Path.GetFullPath(resolvedPath);
            }

            return execPackPath ?? string.Empty;
        }
    }
}
