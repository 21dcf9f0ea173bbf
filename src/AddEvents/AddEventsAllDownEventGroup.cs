/*
 * Tracks up to four groups of player slots and runs each group's stored warden events once every
 * marked player in it has died. Harmony postfixes on ReceiveSetDead pass the dead player to the
 * manager singleton. On the host only, the manager checks each enabled group that holds that slot
 * and executes its events when the down count reaches the marked count. Each group replicates its
 * enabled flag and four slot flags through a permanent state replicator, and clients apply only
 * recalled state. Groups are created on managers setup or first use, and are reset without syncing
 * at level build start and cleanup.
 */
using System;
using System.Collections.Generic;
using FloLib.Networks.Replications;
using SNetwork;
using ExtraObjectiveSetup;
using GameData;
using GTFO.API;
using HarmonyLib;
using Player;
using UnityEngine;

namespace AddEvents;
    /// <summary>
    /// One all-down group: which of the four player slots are marked, which of those are down, and
    /// whether its events have already fired since the last rearm.
    /// </summary>
    internal sealed class AddEventsAllDownEventGroup
    {
        /// <summary>
        /// Slot indices 0 to 3 map to the four replicated checkP fields, and the manager reuses
        /// this value as its group count.
        /// </summary>
        internal const int MaxPlayers = 4;

        /// <summary>
        /// _slots[i] true means slot i is marked; Count and the replicated state both read this
        /// array.
        /// </summary>
        private readonly bool[] _slots = new bool[MaxPlayers];

        /// <summary>
        /// Down flags count only for marked slots, because GetDownCount skips any slot that is not
        /// marked.
        /// </summary>
        private readonly bool[] _downSlots = new bool[MaxPlayers];

        /// <summary>
        /// Frame of the last recorded death per slot, so one death reported twice in the same frame
        /// is counted once.
        /// </summary>
        private readonly Dictionary<int, int> _lastDeathFrameBySlot = new();

        /// <summary>
        /// Set when the group fires; it blocks further triggers until Rearm, a reset, or a newly
        /// added slot clears it.
        /// </summary>
        private bool _hasTriggered;

        /// <summary>
        /// Carries only the enabled flag and slot flags; down flags, death frames and events stay
        /// local to each peer.
        /// </summary>
        private StateReplicator<AddEventsAllDownEventGroupReplicationState>? _stateReplicator;

        private AddEventsAllDownEventGroup()
        {
        }

        internal bool Enabled { get; private set; }

        internal List<WardenObjectiveEventData> Events { get; set; } = new();

        /// <summary>
        /// Returns true only when the slot's membership actually changes. A change clears that
        /// slot's down flag and death frame, and adding a slot also clears the fired flag. Enabled
        /// follows count edges only: zero to some enables, some to zero disables. A group disabled
        /// through Toggle therefore stays disabled when another player joins a non-empty group.
        /// </summary>
        internal bool SetPlayerInGroup(int slot, bool inGroup)
        {
            if (!IsValidPlayerSlot(slot))
            {
                AddEventsRuntime.Log?.LogError($"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} invalid player slot index {slot}; expected [0, {MaxPlayers}).");
                return false;
            }

            if (_slots[slot] == inGroup)
            {
                return false;
            }

            int oldCount = Count;
            _slots[slot] = inGroup;
            _downSlots[slot] = false;
            _lastDeathFrameBySlot.Remove(slot);

            if (inGroup)
            {
                _hasTriggered = false;
            }

            int newCount = Count;

            if (oldCount == 0 && newCount > 0)
            {
                Enabled = true;
            }
            else if (oldCount > 0 && newCount == 0)
            {
                Enabled = false;
            }

            // Called on every real change; on a client Sync only logs, so the change stays local.
            Sync();
            return true;
        }

        /// <summary>
        /// Disabling also drops all slots and events, while enabling keeps them and syncs only if
        /// the flag actually flips.
        /// </summary>
        internal void Toggle(bool enabled)
        {
            if (!enabled)
            {
                ClearAndDisable();
                return;
            }

            if (Enabled)
            {
                return;
            }

            Enabled = true;
            Sync();
        }

        internal void ClearAndDisable()
        {
            // Computed before clearing so an already empty, disabled group sends no state.
            bool changed = Enabled || Count > 0 || Events.Count > 0 || _lastDeathFrameBySlot.Count > 0 || _hasTriggered;
            Enabled = false;

            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i] = false;
                _downSlots[i] = false;
            }

            _lastDeathFrameBySlot.Clear();
            _hasTriggered = false;
            Events = new List<WardenObjectiveEventData>();

            if (changed)
            {
                Sync();
            }
        }

        internal bool ContainsSlot(int slot)
        {
            return IsValidPlayerSlot(slot) && _slots[slot];
        }

        /// <summary>
        /// Records a death for a marked slot and reports whether every marked slot is now down. The
        /// out values are filled even when the call rejects early. Down flags of players currently
        /// alive are cleared first, so a revived player no longer counts. Example: slots 0, 1 and 2
        /// are marked and slot 0 is still dead; slot 1 dies, giving 2 of 3 and false. Then slot 2
        /// dies, giving 3 of 3, true, and the fired flag is set.
        /// </summary>
        internal bool TryMarkPlayerDownAndCheckAll(int slot, int frame, out int markedCount, out int downCount)
        {
            markedCount = Count;
            downCount = GetDownCount();

            if (!IsValidPlayerSlot(slot) || !_slots[slot] || _hasTriggered)
            {
                return false;
            }

            // A second report for the same slot in the same frame is ignored.
            if (_lastDeathFrameBySlot.TryGetValue(slot, out int lastDeathFrame) && lastDeathFrame == frame)
            {
                return false;
            }

            _lastDeathFrameBySlot[slot] = frame;
            foreach (var player in PlayerManager.PlayerAgentsInLevel)
            {
                if (player != null && player.Alive && IsValidPlayerSlot(player.PlayerSlotIndex))
                {
                    _downSlots[player.PlayerSlotIndex] = false;
                }
            }

            _downSlots[slot] = true;

            downCount = GetDownCount();
            markedCount = Count;

            if (markedCount <= 0 || downCount < markedCount)
            {
                return false;
            }

            _hasTriggered = true;
            return true;
        }

        /// <summary>
        /// Clears fired state, death frames and down flags but keeps slot membership. An empty list
        /// keeps the previous events rather than replacing them, and a non-empty list is stored as
        /// passed, not copied.
        /// </summary>
        internal void Rearm(List<WardenObjectiveEventData> events)
        {
            _hasTriggered = false;
            _lastDeathFrameBySlot.Clear();

            for (int i = 0; i < _downSlots.Length; i++)
            {
                _downSlots[i] = false;
            }

            if (events.Count > 0)
            {
                Events = events;
            }
        }

        private int GetDownCount()
        {
            int downCount = 0;

            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] && _downSlots[i])
                {
                    downCount++;
                }
            }

            return downCount;
        }

        /// <summary>
        /// Number of marked slots, recounted from the array on every read.
        /// </summary>
        internal int Count
        {
            get
            {
                int count = 0;

                for (int i = 0; i < _slots.Length; i++)
                {
                    if (_slots[i])
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        internal void ResetSynced()
        {
            Reset();
            Sync();
        }

        /// <summary>
        /// Runs on every peer at level build start and cleanup. It stores the cleared state through
        /// SetStateUnsynced instead of Sync, so it avoids the host-only check.
        /// </summary>
        internal void ResetUnsynced()
        {
            Reset();
            _stateReplicator?.SetStateUnsynced(GetSyncState());
        }

        private void Reset()
        {
            Enabled = false;

            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i] = false;
                _downSlots[i] = false;
            }

            _lastDeathFrameBySlot.Clear();
            _hasTriggered = false;
            Events = new List<WardenObjectiveEventData>();
        }

        /// <summary>
        /// Only the host pushes state; on a client this logs a warning and nothing is sent.
        /// </summary>
        private void Sync()
        {
            if (!SNet.IsMaster)
            {
                AddEventsRuntime.Log?.LogWarning($"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} all-down event group sync blocked on client; state changes must be executed by host.");
                return;
            }

            _stateReplicator?.SetState(GetSyncState());
        }

        /// <summary>
        /// Applies incoming state only on recall and ignores other updates. Down flags, death
        /// frames and events are never received here.
        /// </summary>
        private void OnStateChanged(AddEventsAllDownEventGroupReplicationState oldState, AddEventsAllDownEventGroupReplicationState newState, bool isRecall)
        {
            if (!isRecall)
            {
                return;
            }

            Enabled = newState.enabled;
            _slots[0] = newState.checkP1;
            _slots[1] = newState.checkP2;
            _slots[2] = newState.checkP3;
            _slots[3] = newState.checkP4;
        }

        /// <summary>
        /// Slot i maps to field checkP(i+1).
        /// </summary>
        private AddEventsAllDownEventGroupReplicationState GetSyncState()
        {
            return new AddEventsAllDownEventGroupReplicationState
            {
                enabled = Enabled,
                checkP1 = _slots[0],
                checkP2 = _slots[1],
                checkP3 = _slots[2],
                checkP4 = _slots[3]
            };
        }

        /// <summary>
        /// Returns null if no replicator id can be allotted or the replicator cannot be created. A
        /// new group starts cleared through ResetUnsynced.
        /// </summary>
        internal static AddEventsAllDownEventGroup? Instantiate()
        {
            uint replicatorId = EOSNetworking.AllotForeverReplicatorID();
            if (replicatorId == 0u)
            {
                AddEventsRuntime.Log?.LogError($"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} could not allocate a network replicator id.");
                return null;
            }

            var instance = new AddEventsAllDownEventGroup();
            instance._stateReplicator = AddEventsStateReplicatorCompat.Create<AddEventsAllDownEventGroupReplicationState>(
                replicatorId,
                default,
                LifeTimeType.Permanent,
                $"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup}");
            if (instance._stateReplicator is null)
            {
                return null;
            }

            instance._stateReplicator.OnStateChanged += instance.OnStateChanged;
            instance.ResetUnsynced();
            return instance;
        }

        private static bool IsValidPlayerSlot(int slot)
        {
            return slot >= 0 && slot < MaxPlayers;
        }
    }

    /// <summary>
    /// Owns the fixed list of groups and routes death reports and event commands to them by index.
    /// </summary>
    internal sealed class AddEventsAllDownEventGroupManager
    {
        /// <summary>
        /// Valid indices are 0 to 3 only if all four groups were created.
        /// </summary>
        internal const int MaxGroups = AddEventsAllDownEventGroup.MaxPlayers;

        internal static AddEventsAllDownEventGroupManager Current { get; } = new();

        private readonly List<AddEventsAllDownEventGroup> _groups = new();

        private bool _initialized;

        private AddEventsAllDownEventGroupManager()
        {
        }

        /// <summary>
        /// Repeat calls do nothing. It hooks group creation to managers setup and clears every
        /// group without syncing at level build start and level cleanup.
        /// </summary>
        internal void Init()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            EventAPI.OnManagersSetup += SetupGroups;
            LevelAPI.OnBuildStart += ResetUnsynced;
            LevelAPI.OnLevelCleanup += ResetUnsynced;
        }

        /// <summary>
        /// Rearms the group before adding players, so a group that already fired can fire again
        /// with the new events. Returns only the number of newly added slots. Players already in
        /// the group are not counted, and a player whose slot read throws is skipped silently.
        /// </summary>
        internal int AddPlayersToGroup(int groupIndex, IEnumerable<PlayerAgent> players, List<WardenObjectiveEventData> events)
        {
            EnsureGroupsReady();

            if (!TryGetGroup(groupIndex, out var group))
            {
                AddEventsRuntime.Log?.LogError($"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} group index must be between 0 and {_groups.Count - 1}; got {groupIndex}.");
                return 0;
            }

            group.Rearm(events);

            int affected = 0;
            foreach (var player in players)
            {
                try
                {
                    if (group.SetPlayerInGroup(player.PlayerSlotIndex, true))
                    {
                        affected++;
                    }
                }
                catch
                {
                }
            }

            return affected;
        }

        internal void SetGroupEnabled(int groupIndex, bool enabled)
        {
            EnsureGroupsReady();

            if (!TryGetGroup(groupIndex, out var group))
            {
                AddEventsRuntime.Log?.LogError($"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} group index must be between 0 and {_groups.Count - 1}; got {groupIndex}.");
                return;
            }

            group.Toggle(enabled);
        }

        internal void ResetSynced()
        {
            foreach (var group in _groups)
            {
                group.ResetSynced();
            }
        }

        internal void ResetUnsynced()
        {
            foreach (var group in _groups)
            {
                group.ResetUnsynced();
            }
        }

        /// <summary>
        /// Host only; a throwing slot read ends the call. All groups share one frameCount value, so
        /// each group's same-frame check drops a death reported twice in one frame.
        /// </summary>
        internal void OnPlayerDied(PlayerAgent? player)
        {
            if (player == null || !SNet.IsMaster)
            {
                return;
            }

            int playerSlot;
            try
            {
                playerSlot = player.PlayerSlotIndex;
            }
            catch
            {
                return;
            }

            int frame = Time.frameCount;

            for (int i = 0; i < _groups.Count; i++)
            {
                var group = _groups[i];
                if (!group.Enabled || !group.ContainsSlot(playerSlot))
                {
                    continue;
                }

                if (!group.TryMarkPlayerDownAndCheckAll(playerSlot, frame, out int markedCount, out int downCount))
                {
                    AddEventsRuntime.Log?.LogDebug($"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} all-down event group {i}: player slot {playerSlot} downed ({downCount}/{markedCount}); waiting for all marked players.");
                    continue;
                }

                AddEventsRuntime.Log?.LogDebug($"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} all-down event group {i}: all marked players downed ({downCount}/{markedCount}); executing {group.Events.Count} event(s).");

                // Each event runs with trigger None; a failing event is logged and the remaining
                // events still run.
                foreach (var eventData in group.Events)
                {
                    try
                    {
                        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(eventData, eWardenObjectiveEventTrigger.None, true, 0f);
                    }
                    catch (Exception ex)
                    {
                        AddEventsRuntime.Log?.LogWarning($"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} nested event failed: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// The non-empty check keeps repeat calls from adding groups. The loop stops at the first
        /// failed instantiation and keeps only the groups created so far.
        /// </summary>
        private void SetupGroups()
        {
            if (_groups.Count > 0)
            {
                return;
            }

            for (int i = 0; i < MaxGroups; i++)
            {
                var group = AddEventsAllDownEventGroup.Instantiate();
                if (group is null)
                {
                    AddEventsRuntime.Log?.LogError($"AddEvents Type {(int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup} instantiated all-down event group count: {_groups.Count}");
                    break;
                }

                _groups.Add(group);
            }
        }

        /// <summary>
        /// Lets commands work even if they arrive before the managers setup hook has run.
        /// </summary>
        private void EnsureGroupsReady()
        {
            if (_groups.Count == 0)
            {
                SetupGroups();
            }
        }

        private bool TryGetGroup(int groupIndex, out AddEventsAllDownEventGroup group)
        {
            if (groupIndex < 0 || groupIndex >= _groups.Count)
            {
                group = null!;
                return false;
            }

            group = _groups[groupIndex];
            return true;
        }
    }

    /// <summary>
    /// Both damage classes are patched. If both postfixes report the same death in one frame, the
    /// per-group frame check counts it once.
    /// </summary>
    [HarmonyPatch(typeof(Dam_PlayerDamageBase), nameof(Dam_PlayerDamageBase.ReceiveSetDead))]
    internal static class AddEventsAllDownEvent_DamPlayerDamageBaseReceiveSetDeadPatch
    {
        private static void Postfix(Dam_PlayerDamageBase __instance)
        {
            AddEventsAllDownEventGroupManager.Current.OnPlayerDied(TryGetOwner(__instance));
        }

        /// <summary>
        /// Returns null for a null component or when reading Owner throws, and OnPlayerDied ignores
        /// null.
        /// </summary>
        internal static PlayerAgent? TryGetOwner(Dam_PlayerDamageBase damageBase)
        {
            if (damageBase == null)
            {
                return null;
            }

            try
            {
                return damageBase.Owner;
            }
            catch
            {
                return null;
            }
        }
    }

    [HarmonyPatch(typeof(Dam_PlayerDamageLocal), nameof(Dam_PlayerDamageLocal.ReceiveSetDead))]
    internal static class AddEventsAllDownEvent_DamPlayerDamageLocalReceiveSetDeadPatch
    {
        private static void Postfix(Dam_PlayerDamageLocal __instance)
        {
            AddEventsAllDownEventGroupManager.Current.OnPlayerDied(AddEventsAllDownEvent_DamPlayerDamageBaseReceiveSetDeadPatch.TryGetOwner(__instance));
        }
    }
