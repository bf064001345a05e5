using System;
using RoR2;
using UnityEngine.Networking;

namespace DorroRa {
/// <summary>
/// Gives access to NetworkManager's nested scene-change operation interface;
/// <see cref="PelvitiaChangeOp"/> reports completion through a callback.
/// </summary>
public class PelvitiaNetworkManagerAccess : NetworkManager {
    /// <summary>
    /// Reports isDone through the supplied callback, evaluated on every query.
    /// </summary>
    public sealed class PelvitiaChangeOp : NetworkManager.IChangeSceneAsyncOperation {
        readonly Func<bool> isDoneFn;
        public PelvitiaChangeOp(Func<bool> f) { isDoneFn = f; }
        public bool isDone => isDoneFn();
        /// <summary>
        /// Stored but not acted upon here.
        /// </summary>
        public bool allowSceneActivation { get; set; }
    }
}
}
