using UnityEngine;

namespace DorroRa
{
    public static partial class EggProps
    {
        static void BuildPaint(Transform r, EggDef d) { }
    }
}
