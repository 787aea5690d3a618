/*
 * Plays the success and failure WAV files from the Assets folder while the appearance service's UI
 * sound setting is on. Both players are loaded once at construction, and a missing or unreadable
 * file leaves that sound null and silently skipped. Every request goes through Play, which works
 * under a lock. Play drops a repeat of the same kind within 100 ms, stops whatever is playing and
 * starts the new sound. Switching sounds on plays a success sample, switching them off stops
 * playback, and Dispose unsubscribes and releases both players.
 */
using System;
using System.IO;
using System.Media;
using ZalleBex.Shell.Desktop.Appearance;

namespace ZalleBex.Shell.Desktop.AppRuntime;

/// <summary>
/// Plays shell-level interaction feedback sounds when the user's sound setting allows it.
/// </summary>
internal sealed class DesktopFeedbackSoundService : IDisposable
{
    /// <summary>
    /// For example, PlaySuccess at 0 ms and again at 60 ms plays only once, PlayFailure at 60 ms
    /// still plays, and another success at 120 ms plays again.
    /// </summary>
    private static readonly TimeSpan DuplicateSoundWindow = TimeSpan.FromMilliseconds(100);

    private readonly DesktopAppearanceService appearanceService;
    private readonly object syncRoot = new();
    private readonly SoundPlayer? successPlayer;
    private readonly SoundPlayer? failurePlayer;
    private DateTime lastPlayedAtUtc = DateTime.MinValue;
    /// <summary>
    /// It starts as None, so the first sound of either kind is never treated as a repeat.
    /// </summary>
    private FeedbackSoundKind lastPlayedKind;
    private bool disposed;

    public DesktopFeedbackSoundService(DesktopAppearanceService appearanceService)
    {
        this.appearanceService = appearanceService ?? throw new ArgumentNullException(nameof(appearanceService));
        successPlayer = LoadPlayer("feedback-success.wav");
        failurePlayer = LoadPlayer("feedback-failure.wav");

        this.appearanceService.UiSoundsEnabledChanged += AppearanceService_OnUiSoundsEnabledChanged;
    }

    public void PlaySuccess() => Play(FeedbackSoundKind.Success, successPlayer, force: false);

    public void PlayFailure() => Play(FeedbackSoundKind.Failure, failurePlayer, force: false);

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        appearanceService.UiSoundsEnabledChanged -= AppearanceService_OnUiSoundsEnabledChanged;
        successPlayer?.Dispose();
        failurePlayer?.Dispose();
    }

    private void AppearanceService_OnUiSoundsEnabledChanged(object? sender, EventArgs e)
    {
        if (appearanceService.UiSoundsEnabled)
        {
            // The force flag skips the repeat window, so switching sounds on always gives an
            // audible confirmation even right after another success sound.
            Play(FeedbackSoundKind.Success, successPlayer, force: true);
            return;
        }

        StopPlayers();
    }

    private void Play(FeedbackSoundKind kind, SoundPlayer? player, bool force)
    {
        // These checks happen before taking the lock, so a disabled setting, a disposed service or
        // a sound that failed to load costs nothing and never updates the repeat-tracking state.
        if (disposed || !appearanceService.UiSoundsEnabled || player is null)
        {
            return;
        }

        lock (syncRoot)
        {
            var now = DateTime.UtcNow;
            if (!force
                && kind == lastPlayedKind
                && now - lastPlayedAtUtc < DuplicateSoundWindow)
            {
                return;
            }

            lastPlayedAtUtc = now;
            lastPlayedKind = kind;
            try
            {
                // Stopping both players first means only one feedback sound plays at a time; any
                // failure is written to the trace and the call returns normally.
                StopPlayers();
                player.Play();
            }
            catch (Exception ex)
            {
                DesktopTraceWriter.Write(
                    nameof(DesktopFeedbackSoundService),
                    "Feedback sound skipped: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    private void StopPlayers()
    {
        try
        {
            successPlayer?.Stop();
            failurePlayer?.Stop();
        }
        catch
        {
        }
    }

    private static SoundPlayer? LoadPlayer(string fileName)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (!File.Exists(path))
            {
                DesktopTraceWriter.Write(nameof(DesktopFeedbackSoundService), "Feedback sound asset was not found: " + path);
                return null;
            }

            var player = new SoundPlayer(path);
            // Load reads the file up front, so a broken asset is caught here and the first Play
            // does not have to wait for loading.
            player.Load();
            return player;
        }
        catch (Exception ex)
        {
            DesktopTraceWriter.Write(
                nameof(DesktopFeedbackSoundService),
                "Feedback sound load failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private enum FeedbackSoundKind
    {
        None,
        Success,
        Failure
    }
}
