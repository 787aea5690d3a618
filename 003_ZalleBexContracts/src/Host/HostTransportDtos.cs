/*
 * Shapes exchanged between the desktop client and the helper host: a request naming a method with
 * its arguments, the response with a result map or an error, and the connection state of the
 * target process. Result values arrive either as typed objects or as JsonElement after transport,
 * so readers convert them by key.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Contracts.Host
{
    public sealed class HostRequestDto
    {
        public string RequestId { get; set; } = string.Empty;

        public string Method { get; set; } = string.Empty;

        public Dictionary<string, object?> Arguments { get; set; } = new Dictionary<string, object?>();
    }

    public sealed class HostResponseDto
    {
        public bool Success { get; set; }

        /// <summary>
        /// Keyed by result name, such as dispatchResult, connectionState or item.
        /// </summary>
        public Dictionary<string, object?> Result { get; set; } = new Dictionary<string, object?>();

        /// <summary>
        /// Null on success.
        /// </summary>
        public HostErrorDto? Error { get; set; }
    }

    public sealed class HostErrorDto
    {
        public string Code { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Status is attached, detected or disconnected. The Detected fields describe a running target
    /// process, the others the attached one.
    /// </summary>
    public sealed class HostConnectionStateDto
    {
        public string Status { get; set; } = string.Empty;

        public bool IsAttached { get; set; }

        public string ProcessName { get; set; } = string.Empty;

        public int? ProcessId { get; set; }

        public string ExecutablePath { get; set; } = string.Empty;

        public DateTime? AttachedAtUtc { get; set; }

        public DateTime? ValidatedAtUtc { get; set; }

        public string ValidationMessage { get; set; } = string.Empty;

        public string TargetProcessName { get; set; } = string.Empty;

        public bool TargetProcessDetected { get; set; }

        public string DetectedProcessName { get; set; } = string.Empty;

        public int? DetectedProcessId { get; set; }

        public string DetectedExecutablePath { get; set; } = string.Empty;

        public DateTime? DetectedStartedAtUtc { get; set; }
    }
}
