// Stand-in for ExtraObjectiveSetup (EOS): replicator id allotment, its JSON reader, the
// per-layout definition wrapper, and custom warden event registration.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameData;

namespace ExtraObjectiveSetup
{
    public static class EOSNetworking
    {
        private const uint ForeverFirst = 0x100, ForeverLast = 0xFFF;
        private const uint SessionFirst = 0x1000, SessionLast = 0xFFFFFF;
        private static uint _nextForever = ForeverFirst;
        private static uint _nextSession = SessionFirst;

        public static uint AllotReplicatorID() => Allot(ref _nextSession, SessionLast);

        public static uint AllotForeverReplicatorID() => Allot(ref _nextForever, ForeverLast);

        private static uint Allot(ref uint next, uint last) => next <= last ? next++ : 0;
    }
}

namespace ExtraObjectiveSetup.JSON
{
    public static class EOSJson
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static T Deserialize<T>(string json) => (T)Deserialize(typeof(T), json);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object Deserialize(Type type, string json) => JsonSerializer.Deserialize(json, type, Options);
    }
}

namespace ExtraObjectiveSetup.BaseClasses
{
    public class GenericExpeditionDefinition<T>
    {
        public uint MainLevelLayout { get; set; }
        public List<T> Definitions { get; set; } = new();
    }
}

namespace ExtraObjectiveSetup.ExtendedWardenEvents
{
    public sealed class EOSWardenEventManager
    {
        private readonly Dictionary<uint, (string Name, Action<WardenObjectiveEventData> Handler)> _byType = new();

        public static EOSWardenEventManager Current { get; } = new();

        public bool AddEventDefinition(string eventName, uint eventID, Action<WardenObjectiveEventData> definition)
        {
            if (_byType.ContainsKey(eventID) || _byType.Values.Any(d => d.Name == eventName))
            {
                return false;
            }

            _byType[eventID] = (eventName, definition);
            return true;
        }

        internal bool TryExecute(WardenObjectiveEventData eventData)
        {
            if (!_byType.TryGetValue((uint)eventData.Type, out var definition))
            {
                return false;
            }

            definition.Handler(eventData);
            return true;
        }
    }
}
