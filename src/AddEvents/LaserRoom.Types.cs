/*
 * Shared data types: an x/y/z triple convertible to Vector3, a Start/End anchor enum, and a
 * byte-flag state struct.
 */
using UnityEngine;

namespace AddEvents;

public sealed class LaserRoomVec3
{
    public float x { get; set; }
    public float y { get; set; }
    public float z { get; set; }

    public Vector3 ToVector3()
    {
        return new Vector3(x, y, z);
    }
}

internal enum LaserMovementAnchor
{
    Start,
    End
}

internal struct LaserRoomSyncState
{
    public byte Enabled;
}
