/*
 * Subscribes once to the GTFO-API build-start and level-cleanup callbacks. On each one it clears
 * the laser room object tracker, then logs the boundary through the network audit.
 */
using System;
using GTFO.API;

namespace AddEvents;

internal static class AddEventsOptimizationManager
{
    private static bool _initialized;

    internal static void Init()
    {
        // This guard makes repeated Init calls harmless, so the handlers are never subscribed
        // twice.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        LevelAPI.OnBuildStart += OnBuildStart;
        LevelAPI.OnLevelCleanup += OnLevelCleanup;
        AddEventsRuntime.Log?.LogMessage("LaserRoom optimization manager initialized.");
    }

    private static void OnBuildStart()
    {
        SafeInvoke("BuildStart", AddEventsLevelObjectTracker.Current.Clear);
        AddEventsNetworkStateAudit.Current.OnLevelBoundary("BuildStart");
    }

    private static void OnLevelCleanup()
    {
        SafeInvoke("LevelCleanup", AddEventsLevelObjectTracker.Current.Clear);
        AddEventsNetworkStateAudit.Current.OnLevelBoundary("LevelCleanup");
    }

    /// <summary>
    /// Exceptions from the action are logged as errors with the stage name and swallowed, so the
    /// boundary log that follows still runs.
    /// </summary>
    private static void SafeInvoke(string stage, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            AddEventsRuntime.Log?.LogError(
                $"LaserRoom optimization {stage} failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
