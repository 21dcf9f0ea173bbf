/*
 * Sets up one shared game for all tests. The static constructor writes a temporary game folder
 * holding an ID mapping and a rundown level whose entry events mix numeric, named and string
 * types. It then routes console output into one writer, starts the game with the plugin assembly
 * and keeps the load output. Each GameTest records the writer's length so its Log holds only its
 * own output, while the helpers compose LaserRoom JSON and look up scene objects.
 */
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AddEvents.Tests;

/// <summary>One game folder and one plugin load for the whole run, as the game loads a plugin once.</summary>
internal static class TestGame
{
    private static readonly StringWriter Output = new();

    /// <summary>
    /// A fresh GUID-based name keeps each run apart from files left by earlier runs.
    /// </summary>
    internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "addevents-tests-" + Guid.NewGuid().ToString("N"));
    internal static readonly string LaserRoomPath = Path.Combine(Folder, "BepInEx", "GameData", "Custom", "AddEvents", "LaserRoom");
    internal static readonly string LoadLog;

    static TestGame()
    {
        Write(Path.Combine(Folder, "BepInEx", "plugins", "Rundown", "_persistentID.json"), """[ { "GUID": "guid-layout-300", "ID": 300 } ]""");
        Write(Path.Combine(Folder, "BepInEx", "GameData", "Rundown.json"), """
            { "Levels": [ { "EventsOnEnter": [
              { "Type": 2004, "Count": 1, "Enabled": true, "FogTransitionDuration": 3, "Position": { "x": 0, "y": 0, "z": 0 },
                "Events": [ { "Type": 901, "Count": 41, "Enabled": true } ] },
              { "Type": "AddPlayersToDeathEventGroup", "Count": 2, "Enabled": true, "Position": { "x": 50, "y": 0, "z": 0 },
                "Events": [ { "Type": 902, "Count": 42, "Enabled": true } ] },
              { "Type": "2005", "Count": 1, "Enabled": true, "Position": { "x": 60, "y": 0, "z": 0 },
                "Events": [ { "Type": 903, "Count": 43, "Enabled": true } ] },
              { "Type": 2004, "Count": 2, "Enabled": false, "Position": { "x": 50, "y": 0, "z": 0 } },
              { "Type": 2005, "Count": 1, "Enabled": false, "Position": { "x": 60, "y": 0, "z": 0 } } ] } ] }
            """);
        // Output is redirected before Game.Start so the load messages land in LoadLog.
        Console.SetOut(Output);
        Game.Start(Folder, typeof(Plugin).Assembly);
        LoadLog = Output.ToString();
    }

    /// <summary>
    /// The mark is a character offset into the writer; Since slices from it, so mark 120 yields
    /// everything written after the first 120 characters.
    /// </summary>
    internal static int Mark() => Output.GetStringBuilder().Length;

    internal static string Since(int mark) => Output.ToString()[mark..];

    internal static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// mainLevelLayout is inserted raw, so a number becomes a JSON number and a quoted string a
    /// JSON string.
    /// </summary>
    internal static string WriteDefinitions(string fileName, string mainLevelLayout, params string[] definitions) =>
        Write(Path.Combine(LaserRoomPath, fileName), $$"""{ "MainLevelLayout": {{mainLevelLayout}}, "Definitions": [ {{string.Join(", ", definitions)}} ] }""");

    internal static string P(float x, float y, float z) => $$"""{ "x": {{x}}, "y": {{y}}, "z": {{z}} }""";

    internal static string Line(string start, string end) => $"\"StartPosition\": {start}, \"EndPosition\": {end}";

    /// <summary>A LaserRoom definition of a Count with its positions; extra properties follow them.</summary>
    internal static string Laser(int count, string positions, string extra = "", bool startEnabled = true) =>
        $$"""{ "Count": {{count}}, "Enabled": true, "StartEnabled": {{(startEnabled ? "true" : "false")}}, "Radius": 0.5, "VisualLayers": 1, "CoreWidthScale": 1, "Color": { "r": 1, "g": 0, "b": 0 }, {{positions}}{{extra}} }""";

    internal static GameObject Find(string name) => GameObject.Scene.FirstOrDefault(go => go.name == name);

    internal static GameObject Child(GameObject parent, string name) => parent.transform.Children.Select(t => t.gameObject).First(go => go.name == name);

    /// <summary>
    /// A laser counts as on only when both its collider and its Visual child are active.
    /// </summary>
    internal static bool IsOn(GameObject laser) => laser.GetComponent<CapsuleCollider>().enabled && Child(laser, "Visual").activeSelf;
}

/// <summary>Each test starts from a cleaned-up level on the master, with its own log.</summary>
public abstract class GameTest
{
    private readonly int _mark;

    protected GameTest()
    {
        // Resetting master and cleaning up before taking the mark keeps cleanup output out of this
        // test's Log.
        Game.SetMaster(true);
        Game.Cleanup();
        _mark = TestGame.Mark();
    }

    protected string Log => TestGame.Since(_mark);

    /// <summary>
    /// Counts non-overlapping matches: splitting "a-b-a" on "a" gives three pieces, so two
    /// occurrences.
    /// </summary>
    protected static int Occurrences(string text, string part) => text.Split(part).Length - 1;
}
