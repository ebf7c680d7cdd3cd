/*
 * Turns game-time ticks into awaitable UniTasks. Each call to GameTimeTicks or GameTimeSixtyTicks
 * takes a pooled promise, queues it on the matching GameTimeLoopHelper runner and returns a
 * UniTask keyed by the promise's current version. When that runner next runs, MoveNext completes
 * the promise, either canceled or with its result. The awaiter's GetResult then resets the promise
 * and pushes it back into the pool. A promise thus serves one await per queueing, and the version
 * in the token is what separates a stale UniTask from a recycled promise.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Undying
{
    public struct GameTask
    {
        sealed class GameTimeSixtyTicksPromise: IUniTaskSource, IGameTimeLoopItem, ITaskPoolNode<GameTimeSixtyTicksPromise>
        {
            static TaskPool<GameTimeSixtyTicksPromise> pool;

            static GameTimeSixtyTicksPromise()
            {
                // Lets UniTask's pool diagnostics report how many idle promises of this type are
                // held.
                TaskPool.RegisterSizeGetter(typeof(GameTimeSixtyTicksPromise), () => pool.Size);
            }
            
            private GameTimeSixtyTicksPromise()
            {
            }
            
            public ref GameTimeSixtyTicksPromise NextNode
            {
                get { return ref nextNode; }
            }
            
            /// <summary>
            /// An already-canceled token skips pooling and queueing and returns a completed
            /// canceled source instead; otherwise the promise waits in the sixty-tick runner's
            /// queue until that runner's next Run.
            /// </summary>
            public static IUniTaskSource Create(CancellationToken cancellationToken, out short token)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return AutoResetUniTaskCompletionSource.CreateFromCanceled(cancellationToken, out token);
                }
                
                if (!pool.TryPop(out var result))
                {
                    result = new GameTimeSixtyTicksPromise();
                }
                
                result.cancellationToken = cancellationToken;

                GameTimeLoopHelper.AddAction(GameTimeLoopTiming.SixtyTicks, result);
                
                // The version pairs this UniTask with this use of the promise; TryReturn's Reset
                // advances it, so a token kept past GetResult no longer matches.
                token = result.core.Version;
                return result;
            }

            public void GetResult(short token)
            {
                try
                {
                    core.GetResult(token);
                }
                finally
                {
                    // Returning in finally puts the promise back in the pool even when GetResult
                    // throws for cancellation, so this awaiter must not touch it afterwards.
                    TryReturn();
                }
            }

            public UniTaskStatus GetStatus(short token)
            {
                return core.GetStatus(token);
            }

            public UniTaskStatus UnsafeGetStatus()
            {
                return core.UnsafeGetStatus();
            }

            public void OnCompleted(Action<object> continuation, object state, short token)
            {
                core.OnCompleted(continuation, state, token);
            }

            /// <summary>
            /// Cancellation is checked only here, when the runner runs, not when the token fires,
            /// so a canceled wait still ends at the next sixty-tick run. The false return is
            /// ignored, since GameTimeLoopRunner calls each queued item once per Run and then drops
            /// it.
            /// </summary>
            public bool MoveNext(uint ticks)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    core.TrySetCanceled(cancellationToken);
                    return false;
                }
                
                core.TrySetResult(AsyncUnit.Default);
                return false;
            }

            /// <summary>
            /// Reset readies the core for its next user, and clearing the token keeps the pooled
            /// object from holding the caller's cancellation source; when TryPush returns false the
            /// instance is simply not kept.
            /// </summary>
            private bool TryReturn()
            {
                core.Reset();
                cancellationToken = default;
                return pool.TryPush(this);
            }
            
            private GameTimeSixtyTicksPromise nextNode;
            private CancellationToken cancellationToken;
            private UniTaskCompletionSourceCore<AsyncUnit> core;
        }
        
        public static UniTask GameTimeSixtyTicks()
        {
            // Passing CancellationToken.None means this wait ends only by completion, never by
            // cancellation.
            var source = GameTimeSixtyTicksPromise.Create(CancellationToken.None, out var token);
            return new UniTask(source, token);
        }

        sealed class GameTimeTicksPromise: IUniTaskSource<uint>, IGameTimeLoopItem, ITaskPoolNode<GameTimeTicksPromise>
        {
            static TaskPool<GameTimeTicksPromise> pool;

            static GameTimeTicksPromise()
            {
                TaskPool.RegisterSizeGetter(typeof(GameTimeTicksPromise), () => pool.Size);
            }
            
            private GameTimeTicksPromise()
            {
            }
            
            public ref GameTimeTicksPromise NextNode
            {
                get { return ref nextNode; }
            }
            
            public static IUniTaskSource<uint> Create(CancellationToken cancellationToken, out short token)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return AutoResetUniTaskCompletionSource<uint>.CreateFromCanceled(cancellationToken, out token);
                }
                
                if (!pool.TryPop(out var result))
                {
                    result = new GameTimeTicksPromise();
                }
                
                result.cancellationToken = cancellationToken;

                // Queued on the per-tick runner, whose Run receives the tick count given to
                // UpdateTicks.
                GameTimeLoopHelper.AddAction(GameTimeLoopTiming.Ticks, result);
                
                token = result.core.Version;
                return result;
            }

            public uint GetResult(short token)
            {
                try
                {
                    return core.GetResult(token);
                }
                finally
                {
                    TryReturn();
                }
            }

            /// <summary>
            /// The non-generic interface must still release the promise, so it forwards to the
            /// typed GetResult and discards the tick count.
            /// </summary>
            void IUniTaskSource.GetResult(short token)
            {
                GetResult(token);
            }

            public UniTaskStatus GetStatus(short token)
            {
                return core.GetStatus(token);
            }

            public UniTaskStatus UnsafeGetStatus()
            {
                return core.UnsafeGetStatus();
            }

            public void OnCompleted(Action<object> continuation, object state, short token)
            {
                core.OnCompleted(continuation, state, token);
            }

            public bool MoveNext(uint ticks)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    core.TrySetCanceled(cancellationToken);
                    return false;
                }
                
                // The result is the tick count passed to this Run; for example, UpdateTicks(3)
                // makes the await yield 3.
                core.TrySetResult(ticks);
                return false;
            }

            private bool TryReturn()
            {
                core.Reset();
                cancellationToken = default;
                return pool.TryPush(this);
            }
            
            private GameTimeTicksPromise nextNode;
            private CancellationToken cancellationToken;
            private UniTaskCompletionSourceCore<uint> core;
        }
        
        public static UniTask<uint> GameTimeTicks()
        {
            var source = GameTimeTicksPromise.Create(CancellationToken.None, out var token);
            return new UniTask<uint>(source, token);
        }
    }
}
