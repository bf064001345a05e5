// Stand-in for UnityEngine.ResourceManagement.AsyncOperations (AsyncOperationHandle<T>/AsyncOperationHandle, AsyncOperationStatus) — not Unity's code.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // The shared state behind handles; completes once with a result or an exception.
    public sealed class AsyncOperation<TObject>
    {
        internal TObject result;
        internal AsyncOperationStatus status;
        internal Exception exception;
        internal bool done, released;
        internal string debugName;
        internal readonly List<Action<AsyncOperationHandle<TObject>>> completed = new List<Action<AsyncOperationHandle<TObject>>>();
        internal readonly List<Action<AsyncOperationHandle>> completedTypeless = new List<Action<AsyncOperationHandle>>();
        internal readonly TaskCompletionSource<TObject> tcs = new TaskCompletionSource<TObject>();

        internal void Complete(TObject value, Exception error)
        {
            if (done) return;
            result = value;
            exception = error;
            status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            done = true;
            tcs.TrySetResult(value);
            var h = new AsyncOperationHandle<TObject>(this);
            foreach (var a in completed.ToArray()) Fire(a, h);
            foreach (var a in completedTypeless.ToArray()) Fire(a, (AsyncOperationHandle)h);
            completed.Clear();
            completedTypeless.Clear();
        }

        internal static void Fire<TH>(Action<TH> a, TH h)
        {
            try { a(h); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public partial struct AsyncOperationHandle<TObject> : IEquatable<AsyncOperationHandle<TObject>>
    {
        readonly AsyncOperation<TObject> op;
        internal AsyncOperationHandle(AsyncOperation<TObject> op) { this.op = op; }
        internal AsyncOperation<TObject> Op => op;

        public bool IsValid() => op != null && !op.released;
        AsyncOperation<TObject> Live => IsValid() ? op : throw new Exception("Attempting to use an invalid operation handle");

        public TObject Result => Live.result;
        public AsyncOperationStatus Status => Live.status;
        public bool IsDone => !IsValid() || op.done;
        public float PercentComplete => Live.done ? 1f : 0f;
        public Exception OperationException => Live.exception;
        public string DebugName => IsValid() ? op.debugName : "InvalidHandle";
        public Task<TObject> Task => Live.tcs.Task;
        public object Current => null;

        // Blocks until done (operations here finish at once) and returns Result.
        public TObject WaitForCompletion() => IsValid() ? op.result : default;

        // Fires at once when already done, like Unity's.
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (value == null) return;
                var o = Live;
                if (o.done) AsyncOperation<TObject>.Fire(value, this);
                else o.completed.Add(value);
            }
            remove { if (op != null) op.completed.Remove(value); }
        }
        public event Action<AsyncOperationHandle> CompletedTypeless
        {
            add
            {
                if (value == null) return;
                var o = Live;
                if (o.done) AsyncOperation<TObject>.Fire(value, (AsyncOperationHandle)this);
                else o.completedTypeless.Add(value);
            }
            remove { if (op != null) op.completedTypeless.Remove(value); }
        }

        internal void Release() { if (op != null) op.released = true; }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> h) =>
            new AsyncOperationHandle(h.op, () => h.op == null ? null : (object)h.op.result, h.IsValid, () => h.op != null && h.op.done,
                () => h.op?.status ?? AsyncOperationStatus.None, () => h.op?.exception, a => h.CompletedTypeless += a, () => h.Release(), h.DebugName);

        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(op, other.op);
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => op?.GetHashCode() ?? 0;
    }

    public struct AsyncOperationHandle
    {
        readonly object op;
        readonly Func<object> result;
        readonly Func<bool> valid, done;
        readonly Func<AsyncOperationStatus> status;
        readonly Func<Exception> exception;
        readonly Action<Action<AsyncOperationHandle>> subscribe;
        readonly Action release;
        readonly string name;

        internal AsyncOperationHandle(object op, Func<object> result, Func<bool> valid, Func<bool> done, Func<AsyncOperationStatus> status,
            Func<Exception> exception, Action<Action<AsyncOperationHandle>> subscribe, Action release, string name)
        {
            this.op = op; this.result = result; this.valid = valid; this.done = done; this.status = status;
            this.exception = exception; this.subscribe = subscribe; this.release = release; this.name = name;
        }

        public bool IsValid() => valid != null && valid();
        public object Result => IsValid() ? result() : throw new Exception("Attempting to use an invalid operation handle");
        public AsyncOperationStatus Status => IsValid() ? status() : throw new Exception("Attempting to use an invalid operation handle");
        public bool IsDone => !IsValid() || done();
        public float PercentComplete => IsDone ? 1f : 0f;
        public Exception OperationException => IsValid() ? exception() : null;
        public string DebugName => name ?? "InvalidHandle";
        public object WaitForCompletion() => IsValid() ? result() : null;
        public event Action<AsyncOperationHandle> Completed { add { if (value != null) subscribe?.Invoke(value); } remove { } }
        internal void Release() => release?.Invoke();

        public AsyncOperationHandle<T> Convert<T>()
        {
            if (op is AsyncOperation<T> typed) return new AsyncOperationHandle<T>(typed);
            throw new InvalidCastException("Cannot convert this handle to AsyncOperationHandle<" + typeof(T).Name + ">");
        }
    }
}
