/*
 * xUnit tests that drive the game-time clock by hand. Each test calls UpdateTicks,
 * UpdateSixtyTicks or a runner's Run itself, then checks when awaiting code resumes, which tick
 * counts queued items receive, and how promises leave and re-enter their pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Undying;
using Xunit;

// GameTimeLoopHelper and the promise pools are static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Undying.Tests
{
    public class GameTimeTests
    {
        /// <summary>
        /// The tests below expect one MoveNext call for each AddAction, even though this MoveNext
        /// always returns true.
        /// </summary>
        class Item : IGameTimeLoopItem
        {
            public readonly List<uint> Calls = new List<uint>();
            public Action OnMoveNext;

            public bool MoveNext(uint ticks)
            {
                Calls.Add(ticks);
                OnMoveNext?.Invoke();
                return true;
            }
        }

        public GameTimeTests()
        {
            // Drops what earlier tests left queued, so each test starts with both runners empty.
            GameTimeLoopHelper.Reload();
        }

        /// <summary>
        /// Wrapping the await in a Task lets a test check IsCompleted before any update and read
        /// the tick count afterwards.
        /// </summary>
        static async Task<uint> WaitTicks() => await GameTask.GameTimeTicks();

        /// <summary>
        /// Single throws unless exactly one registered pool type has this simple name, so a missing
        /// pool fails the test.
        /// </summary>
        static int PoolSize(string promise) => TaskPool.GetSizes().Single(pair => pair.Key.Name == promise).Value;

        [Fact]
        public async Task TicksWaitResumesWithTheTicksOfTheUpdateThatRunsIt()
        {
            var wait = WaitTicks();
            Assert.False(wait.IsCompleted);
            // The continuation runs inside UpdateTicks, so the Task is already complete on the
            // next line.
            GameTimeLoopHelper.UpdateTicks(3);
            Assert.True(wait.IsCompleted);
            Assert.Equal(3u, await wait);
        }

        [Fact]
        public void SixtyTicksWaitResumesOnASixtyTickStep()
        {
            var resumed = false;
            async Task Wait()
            {
                await GameTask.GameTimeSixtyTicks();
                resumed = true;
            }
            var wait = Wait();
            // Sixty ticks fed through UpdateTicks do not resume this wait; only UpdateSixtyTicks
            // does.
            GameTimeLoopHelper.UpdateTicks(60);
            Assert.False(resumed);
            GameTimeLoopHelper.UpdateSixtyTicks();
            Assert.True(resumed);
            Assert.True(wait.IsCompletedSuccessfully);
        }

        [Fact]
        public void AddedItemsGetTheTicksOfTheirUpdateOnce()
        {
            var ticksItem = new Item();
            var sixtyItem = new Item();
            GameTimeLoopHelper.AddAction(GameTimeLoopTiming.Ticks, ticksItem);
            GameTimeLoopHelper.AddAction(GameTimeLoopTiming.SixtyTicks, sixtyItem);
            // Over three rounds, each item still gets only its first call. The sixty-tick item
            // receives 60, not the 7 ticks passed to UpdateTicks.
            for (var i = 0; i < 3; i++)
            {
                GameTimeLoopHelper.UpdateTicks(7);
                GameTimeLoopHelper.UpdateSixtyTicks();
            }
            Assert.Equal(new[] { 7u }, ticksItem.Calls);
            Assert.Equal(new[] { 60u }, sixtyItem.Calls);
        }

        [Fact]
        public void UnknownTimingIsIgnored()
        {
            var item = new Item();
            // 2 names neither timing, so the item lands in no runner.
            GameTimeLoopHelper.AddAction((GameTimeLoopTiming)2, item);
            GameTimeLoopHelper.UpdateTicks(1);
            GameTimeLoopHelper.UpdateTicks(1);
            GameTimeLoopHelper.UpdateSixtyTicks();
            GameTimeLoopHelper.UpdateSixtyTicks();
            Assert.Empty(item.Calls);
        }

        [Fact]
        public void ReloadDropsQueuedWaiters()
        {
            var ticksItem = new Item();
            var sixtyItem = new Item();
            GameTimeLoopHelper.AddAction(GameTimeLoopTiming.SixtyTicks, sixtyItem);
            GameTimeLoopHelper.AddAction(GameTimeLoopTiming.Ticks, ticksItem);
            GameTimeLoopHelper.Reload();
            GameTimeLoopHelper.UpdateSixtyTicks();
            GameTimeLoopHelper.UpdateTicks(4);
            Assert.Empty(sixtyItem.Calls);
            Assert.Empty(ticksItem.Calls);
        }

        [Fact]
        public async Task PromiseGoesBackToItsPoolWhenReadAndAStaleAwaiterIsRejected()
        {
            // The count is taken after a promise has been popped. Completing the promise leaves
            // that count unchanged, and only awaiting the result pushes the promise back, giving
            // pooled + 1.
            var wait = GameTask.GameTimeTicks();
            var pooled = PoolSize("GameTimeTicksPromise");
            GameTimeLoopHelper.UpdateTicks(9);
            Assert.Equal(pooled, PoolSize("GameTimeTicksPromise"));
            Assert.True(wait.GetAwaiter().IsCompleted);
            Assert.Equal(9u, await wait);
            Assert.Equal(pooled + 1, PoolSize("GameTimeTicksPromise"));

            // Taking a promise pops it from the pool again. The old promise has been reset, so the
            // stale awaiter's token no longer matches and IsCompleted throws.
            var next = GameTask.GameTimeTicks();
            Assert.Equal(pooled, PoolSize("GameTimeTicksPromise"));
            Assert.Throws<InvalidOperationException>(() => wait.GetAwaiter().IsCompleted);
            GameTimeLoopHelper.UpdateTicks(2);
            Assert.True(next.GetAwaiter().IsCompleted);
            Assert.Equal(2u, await next);
        }

        [Fact]
        public void RunnerRunsEachQueuedItemOnceOnTheNextRun()
        {
            var runner = new GameTimeLoopRunner();
            var item = new Item();
            runner.AddAction(item);
            runner.Run(1);
            // The queue emptied during Run(1), so Run(2) passes nothing to the item.
            runner.Run(2);
            Assert.Equal(new[] { 1u }, item.Calls);

            runner.AddAction(item);
            // Clear drops the queued item before it can run.
            runner.Clear();
            runner.Run(3);
            Assert.Equal(new[] { 1u }, item.Calls);
        }

        [Fact]
        public void RunnerSkipsNullAndDefersItemsAddedDuringARun()
        {
            var runner = new GameTimeLoopRunner();
            var later = new Item();
            var first = new Item { OnMoveNext = () => runner.AddAction(later) };
            // A null item is accepted here and skipped when the runner runs.
            runner.AddAction(null);
            runner.AddAction(first);
            runner.Run(1);
            Assert.Equal(new[] { 1u }, first.Calls);
            // An item added during Run(1) waits for the next run and receives its 2 ticks.
            Assert.Empty(later.Calls);
            runner.Run(2);
            Assert.Equal(new[] { 2u }, later.Calls);
        }
    }
}
