/*
 * Holds the outcome of loading announcements as immutable values: a success flag, a user-facing
 * message, a list of items and an optional pinned item, where each item can carry links. Results
 * are built only through the static factories, which choose the message and turn null lists into
 * empty ones. Item and link constructors replace blank or null text with fallbacks.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Shell.Desktop.Announcements;

internal sealed class DesktopAnnouncementResult
{
    /// <summary>
    /// Private, so every result goes through a factory. A null message or item list becomes empty
    /// here, but pinned may stay null.
    /// </summary>
    private DesktopAnnouncementResult(
        bool success,
        string message,
        IReadOnlyList<DesktopAnnouncementItem> items,
        DesktopAnnouncementItem? pinned)
    {
        Success = success;
        Message = message ?? string.Empty;
        Items = items ?? Array.Empty<DesktopAnnouncementItem>();
        Pinned = pinned;
    }

    public bool Success { get; }

    public string Message { get; }

    public IReadOnlyList<DesktopAnnouncementItem> Items { get; }

    public DesktopAnnouncementItem? Pinned { get; }

    public static DesktopAnnouncementResult Empty()
    {
        return new DesktopAnnouncementResult(
            success: true,
            message: "暂无公告。",
            items: Array.Empty<DesktopAnnouncementItem>(),
            pinned: null);
    }

    /// <summary>
    /// A blank message falls back to the same text as the parameterless Empty.
    /// </summary>
    public static DesktopAnnouncementResult Empty(string? message)
    {
        return new DesktopAnnouncementResult(
            success: true,
            message: string.IsNullOrWhiteSpace(message) ? "暂无公告。" : message,
            items: Array.Empty<DesktopAnnouncementItem>(),
            pinned: null);
    }

    public static DesktopAnnouncementResult Loaded(IReadOnlyList<DesktopAnnouncementItem>? items)
    {
        return Loaded(items, emptyMessage: "暂无公告。");
    }

    public static DesktopAnnouncementResult Loaded(
        IReadOnlyList<DesktopAnnouncementItem>? items,
        string? emptyMessage)
    {
        return Loaded(items, pinned: null, emptyMessage, successMessage: "公告已更新。");
    }

    /// <summary>
    /// Counts as loaded when there is at least one item or a pinned item, so a pinned item with
    /// null items still gives a successful result with an empty list. Otherwise the result is Empty
    /// with emptyMessage, which is still a success.
    /// </summary>
    public static DesktopAnnouncementResult Loaded(
        IReadOnlyList<DesktopAnnouncementItem>? items,
        DesktopAnnouncementItem? pinned,
        string? emptyMessage,
        string? successMessage)
    {
        if ((items is { Count: > 0 }) || pinned is not null)
        {
            return new DesktopAnnouncementResult(
                success: true,
                message: string.IsNullOrWhiteSpace(successMessage) ? "公告已更新。" : successMessage,
                items: items,
                pinned: pinned);
        }

        return Empty(emptyMessage);
    }

    /// <summary>
    /// Replaces only the items and keeps the source's success flag, message and pinned item, even
    /// when the new list is empty. A null source is handled as a fresh Loaded with the default
    /// messages.
    /// </summary>
    public static DesktopAnnouncementResult WithItems(DesktopAnnouncementResult? source, IReadOnlyList<DesktopAnnouncementItem>? items)
    {
        if (source is null)
        {
            return Loaded(items);
        }

        return new DesktopAnnouncementResult(
            success: source.Success,
            message: source.Message,
            items: items,
            pinned: source.Pinned);
    }

    /// <summary>
    /// The only factory that sets Success to false. Its items are always empty and pinned is null.
    /// </summary>
    public static DesktopAnnouncementResult Failed(string message)
    {
        return new DesktopAnnouncementResult(
            success: false,
            message: string.IsNullOrWhiteSpace(message) ? "公告加载失败，请稍后再试。" : message,
            items: Array.Empty<DesktopAnnouncementItem>(),
            pinned: null);
    }
}

internal sealed class DesktopAnnouncementItem
{
    /// <summary>
    /// Title and level are trimmed and fall back when blank, with level defaulting to "info". Id,
    /// body and version only turn null into empty and keep their whitespace. Start and end times
    /// are stored without checking their order.
    /// </summary>
    public DesktopAnnouncementItem(
        string id,
        string title,
        string body,
        string level,
        string version,
        DateTimeOffset? startsAtUtc,
        DateTimeOffset? endsAtUtc,
        bool isPinned,
        IReadOnlyList<DesktopAnnouncementLink>? links)
    {
        Id = id ?? string.Empty;
        Title = string.IsNullOrWhiteSpace(title) ? "公告" : title.Trim();
        Body = body ?? string.Empty;
        Level = string.IsNullOrWhiteSpace(level) ? "info" : level.Trim();
        Version = version ?? string.Empty;
        StartsAtUtc = startsAtUtc;
        EndsAtUtc = endsAtUtc;
        IsPinned = isPinned;
        Links = links ?? Array.Empty<DesktopAnnouncementLink>();
    }

    public string Id { get; }

    public string Title { get; }

    public string Body { get; }

    public string Level { get; }

    public string Version { get; }

    public DateTimeOffset? StartsAtUtc { get; }

    public DateTimeOffset? EndsAtUtc { get; }

    public bool IsPinned { get; }

    public IReadOnlyList<DesktopAnnouncementLink> Links { get; }
}

internal sealed class DesktopAnnouncementLink
{
    /// <summary>
    /// A blank name gets a fallback label, and other names are trimmed. The url is kept as given,
    /// with null becoming empty, and is not parsed.
    /// </summary>
    public DesktopAnnouncementLink(string name, string url)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "查看" : name.Trim();
        Url = url ?? string.Empty;
    }

    public string Name { get; }

    public string Url { get; }
}
