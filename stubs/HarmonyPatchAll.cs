// Stand-in for HarmonyX's Harmony.PatchAll(Type), which the served Lib.Harmony lacks.
// It hands the patch class on to Lib.Harmony, which does the real patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
