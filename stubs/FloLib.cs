// Stand-in for FloLib's state replicators: a state per id that the master sets, kept by the
// game's checkpoint and given back, as a recall, when the game restarts from it.
using GTFO.API;

namespace FloLib.Networks.Replications
{
    public enum LifeTimeType
    {
        Forever,
        Permanent,
        Session
    }

    public sealed class StateReplicator<S> : Replicators.IReplicator where S : struct
    {
        private readonly uint _id;
        private readonly LifeTimeType _lifeTime;
        private S _state;
        private S _checkpointState;
        private bool _hasCheckpoint;

        private StateReplicator(uint id, S startState, LifeTimeType lifeTime)
        {
            _id = id;
            _state = startState;
            _lifeTime = lifeTime;
        }

        public event Action<S, S, bool> OnStateChanged;

        uint Replicators.IReplicator.ID => _id;
        LifeTimeType Replicators.IReplicator.LifeTime => _lifeTime;

        public static StateReplicator<S> Create(uint replicatorID, S startState, LifeTimeType lifeTime)
        {
            var replicator = new StateReplicator<S>(replicatorID, startState, lifeTime);
            return replicatorID != 0 && Replicators.TryAdd(replicator) ? replicator : null;
        }

        public void SetState(S state)
        {
            var old = _state;
            _state = state;
            // Sets the state and raises OnStateChanged on this peer alone, master or not, and
            // sends nothing, whereas FloLib's replicator sends the state to the other peers.
            OnStateChanged?.Invoke(old, state, false);
        }

        public void SetStateUnsynced(S state) => _state = state;

        void Replicators.IReplicator.SaveCheckpoint()
        {
            _checkpointState = _state;
            _hasCheckpoint = true;
        }

        void Replicators.IReplicator.RecallCheckpoint()
        {
            if (!_hasCheckpoint)
            {
                return;
            }

            var old = _state;
            _state = _checkpointState;
            OnStateChanged?.Invoke(old, _state, true);
        }
    }

    /// <summary>Every live replicator by id; session ones end with the level.</summary>
    internal static class Replicators
    {
        internal interface IReplicator
        {
            uint ID { get; }
            LifeTimeType LifeTime { get; }
            void SaveCheckpoint();
            void RecallCheckpoint();
        }

        private static readonly Dictionary<uint, IReplicator> ById = new();

        static Replicators()
        {
            LevelAPI.OnLevelCleanup += () =>
            {
                foreach (var replicator in ById.Values.Where(r => r.LifeTime == LifeTimeType.Session).ToArray())
                {
                    ById.Remove(replicator.ID);
                }
            };
        }

        internal static bool TryAdd(IReplicator replicator) => ById.TryAdd(replicator.ID, replicator);

        internal static void SaveCheckpoint()
        {
            foreach (var replicator in ById.Values)
            {
                replicator.SaveCheckpoint();
            }
        }

        internal static void RecallCheckpoint()
        {
            foreach (var replicator in ById.Values.ToArray())
            {
                replicator.RecallCheckpoint();
            }
        }
    }
}
