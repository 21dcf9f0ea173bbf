/*
 * Keeps host-side groups of player slots and, when a member of an enabled group dies, runs that
 * group's stored warden events. The manager builds the groups on manager setup or on first use,
 * and clears them locally at level build start and cleanup. The two ReceiveSetDead postfixes
 * resolve the dying agent and pass it to OnPlayerDied. Each group mirrors its enabled flag and
 * four slot flags into a state replicator. Only the master sends that state, and incoming state is
 * applied back only on recall.
 */
namespace AddEvents
{
    using System;
    using System.Collections.Generic;
    using ExtraObjectiveSetup;
    using FloLib.Networks.Replications;
    using GameData;
    using GTFO.API;
    using HarmonyLib;
    using Player;
    using SNetwork;
    using UnityEngine;

    /// <summary>
    /// One group holds a membership flag per player slot, the events to run, and Enabled. Enabled
    /// switches on with the first member and off with the last, and Toggle can also force it on.
    /// </summary>
    internal sealed class AddEventsDeathEventGroup
    {
        internal const int MaxPlayers = 4;

        private readonly bool[] _slots = new bool[MaxPlayers];
        /// <summary>
        /// Maps a slot to the frame in which that slot's death last ran the events; it is only
        /// consulted on the host path in OnPlayerDied.
        /// </summary>
        private readonly Dictionary<int, int> _lastDeathFrameBySlot = new Dictionary<int, int>();
        private StateReplicator<AddEventsDeathEventGroupReplicationState> _stateReplicator;

        /// <summary>
        /// This list is not part of GetSyncState, so this class never replicates it; it is replaced
        /// rather than cleared, so a list handed in by a caller is never emptied.
        /// </summary>
        internal List<WardenObjectiveEventData> Events { get; set; } = new();
        internal bool Enabled { get; private set; }

        private AddEventsDeathEventGroup()
        {
        }

        /// <summary>
        /// Returns true only when the slot's flag actually changed, which is what AddPlayersToGroup
        /// counts. Example: with no members, adding slot 2 moves Count from 0 to 1 and sets
        /// Enabled, and removing it moves 1 to 0 and clears Enabled.
        /// </summary>
        internal bool SetPlayerInGroup(int slot, bool inGroup)
        {
            if (!IsValidPlayerSlot(slot))
            {
                AddEventsRuntime.Log?.LogError(
                    $"AddEvents Type 2004 invalid player slot index {slot}; expected [0, {MaxPlayers}).");
                return false;
            }

            if (_slots[slot] == inGroup)
                return false;

            int countBefore = this.Count;
            _slots[slot] = inGroup;
            // A re-added slot starts with no death frame, so an earlier mark cannot block its next
            // death.
            if (inGroup)
                _lastDeathFrameBySlot.Remove(slot);

            int countAfter = this.Count;
            if (countBefore == 0 && countAfter > 0)
                this.Enabled = true;
            else if (countBefore > 0 && countAfter == 0)
                this.Enabled = false;

            // On a client the local flags have already changed at this point; Sync only declines
            // to replicate them.
            this.Sync();
            return true;
        }

        /// <summary>
        /// Turning off wipes members, death frames and events. Turning on keeps members, but an
        /// enabled group with no members still runs nothing, because OnPlayerDied also needs
        /// ContainsSlot.
        /// </summary>
        internal void Toggle(bool enabled)
        {
            if (!enabled)
            {
                ClearAndDisable();
                return;
            }

            if (this.Enabled)
                return;

            this.Enabled = true;
            this.Sync();
        }

        internal void ClearAndDisable()
        {
            // This is captured before clearing, so a group that was already empty sends nothing.
            bool hadState = this.Enabled || this.Count > 0 || this.Events.Count > 0 || _lastDeathFrameBySlot.Count > 0;
            this.Enabled = false;
            for (int i = 0; i < _slots.Length; i++)
                _slots[i] = false;

            _lastDeathFrameBySlot.Clear();
            this.Events = new List<WardenObjectiveEventData>();
            if (hadState)
                this.Sync();
        }

        internal bool ContainsSlot(int slot) =>
            IsValidPlayerSlot(slot) && _slots[slot];

        /// <summary>
        /// Returns false when this slot already fired in the same frame; otherwise it stores the
        /// frame. Example: frame 500 gives true, a second call at 500 gives false, and frame 501
        /// gives true.
        /// </summary>
        internal bool TryMarkDeathFrame(int slot, int frame)
        {
            if (_lastDeathFrameBySlot.TryGetValue(slot, out int previousFrame) && previousFrame == frame)
                return false;

            _lastDeathFrameBySlot[slot] = frame;
            return true;
        }

        internal int Count
        {
            get
            {
                int result = 0;
                for (int i = 0; i < _slots.Length; i++)
                {
                    if (_slots[i])
                        result++;
                }

                return result;
            }
        }

