/*
 * Tests that a Watcher runs its action when woken, keeps running after the action throws, and
 * stops running after Cancel.
 */
using System;
using System.Threading;
using Xunit;

namespace Beet.Tests
{
    public class WatcherTests
    {
        [Fact]
        public void WakeUp_RunsTheAction()
        {
            var ran = new SemaphoreSlim(0);
            var watcher = new Watcher("test", () => ran.Release());

            watcher.WakeUp();

            // Shorter than the periodic interval, so only the wake-up can have started the run.
            Assert.True(ran.Wait(1000));
            watcher.Cancel();
        }

        [Fact]
        public void ThrowingAction_DoesNotStopLaterRuns()
        {
            var ran = new SemaphoreSlim(0);
            // The action signals before throwing, so each wake-up is counted even though it ends
            // in an exception.
            var watcher = new Watcher("test", () => { ran.Release(); throw new InvalidOperationException(); });

            watcher.WakeUp();
            Assert.True(ran.Wait(1000));
            watcher.WakeUp();
            Assert.True(ran.Wait(1000));
            watcher.Cancel();
        }

        [Fact]
        public void AfterCancel_NothingRuns()
        {
            int runs = 0;
            var watcher = new Watcher("test", () => Interlocked.Increment(ref runs));
            watcher.WakeUp();
            Assert.True(SpinWait.SpinUntil(() => runs == 1, 1000));

            watcher.Cancel();
            watcher.WakeUp();
            // Gives a stray run half a second to show up before the count is checked.
            Thread.Sleep(500);

            Assert.Equal(1, runs);
        }
    }
}
