/*
 * Checks what plugin loading left behind before any test action: Template.json, the network event,
 * two postfixes on local death and one on EOSJson.Deserialize(Type, string), the three custom
 * event types, and the load log's counts.
 */
using ExtraObjectiveSetup.ExtendedWardenEvents;
using ExtraObjectiveSetup.JSON;
using GTFO.API;
using HarmonyLib;

namespace AddEvents.Tests;

public sealed class LoadTests : GameTest
{
    [Fact]
    public void LoadPatchesRegistersEventsScansDiskAndWritesTemplate()
    {
        Assert.True(File.Exists(Path.Combine(TestGame.LaserRoomPath, "Template.json")));
        Assert.True(NetworkAPI.IsEventRegistered("AddEvents.EventRequest.v1"));
        Assert.Equal(2, Harmony.GetPatchInfo(typeof(Dam_PlayerDamageLocal).GetMethod(nameof(Dam_PlayerDamageLocal.ReceiveSetDead))).Postfixes.Count);
        Assert.Single(Harmony.GetPatchInfo(typeof(EOSJson).GetMethod(nameof(EOSJson.Deserialize), new[] { typeof(Type), typeof(string) })).Postfixes);
        foreach (var (name, type) in new[] { ("AddPlayersToDeathEventGroup", 2004u), ("AddPlayersToAllDownEventGroup", 2005u), ("ToggleLaserRoom", 2006u) })
        {
            // Each call clashes on one side only, a known name with id 9000 or the name 'Unused'
            // with a known id, and both must be refused.
            Assert.False(EOSWardenEventManager.Current.AddEventDefinition(name, 9000, _ => { }));
            Assert.False(EOSWardenEventManager.Current.AddEventDefinition("Unused", type, _ => { }));
        }

        Assert.Contains("FilesWithType2004=1, Definitions=3.", TestGame.LoadLog);
        Assert.Contains("FilesWithType2005=1, Definitions=2.", TestGame.LoadLog);
        Assert.Contains("LaserRoom config reload complete.", TestGame.LoadLog);
        Assert.Contains("AddEvents plugin loaded.", TestGame.LoadLog);
    }
}
