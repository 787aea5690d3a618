/*
 * What TrainerHost loads once at start: the exec pack (and its load result), the routes projected
 * from it, the runtime context the pack describes and the session manager for its target process.
 */
using System.Collections.Generic;
using ZalleBex.Contracts.Packs;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.TrainerHost
{
    internal sealed class TrainerHostRuntimeServices
    {
        private TrainerHostRuntimeServices(PackLoadResult<ExecPackDocument> loadResult)
        {
            LoadResult = loadResult;
            RouteProjection = ExecPackHostRouteProjector.Project(loadResult.Document);
            RuntimeContextDescriptor = new ProductRuntimeContextDescriptor(ExecPack?.TargetProcess);
            SessionManager = new RuntimeSessionManager(RuntimeContextDescriptor.TargetProcess, () => TrainerHostRuntimeKitLoader.CreateSession(this));
        }

        public PackLoadResult<ExecPackDocument> LoadResult { get; }
        public ExecPackDocument ExecPack => LoadResult.Document;
        public ExecPackHostRouteProjection RouteProjection { get; }
        public ProductRuntimeContextDescriptor RuntimeContextDescriptor { get; }
        public RuntimeSessionManager SessionManager { get; }

        public static TrainerHostRuntimeServices Load(string execPackPath)
        {
            return new TrainerHostRuntimeServices(new ExecPackLoader().Load(execPackPath));
        }
    }
}
