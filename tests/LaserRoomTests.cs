/*
 * xUnit tests for laser rooms built from definition files. Each test writes JSON with TestGame
 * helpers and builds a level whose id matches the file's MainLevelLayout. It then checks the scene
 * objects named LaserRoom_{Count}_{index}, their components, and the shared Log. The tests cover
 * building and skipping, layout resolution, deferred building over frames, cleanup, the 2006
 * toggle event, movement, player damage and live reload of a changed file.
 */
using System.Reflection;
using ExtraObjectiveSetup.BaseClasses;
using UnityEngine;
using static AddEvents.Tests.TestGame;

namespace AddEvents.Tests;

public sealed class LaserRoomTests : GameTest
{
    [Fact]
    public void BuildMakesOneLaserPerEntryOfTheLevelsEnabledDefinitions()
    {
        // Six definitions for layout 201: Count 1 has two LaserGroup lines and visual settings, 2
        // a SensorGroup line, 3 a bare line, 4 is disabled, 5 has endpoints only 0.05 apart, and 6
        // has no Color.
        WriteDefinitions("build.json", "201",
            Laser(1, $"\"LaserGroup\": [ {{ {Line(P(0, 1, 0), P(10, 1, 0))} }}, {{ {Line(P(0, 2, 0), P(0, 2, 6))} }} ]",
                ", \"VisualLayers\": 2, \"GlowWidthScale\": 2, \"LightIntensity\": 1, \"LightRange\": 3"),
            Laser(2, $"\"SensorGroup\": [ {{ {Line(P(5, 0, 5), P(5, 4, 5))} }} ]"),
            Laser(3, Line(P(-3, 1, 0), P(-3, 1, -4))),
            Laser(4, Line(P(0, 0, 0), P(1, 0, 0))).Replace("\"Enabled\": true", "\"Enabled\": false"),
            Laser(5, Line(P(1, 1, 1), P(1, 1, 1.05f))),
            Laser(6, Line(P(0, 5, 0), P(4, 5, 0))).Replace("\"Color\": { \"r\": 1, \"g\": 0, \"b\": 0 }, ", ""));

        Game.BuildLevel(201);

        // Center is the endpoints' midpoint and Length their distance: (0,1,0) to (10,1,0) gives
        // center (5,1,0) and length 10.
        Assert.Contains("LaserRoom built Count=1 Center=(5, 1, 0) Start=(0, 1, 0) End=(10, 1, 0) Length=10 Radius=0.5.", Log);
        Assert.Contains("LaserRoom built Count=1 Center=(0, 2, 3) Start=(0, 2, 0) End=(0, 2, 6) Length=6", Log);
        Assert.Contains("LaserRoom built Count=2 Center=(5, 2, 5) Start=(5, 0, 5) End=(5, 4, 5) Length=4", Log);
        Assert.Contains("LaserRoom built Count=3 Center=(-3, 1, -2) Start=(-3, 1, 0) End=(-3, 1, -4) Length=4", Log);
        // Count 5's 0.05-long line is skipped as too short. Disabled Count 4 leaves neither a log
        // mention nor an object.
        Assert.Contains("LaserRoom Count=5 endpoint distance is too short. Laser skipped.", Log);
        Assert.DoesNotContain("Count=4", Log);
        Assert.Null(Find("LaserRoom_4_0"));

        var laser = Find("LaserRoom_1_0");
        var trigger = laser.GetComponent<CapsuleCollider>();
        Assert.True(trigger.isTrigger);
        // The trigger capsule spans the line: its height 10 equals Length and its radius is 0.5.
        Assert.Equal((10f, 0.5f), (trigger.height, trigger.radius));
        var visual = Child(laser, "Visual");
        // VisualLayers 2 is expected to give Core plus one Glow_1. With GlowWidthScale 2, Glow_1
        // is 2 wide, and LightRange 3 becomes the Light's range.
        Assert.Equal(new[] { "Core", "Glow_1" }, visual.transform.Children.Select(t => t.gameObject.name));
        Assert.Equal(2f, Child(visual, "Glow_1").GetComponent<LineRenderer>().startWidth);
        Assert.Equal(3f, visual.GetComponent<Light>().range);
        // Count 3 sets no light values and is expected to have no Light.
        Assert.Null(Child(Find("LaserRoom_3_0"), "Visual").GetComponent<Light>());
        // Count 6, with no Color, still builds and starts on.
        Assert.Contains("LaserRoom built Count=6 Center=(2, 5, 0)", Log);
        Assert.True(IsOn(Find("LaserRoom_6_0")));
    }

