/*
 * Produces Mono runtime sessions for a given context and bundle, checking the bundle through the
 * session type before construction.
 */
using System;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.Runtime.Mono.Core
{
    public sealed class ProductMonoRuntimeSessionFactory : IProductRuntimeSessionFactory
    {
        public IProductRuntimeSession Create(ProductRuntimeContextDescriptor runtimeContext, ProductRuntimeBundleDescriptor runtimeBundle, ProductRuntimeTraceContext traceContext)
        {
            // A bundle that CanCreate rejects throws InvalidOperationException, so no session is
            // ever built from it.
            if (!ProductMonoRuntimeSession.CanCreate(runtimeBundle))
            {
                throw new InvalidOperationException("RuntimeKit Mono direct runtime 缺少可用 TrainerRuntime.dll。");
            }

            return new ProductMonoRuntimeSession(runtimeContext, runtimeBundle);
        }
    }
}
