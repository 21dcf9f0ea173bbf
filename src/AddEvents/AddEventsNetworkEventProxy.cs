/*
 * Makes custom AddEvents events run only on the SNet master. A client that triggers one sends a
 * small packet to the master instead of running it. The master rebuilds the event data from that
 * packet and runs it through the custom event registry. Init registers the packet handler with
 * GTFO-API NetworkAPI, and EnsureHostExecution calls it again later if registration has not yet
 * succeeded. A static flag is set while the master runs a received request, and it makes
 * EnsureHostExecution answer true during that run.
 */
using GameData;
using GTFO.API;
using SNetwork;
using System;
using UnityEngine;

namespace AddEvents
{
    internal static class AddEventsNetworkEventProxy
    {
        /// <summary>
        /// Both the sender and the receiver look up the event by this string, so every peer must
        /// use the same value.
        /// </summary>
        private const string EventName = "AddEvents.EventRequest.v1";

        private static bool _registered;
        private static bool _executingHostRequest;
        /// <summary>
        /// Records that registration threw, so the log can tell that apart from a proxy that was
        /// never registered.
        /// </summary>
        private static bool _registrationFailed;

        internal static void Init()
        {
            if (_registered)
            {
                return;
            }

            try
            {
                // If the name is already registered, the handler is not added twice, but the proxy
                // still counts as registered.
                if (!NetworkAPI.IsEventRegistered(EventName))
                {
                    NetworkAPI.RegisterEvent<AddEventsEventRequestPacket>(EventName, OnReceiveEventRequest);
                    AddEventsRuntime.Log?.LogMessage($"AddEvents network event proxy registered.");
                }
                else
                {
                    AddEventsRuntime.Log?.LogWarning($"AddEvents network event proxy event '{EventName}' is already registered.");
                }

                _registered = true;
                _registrationFailed = false;
            }
            catch (Exception ex)
            {
                // Leaving this false makes the next EnsureHostExecution call Init again.
                _registered = false;
                _registrationFailed = true;
                AddEventsRuntime.Log?.LogWarning($"AddEvents network event proxy disabled because GTFO-API NetworkAPI is not ready or unavailable: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// A true result tells the caller to run the event locally. False means this client must
        /// not run it, whether the event was forwarded or dropped.
        /// </summary>
        internal static bool EnsureHostExecution(AddEventsCustomEventType eventType, GameData.WardenObjectiveEventData eventData)
        {
            if (_executingHostRequest || SNet.IsMaster)
            {
                return true;
            }

            if (!SNet.HasMaster || SNet.Master == null)
            {
                AddEventsRuntime.Log?.LogWarning($"AddEvents event '{eventType}' ignored on client because no SNet master is available.");
                return false;
            }

            if (!_registered)
            {
                Init();
                if (!_registered)
                {
                    string reason = _registrationFailed ? "network proxy registration is unavailable" : "network proxy is not registered";
                    AddEventsRuntime.Log?.LogWarning($"AddEvents event '{eventType}' was not forwarded to host because {reason}.");
                    return false;
                }
            }

            try
            {
                AddEventsEventRequestPacket packet = BuildPacket(eventType, eventData);
                // The packet goes only to the master, on the game-order-critical channel.
                NetworkAPI.InvokeEvent(EventName, packet, SNet.Master, SNet_ChannelType.GameOrderCritical);
                AddEventsRuntime.Log?.LogMessage($"AddEvents event '{eventType}' forwarded to host for authoritative execution.");
            }
            catch (Exception ex)
            {
                AddEventsRuntime.Log?.LogError($"AddEvents event '{eventType}' host-forward failed: {ex.GetType().Name}: {ex.Message}");
            }

            // This is false even after a successful send, because the host performs the execution.
            return false;
        }

        /// <summary>
        /// Only type, Enabled, Count and Position are carried. Enabled becomes 1 or 0, and every
        /// other field of eventData is not sent.
        /// </summary>
        private static AddEventsEventRequestPacket BuildPacket(AddEventsCustomEventType eventType, GameData.WardenObjectiveEventData eventData)
        {
            Vector3 position = eventData.Position;
            return new AddEventsEventRequestPacket
            {
                EventType = (int)eventType,
                Enabled = eventData.Enabled ? (byte)1 : (byte)0,
                Count = eventData.Count,
                PosX = position.x,
                PosY = position.y,
                PosZ = position.z
            };
        }

        private static void OnReceiveEventRequest(ulong sender, AddEventsEventRequestPacket packet)
        {
            if (!SNet.IsMaster)
            {
                return;
            }

            // The number is checked before the cast, so a value with no matching
            // AddEventsCustomEventType member is logged and dropped.
            if (!Enum.IsDefined(typeof(AddEventsCustomEventType), packet.EventType))
            {
                AddEventsRuntime.Log?.LogWarning($"AddEvents network event proxy ignored unknown event type {packet.EventType} from sender {sender}.");
                return;
            }

            AddEventsCustomEventType eventType = (AddEventsCustomEventType)packet.EventType;
            try
            {
                _executingHostRequest = true;
                // Type reuses the raw custom number as an eWardenObjectiveEventType, so the
                // rebuilt data carries the same value the client sent.
                GameData.WardenObjectiveEventData eventData = new GameData.WardenObjectiveEventData
                {
                    Type = (eWardenObjectiveEventType)packet.EventType,
                    Enabled = packet.Enabled != 0,
                    Count = packet.Count,
                    Position = new Vector3(packet.PosX, packet.PosY, packet.PosZ)
                };

                AddEventsRuntime.Log?.LogMessage($"AddEvents network event proxy executing '{eventType}' on host. Sender={sender}.");
                AddEventsCustomEventRegistry.Execute(eventType, eventData);
            }
            catch (Exception ex)
            {
                AddEventsRuntime.Log?.LogError($"AddEvents network event proxy failed to execute '{eventType}': {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // The flag is cleared here even when Execute throws, so later client checks are
                // not treated as host executions.
                _executingHostRequest = false;
            }
        }
    }
}
