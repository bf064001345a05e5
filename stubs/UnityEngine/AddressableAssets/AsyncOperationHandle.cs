// Stand-in for UnityEngine.ResourceManagement.AsyncOperations (AsyncOperationHandle<T>/AsyncOperationHandle, AsyncOperationStatus) — not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // The shared state behind handles; completes once with a result or an exception.
    public sealed class AsyncOperation<TObject>
    {
        internal TObject result;
        internal bool done, released;
        internal readonly List<Action<AsyncOperationHandle<TObject>>> completed = new List<Action<AsyncOperationHandle<TObject>>>();

        /// <summary>
        /// The error argument is dropped here, so a failed load just completes with the default
        /// result; Unity's handle keeps the exception in OperationException and reports Status as
        /// Failed.
        /// </summary>
        internal void Complete(TObject value, Exception error)
        {
            if (done) return;
            result = value;
            done = true;
            var h = new AsyncOperationHandle<TObject>(this);
            foreach (var a in completed.ToArray()) Fire(a, h);
            completed.Clear();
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

        public bool IsValid() => op != null && !op.released;
        AsyncOperation<TObject> Live => IsValid() ? op : throw new Exception("Attempting to use an invalid operation handle");

        public TObject Result => Live.result;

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

        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(op, other.op);
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => op?.GetHashCode() ?? 0;
    }
}
