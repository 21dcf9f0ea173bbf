/*
 * Handles the all-down event group event: after EnsureHostExecution allows it, it looks up the
 * richer definition kept by the sidecar store, or builds one from the vanilla event fields. It
 * then either disables the group, or adds the chosen living players to it together with the nested
 * events. Players are those within a radius of a position when the radius is positive, otherwise
 * every living player in the level.
 */
using GameData;
using Player;
using System.Collections.Generic;
using UnityEngine;

namespace AddEvents;

internal static class AddEventsAllDownEventGroupEvents
{
	internal static void AddPlayersToAllDownEventGroup(WardenObjectiveEventData eventData)
	{
		// Everything below runs only when EnsureHostExecution returns true.
		if (!AddEventsNetworkEventProxy.EnsureHostExecution(AddEventsCustomEventType.AddPlayersToAllDownEventGroup, eventData))
		{
			return;
		}
		if (!AddEventsType2005SidecarStore.TryGet(eventData, out var data))
		{
			// Used when no sidecar matched: the vanilla fields stand in, FogTransitionDuration
			// doubles as the radius, and there are no nested events to attach.
			data = new AddEventsType2005EventData
			{
				Count = eventData.Count,
				Enabled = eventData.Enabled,
				Position = eventData.Position,
				HasPosition = true,
				FogTransitionDuration = eventData.FogTransitionDuration,
				HasFogTransitionDuration = (eventData.FogTransitionDuration > 0f),
				Events = new List<WardenObjectiveEventData>()
			};
		}
		if (!data.Enabled)
		{
			AddEventsAllDownEventGroupManager.Current.SetGroupEnabled(data.Count, false);
			AddEventsRuntime.Log?.LogDebug($"AddEvents Type 2005 all-down event group {data.Count} disabled and cleared.");
			return;
		}
		List<PlayerAgent> players = ResolvePlayers(eventData, data);
		int added = AddEventsAllDownEventGroupManager.Current.AddPlayersToGroup(data.Count, players, data.Events);
		AddEventsRuntime.Log?.LogDebug($"AddEvents Type 2005 all-down event group {data.Count}: added {added}/{players.Count} player(s), Events={data.Events.Count}.");
	}

	private static List<PlayerAgent> ResolvePlayers(WardenObjectiveEventData eventData, AddEventsType2005EventData data)
	{
		// FogTransitionDuration is read as a radius: 5 selects living players within 5 units of
		// origin, while 0 or a negative value selects all living players.
		float radius = data.HasFogTransitionDuration ? data.FogTransitionDuration : eventData.FogTransitionDuration;
		Vector3 origin = data.HasPosition ? data.Position : eventData.Position;
		if (radius > 0f)
		{
			return GetPlayersInRadius(origin, radius);
		}
		return GetAllPlayers();
	}

	private static List<PlayerAgent> GetPlayersInRadius(Vector3 origin, float radius)
	{
		// Squared distances avoid a square root: radius 3 gives 9, so a player offset by (2,2,0),
		// with sqrMagnitude 8, is included.
		float squaredRadius = radius * radius;
		List<PlayerAgent> result = new List<PlayerAgent>();
		foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
		{
			if (player != null && player.Alive && (player.Position - origin).sqrMagnitude <= squaredRadius)
			{
				result.Add(player);
			}
		}
		return result;
	}

	private static List<PlayerAgent> GetAllPlayers()
	{
		List<PlayerAgent> result = new List<PlayerAgent>();
		foreach (PlayerAgent player in PlayerManager.PlayerAgentsInLevel)
		{
			if (player != null && player.Alive)
			{
				result.Add(player);
			}
		}
		return result;
	}
}
