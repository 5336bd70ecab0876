// Stand-in for HarmonyX, the fork of Harmony that BepInEx ships: the two members the plugin calls
// that Lib.Harmony lacks, handed on to Lib.Harmony. They live in the global namespace so that
// code without "using HarmonyLib" reaches them.
using HarmonyLib;
using System;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type)
    {
        harmony.CreateClassProcessor(type).Patch();
    }

    public static void UnpatchSelf(this Harmony harmony)
    {
        harmony.UnpatchAll(harmony.Id);
    }
}
