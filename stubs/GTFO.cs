// Stand-in for the game GTFO (a Unity IL2CPP build): its game data, expedition, warden events,
// players, player damage and networking session, as AddEvents calls them.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Agents;
using ExtraObjectiveSetup.ExtendedWardenEvents;
using GameData;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;
using UnityEngine;

namespace GameData
{
    public enum eWardenObjectiveEventType
    {
        None = 0
    }

    public enum eWardenObjectiveEventTrigger
    {
        None = 0
    }

    public class WardenObjectiveEventData : Il2CppObjectBase
    {
        private static readonly JsonSerializerOptions GameJson = new() { PropertyNameCaseInsensitive = true, IncludeFields = true };

        public eWardenObjectiveEventType Type { get; set; }
        public bool Enabled { get; set; }
        public int Count { get; set; }
        public Vector3 Position { get; set; }
        public float FogTransitionDuration { get; set; }
        public int LocalIndex { get; set; }
        public int Layer { get; set; }
        public int DimensionIndex { get; set; }

        /// <summary>Reads an event from the game's data JSON.</summary>
        internal static WardenObjectiveEventData FromJson(string json) => JsonSerializer.Deserialize<WardenObjectiveEventData>(json, GameJson);
    }

    public class GameDataBlockBase<T>
    {
        private static readonly Dictionary<string, uint> BlockIds = new();

        public static bool HasBlock(string name) => BlockIds.ContainsKey(name);

        public static uint GetBlockID(string name) => BlockIds.TryGetValue(name, out var id) ? id : 0;

        internal static void AddBlock(string name, uint persistentId) => BlockIds[name] = persistentId;
    }

    public sealed class LevelLayoutDataBlock : GameDataBlockBase<LevelLayoutDataBlock>
    {
    }
}

namespace SNetwork
{
    public enum SNet_ChannelType
    {
        GameOrderCritical
    }

    public sealed class SNet_Player
    {
        internal SNet_Player(ulong id, bool isLocal)
        {
            Id = id;
            IsLocal = isLocal;
        }

        public ulong Id { get; }
        public bool IsLocal { get; }
    }

    public static class SNet
    {
        internal static readonly SNet_Player LocalPlayer = new(1, true);
        internal static readonly SNet_Player RemoteMaster = new(2, false);

        public static bool IsMaster { get; internal set; } = true;
        public static bool HasMaster { get; internal set; } = true;
        public static SNet_Player Master { get; internal set; } = LocalPlayer;
        public static bool IsInLobby { get; internal set; } = true;
    }
}

namespace Agents
{
    public class Agent : MonoBehaviour
    {
        public Vector3 Position => transform.position;
    }
}

namespace Player
{
    public sealed class PlayerAgent : Agent
    {
        public SNet_Player Owner { get; internal set; }
        public Dam_PlayerDamageBase Damage { get; internal set; }
        public int PlayerSlotIndex { get; internal set; }
        public bool Alive { get; internal set; } = true;
    }

    public static class PlayerManager
    {
        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel { get; } = new();
    }
}

public sealed class ExpeditionData
{
    public uint LevelLayoutData { get; internal set; }
}

public static class RundownManager
{
    public static ExpeditionData ActiveExpedition { get; internal set; }
}

public static class WardenObjectiveManager
{
    /// <summary>Runs the event now: a type registered through EOS runs its handler, any other is reported.</summary>
    public static void CheckAndExecuteEventsOnTrigger(WardenObjectiveEventData eventToTrigger, eWardenObjectiveEventTrigger trigger, bool ignoreTrigger = false, float currentDuration = 0f)
    {
        // The trigger, ignoreTrigger and currentDuration are ignored and the event runs at once;
        // the game's method runs only events matching the trigger unless ignoreTrigger is set, and
        // waits out each event's delay.
        if (EOSWardenEventManager.Current.TryExecute(eventToTrigger))
        {
            return;
        }

        Console.WriteLine($"[Game] warden event Type={(int)eventToTrigger.Type} Count={eventToTrigger.Count} Enabled={eventToTrigger.Enabled}");
    }
}

public class Dam_PlayerDamageBase
{
    internal const float MaxHealth = 25f;

    internal Dam_PlayerDamageBase(PlayerAgent owner)
    {
        Owner = owner;
    }

    public PlayerAgent Owner { get; }
    public float Health { get; internal set; } = MaxHealth;

    /// <summary>Damage that cannot kill: it lowers health to 1 at the least.</summary>
    public void NoAirDamage(float dam) => Health = MathF.Max(Health - dam, MathF.Min(Health, 1f));

    public void OnIncomingDamage(float damage, float originalDamage, Agent source)
    {
        if (!Owner.Alive)
        {
            return;
        }

        Health = MathF.Max(0f, Health - damage);
        if (Health <= 0f)
        {
            ReceiveSetDead();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ReceiveSetDead()
    {
        Health = 0f;
        Owner.Alive = false;
        Console.WriteLine($"[Game] player {Owner.PlayerSlotIndex} is dead");
    }
}

public sealed class Dam_PlayerDamageLocal : Dam_PlayerDamageBase
{
    internal Dam_PlayerDamageLocal(PlayerAgent owner)
        : base(owner)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ReceiveSetDead() => base.ReceiveSetDead();
}
