/*
 * Hands every smelter-type machine to Machines.Track right after it awakens, after other postfixes
 * run.
 */
namespace FuelCapacity;

using HarmonyLib;

[HarmonyPatch]
internal static class Patches
{
    [HarmonyPatch(typeof(Smelter), "Awake")]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void SmelterAwake(Smelter __instance) => Plugin.Instance?.Machines.Track(__instance);
}
