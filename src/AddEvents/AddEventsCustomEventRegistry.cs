/*
 * Maps each custom event enum value to its handler and registers it with the ExtraObjectiveSetup
 * warden event manager under the enum name and numeric id. RegisterDefaults registers all three
 * once; Execute dispatches by enum value, and IsAddEventsEvent tells whether a raw warden event
 * type number is one of these values.
 */
using System;
using System.Collections.Generic;
using GameData;
using ExtraObjectiveSetup.ExtendedWardenEvents;

namespace AddEvents;
    internal static class AddEventsCustomEventRegistry
    {
        private static readonly Dictionary<AddEventsCustomEventType, AddEventsCustomEventHandler> Handlers = new();

        private static bool _registered;

        /// <summary>
        /// Repeat calls do nothing, and the flag is set even if some definitions failed to
        /// register.
        /// </summary>
        internal static void RegisterDefaults()
        {
            if (_registered)
            {
                return;
            }

            Register(AddEventsCustomEventType.AddPlayersToDeathEventGroup, AddEventsDeathEventGroupEvents.AddPlayersToDeathEventGroup);
            Register(AddEventsCustomEventType.AddPlayersToAllDownEventGroup, AddEventsAllDownEventGroupEvents.AddPlayersToAllDownEventGroup);
            Register(AddEventsCustomEventType.ToggleLaserRoom, LaserRoomEvents.ToggleLaserRoom);

            _registered = true;
            AddEventsRuntime.Log?.LogMessage($"AddEvents custom event registry initialized with numeric Type {(int)AddEventsCustomEventType.AddPlayersToDeathEventGroup}, {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} and {(int)AddEventsCustomEventType.ToggleLaserRoom}.");
        }

        /// <summary>
        /// The handler enters the local table even when the external registration fails, so Execute
        /// can still dispatch it. A later call for the same type replaces the earlier handler.
        /// </summary>
        private static void Register(AddEventsCustomEventType eventType, AddEventsCustomEventHandler handler)
        {
            Handlers[eventType] = handler;

            string name = eventType.ToString();
            uint type = (uint)eventType;
            if (!EOSWardenEventManager.Current.AddEventDefinition(name, type, eventData => handler(eventData)))
            {
                AddEventsRuntime.Log?.LogWarning($"AddEvents custom event Type={type} Name={name} could not be registered. Another plugin may already own this event name or id.");
            }
        }

        /// <summary>
        /// Unknown types are logged as warnings and otherwise ignored.
        /// </summary>
        internal static void Execute(AddEventsCustomEventType eventType, WardenObjectiveEventData eventData)
        {
            if (Handlers.TryGetValue(eventType, out var handler))
            {
                handler(eventData);
                return;
            }

            AddEventsRuntime.Log?.LogWarning($"AddEvents custom event '{eventType}' has no registered handler.");
        }

        /// <summary>
        /// Any number defined in the enum matches after the cast. Otherwise it returns false with
        /// eventType set to default.
        /// </summary>
        internal static bool IsAddEventsEvent(eWardenObjectiveEventType type, out AddEventsCustomEventType eventType)
        {
            int rawType = (int)type;
            if (Enum.IsDefined(typeof(AddEventsCustomEventType), rawType))
            {
                eventType = (AddEventsCustomEventType)rawType;
                return true;
            }

            eventType = default;
            return false;
        }
    }
