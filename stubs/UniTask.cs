// Stand-in for UniTask (Cysharp.Threading.Tasks), which no registry here serves: only the members that
// src/ calls, written from those calls. The completion core hands on to .NET's
// ManualResetValueTaskSourceCore<T>, which runs continuations inline, so an awaiting game script resumes
// inside the update that completes its wait.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks.Sources;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// In the order of ValueTaskSourceStatus, so one converts to the other by a cast.
    /// </summary>
    public enum UniTaskStatus
    {
        Pending = 0,
        Succeeded = 1,
        Faulted = 2,
        Canceled = 3,
    }

    public struct AsyncUnit
    {
        public static readonly AsyncUnit Default = new AsyncUnit();
    }

    public interface IUniTaskSource
    {
        UniTaskStatus GetStatus(short token);
        UniTaskStatus UnsafeGetStatus();
        void OnCompleted(Action<object> continuation, object state, short token);
        void GetResult(short token);
    }

    public interface IUniTaskSource<out T> : IUniTaskSource
    {
        new T GetResult(short token);
    }

    /// <summary>
    /// Completes once per Version; any call with a token other than the current Version throws
    /// InvalidOperationException.
    /// </summary>
    public struct UniTaskCompletionSourceCore<TResult>
    {
        private ManualResetValueTaskSourceCore<TResult> core;

        public short Version => core.Version;

        public TResult GetResult(short token) => core.GetResult(token);

        public UniTaskStatus GetStatus(short token) => (UniTaskStatus)core.GetStatus(token);

        public UniTaskStatus UnsafeGetStatus() => GetStatus(core.Version);

        public void OnCompleted(Action<object> continuation, object state, short token)
        {
            core.OnCompleted(continuation, state, token, ValueTaskSourceOnCompletedFlags.None);
        }

        public bool TrySetResult(TResult result)
        {
            if (UnsafeGetStatus() != UniTaskStatus.Pending)
            {
                return false;
            }
            core.SetResult(result);
            return true;
        }

        public bool TrySetCanceled(CancellationToken cancellationToken)
        {
            if (UnsafeGetStatus() != UniTaskStatus.Pending)
            {
                return false;
            }
            core.SetException(new OperationCanceledException(cancellationToken));
            return true;
        }

        /// <summary>
        /// Back to pending under a new Version.
        /// </summary>
        public void Reset() => core.Reset();
    }

    /// <summary>
    /// A source that is created already cancelled.
    /// </summary>
    public class AutoResetUniTaskCompletionSource<T> : IUniTaskSource<T>
    {
        public static IUniTaskSource<T> CreateFromCanceled(CancellationToken cancellationToken, out short token)
        {
            var source = new AutoResetUniTaskCompletionSource<T>();
            source.core.TrySetCanceled(cancellationToken);
            token = source.core.Version;
            return source;
        }

        /// <summary>
        /// In this stub, reading the result leaves the source where it is. UniTask's own GetResult
        /// hands the source back to its pool after reading it.
        /// </summary>
        public T GetResult(short token) => core.GetResult(token);

        void IUniTaskSource.GetResult(short token) => core.GetResult(token);

        public UniTaskStatus GetStatus(short token) => core.GetStatus(token);

        public UniTaskStatus UnsafeGetStatus() => core.UnsafeGetStatus();

        public void OnCompleted(Action<object> continuation, object state, short token)
        {
            core.OnCompleted(continuation, state, token);
        }

        private UniTaskCompletionSourceCore<T> core;
    }

    /// <summary>
    /// The untyped form; its sources carry AsyncUnit.
    /// </summary>
    public class AutoResetUniTaskCompletionSource : AutoResetUniTaskCompletionSource<AsyncUnit>
    {
    }

    public interface ITaskPoolNode<T>
    {
        ref T NextNode { get; }
    }

    /// <summary>
    /// A stack of reusable instances linked through their NextNode.
    /// </summary>
    public struct TaskPool<T> where T : class, ITaskPoolNode<T>
    {
        private T root;
        private int size;

        public int Size => size;

        public bool TryPop(out T result)
        {
            result = root;
            if (result == null)
            {
                return false;
            }
            root = result.NextNode;
            result.NextNode = null;
            size--;
            return true;
        }

        public bool TryPush(T item)
        {
            // This push always succeeds and takes no lock. UniTask's own TaskPool<T> guards
            // TryPush and TryPop with an interlocked gate, and it returns false from TryPush once
            // the pool reaches its maximum size.
            item.NextNode = root;
            root = item;
            size++;
            return true;
        }
    }

    public static class TaskPool
    {
        private static readonly Dictionary<Type, Func<int>> sizeGetters = new Dictionary<Type, Func<int>>();

        public static void RegisterSizeGetter(Type type, Func<int> getSize)
        {
            sizeGetters[type] = getSize;
        }

        /// <summary>
        /// The current size of every registered pool, by the type it pools.
        /// </summary>
        public static IReadOnlyDictionary<Type, int> GetSizes()
        {
            return sizeGetters.ToDictionary(pair => pair.Key, pair => pair.Value());
        }
    }

    public readonly struct UniTask
    {
        private readonly IUniTaskSource source;
        private readonly short token;

        public UniTask(IUniTaskSource source, short token)
        {
            this.source = source;
            this.token = token;
        }

        public Awaiter GetAwaiter() => new Awaiter(source, token);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly IUniTaskSource source;
            private readonly short token;

            public Awaiter(IUniTaskSource source, short token)
            {
                this.source = source;
                this.token = token;
            }

            /// <summary>
            /// A default UniTask has a null source, so its awaiter throws NullReferenceException
            /// here. In UniTask itself, a default task counts as already completed.
            /// </summary>
            public bool IsCompleted => source.GetStatus(token) != UniTaskStatus.Pending;

            public void GetResult() => source.GetResult(token);

            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation)
            {
                source.OnCompleted(state => ((Action)state)(), continuation, token);
            }
        }
    }

    public readonly struct UniTask<T>
    {
        private readonly IUniTaskSource<T> source;
        private readonly short token;

        public UniTask(IUniTaskSource<T> source, short token)
        {
            this.source = source;
            this.token = token;
        }

        public Awaiter GetAwaiter() => new Awaiter(source, token);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly IUniTaskSource<T> source;
            private readonly short token;

            public Awaiter(IUniTaskSource<T> source, short token)
            {
                this.source = source;
                this.token = token;
            }

            public bool IsCompleted => source.GetStatus(token) != UniTaskStatus.Pending;

            public T GetResult() => source.GetResult(token);

            public void OnCompleted(Action continuation) => UnsafeOnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation)
            {
                source.OnCompleted(state => ((Action)state)(), continuation, token);
            }
        }
    }
}
