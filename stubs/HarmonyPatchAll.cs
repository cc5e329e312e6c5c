// Stand-in for PatchAll(Type), a member only of the loader's fork of Harmony (not served): hands on to
// Lib.Harmony's own class processor for that type.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtension
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
