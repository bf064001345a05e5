// Stand-in for RoR2's LocalUser and LocalUserManager (the one local player of the host) — not the game's code.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public partial class LocalUser
    {
        public int id;
        public string userName = "Player";
        // The master this user plays; the body follows it.
        public CharacterMaster cachedMaster { get; set; }
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public CameraRigController cameraRigController;
    }

    public static partial class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static event System.Action<LocalUser> onUserSignIn;

        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        // Host entry: signs in a local user with its camera rig (or returns the one already signed in).
        public static LocalUser AddLocalUser(string userName = "Player")
        {
            var u = GetFirstLocalUser();
            if (u != null) return u;
            u = new LocalUser { id = users.Count, userName = userName };
            users.Add(u);
            CameraRigController.CreateFor(u);
            onUserSignIn?.Invoke(u);
            return u;
        }
    }
}
