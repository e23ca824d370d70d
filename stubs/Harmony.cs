// Stand-in for the one HarmonyX call that Lib.Harmony (the real package) lacks: PatchAll(Type).
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
