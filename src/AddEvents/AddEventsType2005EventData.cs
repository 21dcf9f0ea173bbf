/*
 * Holds the settings of one Type 2005 event. Enabled starts true and Events starts as an empty
 * list, while Count, Position, FogTransitionDuration and the three Has flags start at zero or
 * false.
 */
namespace AddEvents
{
    using System.Collections.Generic;
    using GameData;
    using UnityEngine;

    internal sealed class AddEventsType2005EventData
    {
        internal bool Enabled { get; set; } = true;
        internal List<WardenObjectiveEventData> Events { get; set; } = new();

        internal int Count { get; set; }
        internal bool HasEnabled { get; set; }
        internal Vector3 Position { get; set; }
        internal bool HasPosition { get; set; }
        internal float FogTransitionDuration { get; set; }
        internal bool HasFogTransitionDuration { get; set; }
    }
}
