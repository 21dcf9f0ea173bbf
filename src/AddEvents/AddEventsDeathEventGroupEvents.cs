/*
 * Handles the custom death-event-group event. Once host execution is confirmed, it looks up the
 * sidecar data stored for the event, or builds one from the event's own fields. It then either
 * disables the group or works out which living players to add. A positive radius from the sidecar
 * limits the selection to players near the origin; otherwise every living player in the level is
 * used. The chosen players and the sidecar's nested events are handed to the shared group manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameData;
using Player;

namespace AddEvents;

/// <summary>
/// Resolves runtime players and adds them to the sidecar group.
/// </summary>
internal static class AddEventsDeathEventGroupEvents
{
    internal static void AddPlayersToDeathEventGroup(WardenObjectiveEventData eventData)
    {
        // When the proxy reports that this call should not proceed locally, nothing else happens.
        if (!AddEventsNetworkEventProxy.EnsureHostExecution(AddEventsCustomEventType.AddPlayersToDeathEventGroup, eventData))
            return;

        if (!AddEventsType2004SidecarStore.TryGet(eventData, out var data))
        {
            // With no sidecar found, the event's own fields are used with an empty nested event
            // list; HasPosition is forced true so the event's Position becomes the origin.
            data = new AddEventsType2004EventData
            {
                Count = eventData.Count,
                Enabled = eventData.Enabled,
                Position = eventData.Position,
                HasPosition = true,
                FogTransitionDuration = eventData.FogTransitionDuration,
                HasFogTransitionDuration = eventData.FogTransitionDuration > 0f,
                Events = new List<WardenObjectiveEventData>()
            };
        }

        if (!data.Enabled)
        {
            // Disabling goes straight to the manager by group number, and no players are resolved.
            AddEventsDeathEventGroupManager.Current.SetGroupEnabled(data.Count, false);
            AddEventsRuntime.Log?.LogDebug($"AddEvents Type 2004 death event group {data.Count} disabled and cleared.");
            return;
        }

        var players = ResolvePlayers(eventData, data);
        var added = AddEventsDeathEventGroupManager.Current.AddPlayersToGroup(data.Count, players, data.Events);
        AddEventsRuntime.Log?.LogDebug($"AddEvents Type 2004 death event group {data.Count}: added {added}/{players.Count} player(s), Events={data.Events.Count}.");
    }

    private static List<PlayerAgent> ResolvePlayers(WardenObjectiveEventData eventData, AddEventsType2004EventData data)
    {
        // The fog transition duration field is reused as a radius, and the sidecar values win only
        // when the sidecar actually carried them.
        var radius = data.HasFogTransitionDuration ? data.FogTransitionDuration : eventData.FogTransitionDuration;
        var origin = data.HasPosition ? data.Position : eventData.Position;
        return radius > 0f ? GetPlayersInRadius(origin, radius) : GetAllPlayers();
    }

    private static List<PlayerAgent> GetPlayersInRadius(UnityEngine.Vector3 origin, float radius)
    {
        // Comparing squared distances avoids a square root: radius 5 gives 25, so a player offset
        // (3,4,0) from the origin, at squared distance 25, is included.
        var squaredRadius = radius * radius;
        var result = new List<PlayerAgent>();

        foreach (var player in PlayerManager.PlayerAgentsInLevel)
        {
            // Null entries and dead players are never added.
            if (player == null || !player.Alive)
                continue;

            if ((player.Position - origin).sqrMagnitude <= squaredRadius)
                result.Add(player);
        }

        return result;
    }

    private static List<PlayerAgent> GetAllPlayers()
    {
        var result = new List<PlayerAgent>();

        foreach (var player in PlayerManager.PlayerAgentsInLevel)
        {
            if (player != null && player.Alive)
                result.Add(player);
        }

        return result;
    }
}
