using System.Collections.Concurrent;

namespace ZenmeTor.Tests.Support;

/// <summary>
/// Stands in for WPF's dispatcher: one thread runs every posted callback in order, so view models
/// driven from <see cref="RunAsync"/> see their continuations and Progress reports as on the UI thread.
/// The (background) thread lives as long as the test process.
/// </summary>
public sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];

    public UiThread()
    {
        new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                callback(state);
            }
        }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

    public Task RunAsync(Func<Task> action)
    {
        var done = new TaskCompletionSource();
        Post(async _ =>
        {
            try
            {
                await action();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }, null);
        return done.Task;
    }

    /// <summary>Yields to the queue until the condition holds (at most 10 s).</summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(20);
        }

        Assert.True(condition());
    }
}
