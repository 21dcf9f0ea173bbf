/*
 * Numbers the three custom warden event types 2004 to 2006, and gives the handler signature that
 * receives their event data.
 */
using GameData;

namespace AddEvents;

internal enum AddEventsCustomEventType
{
    AddPlayersToDeathEventGroup = 2004,
    AddPlayersToAllDownEventGroup = 2005,
    ToggleLaserRoom = 2006
}

internal delegate void AddEventsCustomEventHandler(WardenObjectiveEventData eventData);
