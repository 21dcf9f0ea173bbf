/*
 * A singleton whose methods only write log lines, each tagged with the current master and lobby
 * flags from SNet. None of them change game or network state; the only output apart from logging
 * is the value CanMasterWrite returns.
 */
using SNetwork;

namespace AddEvents;

/// <summary>
/// Logs network ownership and replicator lifetime assumptions in one place.
/// </summary>
internal sealed class AddEventsNetworkStateAudit
{
    public static AddEventsNetworkStateAudit Current { get; } = new();

    private AddEventsNetworkStateAudit()
    {
    }

    /// <summary>
    /// On the master this returns true without logging. On a client it logs a warning naming the
    /// caller and the operation, then returns false so the caller can skip the write. The IsMaster
    /// value in that warning is therefore always false.
    /// </summary>
    internal bool CanMasterWrite(string owner, string operation)
    {
        if (SNet.IsMaster)
        {
            return true;
        }

        AddEventsRuntime.Log?.LogWarning(
            $"LaserRoom network audit blocked client state write: Owner={owner}, Operation={operation}, IsMaster={SNet.IsMaster}, InLobby={SNet.IsInLobby}.");
        return false;
    }

    /// <summary>
    /// Creation is logged as an informational message, while ReplicatorFailed logs at error level.
    /// </summary>
    internal void ReplicatorCreated(string owner, uint id, string lifetime)
    {
        AddEventsRuntime.Log?.LogMessage(
            $"LaserRoom network audit replicator created: Owner={owner}, ID={id}, Lifetime={lifetime}, IsMaster={SNet.IsMaster}, InLobby={SNet.IsInLobby}.");
    }

    internal void ReplicatorFailed(string owner, string reason)
    {
        AddEventsRuntime.Log?.LogError(
            $"LaserRoom network audit replicator failed: Owner={owner}, Reason={reason}, IsMaster={SNet.IsMaster}, InLobby={SNet.IsInLobby}.");
    }

    internal void StateRecall(string owner, string fromState, string toState)
    {
        AddEventsRuntime.Log?.LogMessage(
            $"LaserRoom network audit state recall: Owner={owner}, {fromState} => {toState}, IsMaster={SNet.IsMaster}.");
    }

    internal void OnLevelBoundary(string stage)
    {
        AddEventsRuntime.Log?.LogMessage(
            $"LaserRoom network audit level boundary: {stage}, IsMaster={SNet.IsMaster}, InLobby={SNet.IsInLobby}.");
    }
}
