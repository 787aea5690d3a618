/*
 * Defines the data passed to and from the user support chat. Inputs carry a licence ticket and
 * game version text, optionally with a message body. Results cover fetching the conversation or
 * only the unread count. Each result has a private constructor and is built only through its
 * static factories, so only a success can carry messages, an unread count or an admin message
 * time. Licence-required, rate-limited and failed results always have an empty message list, zero
 * unread and no time, and Success is derived from Status rather than stored.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Shell.Desktop.Requests
{
    /// <summary>
    /// Shared by both result types; only Success means the returned data is meaningful.
    /// </summary>
    internal enum DesktopUserRequestChatStatus
    {
        Success,
        LicenseRequired,
        RateLimited,
        Failed
    }

    /// <summary>
    /// Base input for chat calls; both strings default to empty rather than null.
    /// </summary>
    internal class DesktopUserRequestChatInput
    {
        public string LicenseTicketJson { get; set; } = string.Empty;
        public string GameVersionText { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds the message text for a send, while still carrying the licence ticket and version of the
    /// base input.
    /// </summary>
    internal sealed class DesktopUserRequestChatSendInput : DesktopUserRequestChatInput
    {
        public string Body { get; set; } = string.Empty;
    }

    internal sealed class DesktopUserRequestChatResult
    {
        /// <summary>
        /// Private, so every instance comes from a factory below. A null message list becomes an
        /// empty array, so callers can iterate without checks.
        /// </summary>
        private DesktopUserRequestChatResult(
            DesktopUserRequestChatStatus status,
            IReadOnlyList<DesktopUserRequestChatMessage> messages,
            int unreadCount,
            DateTime? lastAdminMessageAtUtc)
        {
            Status = status;
            Messages = messages ?? Array.Empty<DesktopUserRequestChatMessage>();
            UnreadCount = unreadCount;
            LastAdminMessageAtUtc = lastAdminMessageAtUtc;
        }

        public DesktopUserRequestChatStatus Status { get; }
        public bool Success => Status == DesktopUserRequestChatStatus.Success;
        public IReadOnlyList<DesktopUserRequestChatMessage> Messages { get; }
        public int UnreadCount { get; }
        public DateTime? LastAdminMessageAtUtc { get; }

        /// <summary>
        /// The only way to return messages; the admin message time is optional and defaults to
        /// null.
        /// </summary>
        public static DesktopUserRequestChatResult SuccessResult(
            IReadOnlyList<DesktopUserRequestChatMessage> messages,
            int unreadCount,
            DateTime? lastAdminMessageAtUtc = null)
        {
            return new DesktopUserRequestChatResult(
                DesktopUserRequestChatStatus.Success,
                messages,
                unreadCount,
                lastAdminMessageAtUtc);
        }

        public static DesktopUserRequestChatResult LicenseRequired()
        {
            return new DesktopUserRequestChatResult(
                DesktopUserRequestChatStatus.LicenseRequired,
                Array.Empty<DesktopUserRequestChatMessage>(),
                0,
                null);
        }

        public static DesktopUserRequestChatResult RateLimited()
        {
            return new DesktopUserRequestChatResult(
                DesktopUserRequestChatStatus.RateLimited,
                Array.Empty<DesktopUserRequestChatMessage>(),
                0,
                null);
        }

        public static DesktopUserRequestChatResult Failed()
        {
            return new DesktopUserRequestChatResult(
                DesktopUserRequestChatStatus.Failed,
                Array.Empty<DesktopUserRequestChatMessage>(),
                0,
                null);
        }
    }

    /// <summary>
    /// Result for polling only the unread count, without messages; the same status rules apply.
    /// </summary>
    internal sealed class DesktopUserRequestUnreadResult
    {
        private DesktopUserRequestUnreadResult(
            DesktopUserRequestChatStatus status,
            int unreadCount,
            DateTime? lastAdminMessageAtUtc)
        {
            Status = status;
            UnreadCount = unreadCount;
            LastAdminMessageAtUtc = lastAdminMessageAtUtc;
        }

        public DesktopUserRequestChatStatus Status { get; }
        public bool Success => Status == DesktopUserRequestChatStatus.Success;
        public int UnreadCount { get; }
        public DateTime? LastAdminMessageAtUtc { get; }

        public static DesktopUserRequestUnreadResult SuccessResult(int unreadCount, DateTime? lastAdminMessageAtUtc)
        {
            return new DesktopUserRequestUnreadResult(
                DesktopUserRequestChatStatus.Success,
                unreadCount,
                lastAdminMessageAtUtc);
        }

        public static DesktopUserRequestUnreadResult LicenseRequired()
        {
            return new DesktopUserRequestUnreadResult(
                DesktopUserRequestChatStatus.LicenseRequired,
                0,
                null);
        }

        public static DesktopUserRequestUnreadResult RateLimited()
        {
            return new DesktopUserRequestUnreadResult(
                DesktopUserRequestChatStatus.RateLimited,
                0,
                null);
        }

        public static DesktopUserRequestUnreadResult Failed()
        {
            return new DesktopUserRequestUnreadResult(
                DesktopUserRequestChatStatus.Failed,
                0,
                null);
        }
    }

    /// <summary>
    /// One message in the conversation, with a numeric id, a sender type string, the text and a
    /// creation time. The strings default to empty.
    /// </summary>
    internal sealed class DesktopUserRequestChatMessage
    {
        public long Id { get; set; }
        public string SenderType { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
    }
}
