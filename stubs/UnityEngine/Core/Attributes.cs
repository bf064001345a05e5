// Stand-in for UnityEngine's script attributes (execution order, inspector and serialization markers) — not the engine's code.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// Unity also has two- and three-type constructors; here m_Type1 and m_Type2 stay null.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
}
namespace UnityEngine.Serialization
{
}
