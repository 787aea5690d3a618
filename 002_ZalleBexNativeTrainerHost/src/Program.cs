/*
 * TrainerHost.exe --pipe NAME --session-token-file PATH --exec-pack PATH
 * Loads the exec pack, checks an installed copy (a v1 product-install.manifest beside the pack)
 * against its signed manifest, takes the product's session gate and serves the pipe until the
 * client leaves. Start failures go to stderr with a non-zero exit code: 2 bad arguments, 3 exec
 * pack not loaded, 4 another host holds the product, 5 handshake refused, 6 integrity check failed.
 */
using System;
using System.IO;
using System.Linq;
using ZalleBex.Contracts.Packs;

namespace ZalleBex.Native.TrainerHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string pipeName = ReadOption(args, "--pipe");
            string tokenFile = ReadOption(args, "--session-token-file");
            if (string.IsNullOrWhiteSpace(pipeName) || !File.Exists(tokenFile))
            {
                Console.Error.WriteLine("用法: TrainerHost.exe --pipe NAME --session-token-file PATH --exec-pack PATH");
                return 2;
            }

            TrainerHostRuntimeServices services = TrainerHostRuntimeServices.Load(ReadOption(args, "--exec-pack"));
            if (!services.LoadResult.Success)
            {
                Console.Error.WriteLine(string.Join(Environment.NewLine, services.LoadResult.Errors));
                return 3;
            }

            if (ProductInstallManifestIntegrityVerifier.HasV1Manifest(services.LoadResult.PackPath))
            {
                ProductInstallIntegrityVerificationResult integrity = ProductInstallManifestIntegrityVerifier.VerifyHostStartup(
                    services.LoadResult.PackPath,
                    AppDomain.CurrentDomain.BaseDirectory,
                    string.Empty,
                    services.ExecPackBytes);
                if (!integrity.Passed)
                {
                    Console.Error.WriteLine(integrity.Message);
                    Console.Error.WriteLine(string.Join(Environment.NewLine, integrity.Issues.Select(issue => issue.Code + " " + issue.RelativePath + ": " + issue.Message)));
                    return 6;
                }
            }

            using (TrainerHostSessionGate gate = TrainerHostSessionGate.TryAcquire(services))
            {
                if (!gate.Acquired)
                {
                    Console.Error.WriteLine(gate.Message);
                    return 4;
                }

                return TrainerHostPipeServer.Serve(pipeName, File.ReadAllText(tokenFile).Trim(), new TrainerHostDispatcher(services));
            }
        }

        private static string ReadOption(string[] args, string name)
        {
            int index = Array.FindIndex(args, arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : string.Empty;
        }
    }
}