    [Theory]
    [InlineData("\"202\"", 202u, "numeric string")]
    [InlineData("\"Layout-Test\"", 203u, "LevelLayoutDataBlock:Layout-Test")]
    [InlineData("\"guid-layout-300\"", 300u, "MTFO PartialData:guid-layout-300")]
    public void MainLevelLayoutResolvesFromEachForm(string mainLevelLayout, uint layoutId, string resolvedBy)
    {
        // The block name must exist before the build for 'Layout-Test' to resolve to 203. Here
        // MainLevelLayout is a JSON string, unlike the bare number 201 above, and each form must
        // still end at the id passed to BuildLevel.
        Game.AddLevelLayoutBlock("Layout-Test", 203);
        WriteDefinitions($"layout-{layoutId}.json", mainLevelLayout, Laser((int)layoutId, Line(P(0, 1, 0), P(2, 1, 0))));

        Game.BuildLevel(layoutId);

        Assert.Contains($"MainLevelLayout resolved as {layoutId} ({resolvedBy}).", Log);
        Assert.NotNull(Find($"LaserRoom_{layoutId}_0"));
    }

    [Fact]
    public void DefinitionFilesWithoutAResolvableLayoutLoadNothing()
    {
        // Written by hand with only Definitions, so this file has no MainLevelLayout at all.
        var missing = Write(Path.Combine(LaserRoomPath, "missing.json"), $"{{ \"Definitions\": [ {Laser(210, Line(P(0, 1, 0), P(2, 1, 0)))} ] }}");
        var unknown = WriteDefinitions("unknown.json", "\"No-Such-Layout\"", Laser(211, Line(P(0, 1, 0), P(2, 1, 0))));

        Game.BuildLevel(0);

        // Both files are deleted before the asserts, so they are gone even if an assert below
        // fails.
        File.Delete(missing);
        File.Delete(unknown);
        Assert.Contains("missing.json' is missing MainLevelLayout.", Log);
        Assert.Contains("unknown.json' MainLevelLayout could not be resolved: No-Such-Layout.", Log);
        // With both files rejected, layout 0 has no definitions.
        Assert.Contains("LaserRoom Build: no LaserRoom definitions for LevelLayoutData=0.", Log);
    }

    /// <summary>
    /// One definition, Count 40 in layout 401, with ten LaserGroup lines from (i,1,0) to (i,1,5)
    /// for i from 0 to 9.
    /// </summary>
    private static void WriteTenLasers() =>
        WriteDefinitions("deferred.json", "401",
            Laser(40, $"\"LaserGroup\": [ {string.Join(", ", Enumerable.Range(0, 10).Select(i => $"{{ {Line(P(i, 1, 0), P(i, 1, 5))} }}"))} ]"));

    /// <summary>
    /// The trailing underscore keeps Count 4 from also counting objects of Count 40 or 400.
    /// </summary>
    private static int Built(int count) => GameObject.Scene.Count(go => go.name.StartsWith($"LaserRoom_{count}_"));

    [Fact]
    public void MoreThanEightLasersAreBuiltFourAFrame()
    {
        WriteTenLasers();

        Game.BuildLevel(401);

        // The build is expected to defer at PerFrame=4. The counts after BuildLevel and after each
        // of three frames are 0, 4, 8 and 10, since the third frame builds only the last 2.
        Assert.Contains("LaserRoom Build deferred: LevelLayoutData=401, Definitions=1, PendingLasers=10, PerFrame=4.", Log);
        var builtPerFrame = new List<int> { Built(40) };
        for (int i = 0; i < 3; i++)
        {
            Game.RunFrames(1);
            builtPerFrame.Add(Built(40));
        }

        Assert.Equal(new[] { 0, 4, 8, 10 }, builtPerFrame);
        Assert.Contains("LaserRoom deferred build complete: LevelLayoutData=401, Definitions=1, Lasers=10.", Log);
    }

