// Stand-in for the two HarmonyX members Flattenheim calls that Lib.Harmony lacks; both hand on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        // Lib.Harmony has no IL manipulators: the plug-in passes none.
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod transpiler = null, HarmonyMethod finalizer = null, HarmonyMethod ilmanipulator = null)
        {
            // An ilmanipulator is dropped, unlike in HarmonyX.
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
