/*
 * The host end of the pipe: one client, which must first send the session token as a line and is
 * answered "ok"; then each request line (HostRequestDto JSON) is answered by one response line
 * (HostResponseDto JSON), until the client closes the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Native.TrainerHost
{
    internal static class TrainerHostPipeServer
    {
        public static int Serve(string pipeName, string sessionToken, TrainerHostDispatcher dispatcher)
        {
            using (NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1))
            {
                pipe.WaitForConnection();
                StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false));
                StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                if (string.IsNullOrEmpty(sessionToken) || !string.Equals(reader.ReadLine(), sessionToken, StringComparison.Ordinal))
                {
                    Console.Error.WriteLine("TrainerHost session token 不匹配，连接已拒绝。");
                    return 5;
                }

                writer.WriteLine("ok");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    HostResponseDto response;
                    try
                    {
                        response = dispatcher.Handle(JsonSerializer.Deserialize<HostRequestDto>(line), CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        response = new HostResponseDto
                        {
                            Success = false,
                            Error = new HostErrorDto { Code = HostActionDispatchErrorCodes.RuntimeInternalError, Message = ex.Message }
                        };
                    }

                    writer.WriteLine(JsonSerializer.Serialize(response));
                }

                return 0;
            }
        }
    }
}
