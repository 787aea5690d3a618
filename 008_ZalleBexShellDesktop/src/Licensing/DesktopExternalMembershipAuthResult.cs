/*
 * Immutable outcome of a membership authorization attempt. It can only be built through the three
 * factories, so every instance carries a consistent combination of flags, ticket, message and
 * server time.
 */
using System;
namespace ZalleBex.Shell.Desktop.Licensing
{
    internal sealed class DesktopExternalMembershipAuthResult
    {
        /// <summary>
        /// Null strings become empty, so callers can test TicketJson, Message and CodeOrStatus
        /// without null checks.
        /// </summary>
        private DesktopExternalMembershipAuthResult(bool success, bool isPending, string? ticketJson, string? message, string? codeOrStatus, bool shouldClearAuthorization, DateTime? serverTimeUtc) { Success = success; IsPending = isPending; TicketJson = ticketJson ?? string.Empty; Message = message ?? string.Empty; CodeOrStatus = codeOrStatus ?? string.Empty; ShouldClearAuthorization = shouldClearAuthorization; ServerTimeUtc = serverTimeUtc; }
        public bool Success { get; }
        public bool IsPending { get; }
        public string TicketJson { get; }
        public string Message { get; }
        public string CodeOrStatus { get; }
        public bool ShouldClearAuthorization { get; }
        public DateTime? ServerTimeUtc { get; }
        /// <summary>
        /// Pending is neither success nor failure: Success is false and IsPending is true, with no
        /// ticket, message or server time.
        /// </summary>
        public static DesktopExternalMembershipAuthResult Pending() { return new DesktopExternalMembershipAuthResult(false, true, null, null, null, false, null); }
        public static DesktopExternalMembershipAuthResult Succeeded(string ticketJson, DateTime? serverTimeUtc) { return new DesktopExternalMembershipAuthResult(true, false, ticketJson, null, null, false, serverTimeUtc); }
        /// <summary>
        /// Failures never carry a server time, so ServerTimeUtc is set only on success.
        /// </summary>
        public static DesktopExternalMembershipAuthResult Failed(string message, string codeOrStatus = "", bool shouldClearAuthorization = false) { return new DesktopExternalMembershipAuthResult(false, false, null, message, codeOrStatus, shouldClearAuthorization, null); }
    }
}
