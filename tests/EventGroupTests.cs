/*
 * xUnit tests that drive death (2004) and all-down (2005) event groups through Game: they place
 * players, run the add event, then kill or revive players and advance frames. After each step they
 * check the shared Log for the group messages and for the nested warden events each group runs.
 * The add events carry no Events of their own, so the expected nested Type=901, 902 and 903 lines
 * are matched to the Count, Enabled, FogTransitionDuration and Position these tests pass.
 */
using ExtraObjectiveSetup.JSON;
using GameData;
using UnityEngine;

namespace AddEvents.Tests;

public sealed class EventGroupTests : GameTest
{
    [Fact]
    public void MemberDeathRunsTheNestedEventsReadFromDisk()
    {
        Game.SetPlayer(0, new Vector3(1, 0, 0));
        Game.SetPlayer(1, new Vector3(0, 2, 0));
        Game.SetPlayer(2, new Vector3(9, 0, 0));

        // FogTransitionDuration 3 acts as a radius around the origin. Slots 0 and 1, at distance 1
        // and 2, are expected in the group. Slot 2, at distance 9, is not, so its death runs
        // nothing.
        Game.RunEvent("""{ "Type": 2004, "Count": 1, "Enabled": true, "FogTransitionDuration": 3, "Position": { "x": 0, "y": 0, "z": 0 } }""");
        Game.KillPlayer(2);
        Assert.DoesNotContain("Type=901", Log);
        Game.KillPlayer(1);

        Assert.Contains("AddEvents Type 2004 death event group 1: added 2/2 player(s), Events=1.", Log);
        Assert.Equal(1, Occurrences(Log, "[Game] warden event Type=901 Count=41 Enabled=True"));
    }

    [Fact]
    public void ZeroRadiusTakesAllAliveAndALocalDeathRunsOnce()
    {
        Game.SetPlayer(0, new Vector3(100, 0, 0));
        Game.SetPlayer(1, new Vector3(-100, 0, 0));
        Game.SetPlayer(2, Vector3.zero);
        // Slot 2 dies before the group is made, so the two alive players are taken even though
        // both are 50 or more from x=50.
        Game.KillPlayer(2);

        Game.RunEvent("""{ "Type": 2004, "Count": 2, "Enabled": true, "Position": { "x": 50, "y": 0, "z": 0 } }""");
        Game.KillPlayer(0);

        Assert.Contains("death event group 2: added 2/2 player(s), Events=1.", Log);
        // Slot 0 is the local player, and the assertion expects its one death to run the nested
        // event exactly once.
        Assert.Equal(1, Occurrences(Log, "[Game] warden event Type=902"));
    }

    [Fact]
    public void NestedEventsOfAllDownGroupRunOnceEveryMarkedPlayerIsDown()
    {
        const string add = """{ "Type": 2005, "Count": 1, "Enabled": true, "Position": { "x": 60, "y": 0, "z": 0 } }""";
        const string nested = "[Game] warden event Type=903 Count=43";
        Game.SetPlayer(0, Vector3.zero);
        Game.SetPlayer(1, Vector3.zero);
        Game.RunEvent(add);

        // With two marked players, one death only counts 1/2; the nested event waits for the
        // second.
        Game.KillPlayer(1);
        Assert.Contains("all-down event group 1: player slot 1 downed (1/2); waiting for all marked players.", Log);
        Assert.DoesNotContain(nested, Log);
        Game.KillPlayer(0);
        Assert.Equal(1, Occurrences(Log, nested));

        Game.RunFrames(1);
        // Killing slot 1 again after the group has fired must not fire it a second time.
        Game.KillPlayer(1);
        Assert.Equal(1, Occurrences(Log, nested));

        // Re-adding the group re-arms it, so the next two deaths fire it again: count 2.
        Game.RunEvent(add);
        Game.RunFrames(1);
        Game.KillPlayer(1);
        Game.KillPlayer(0);
        Assert.Equal(2, Occurrences(Log, nested));

        Game.RevivePlayer(0);
        Game.RevivePlayer(1);
        Game.RunEvent(add);
        Game.RunFrames(1);
        Game.KillPlayer(1);
        // Slot 1 is revived before slot 0 goes down, so all marked players are never down at once
        // and the count stays 2. Only slot 1 going down again completes the set.
        Game.RevivePlayer(1);
        Game.RunFrames(1);
        Game.KillPlayer(0);
        Assert.Equal(2, Occurrences(Log, nested));
        Game.RunFrames(1);
        Game.KillPlayer(1);
        Assert.Equal(3, Occurrences(Log, nested));
    }

    [Theory]
    [InlineData(2004, 2, 50, "death event group 2", "Type=902")]
    [InlineData(2005, 1, 60, "all-down event group 1", "Type=903")]
    public void DisabledEventLevelBuildAndBadCountLeaveNoGroupToRun(int type, int count, int x, string group, string nested)
    {
        Game.SetPlayer(0, Vector3.zero);
        string add = $$"""{ "Type": {{type}}, "Count": {{count}}, "Enabled": true, "Position": { "x": {{x}}, "y": 0, "z": 0 } }""";
        Game.RunEvent(add);
        // The only "true" in the add JSON is Enabled, so this sends the same event disabled, which
        // clears the group.
        Game.RunEvent(add.Replace("true", "false"));
        Game.KillPlayer(0);
        Assert.Contains($"AddEvents Type {type} {group} disabled and cleared.", Log);

        Game.RunFrames(1);
        Game.RunEvent(add);
        // Building a level must also drop the re-added group, so this death runs nothing.
        Game.BuildLevel(0);
        Game.KillPlayer(0);
        Assert.DoesNotContain(nested, Log);

        Game.RunEvent($$"""{ "Type": {{type}}, "Count": 4, "Enabled": true }""");
        // The group index goes from 0 to 3; Count 4 is refused with a log line.
        Assert.Contains($"AddEvents Type {type} group index must be between 0 and 3; got 4.", Log);
    }

    [Theory]
    [InlineData(2004)]
    [InlineData(2005)]
    public void EachCapturedEventRunsItsOwnNestedEvents(int type)
    {
        // With type 2004, the nested types read 20041, 20042 and 20043. events[0] and events[1]
        // have identical visible fields, so their nested events can only be told apart by the
        // object they were read with.
        var events = EOSJson.Deserialize<List<WardenObjectiveEventData>>($$"""
            [ { "Type": {{type}}, "Count": 3, "Enabled": true, "Events": [ { "Type": {{type}}1, "Count": 1, "Enabled": true } ] },
              { "Type": {{type}}, "Count": 3, "Enabled": true, "Events": [ { "Type": {{type}}2, "Count": 2, "Enabled": true } ] },
              { "Type": {{type}}, "Count": 3, "Events": [ { "Type": {{type}}3, "Count": 3, "Enabled": true } ] } ]
            """);
        Game.SetPlayer(0, Vector3.zero);

        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(events[1], eWardenObjectiveEventTrigger.None, true, 0f);
        Game.KillPlayer(0);

        Assert.Contains($"[Game] warden event Type={type}2", Log);
        Assert.DoesNotContain($"Type={type}1", Log);

        // Cleanup and a fresh player reset the state before the third event, which omits Enabled.
        Game.Cleanup();
        Game.SetPlayer(0, Vector3.zero);
        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(events[2], eWardenObjectiveEventTrigger.None, true, 0f);
        Game.KillPlayer(0);
        Assert.Contains($"[Game] warden event Type={type}3", Log);
        Assert.DoesNotContain($"Type={type}1", Log);
    }
}
