// Stand-in for MonoMod.RuntimeDetour.Hook (detours recorded in a table; stood-in game methods run through Hook.Call) — no runtime patching, not MonoMod's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace MonoMod.RuntimeDetour
{
    public interface IDetour : IDisposable
    {
    }

    public partial class Hook : IDetour
    {
        // Applied detours per target method, in the order they were applied (last = outermost).
        static readonly Dictionary<MethodBase, List<Hook>> table = new Dictionary<MethodBase, List<Hook>>(new MethodComparer());
        static readonly object gate = new object();

        public MethodBase Method { get; }
        public MethodBase Target { get; }
        public object TargetInstance { get; }
        public bool IsValid { get; private set; } = true;
        public bool IsApplied { get; private set; }

        public Hook(MethodBase from, MethodInfo to) : this(from, to, null, true) { }

        public Hook(MethodBase from, MethodInfo to, object target, bool applyByDefault)
        {
            Method = from ?? throw new ArgumentNullException(nameof(from));
            Target = to ?? throw new ArgumentNullException(nameof(to));
            TargetInstance = target;
            ParameterInfo[] p = to.GetParameters();
            if (p.Length == 0 || !typeof(Delegate).IsAssignableFrom(p[0].ParameterType))
                throw new InvalidOperationException($"Hook target {to} must take the original method's delegate as its first parameter");
            if (applyByDefault) Apply();
        }

        public void Apply()
        {
            if (!IsValid) throw new ObjectDisposedException(nameof(Hook));
            lock (gate)
            {
                if (IsApplied) return;
                if (!table.TryGetValue(Method, out var list)) table[Method] = list = new List<Hook>();
                list.Add(this);
                IsApplied = true;
            }
        }

        public void Undo()
        {
            lock (gate)
            {
                if (!IsApplied) return;
                if (table.TryGetValue(Method, out var list)) list.Remove(this);
                IsApplied = false;
            }
        }

        public void Dispose()
        {
            if (!IsValid) return;
            Undo();
            IsValid = false;
        }

        // Hooks currently applied to target (innermost first).
        public static Hook[] AppliedTo(MethodBase target)
        {
            lock (gate) return table.TryGetValue(target, out var list) ? list.ToArray() : Array.Empty<Hook>();
        }

        // Called by a stood-in game method that may be detoured. args: self first for instance
        // methods. With no detour it runs plain; otherwise the last applied hook runs with an orig
        // delegate (of its first parameter's type) that leads to the next hook in, then to plain.
        public static object Call(MethodBase target, Delegate plain, params object[] args)
        {
            Hook[] hooks = AppliedTo(target);
            return Invoke(hooks, hooks.Length - 1, plain, args ?? Array.Empty<object>());
        }

        static object Invoke(Hook[] hooks, int i, Delegate plain, object[] args)
        {
            try
            {
                if (i < 0) return plain.DynamicInvoke(args);
                Hook h = hooks[i];
                Type origType = h.Target.GetParameters()[0].ParameterType;
                Delegate orig = MakeDelegate(origType, a => Invoke(hooks, i - 1, plain, a));
                object[] full = new object[args.Length + 1];
                full[0] = orig;
                Array.Copy(args, 0, full, 1, args.Length);
                return h.Target.Invoke(h.Target.IsStatic ? null : h.TargetInstance, full);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // Builds a delegate of type delegateType whose call boxes its arguments into an array and
        // hands them to body, converting body's result to the delegate's return type.
        static Delegate MakeDelegate(Type delegateType, Func<object[], object> body)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            ParameterExpression[] ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression arr = Expression.NewArrayInit(typeof(object), ps.Select(p => (Expression)Expression.Convert(p, typeof(object))));
            Expression call = Expression.Invoke(Expression.Constant(body), arr);
            Expression result = invoke.ReturnType == typeof(void) ? (Expression)Expression.Block(typeof(void), call) : Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(delegateType, result, ps).Compile();
        }

        sealed class MethodComparer : IEqualityComparer<MethodBase>
        {
            public bool Equals(MethodBase a, MethodBase b) =>
                ReferenceEquals(a, b) || (a != null && b != null && a.MetadataToken == b.MetadataToken && a.Module == b.Module && a.DeclaringType == b.DeclaringType);
            public int GetHashCode(MethodBase m) => m.MetadataToken ^ (m.DeclaringType?.GetHashCode() ?? 0);
        }
    }
}
