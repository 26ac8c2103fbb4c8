// Stand-in for MonoMod's hook generator: hooks are kept per method, and a hooked stand-in method
// runs through them as a detour would.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.ContainsKey(method)) hooks[method] = new List<Delegate>();
            hooks[method].Add(hookDelegate);
        }

        /// <summary>
        /// Not MonoMod's API: what the detour does when a hooked instance method runs. Each hook gets
        /// the next one as orig, the method's own body last; the newest hook runs first.
        /// </summary>
        public static void Run<T>(MethodBase method, Action<T> orig, T self)
        {
            if (hooks.TryGetValue(method, out var list))
            {
                foreach (Action<Action<T>, T> hook in list)
                {
                    var next = orig;
                    orig = s => hook(next, s);
                }
            }
            orig(self);
        }
    }
}
