/*
 * Plugin entry point. Load first passes its logger to AddEventsRuntime, then applies the Harmony
 * patches, then runs both sidecar stores' disk scans, then initializes the network proxy, the
 * custom event registry, the optimization manager, the death and all-down group managers and the
 * laser room manager, in that fixed sequence.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace AddEvents;

[BepInPlugin("AddEvents", "AddEvents", "1.1.3")]
[BepInDependency("dev.gtfomodding.gtfo-api")]
[BepInDependency("GTFO.FloLib")]
[BepInDependency("Inas.ExtraObjectiveSetup")]
[BepInDependency("MTFO.Extension.PartialBlocks", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    private Harmony _harmony;

    public override void Load()
    {
        // This is assigned before anything else so that later initialization, such as
        // AddEventsOptimizationManager.Init, can log through AddEventsRuntime.
        AddEventsRuntime.Log = Log;
        _harmony = new Harmony("AddEvents");
        SafePatchAll(_harmony, Log);
        AddEventsType2004SidecarStore.ScanDiskForDefinitions();
        AddEventsType2005SidecarStore.ScanDiskForDefinitions();
        AddEventsNetworkEventProxy.Init();
        AddEventsCustomEventRegistry.RegisterDefaults();
        AddEventsOptimizationManager.Init();
        AddEventsDeathEventGroupManager.Current.Init();
        AddEventsAllDownEventGroupManager.Current.Init();
        LaserRoomManager.Current.Init();
        Log.LogMessage("AddEvents plugin loaded.");
    }

    private static void SafePatchAll(Harmony harmony, ManualLogSource log)
    {
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
        {
            // Passing true for inherit also matches a HarmonyPatch attribute declared on a base
            // type. Types without one are skipped.
            if (!type.GetCustomAttributes(typeof(HarmonyPatch), true).Any())
            {
                continue;
            }

            // Each class is patched in its own try block. A failure is logged as a warning naming
            // the type, and the remaining classes are still patched.
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception e)
            {
                log.LogWarning($"Optional Harmony patch skipped: {type.FullName}: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}
