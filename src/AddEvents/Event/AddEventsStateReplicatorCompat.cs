/*
 * Creates a FloLib StateReplicator<T> without letting a failure escape: a null result is logged
 * and passed back, and any exception is logged by type and message and becomes null, so callers
 * must check for null. The owner string only labels the log line.
 */
using System;
using FloLib.Networks.Replications;

namespace AddEvents;

internal static class AddEventsStateReplicatorCompat
{
    internal static StateReplicator<T> Create<T>(uint id, T startState, LifeTimeType lifeTime, string owner)
        where T : struct
    {
        try
        {
            var replicator = StateReplicator<T>.Create(id, startState, lifeTime);
            if (replicator == null)
            {
                AddEventsRuntime.Log?.LogError($"AddEvents StateReplicator creation failed: Owner={owner}, ID={id}, Reason=Create returned null.");
            }

            return replicator;
        }
        catch (Exception ex)
        {
            AddEventsRuntime.Log?.LogError($"AddEvents StateReplicator creation failed: Owner={owner}, ID={id}, Reason={ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
