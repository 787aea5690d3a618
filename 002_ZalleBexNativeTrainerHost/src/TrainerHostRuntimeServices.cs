/*
 * What TrainerHost loads once at start: the exec pack (its bytes, read once, and its load result),
 * the routes projected from it, the runtime context the pack describes and the session manager for
 * its target process.
 */
using System.Collections.Generic;
using System.IO;
using ZalleBex.Contracts.Packs;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.TrainerHost
{
    internal sealed class TrainerHostRuntimeServices
    {
        private TrainerHostRuntimeServices(PackLoadResult<ExecPackDocument> loadResult, byte[] execPackBytes)
        {
            LoadResult = loadResult;
            ExecPackBytes = execPackBytes;
            RouteProjection = ExecPackHostRouteProjector.Project(loadResult.Document);
            RuntimeContextDescriptor = new ProductRuntimeContextDescriptor(ExecPack?.TargetProcess);
            SessionManager = new RuntimeSessionManager(RuntimeContextDescriptor.TargetProcess, () => TrainerHostRuntimeKitLoader.CreateSession(this));
        }

        public PackLoadResult<ExecPackDocument> LoadResult { get; }
        public ExecPackDocument ExecPack => LoadResult.Document;
        /// <summary>
        /// The bytes the pack was decoded from, which the startup integrity check hashes.
        /// </summary>
        public byte[] ExecPackBytes { get; }
        public ExecPackHostRouteProjection RouteProjection { get; }
        public ProductRuntimeContextDescriptor RuntimeContextDescriptor { get; }
        public RuntimeSessionManager SessionManager { get; }

        public static TrainerHostRuntimeServices Load(string execPackPath)
        {
            string packPath = ExecPackLoader.ResolvePackPath(execPackPath);
            byte[] packBytes = File.Exists(packPath) ? File.ReadAllBytes(packPath) : null;
            return new TrainerHostRuntimeServices(new ExecPackLoader().LoadExactBytes(execPackPath, packBytes), packBytes);
        }
    }
}
