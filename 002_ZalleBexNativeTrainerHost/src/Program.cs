/*
 * TrainerHost.exe --pipe NAME --session-token-file PATH --exec-pack PATH
 * Loads the exec pack, takes the product's session gate and serves the pipe until the client
 * leaves. Start failures go to stderr with a non-zero exit code: 2 bad arguments, 3 exec pack not
 * loaded, 4 another host holds the product, 5 handshake refused.
 */
using System;
using System.IO;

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