        /// <summary>
        /// Clears locally and then sends the empty state, which needs the master, as Sync shows.
        /// </summary>
        internal void ResetSynced()
        {
            this.Reset();
            this.Sync();
        }

        /// <summary>
        /// Clears locally and stores the empty state through SetStateUnsynced instead of SetState,
        /// skipping the master check.
        /// </summary>
        internal void ResetUnsynced()
        {
            this.Reset();
            _stateReplicator?.SetStateUnsynced(GetSyncState());
        }

        private void Reset()
        {
            this.Enabled = false;
            for (int i = 0; i < _slots.Length; i++)
                _slots[i] = false;

            _lastDeathFrameBySlot.Clear();
            this.Events = new List<WardenObjectiveEventData>();
        }

        private void Sync()
        {
            if (!SNet.IsMaster)
            {
                AddEventsRuntime.Log?.LogWarning(
                    "AddEvents Type 2004 death event group sync blocked on client; state changes must be executed by host.");
                return;
            }

            _stateReplicator?.SetState(GetSyncState());
        }

        /// <summary>
        /// Applies incoming state only when isRecall is true; other changes leave the group alone.
        /// Events and death frames are not in the state and stay untouched.
        /// </summary>
        private void OnStateChanged(
            AddEventsDeathEventGroupReplicationState oldState,
            AddEventsDeathEventGroupReplicationState newState,
            bool isRecall)
        {
            if (!isRecall)
                return;

            this.Enabled = newState.enabled;
            _slots[0] = newState.checkP1;
            _slots[1] = newState.checkP2;
            _slots[2] = newState.checkP3;
            _slots[3] = newState.checkP4;
        }

        private AddEventsDeathEventGroupReplicationState GetSyncState()
        {
            return new AddEventsDeathEventGroupReplicationState
            {
                enabled = this.Enabled,
                checkP1 = _slots[0],
                checkP2 = _slots[1],
                checkP3 = _slots[2],
                checkP4 = _slots[3]
            };
        }

        /// <summary>
        /// Returns null if no replicator id can be allotted (id 0) or the replicator cannot be
        /// created. The handler is attached before ResetUnsynced, so the group and the replicator
        /// start from the same cleared state.
        /// </summary>
        internal static AddEventsDeathEventGroup Instantiate()
        {
            uint replicatorId = EOSNetworking.AllotForeverReplicatorID();
            if (replicatorId == 0)
            {
                AddEventsRuntime.Log?.LogError("AddEvents Type 2004 could not allocate a network replicator id.");
                return null;
            }

            var result = new AddEventsDeathEventGroup();
            result._stateReplicator = AddEventsStateReplicatorCompat.Create(
                replicatorId,
                new AddEventsDeathEventGroupReplicationState(),
                LifeTimeType.Forever,
                "AddEvents Type 2004");
            if (result._stateReplicator == null)
                return null;

            result._stateReplicator.OnStateChanged += result.OnStateChanged;
            result.ResetUnsynced();
            return result;
        }

        private static bool IsValidPlayerSlot(int slot) =>
            slot >= 0 && slot < MaxPlayers;
    }

    /// <summary>
    /// A process-wide singleton that owns the groups, addressed by index from 0 to MaxGroups - 1;
    /// MaxGroups reuses the player count of four.
    /// </summary>
    internal sealed class AddEventsDeathEventGroupManager
    {
        internal const int MaxGroups = AddEventsDeathEventGroup.MaxPlayers;

        internal static AddEventsDeathEventGroupManager Current { get; } = new();

        private readonly List<AddEventsDeathEventGroup> _groups = new();
        private bool _initialized;

        private AddEventsDeathEventGroupManager()
        {
        }

        /// <summary>
        /// Groups are built on manager setup. Build start and cleanup clear them with
        /// ResetUnsynced, so a level change resets state without sending it.
        /// </summary>
        internal void Init()
        {
            if (_initialized)
                return;

            _initialized = true;
            EventAPI.OnManagersSetup += SetupGroups;
            LevelAPI.OnBuildStart += this.ResetUnsynced;
            LevelAPI.OnLevelCleanup += this.ResetUnsynced;
        }

        /// <summary>
        /// Returns how many players were newly added; for example, slots 0 and 2 with slot 0
        /// already a member returns 1. An empty events list keeps the group's current events.
        /// </summary>
        internal int AddPlayersToGroup(
            int groupIndex,
            IEnumerable<PlayerAgent> players,
            List<WardenObjectiveEventData> events)
        {
            EnsureGroupsReady();
            if (!TryGetGroup(groupIndex, out AddEventsDeathEventGroup group))
            {
                AddEventsRuntime.Log?.LogError(
                    $"AddEvents Type 2004 group index must be between 0 and {_groups.Count - 1}; got {groupIndex}.");
                return 0;
            }

            if (events.Count > 0)
                group.Events = events;

            var affected = 0;
            foreach (PlayerAgent player in players)
            {
                try
                {
                    if (group.SetPlayerInGroup(player.PlayerSlotIndex, true))
                        affected++;
                }
                catch
                {
                    // Player may be null or disconnected; skip silently.
                }
            }

            return affected;
        }

