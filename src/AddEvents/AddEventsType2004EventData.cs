/*
 * Mutable holder for a Type 2004 event's values and its nested Events. Enabled starts true and
 * Events starts as an empty list, while every Has flag starts false.
 */
using GameData;
using UnityEngine;

namespace AddEvents
{
    internal sealed class AddEventsType2004EventData
    {
        internal bool Enabled { get; set; } = true;
        internal int Count { get; set; }
        internal bool HasEnabled { get; set; }

        internal Vector3 Position { get; set; }
        internal bool HasPosition { get; set; }

        internal float FogTransitionDuration { get; set; }
        internal bool HasFogTransitionDuration { get; set; }

        internal List<WardenObjectiveEventData> Events { get; set; } = new();
    }
}
