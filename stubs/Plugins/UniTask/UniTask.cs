// Stand-in for UniTask (Cysharp.Threading.Tasks) on the engine's frame loop: continuations resume on the main
// thread in Engine.LateFrame; an exception nobody awaits is logged like UniTask's unobserved exception handler.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming { Update }

    internal static class FrameLoop
    {
        static readonly object gate = new object();
        static List<(int frame, Action action)> waiting = new List<(int, Action)>();
        static int mainThreadId = -1;

        static FrameLoop() => Engine.LateFrame += Run;

        internal static bool OnMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;

        // Runs the action in the LateFrame phase of frame Engine.FrameCount + frames (at least the next pass).
        internal static void Schedule(int frames, Action action)
        {
            lock (gate) waiting.Add((Engine.FrameCount + frames, action));
        }

        static void Run()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            List<(int frame, Action action)> due;
            lock (gate)
            {
                due = waiting.FindAll(w => w.frame <= Engine.FrameCount);
                waiting.RemoveAll(w => w.frame <= Engine.FrameCount);
            }
            foreach (var w in due)
            {
                try { w.action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    internal sealed class Promise
    {
        public readonly TaskCompletionSource<bool> Source;
        public volatile bool Observed;
        public Promise() => Source = new TaskCompletionSource<bool>(this);

        public void SetResult() => Source.TrySetResult(true);

        public void SetException(Exception e)
        {
            if (e is OperationCanceledException oc) Source.TrySetCanceled(oc.CancellationToken);
            else Source.TrySetException(e);
            if (!(e is OperationCanceledException)) FrameLoop.Schedule(1, () => { if (!Observed) Debug.LogException(e); });
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Task task;
        internal UniTask(Task task) => this.task = task;

        public Awaiter GetAwaiter()
        {
            if (task?.AsyncState is Promise p) p.Observed = true;
            return new Awaiter(task ?? Task.CompletedTask);
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly TaskAwaiter inner;
            internal Awaiter(Task t) => inner = t.GetAwaiter();
            public bool IsCompleted => inner.IsCompleted;
            public void GetResult() => inner.GetResult();
            public void OnCompleted(Action continuation) => inner.OnCompleted(continuation);
            public void UnsafeOnCompleted(Action continuation) => inner.UnsafeOnCompleted(continuation);
        }

        public static FrameAwaitable Yield(CancellationToken cancellationToken = default) => new FrameAwaitable(1, cancellationToken, false);

        /// <summary>
        /// The timing argument is ignored, unlike UniTask, where it picks the player loop phase
        /// that resumes the await; counts below 1 are raised to 1 here.
        /// </summary>
        public static FrameAwaitable DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update)
            => new FrameAwaitable(Math.Max(1, delayFrameCount), default, false);

        public static FrameAwaitable SwitchToMainThread() => new FrameAwaitable(0, default, true);

        /// <summary>
        /// The promise completes on the pool thread, without the switch back to the main thread
        /// that UniTask's RunOnThreadPool makes by default, and its configureAwait and cancellation
        /// parameters are absent.
        /// </summary>
        public static UniTask RunOnThreadPool(Func<UniTask> action)
        {
            var promise = new Promise();
            Task.Run(async () =>
            {
                try { await action(); promise.SetResult(); }
                catch (Exception e) { promise.SetException(e); }
            });
            return new UniTask(promise.Source.Task);
        }
    }

    // What Yield, DelayFrame and SwitchToMainThread return: resumes on the main thread in a later LateFrame.
    public readonly struct FrameAwaitable : ICriticalNotifyCompletion
    {
        readonly int frames;
        readonly CancellationToken token;
        readonly bool completeOnMainThread;

        internal FrameAwaitable(int frames, CancellationToken token, bool completeOnMainThread)
        {
            this.frames = frames; this.token = token; this.completeOnMainThread = completeOnMainThread;
        }

        public FrameAwaitable GetAwaiter() => this;
        /// <summary>
        /// mainThreadId stays -1 until the first LateFrame pass, so before that SwitchToMainThread
        /// waits for a pass even on the main thread, whereas UniTask returns at once there.
        /// </summary>
        public bool IsCompleted => completeOnMainThread && FrameLoop.OnMainThread;
        public void GetResult() => token.ThrowIfCancellationRequested();
        public void OnCompleted(Action continuation) => FrameLoop.Schedule(frames, continuation);
        public void UnsafeOnCompleted(Action continuation) => FrameLoop.Schedule(frames, continuation);
    }

    public struct AsyncUniTaskMethodBuilder
    {
        Promise promise;
        Action moveNext;

        public static AsyncUniTaskMethodBuilder Create() => default;
        public UniTask Task => new UniTask((promise ??= new Promise()).Source.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) => moveNext ??= stateMachine.MoveNext;
        public void SetResult() => (promise ??= new Promise()).SetResult();
        public void SetException(Exception exception) => (promise ??= new Promise()).SetException(exception);

        Action MoveNextFor<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (moveNext != null) return moveNext;
            promise ??= new Promise();
            IAsyncStateMachine boxed = stateMachine;   // a struct machine is copied once, with this builder's promise
            var action = (Action)boxed.MoveNext;
            moveNext = action;
            boxed.SetStateMachine(boxed);
            return action;
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(MoveNextFor(ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(MoveNextFor(ref stateMachine));
    }

    public class TimeoutController
    {
        CancellationTokenSource cts;

        public CancellationToken Timeout(TimeSpan timeout)
        {
            Reset();
            cts = new CancellationTokenSource(timeout);
            return cts.Token;
        }

        public bool IsTimeout() => cts != null && cts.IsCancellationRequested;

        // Stops the timer.
        public void Reset()
        {
            cts?.Dispose();
            cts = null;
        }
    }

    public sealed class AsyncDestroyTrigger : MonoBehaviour
    {
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        public CancellationToken CancellationToken => cts.Token;
        void OnDestroy() => cts.Cancel();
    }

    public static class UniTaskCancellationExtensions
    {
        public static CancellationToken GetCancellationTokenOnDestroy(this Component component)
        {
            var go = component.gameObject;
            var trigger = go.GetComponent<AsyncDestroyTrigger>();
            if (trigger == null) trigger = go.AddComponent<AsyncDestroyTrigger>();
            return trigger.CancellationToken;
        }
    }
}
