// Stand-in for UnityEngine.SceneManagement's Scene (a handle onto a loaded scene's root objects) — not the engine's code.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal sealed class Data
        {
            public int handle, buildIndex = -1;
            public string name = "", path = "";
            public bool isLoaded = true;
        }

        internal readonly Data m_Data;
        internal Scene(Data d) { m_Data = d; }

        public int handle => m_Data?.handle ?? 0;
        public string name { get => m_Data?.name; set { if (m_Data != null) m_Data.name = value; } }
        public bool IsValid() => m_Data != null;

        internal IEnumerable<GameObject> Roots()
        {
            var d = m_Data;
            if (d == null) return Enumerable.Empty<GameObject>();
            return Engine.Objects.Where(g => g.m_Transform.m_Parent == null && ReferenceEquals(g.m_Scene, d));
        }
        /// <summary>
        /// An invalid scene gives an empty array here, whereas Unity throws an ArgumentException
        /// for a scene that is not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => Roots().ToArray();

        public static bool operator ==(Scene a, Scene b) => ReferenceEquals(a.m_Data, b.m_Data);
        public static bool operator !=(Scene a, Scene b) => !ReferenceEquals(a.m_Data, b.m_Data);
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => handle;
        public override string ToString() => name ?? "";
    }
}
