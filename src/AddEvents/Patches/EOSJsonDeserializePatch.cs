using System;
using ExtraObjectiveSetup.JSON;
using HarmonyLib;

namespace AddEvents.Patches;

/// <summary>
/// Ties each Type 2004/2005 event that EOS deserializes to its nested Events.
/// </summary>
[HarmonyPatch(typeof(EOSJson), nameof(EOSJson.Deserialize), new[] { typeof(Type), typeof(string) })]
internal static class EOSJsonDeserializePatch
{
    private static void Postfix(string json, object __result)
    {
        AddEventsType2004SidecarStore.Capture(json, __result);
        AddEventsType2005SidecarStore.Capture(json, __result);
    }
}
