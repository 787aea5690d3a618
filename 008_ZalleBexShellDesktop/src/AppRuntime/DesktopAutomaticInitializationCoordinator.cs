/*
 * Repeats the interaction service's automatic initialization cycle on a background task, pausing
 * one second between cycles, until the coordinator is disposed. The loop starts in the constructor
 * only if the service exists and reports support. Otherwise the object does nothing, and Dispose
 * only marks itself as disposed. Dispose cancels the loop, waits up to two seconds for it to end
 * and releases the token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalleBex.Shell.Desktop.AppRuntime;

internal sealed class DesktopAutomaticInitializationCoordinator : IDisposable
{
    private readonly CancellationTokenSource? cancellationTokenSource;
    private readonly DesktopHostInteractionService interactionService;
    private readonly Task? loopTask;
    private bool disposed;

    public DesktopAutomaticInitializationCoordinator(DesktopHostInteractionService interactionService)
    {
        this.interactionService = interactionService;
        if (this.interactionService is null || !this.interactionService.SupportsAutomaticInitialization)
        {
            return;
        }

        cancellationTokenSource = new CancellationTokenSource();
        loopTask = Task.Run(() => RunAsync(cancellationTokenSource.Token), cancellationTokenSource.Token);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        if (cancellationTokenSource is null)
        {
            return;
        }

        cancellationTokenSource.Cancel();
        try
        {
            // The two-second wait bounds shutdown. A faulted loop surfaces here as an
            // AggregateException, which is ignored, and the token source is released whether or
            // not the wait finished.
            loopTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // 关闭窗口时后台轮询取消并不影响进程收尾。
        }
        finally
        {
            cancellationTokenSource.Dispose();
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked between cycles and during the delay, not inside a running cycle.
        // An exception thrown by a cycle ends the loop and faults loopTask.
        while (!cancellationToken.IsCancellationRequested)
        {
            await interactionService
                .RunAutomaticInitializationCycleAsync()
                .ConfigureAwait(false);

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
