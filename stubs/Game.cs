// Stand-in for the game's own side of a session (GTFO): the actions the game takes that
// AddEvents reacts to. The example host and the tests drive the game through these calls.
using System.Globalization;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using FloLib.Networks.Replications;
using GameData;
using GTFO.API;
using Player;
using SNetwork;
using UnityEngine;

public static class Game
{
    private static readonly SortedDictionary<int, PlayerAgent> Players = new();

    /// <summary>Loads the plugins of the assembly from the game folder, then sets up the game's managers.</summary>
    public static void Start(string gameFolder, Assembly pluginAssembly)
    {
        IL2CPPChainloader.Instance.LoadPlugins(gameFolder, pluginAssembly);
        EventAPI.ManagersSetup();
    }

    public static void SetMaster(bool isMaster, bool hasMaster = true)
    {
        SNet.IsMaster = isMaster;
        SNet.HasMaster = hasMaster;
        SNet.Master = !hasMaster ? null : isMaster ? SNet.LocalPlayer : SNet.RemoteMaster;
    }

    public static void AddLevelLayoutBlock(string name, uint persistentId) => GameDataBlockBase<LevelLayoutDataBlock>.AddBlock(name, persistentId);

    /// <summary>Places the player of a slot in the level, creating it first if needed; slot 0 is the local player.</summary>
    public static PlayerAgent SetPlayer(int slot, Vector3 position)
    {
        if (!Players.TryGetValue(slot, out var agent))
        {
            var go = new GameObject($"Player_{slot}");
            agent = go.AddComponent<PlayerAgent>();
            go.AddComponent<CapsuleCollider>();
            agent.PlayerSlotIndex = slot;
            agent.Owner = slot == 0 ? SNet.LocalPlayer : new SNet_Player(10 + (ulong)slot, false);
            agent.Damage = slot == 0 ? new Dam_PlayerDamageLocal(agent) : new Dam_PlayerDamageBase(agent);
            Players[slot] = agent;
            PlayerManager.PlayerAgentsInLevel.Add(agent);
        }

        agent.transform.position = position;
        return agent;
    }

    public static void BuildLevel(uint levelLayoutData)
    {
        RundownManager.ActiveExpedition = new ExpeditionData { LevelLayoutData = levelLayoutData };
        LevelAPI.BuildStart();
        LevelAPI.BuildDone();
    }

    public static void RunEvent(string eventJson) =>
        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(WardenObjectiveEventData.FromJson(eventJson), eWardenObjectiveEventTrigger.None, true, 0f);

    public static void KillPlayer(int slot)
    {
        if (!Players.TryGetValue(slot, out var agent))
        {
            throw new ArgumentException($"no player in slot {slot}");
        }

        agent.Damage.ReceiveSetDead();
    }

    /// <summary>A teammate revives the player of a slot.</summary>
    public static void RevivePlayer(int slot)
    {
        if (!Players.TryGetValue(slot, out var agent))
        {
            throw new ArgumentException($"no player in slot {slot}");
        }

        agent.Damage.Health = Dam_PlayerDamageBase.MaxHealth;
        agent.Alive = true;
    }

    public static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            EngineLoop.RunFrame();
        }
    }

    /// <summary>The other peer receives what was sent to it; returns how many packets arrived.</summary>
    public static int Receive() => NetworkAPI.ReceivePending();

    public static void Checkpoint() => Replicators.SaveCheckpoint();

    public static void Restart() => Replicators.RecallCheckpoint();

    /// <summary>The level is cleaned up and its players leave it.</summary>
    public static void Cleanup()
    {
        LevelAPI.LevelCleanup();
        foreach (var agent in Players.Values)
        {
            PlayerManager.PlayerAgentsInLevel.Remove(agent);
            UnityEngine.Object.Destroy(agent.gameObject);
        }

        Players.Clear();
    }

    public static IEnumerable<string> DescribeScene()
    {
        foreach (var go in GameObject.Scene)
        {
            var p = go.transform.position;
            yield return string.Format(CultureInfo.InvariantCulture, "object {0} active={1} position=({2:0.###}, {3:0.###}, {4:0.###})", go.name, go.activeInHierarchy, p.x, p.y, p.z);
        }

        foreach (var (slot, agent) in Players)
        {
            yield return string.Format(CultureInfo.InvariantCulture, "player {0} health={1:0.###} alive={2}", slot, agent.Damage.Health, agent.Alive);
        }
    }
}
