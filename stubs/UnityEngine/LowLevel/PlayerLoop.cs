// Stand-in for UnityEngine.LowLevel's PlayerLoop (the frame's system tree that Engine.Step walks) and UnityEngine.PlayerLoop's phase types — not the engine's code.
using System;

namespace UnityEngine.LowLevel
{
    public partial struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public override string ToString() => type?.Name ?? "";
    }

    public static partial class PlayerLoop
    {
        internal static PlayerLoopSystem s_Current;

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            PlayerLoopSystem S(Type t) => new PlayerLoopSystem { type = t };
            PlayerLoopSystem G(Type t, params Type[] subs) => new PlayerLoopSystem { type = t, subSystemList = Array.ConvertAll(subs, S) };
            // The tree keeps only one to three subsystems under each phase, far fewer than Unity's
            // default player loop. No system here has an update delegate, so walking the tree
            // calls nothing unless one is set.
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    G(typeof(UnityEngine.PlayerLoop.TimeUpdate), typeof(UnityEngine.PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime)),
                    G(typeof(UnityEngine.PlayerLoop.Initialization), typeof(UnityEngine.PlayerLoop.Initialization.PlayerUpdateTime)),
                    G(typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdatePreloading)),
                    G(typeof(UnityEngine.PlayerLoop.FixedUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.PhysicsFixedUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate)),
                    G(typeof(UnityEngine.PlayerLoop.PreUpdate), typeof(UnityEngine.PlayerLoop.PreUpdate.PhysicsUpdate)),
                    G(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate),
                        typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                    G(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                    G(typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.PostLateUpdate.UpdateAllRenderers),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.UpdateAllSkinnedMeshes), typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering)),
                }
            };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_Current.subSystemList == null ? GetDefaultPlayerLoop() : s_Current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_Current = Copy(loop);

        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null) s.subSystemList = Array.ConvertAll(s.subSystemList, Copy);
            return s;
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate { public struct WaitForLastPresentationAndUpdateTime { } }
    public struct Initialization { public struct PlayerUpdateTime { } }
    public struct EarlyUpdate { public struct UpdatePreloading { } }
    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }
    public struct PreUpdate { public struct PhysicsUpdate { } }
    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
    }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate
    {
        public struct UpdateAllRenderers { }
        public struct UpdateAllSkinnedMeshes { }
        public struct FinishFrameRendering { }
    }
}
