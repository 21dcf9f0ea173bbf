/*
 * Holds the shared logger assigned at plugin load, reads the active expedition's level layout id
 * (zero if that read throws), and rate-limits warnings.
 */
using BepInEx.Logging;
using UnityEngine;

namespace AddEvents;

internal static class AddEventsRuntime
{
    internal static ManualLogSource Log;

    private static float _lastThrottledLogTime;

    internal static uint GetCurrentLevelLayoutId()
    {
        try
        {
            return RundownManager.ActiveExpedition.LevelLayoutData;
        }
        catch
        {
            // Returning zero keeps the action/event path alive.
            return 0;
        }
    }

    internal static void LogThrottled(string message)
    {
        // A message is dropped if less than one second of real time has passed since the last
        // logged one.
        if (Time.realtimeSinceStartup - _lastThrottledLogTime < 1f)
        {
            return;
        }

        _lastThrottledLogTime = Time.realtimeSinceStartup;
        Log?.LogWarning(message);
    }
}
