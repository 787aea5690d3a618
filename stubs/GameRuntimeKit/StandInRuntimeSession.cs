/*
 * Stand-in for a product's runtime kit and the game process it reaches (the real kit is the native
 * TrainerRuntime.dll with the CE core, which reads and writes game memory). A query
 * "scheme://operation/path" addresses the value named by its path, whatever the operation. Each
 * attached process gets its own copy of the values in game-state.json beside this assembly:
 * "values" maps a path to its value, "records" maps a path to catalog records. Values are stored as
 * the bytes ProductCeSymbolValueCodec gives for the valueType, frozen values win over writes, and
 * each invoke adds one to the "<path>#calls" counter. A record's field is the value at
 * "<folder of the record list>/<record key>/<field>" once that value has been written or frozen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Stubs.GameRuntimeKit
{
    public sealed class StandInRuntimeSessionFactory : IProductRuntimeSessionFactory
    {
        public IProductRuntimeSession Create(ProductRuntimeContextDescriptor runtimeContext, ProductRuntimeBundleDescriptor runtimeBundle, ProductRuntimeTraceContext traceContext)
        {
            return new StandInRuntimeSession(Path.Combine(runtimeBundle.RootDirectory, "game-state.json"), traceContext);
        }
    }

    public sealed class StandInRuntimeSession : IProductRuntimeSession
    {
        private static readonly Dictionary<int, ProcessState> StatesByProcessId = new Dictionary<int, ProcessState>();
        private readonly string statePath;
        private readonly ProductRuntimeTraceContext traceContext;
        private ProcessState state;

        public StandInRuntimeSession(string statePath, ProductRuntimeTraceContext traceContext)
        {
            this.statePath = statePath;
            this.traceContext = traceContext;
        }

        public void Attach(int processId)
        {
            lock (StatesByProcessId)
            {
                if (!StatesByProcessId.TryGetValue(processId, out state))
                {
                    state = new ProcessState(statePath);
                    StatesByProcessId[processId] = state;
                }
            }

            traceContext?.Write("event=stand-in-attached processId=" + processId);
        }

        public object ReadValue(string query, string valueType)
        {
            query = PathOf(query);
            lock (Attached)
            {
                byte[] bytes;
                if (!state.Frozen.TryGetValue(query, out bytes) && !state.Memory.TryGetValue(query, out bytes))
                {
                    if (!state.Seed.TryGetValue(query, out JsonElement seed))
                    {
                        throw new InvalidOperationException("runtime_symbol_not_found: " + query);
                    }

                    bytes = ProductCeSymbolValueCodec.Encode(valueType, ToPlain(seed));
                    state.Memory[query] = bytes;
                }

                return ProductCeSymbolValueCodec.Decode(valueType, bytes);
            }
        }

        public void WriteValue(string query, string valueType, object value)
        {
            query = PathOf(query);
            lock (Attached)
            {
                ReadValue(query, valueType);
                state.Memory[query] = ProductCeSymbolValueCodec.Encode(valueType, value);
                state.Types[query] = valueType;
            }
        }

        public void SetFreeze(string query, string valueType, object value, bool enabled)
        {
            query = PathOf(query);
            lock (Attached)
            {
                ReadValue(query, valueType);
                state.Types[query] = valueType;
                if (enabled)
                {
                    state.Frozen[query] = ProductCeSymbolValueCodec.Encode(valueType, value);
                }
                else
                {
                    state.Frozen.Remove(query);
                }
            }
        }

        public object Invoke(string query, IReadOnlyList<object> arguments)
        {
            lock (Attached)
            {
                string counter = PathOf(query) + "#calls";
                long calls = state.Memory.TryGetValue(counter, out byte[] bytes) ? BitConverter.ToInt64(bytes, 0) + 1 : 1;
                state.Memory[counter] = BitConverter.GetBytes(calls);
                return calls;
            }
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> ReadRecords(string query)
        {
            lock (Attached)
            {
                string path = PathOf(query);
                if (!state.Records.TryGetValue(path, out JsonElement records) || records.ValueKind != JsonValueKind.Array)
                {
                    throw new InvalidOperationException("runtime_symbol_not_found: " + query);
                }

                string folder = path.Substring(0, path.LastIndexOf('/') + 1);
                return records.EnumerateArray()
                    .Select(record =>
                    {
                        string key = record.TryGetProperty("key", out JsonElement keyValue) ? keyValue.ToString() : string.Empty;
                        return (IReadOnlyDictionary<string, object>)record.EnumerateObject().ToDictionary(
                            property => property.Name,
                            property => state.Types.TryGetValue(folder + key + "/" + property.Name, out string valueType)
                                ? ReadValue(folder + key + "/" + property.Name, valueType)
                                : ToPlain(property.Value));
                    })
                    .ToList();
            }
        }

        public void Dispose()
        {
        }

        private ProcessState Attached => state ?? throw new InvalidOperationException("runtime_attach_failed: 尚未附加到进程。");

        private static string PathOf(string query)
        {
            string path = query ?? string.Empty;
            int scheme = path.IndexOf("://", StringComparison.Ordinal);
            if (scheme < 0)
            {
                return path;
            }

            path = path.Substring(scheme + 3);
            return path.Substring(path.IndexOf('/') + 1);
        }

        private static object ToPlain(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Number:
                    return value.TryGetInt64(out long whole) ? whole : (object)value.GetDouble();
                default:
                    return null;
            }
        }

        private sealed class ProcessState
        {
            public ProcessState(string statePath)
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(statePath)))
                {
                    Seed = Read(document.RootElement, "values");
                    Records = Read(document.RootElement, "records");
                }
            }

            public Dictionary<string, JsonElement> Seed { get; }
            public Dictionary<string, JsonElement> Records { get; }
            public Dictionary<string, byte[]> Memory { get; } = new Dictionary<string, byte[]>();
            public Dictionary<string, byte[]> Frozen { get; } = new Dictionary<string, byte[]>();
            public Dictionary<string, string> Types { get; } = new Dictionary<string, string>();

            private static Dictionary<string, JsonElement> Read(JsonElement root, string name)
            {
                return root.TryGetProperty(name, out JsonElement section) && section.ValueKind == JsonValueKind.Object
                    ? section.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.Clone())
                    : new Dictionary<string, JsonElement>();
            }
        }
    }
}