    [Fact]
    public void CleanupCancelsADeferredBuild()
    {
        WriteTenLasers();
        Game.BuildLevel(401);
        Game.RunFrames(1);

        // One frame has built 4 of the 10 lasers. Cleanup must destroy those and also stop the
        // rest, so three more frames, enough to finish otherwise, leave 0.
        Game.Cleanup();
        Game.RunFrames(3);

        Assert.Equal(0, Built(40));
        Assert.DoesNotContain("deferred build complete", Log);
    }

    [Fact]
    public void ToggleEventSwitchesTheLasersOfACount()
    {
        WriteDefinitions("toggle.json", "501",
            Laser(51, $"\"LaserGroup\": [ {{ {Line(P(0, 1, 0), P(2, 1, 0))} }}, {{ {Line(P(0, 2, 0), P(2, 2, 0))} }} ]"),
            Laser(52, Line(P(0, 3, 0), P(2, 3, 0)), startEnabled: false));
        Game.BuildLevel(501);
        var lasers = new[] { Find("LaserRoom_51_0"), Find("LaserRoom_51_1") };
        Assert.False(IsOn(Find("LaserRoom_52_0")));

        // Type 2006 sets every laser of that Count on or off by Enabled; both LaserRoom_51_0 and
        // _1 follow.
        Game.RunEvent("""{ "Type": 2006, "Count": 51, "Enabled": false }""");
        Assert.All(lasers, laser => Assert.False(IsOn(laser)));

        Game.RunEvent("""{ "Type": 2006, "Count": 51, "Enabled": true }""");
        Assert.All(lasers, laser => Assert.True(IsOn(laser)));

        // A Count with no lasers is logged and skipped, not thrown.
        Game.RunEvent("""{ "Type": 2006, "Count": 59, "Enabled": false }""");
        Assert.Contains("LaserRoom disable skipped: Count=59 was not found.", Log);
    }

    [Fact]
    public void MovableLaserTravelsItsPointsAndComesBack()
    {
        // A MOVABLE laser centred at (1,1,0), with one MovingPosition (0,1,5) and speed multiplier
        // 5.
        WriteDefinitions("moving.json", "601",
            Laser(61, Line(P(0, 1, 0), P(2, 1, 0)), $", \"SensorType\": \"MOVABLE\", \"MovingSpeedMulti\": 5, \"MovingPosition\": [ {P(0, 1, 5)} ]"));
        Game.BuildLevel(601);
        var laser = Find("LaserRoom_61_0").transform;

        var path = new List<Vector3>();
        for (int i = 0; i < 4; i++)
        {
            Game.RunFrames(30);
            path.Add(laser.position);
        }

        Assert.All(path, p => Assert.Equal((1f, 1f), (p.x, p.y)));
        // Sampled every 30 frames, z reads 2.5, 5, 2.5, 0: out to the point and back, with x and y
        // fixed at 1. Rounding to one decimal absorbs float drift.
        Assert.Equal(new[] { 2.5f, 5f, 2.5f, 0f }, path.Select(p => MathF.Round(p.z, 1)));
    }

    [Fact]
    public void EnabledLaserHurtsTheLocalPlayerInsideItUntilItDies()
    {
        WriteDefinitions("damage.json", "701",
            Laser(71, Line(P(0, 1, 0), P(10, 1, 0)), ", \"DamagePlayers\": true, \"DamagePerSecond\": 6"),
            Laser(72, Line(P(0, 1, 5), P(10, 1, 5)), ", \"DamagePlayers\": true, \"DamagePerSecond\": 600"));
        Game.BuildLevel(701);
        var player = Game.SetPlayer(0, new Vector3(5, 1, 0));

        // Full health is 25 (see the next test). Sixty frames inside the 6-per-second laser leave
        // 19, so 60 frames count as one second here.
        Game.RunFrames(60);
        Assert.Equal(19f, player.Damage.Health, 2);

        Game.SetPlayer(0, new Vector3(5, 1, 5));
        // At 600 per second, 5 frames deal about 50, far more than the 19 left. The game must
        // report the death once, though the player stays inside.
        Game.RunFrames(5);
        Assert.False(player.Alive);
        Assert.Equal(1, Occurrences(Log, "[Game] player 0 is dead"));
    }

