using GameData;
using Player;
using System.Collections.Generic;
using UnityEngine;

namespace AddEvents;

internal static class AddEventsAllDownEventGroupEvents
{
	internal static void AddPlayersToAllDownEventGroup(WardenObjectiveEventData eventData)
	{
		if (!AddEventsNetworkEventProxy.EnsureHostExecution(AddEventsCustomEventType.AddPlayersToAllDownEventGroup, eventData))
		{
			return;
		}
		if (!AddEventsType2005SidecarStore.TryGet(eventData, out var data))
		{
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
		int num = AddEventsAllDownEventGroupManager.Current.AddPlayersToGroup(data.Count, players, data.Events);
		AddEventsRuntime.Log?.LogDebug($"AddEvents Type 2005 all-down event group {data.Count}: added {num}/{players.Count} player(s), Events={data.Events.Count}.");
	}

	private static List<PlayerAgent> ResolvePlayers(WardenObjectiveEventData eventData, AddEventsType2005EventData data)
	{
		float num = data.HasFogTransitionDuration ? data.FogTransitionDuration : eventData.FogTransitionDuration;
		Vector3 origin = data.HasPosition ? data.Position : eventData.Position;
		if (num > 0f)
		{
			return GetPlayersInRadius(origin, num);
		}
		return GetAllPlayers();
	}

	private static List<PlayerAgent> GetPlayersInRadius(Vector3 origin, float radius)
	{
		float num = radius * radius;
		List<PlayerAgent> list = new List<PlayerAgent>();
		Il2CppSystem.Collections.Generic.List<PlayerAgent>.Enumerator enumerator = PlayerManager.PlayerAgentsInLevel.GetEnumerator();
		while (enumerator.MoveNext())
		{
			PlayerAgent current = enumerator.Current;
			if (!((current == null) || !current.Alive) && (current.Position - origin).sqrMagnitude <= num)
			{
				list.Add(current);
			}
		}
		return list;
	}

	private static List<PlayerAgent> GetAllPlayers()
	{
		List<PlayerAgent> list = new List<PlayerAgent>();
		Il2CppSystem.Collections.Generic.List<PlayerAgent>.Enumerator enumerator = PlayerManager.PlayerAgentsInLevel.GetEnumerator();
		while (enumerator.MoveNext())
		{
			PlayerAgent current = enumerator.Current;
			if (!(current == null) && current.Alive)
			{
				list.Add(current);
			}
		}
		return list;
	}
}
