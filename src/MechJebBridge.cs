using System;
using System.Reflection;
using UnityEngine;

namespace KORA
{
    // Reflection layer over MechJeb2. Compiles without MechJeb referenced.
    public static class MechJebBridge
    {
        // Stable token MechJeb stores in its users list to tell apart who
        // registered; must not change across bridge calls or one of them
        // silently becomes an anonymous extra user that nobody removes.
        public static readonly object Controller = new object();
        /// <summary>
        /// Setting this false makes Core return null, so Available reports false and every caller
        /// takes its own non-MechJeb path.
        /// </summary>
        public static bool Enabled = true;
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance;

        static bool initialized;
        static MethodInfo getMaster;

        static void Init()
        {
            if (initialized) return;
            // Set before the scan, so the lookup happens once. An assembly loaded afterwards is
            // never found.
            initialized = true;
            foreach (var la in AssemblyLoader.loadedAssemblies)
            {
                if (la.name != "MechJeb2") continue;
                var ext = la.assembly.GetType("MuMech.VesselExtensions");
                if (ext != null) getMaster = ext.GetMethod("GetMasterMechJeb",
                    BindingFlags.Static | BindingFlags.Public);
            }
            Debug.Log("[KORA] MechJeb " + (getMaster != null ? "found" : "not found"));
        }

        // Master MechJeb core for the whole craft; computer modules hang
        // off this (GetComputerModule), not off the Vessel directly.
        public static object Core(Vessel v)
        {
            if (!Enabled) return null;
            Init();
            if (getMaster == null || v == null) return null;
            // Any failure inside the invocation is treated the same as MechJeb being absent.
            try { return getMaster.Invoke(null, new object[] { v }); }
            catch (Exception) { return null; }
        }

        public static bool Available(Vessel v) { return Core(v) != null; }

        // Fetch a named computer module from v's MechJeb core, or null if
        // MechJeb is absent/disabled or the module id does not resolve.
        // The name is given without its "MechJebModule" prefix.
        public static object Module(Vessel v, string name)
        {
            var core = Core(v);
            if (core == null) return null;
            var get = core.GetType().GetMethod("GetComputerModule",
                new[] { typeof(string) });
            return get == null ? null
                : get.Invoke(core, new object[] { "MechJebModule" + name });
        }

        // Members are public fields in newer MechJeb versions and properties
        // in older ones; accept either without trusting one shape.
        public static object Get(object o, string member)
        {
            var t = o.GetType();
            var f = t.GetField(member, Any);
            if (f != null) return f.GetValue(o);
            var p = t.GetProperty(member, Any);
            if (p != null) return p.GetValue(o, null);
            // Throws rather than returning null so a missing member is not confused with a null
            // value. TrySet turns the exception into false.
            throw new MissingMemberException(t.Name, member);
        }

        public static void Set(object o, string member, object value)
        {
            var t = o.GetType();
            var f = t.GetField(member, Any);
            if (f != null) { f.SetValue(o, value); return; }
            var p = t.GetProperty(member, Any);
            if (p != null) { p.SetValue(o, value, null); return; }
            throw new MissingMemberException(t.Name, member);
        }

        // Editable wrappers are not bare doubles; their actual number lives
        // in the .val field.
        public static void SetEditable(object o, string member, double value)
        {
            Set(Get(o, member), "val", value);
        }

        public static double GetEditable(object o, string member)
        {
            return Convert.ToDouble(Get(Get(o, member), "val"));
        }

        public static bool TrySet(object o, string member, object value)
        {
            try { Set(o, member, value); return true; }
            catch (Exception e)
            {
                Debug.LogWarning("[KORA] MechJeb set " + member + " failed: " + e.Message);
                return false;
            }
        }

        public static object Call(object o, string method, params object[] args)
        {
            // Picks the first method with a matching name and argument count. Argument types are
            // not checked, so overloads of equal arity are not told apart.
            foreach (var m in o.GetType().GetMethods(Any))
                if (m.Name == method && m.GetParameters().Length == args.Length)
                    return m.Invoke(o, args);
            throw new MissingMethodException(o.GetType().Name, method);
        }

        public static bool IsEnabled(object module)
        {
            // The cast throws if the member is not a bool.
            return (bool)Get(module, "enabled");
        }

        // The status text a module shows in MechJeb's GUI, or null.
        public static string Status(object module)
        {
            try
            {
                var s = Get(module, "status");
                return s == null ? null : s.ToString();
            }
            catch (Exception) { return null; }
        }

        public static void AddUser(object module)
        {
            // Must be paired with RemoveUser, which removes the same Controller token.
            Call(Get(module, "users"), "Add", Controller);
        }

        public static void RemoveUser(object module)
        {
            Call(Get(module, "users"), "Remove", Controller);
        }
    }
}
