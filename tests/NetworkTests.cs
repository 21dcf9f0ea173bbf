/*
 * Tests the host and client split. On a client, custom events go to the master through the
 * AddEvents.EventRequest.v1 network event instead of running locally, and they run when
 * Game.Receive delivers them to the host. The tests also cover unknown packets, clients with no
 * master, and checkpoint recall of laser and group states.
 */
using GTFO.API;
using SNetwork;
using UnityEngine;
using static AddEvents.Tests.TestGame;

namespace AddEvents.Tests;

public sealed class NetworkTests : GameTest
{
    [Fact]
    public void ClientEventIsForwardedAndRunByTheHost()
    {
        WriteDefinitions("network.json", "1001", Laser(101, Line(P(0, 1, 0), P(2, 1, 0))));
        Game.BuildLevel(1001);
        var laser = Find("LaserRoom_101_0");

        // As client, the toggle is only forwarded, so the laser stays on until the host runs it.
        Game.SetMaster(false);
        Game.RunEvent("""{ "Type": 2006, "Count": 101, "Enabled": false }""");
        Assert.Contains("AddEvents event 'ToggleLaserRoom' forwarded to host for authoritative execution.", Log);
        Assert.True(IsOn(laser));

        // Switching this process to host and receiving plays the master's side: one packet arrives
        // and the toggle runs.
        Game.SetMaster(true);
        Assert.Equal(1, Game.Receive());
        Assert.Contains("AddEvents network event proxy executing 'ToggleLaserRoom' on host. Sender=1.", Log);
        Assert.False(IsOn(laser));
    }

    [Fact]
    public void UnknownPacketsAndClientsWithoutAMasterAreRefused()
    {
        // A packet whose EventType has no handler is logged and dropped.
        NetworkAPI.InvokeEvent("AddEvents.EventRequest.v1", new AddEventsEventRequestPacket { EventType = 999 }, SNet.Master, SNet_ChannelType.GameOrderCritical);
        Game.Receive();
        Assert.Contains("AddEvents network event proxy ignored unknown event type 999 from sender 1.", Log);

        // With no master, a client neither runs nor forwards the event, so nothing is pending.
        Game.SetMaster(false, hasMaster: false);
        Game.RunEvent("""{ "Type": 2005, "Count": 1, "Enabled": true }""");
        Assert.Contains("AddEvents event 'AddPlayersToAllDownEventGroup' ignored on client because no SNet master is available.", Log);
        Assert.Equal(0, Game.Receive());
    }

    [Fact]
    public void CheckpointRestartRecallsLaserAndGroupStates()
    {
        WriteDefinitions("recall.json", "1002", Laser(102, Line(P(0, 1, 0), P(2, 1, 0))));
        Game.BuildLevel(1002);
        var laser = Find("LaserRoom_102_0");
        Game.SetPlayer(0, Vector3.zero);
        Game.SetPlayer(1, Vector3.zero);
        // Two players at the origin and Count 0 groups. The checkpoint then saves the laser on and
        // both groups enabled.
        Game.RunEvent("""{ "Type": 2004, "Count": 0, "Enabled": true }""");
        Game.RunEvent("""{ "Type": 2005, "Count": 0, "Enabled": true }""");

        Game.Checkpoint();
        // After the checkpoint, the laser and both groups are turned off; Restart must bring the
        // saved states back.
        Game.RunEvent("""{ "Type": 2006, "Count": 102, "Enabled": false }""");
        Game.RunEvent("""{ "Type": 2004, "Count": 0, "Enabled": false }""");
        Game.RunEvent("""{ "Type": 2005, "Count": 0, "Enabled": false }""");
        Game.Restart();

        Assert.True(IsOn(laser));
        Assert.Contains("LaserRoom network audit state recall: Owner=LaserRoom:102, False => True", Log);
        // Slot 1's death shows both groups are live again: the death group runs its 0 events, and
        // the all-down group counts 1 of 2.
        Game.KillPlayer(1);
        Assert.Contains("AddEvents Type 2004 death event group 0: player slot 1 died; executing 0 event(s).", Log);
        Assert.Contains("all-down event group 0: player slot 1 downed (1/2)", Log);
    }
}
