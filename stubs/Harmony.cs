// Stand-in for the one member of HarmonyLib that the plugin calls and the real Lib.Harmony package
// lacks: PatchAll(Type), which applies the patches of one class.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
