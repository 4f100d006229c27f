/*
 * Checks that a second SingleInstance fails to take the lock and hands its arguments to the
 * holder's server. It also checks that disposing the holder frees the lock for a new instance.
 */
using Caldevel.Infrastructure;

namespace Caldevel.Tests;

public class SingleInstanceTests
{
    [Fact]
    public async Task SecondLaunchForwardsItsArgumentsToTheFirstInstance()
    {
        using var first = new SingleInstance();
        Assert.True(first.TryAcquire());
        // Async continuations keep the test's await from running inline on the server's callback.
        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.StartServer(args => received.TrySetResult(args));

        using var second = new SingleInstance();
        Assert.False(second.TryAcquire());
        SingleInstance.SendToPrimary(["shot.png", "--settings"]);

        // The relative file name arrives as a full path, while the flag is passed unchanged.
        Assert.Equal([Path.GetFullPath("shot.png"), "--settings"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void RestartedInstanceTakesOverAfterDispose()
    {
        var old = new SingleInstance();
        Assert.True(old.TryAcquire());
        old.StartServer(_ => { });
        old.Dispose();

        using var restarted = new SingleInstance();
        Assert.True(restarted.TryAcquire());
    }
}
