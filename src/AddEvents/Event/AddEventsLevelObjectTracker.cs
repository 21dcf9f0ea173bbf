/*
 * Keeps one registry of game objects created for laser rooms, keyed by Unity instance id, and tags
 * each with an owner string used in log messages. Track adds an object and Forget drops one
 * without destroying it. Clear destroys every tracked object that is still alive, logs the counts
 * and empties the registry. AddEventsOptimizationManager calls Clear at build start and at level
 * cleanup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AddEvents;

internal readonly struct LaserRoomTrackedObject
{
    internal readonly GameObject GameObject;
    internal readonly string Owner;

    internal LaserRoomTrackedObject(GameObject gameObject, string owner)
    {
        GameObject = gameObject;
        Owner = owner;
    }
}

internal sealed class AddEventsLevelObjectTracker
{
    private readonly Dictionary<int, LaserRoomTrackedObject> _trackedObjects = new();

    public static AddEventsLevelObjectTracker Current { get; } = new();

    private AddEventsLevelObjectTracker()
    {
    }

    internal void Track(GameObject go, string owner)
    {
        if (go == null)
        {
            return;
        }

        var id = go.GetInstanceID();
        // The first registration wins: tracking the same object again keeps its original owner.
        if (!_trackedObjects.ContainsKey(id))
        {
            _trackedObjects[id] = new LaserRoomTrackedObject(go, owner);
        }
    }

    internal void Forget(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        _trackedObjects.Remove(go.GetInstanceID());
    }

    internal void Clear()
    {
        var destroyed = 0;
        var alreadyGone = 0;

        // Here go == null uses Unity's overloaded equality. Objects the engine has already
        // destroyed are therefore counted as already gone and are not destroyed again.
        foreach (var tracked in _trackedObjects.Values)
        {
            var go = tracked.GameObject;
            if (go == null)
            {
                alreadyGone++;
                continue;
            }

            destroyed++;
            try
            {
                UnityEngine.Object.Destroy(go);
            }
            catch (Exception ex)
            {
                AddEventsRuntime.Log?.LogWarning(
                    $"LaserRoom cleanup failed for '{tracked.Owner}/{go.name}': {ex.GetType().Name}: {ex.Message}");
            }
        }

        // The Count in this message is read before the final Clear. It shows how many entries were
        // tracked when cleanup started.
        if (destroyed > 0 || alreadyGone > 0)
        {
            AddEventsRuntime.Log?.LogMessage(
                $"LaserRoom level object cleanup: Destroyed={destroyed}, AlreadyGone={alreadyGone}, Tracked={_trackedObjects.Count}.");
        }

        _trackedObjects.Clear();
    }
}
