// Stand-in for UnityEngine's coroutine and yield-instruction types (stepped by Engine.Step) — not the engine's code.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal bool Done;
        // What the routine waits for
        internal double WaitUntilTime = double.NegativeInfinity;
        internal bool WaitEndOfFrame, WaitFixed;
        internal Coroutine WaitFor;
        internal List<Coroutine> Waiters;
        internal AsyncOperation WaitOp;
        internal int ResumeFrame;
        internal Coroutine() { }
    }

    /// <summary>
    /// Unlike Unity's, this has no constructor taking seconds, so m_Seconds stays 0.
    /// </summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>
    /// No completed event or progress here, unlike Unity's AsyncOperation.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool m_Done;
        public bool isDone => m_Done;
        public bool allowSceneActivation { get; set; } = true;
        // Host/stand-in facing: finish the operation and raise completed.
        public void Complete()
        {
            if (m_Done) return;
            m_Done = true;
        }
        internal static AsyncOperation Done() { var op = new AsyncOperation(); op.m_Done = true; return op; }
    }
}