    [Fact]
    public void DisabledOrHarmlessLasersAndRemotePlayersTakeNoDamage()
    {
        // Count 73 does no damage, Count 74 starts disabled, and Count 75 damages but only a
        // remote player stands in it.
        WriteDefinitions("harmless.json", "702",
            Laser(73, Line(P(0, 1, 0), P(10, 1, 0)), ", \"DamagePlayers\": false, \"DamagePerSecond\": 600"),
            Laser(74, Line(P(0, 1, 5), P(10, 1, 5)), ", \"DamagePlayers\": true, \"DamagePerSecond\": 600", startEnabled: false),
            Laser(75, Line(P(0, 1, 9), P(10, 1, 9)), ", \"DamagePlayers\": true, \"DamagePerSecond\": 600"));
        Game.BuildLevel(702);
        var local = Game.SetPlayer(0, new Vector3(5, 1, 0));
        var remote = Game.SetPlayer(1, new Vector3(5, 1, 9));

        Game.RunFrames(10);
        Game.SetPlayer(0, new Vector3(5, 1, 5));
        Game.RunFrames(10);

        // Both players keep 25: the local one never stood in an active damaging laser, and the
        // remote one is never hurt.
        Assert.Equal((25f, 25f), (local.Damage.Health, remote.Damage.Health));
    }

    [Fact]
    public void ChangedDefinitionFileReplacesThatLayoutsDefinitions()
    {
        var file = WriteDefinitions("live.json", "801", Laser(81, Line(P(0, 1, 0), P(2, 1, 0))));
        Game.BuildLevel(801);
        // Reads the manager's private _definitions by reflection to see exactly what a reload
        // stored.
        var definitions = (Dictionary<uint, GenericExpeditionDefinition<LaserRoomDefinition>>)typeof(LaserRoomManager)
            .GetField("_definitions", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(LaserRoomManager.Current)!;

        // The checks below look only at log text written after this mark, since the first build
        // already logged this file.
        var mark = Mark();
        WriteDefinitions("live.json", "801", Laser(82, Line(P(0, 1, 0), P(2, 1, 0))), Laser(83, Line(P(0, 2, 0), P(2, 2, 0))));
        // The rewrite is noticed outside the frame count, so frames run until the reload line
        // appears. Counts 82 and 83 then replace 81.
        RunFramesUntil(() => Since(mark).Contains($"LaserRoom config reload replaced MainLevelLayout 801 from file '{file}'."));
        Assert.Equal(new[] { 82, 83 }, definitions[801].Definitions.Select(d => d.Count));

        mark = Mark();
        // Truncated JSON: the failure is logged and the 82 and 83 definitions stay in place.
        File.WriteAllText(file, "{ \"MainLevelLayout\": 801, \"Definitions\": [ {");
        RunFramesUntil(() => Since(mark).Contains("live.json' parse failed"));
        Assert.Equal(new[] { 82, 83 }, definitions[801].Definitions.Select(d => d.Count));
        File.Delete(file);
    }

    /// <summary>
    /// Polls against wall-clock time rather than a frame count. Each round sleeps 20 ms and then
    /// runs one frame, and the assert fails the test if 10 seconds pass first.
    /// </summary>
    private static void RunFramesUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for LiveEdit");
            Thread.Sleep(20);
            Game.RunFrames(1);
        }
    }

    [Fact]
    public void BuildStartAndCleanupDestroyTheLasers()
    {
        WriteDefinitions("cleanup.json", "901", Laser(91, Line(P(0, 1, 0), P(2, 1, 0))));
        Game.BuildLevel(901);

        // Building another layout (902) must destroy layout 901's laser. Building 901 again
        // recreates it, and Cleanup destroys it.
        Game.BuildLevel(902);
        Assert.Null(Find("LaserRoom_91_0"));
        Assert.Contains("LaserRoom level object cleanup: Destroyed=1", Log);

        Game.BuildLevel(901);
        Assert.NotNull(Find("LaserRoom_91_0"));
        Game.Cleanup();
        Assert.Null(Find("LaserRoom_91_0"));
    }
}