        internal void SetGroupEnabled(int groupIndex, bool enabled)
        {
            EnsureGroupsReady();
            if (!TryGetGroup(groupIndex, out AddEventsDeathEventGroup group))
            {
                AddEventsRuntime.Log?.LogError(
                    $"AddEvents Type 2004 group index must be between 0 and {_groups.Count - 1}; got {groupIndex}.");
                return;
            }

            group.Toggle(enabled);
        }

        internal void ResetSynced()
        {
            foreach (AddEventsDeathEventGroup group in _groups)
                group.ResetSynced();
        }

        internal void ResetUnsynced()
        {
            foreach (AddEventsDeathEventGroup group in _groups)
                group.ResetUnsynced();
        }

        /// <summary>
        /// Runs on the master only. Every enabled group holding the dead slot runs its events in
        /// list order, and a failing event is logged while the rest still run.
        /// </summary>
        internal void OnPlayerDied(PlayerAgent player)
        {
            if (player == null || !SNet.IsMaster)
                return;

            int died;
            try { died = player.PlayerSlotIndex; }
            catch { return; }

            int frame = Time.frameCount;
            for (int i = 0; i < _groups.Count; i++)
            {
                AddEventsDeathEventGroup group = _groups[i];
                if (!group.Enabled || !group.ContainsSlot(died))
                    continue;

                if (!group.TryMarkDeathFrame(died, frame))
                    continue;

                AddEventsRuntime.Log?.LogDebug(
                    $"AddEvents Type 2004 death event group {i}: player slot {died} died; executing {group.Events.Count} event(s).");
                foreach (WardenObjectiveEventData e in group.Events)
                {
                    try
                    {
                        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(
                            e,
                            eWardenObjectiveEventTrigger.None,
                            true,
                            0f);
                    }
                    catch (Exception ex)
                    {
                        AddEventsRuntime.Log?.LogWarning(
                            $"AddEvents Type 2004 nested event failed: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing once groups exist. It stops at the first Instantiate failure and keeps the
        /// groups already made, so TryGetGroup rejects any missing higher indices.
        /// </summary>
        private void SetupGroups()
        {
            if (_groups.Count > 0)
                return;

            for (int i = 0; i < MaxGroups; i++)
            {
                AddEventsDeathEventGroup group = AddEventsDeathEventGroup.Instantiate();
                if (group == null)
                {
                    AddEventsRuntime.Log?.LogError(
                        $"AddEvents Type 2004 instantiated death event group count: {_groups.Count}");
                    break;
                }

                _groups.Add(group);
            }
        }

        /// <summary>
        /// Lets AddPlayersToGroup and SetGroupEnabled work even if they run before the
        /// manager-setup callback.
        /// </summary>
        private void EnsureGroupsReady()
        {
            if (_groups.Count == 0)
                SetupGroups();
        }

        private bool TryGetGroup(int groupIndex, out AddEventsDeathEventGroup group)
        {
            if (groupIndex < 0 || groupIndex >= _groups.Count)
            {
                group = null;
                return false;
            }

            group = _groups[groupIndex];
            return true;
        }
    }

    // Both Dam_PlayerDamageBase.ReceiveSetDead and Dam_PlayerDamageLocal.ReceiveSetDead
    // are patched so that either path reports the death.

    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveSetDead))]
    internal static class AddEventsDeathEvent_DamPlayerDamageBaseReceiveSetDeadPatch
    {
        /// <summary>
        /// Runs after ReceiveSetDead. A null or failing owner lookup yields null, which
        /// OnPlayerDied ignores.
        /// </summary>
        private static void Postfix(Dam_PlayerDamageBase __instance)
        {
            AddEventsDeathEventGroupManager.Current.OnPlayerDied(TryGetOwner(__instance));
        }

        internal static PlayerAgent TryGetOwner(Dam_PlayerDamageBase damageBase)
        {
            if (damageBase == null)
                return null;

            try { return damageBase.Owner; }
            catch { return null; }
        }
    }

    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveSetDead))]
    internal static class AddEventsDeathEvent_DamPlayerDamageLocalReceiveSetDeadPatch
    {
        /// <summary>
        /// Dam_PlayerDamageLocal is passed to the shared owner lookup as a Dam_PlayerDamageBase.
        /// </summary>
        private static void Postfix(Dam_PlayerDamageLocal __instance)
        {
            AddEventsDeathEventGroupManager.Current.OnPlayerDied(
                AddEventsDeathEvent_DamPlayerDamageBaseReceiveSetDeadPatch.TryGetOwner(__instance));
        }
    }
}
