/*
 * Keeps extra data for custom type 2004 events that the plain event object cannot carry, keyed by
 * the native event pointer, with a looser index by Count, Enabled, FogTransitionDuration and
 * Position. Data arrives in two ways. Capture inspects JSON that is being deserialized, parses
 * every object whose Type is 2004 and maps the definitions onto the resulting event objects.
 * ScanDiskForDefinitions reads JSON files under the plugin folder and the BepInEx GameData and
 * Custom folders, once per process. Both register definitions in the loose indexes, deduplicated
 * by fingerprint. TryGet tries the pointer, then the signature, then a lone loose definition, and
 * caches each hit under the pointer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using GameData;
using ExtraObjectiveSetup.JSON;

namespace AddEvents;

/// <summary>
/// Shared sidecar store for custom type 2004.
/// </summary>
internal static class AddEventsType2004SidecarStore
{
    /// <summary>
    /// Exact matches set by Capture, plus TryGet hits cached for later lookups of the same native
    /// event.
    /// </summary>
    private static readonly Dictionary<nint, AddEventsType2004EventData> ByEventPointer = new();
    /// <summary>
    /// A list per signature, because several definitions can share identical vanilla fields.
    /// </summary>
    private static readonly Dictionary<AddEventsType2004Signature, List<AddEventsType2004EventData>> ByLooseSignature = new();
    /// <summary>
    /// Every registered loose definition in order; TryGet uses it only when it holds exactly one.
    /// </summary>
    private static readonly List<AddEventsType2004EventData> LooseFallback = new();
    /// <summary>
    /// Prevents the same definition from being registered twice when both the disk scan and Capture
    /// see it.
    /// </summary>
    private static readonly HashSet<string> RegisteredLooseFingerprints = new(StringComparer.Ordinal);
    /// <summary>
    /// Lets the ambiguity warning appear once per signature, not on every lookup.
    /// </summary>
    private static readonly HashSet<AddEventsType2004Signature> AmbiguousWarningPrinted = new();

    /// <summary>
    /// Set while nested Events are deserialized so that Capture ignores that inner JSON.
    /// </summary>
    private static bool _isDeserializingSidecarEvents;
    /// <summary>
    /// Set before scanning, so a scan that throws is not retried.
    /// </summary>
    private static bool _diskScanned;

    internal static bool TryGet(WardenObjectiveEventData? eventData, out AddEventsType2004EventData data)
    {
        // Fast path for events already matched or cached.
        if (eventData != null && ByEventPointer.TryGetValue(eventData.Pointer, out data!))
            return true;

        if (eventData != null)
        {
            var signature = AddEventsType2004Signature.FromEvent(eventData);
            if (ByLooseSignature.TryGetValue(signature, out var matches) && matches.Count > 0)
            {
                // With several definitions under one signature, the first registered one wins.
                data = matches[0];
                if (matches.Count > 1 && AmbiguousWarningPrinted.Add(signature))
                {
                    AddEventsRuntime.Log?.LogWarning(
                        "AddEvents Type 2004 sidecar fallback matched multiple definitions with the same vanilla signature. Using the first match. Make Count/Position/FogTransitionDuration/Enabled unique if this is not intended.");
                }

                // Caching means later lookups of this event skip the signature step.
                ByEventPointer[eventData.Pointer] = data;
                return true;
            }
        }

        // Last resort, used even when eventData is null: a single known definition is assumed to
        // belong to any event.
        if (LooseFallback.Count == 1)
        {
            data = LooseFallback[0];
            if (eventData != null) ByEventPointer[eventData.Pointer] = data;
            return true;
        }

        // On failure, data is null despite the non-nullable type.
        data = null!;
        return false;
    }

    internal static void ScanDiskForDefinitions()
    {
        if (_diskScanned) return;
        _diskScanned = true;

        var scanned = 0;
        var matchingFiles = 0;
        var definitions = 0;

        try
        {
            foreach (var file in EnumerateCandidateJsonFiles())
            {
                scanned++;
                string json;
                // Unreadable files are skipped; any other exception ends the whole scan, but the
                // counts gathered so far are still logged.
                try { json = File.ReadAllText(file); }
                catch { continue; }

                // Cheap text pre-filter before parsing; any mention of 2004, even inside another
                // number, leads to a parse, and the parse decides.
                if (json.IndexOf("2004", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                var parsed = ParseType2004Nodes(json);
                if (parsed.Count == 0)
                    continue;

                matchingFiles++;
                definitions += parsed.Count;
                RegisterLoose(parsed);
            }
        }
        catch (Exception ex)
        {
            AddEventsRuntime.Log?.LogWarning($"AddEvents Type 2004 disk sidecar scan failed: {ex.GetType().Name}: {ex.Message}");
        }

        if (definitions > 0)
            AddEventsRuntime.Log?.LogMessage($"AddEvents Type 2004 disk sidecar scan complete. FilesScanned={scanned}, FilesWithType2004={matchingFiles}, Definitions={definitions}.");
        else
            AddEventsRuntime.Log?.LogDebug($"AddEvents Type 2004 disk sidecar scan complete. FilesScanned={scanned}, Definitions=0.");
    }

    internal static void Capture(string json, object? result)
    {
        // Skips re-entrant calls, empty input and JSON that cannot contain the type.
        if (_isDeserializingSidecarEvents || string.IsNullOrWhiteSpace(json) || json.IndexOf("2004", StringComparison.OrdinalIgnoreCase) < 0)
            return;

        var parsed = ParseType2004Nodes(json);
        if (parsed.Count == 0)
            return;

        // Loose registration happens even with no result object, so TryGet's signature fallback
        // still works.
        RegisterLoose(parsed);
        if (result == null) return;

        var events = new List<WardenObjectiveEventData>();
        // Walks the deserialized object graph for event instances; reference equality keeps cycles
        // from looping.
        CollectEvents(result, events, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
        if (events.Count == 0) return;

        // Queues per signature hand out definitions with identical vanilla fields in document
        // order. Two sidecars with Count 1 and two matching events give the first event the first
        // sidecar and the second event the second.
        var bySignature = new Dictionary<AddEventsType2004Signature, Queue<AddEventsType2004EventData>>();
        foreach (var sidecar in parsed)
        {
            var sig = new AddEventsType2004Signature(sidecar.Count, sidecar.Enabled, sidecar.FogTransitionDuration, sidecar.Position);
            if (!bySignature.TryGetValue(sig, out var queue))
            {
                queue = new Queue<AddEventsType2004EventData>();
                bySignature[sig] = queue;
            }

            queue.Enqueue(sidecar);
        }

        // Events with no signature match take the earliest parsed definition still in this list.
        var fallbackQueue = new List<AddEventsType2004EventData>(parsed);

        foreach (var eventData in events)
        {
            // Only events of type 2004 receive sidecars.
            if ((int)eventData.Type != (int)AddEventsCustomEventType.AddPlayersToDeathEventGroup)
                continue;

            AddEventsType2004EventData? sidecar = null;

            var sig = AddEventsType2004Signature.FromEvent(eventData);
            if (bySignature.TryGetValue(sig, out var queue) && queue.Count > 0)
                sidecar = queue.Dequeue();
            else if (fallbackQueue.Count > 0)
                sidecar = fallbackQueue[0];

            if (sidecar != null)
            {
                // Removing the assigned definition stops it from being handed out again through
                // the fallback list.
                fallbackQueue.Remove(sidecar);
                ByEventPointer[eventData.Pointer] = sidecar;
            }
        }
    }

    private static void RegisterLoose(IEnumerable<AddEventsType2004EventData> parsed)
    {
        foreach (var sidecar in parsed)
        {
            var fp = GetLooseFingerprint(sidecar);
            // A fingerprint seen before means the definition is already indexed.
            if (!RegisteredLooseFingerprints.Add(fp))
                continue;

            var sig = new AddEventsType2004Signature(sidecar.Count, sidecar.Enabled, sidecar.FogTransitionDuration, sidecar.Position);
            if (!ByLooseSignature.TryGetValue(sig, out var list))
            {
                list = new List<AddEventsType2004EventData>(1);
                ByLooseSignature[sig] = list;
            }

            list.Add(sidecar);
            LooseFallback.Add(sidecar);
        }
    }

    private static string GetLooseFingerprint(AddEventsType2004EventData data)
    {
        // The multiply-add hash may overflow; unchecked makes it wrap instead of throwing.
        unchecked
        {
            var h = 17;
            foreach (var child in data.Events)
            {
                // Folds each nested event's key fields in order, so reordering the children
                // changes the hash.
                h = h * 31 + (int)child.Type;
                h = h * 31 + child.Count;
                h = h * 31 + child.LocalIndex.GetHashCode();
                h = h * 31 + child.Layer.GetHashCode();
                h = h * 31 + child.DimensionIndex.GetHashCode();
                h = h * 31 + child.Position.GetHashCode();
                h = h * 31 + child.FogTransitionDuration.GetHashCode();
            }

            // A definition with Count 3, Enabled true, duration 0, position zero and no children
            // yields "3|True|0|0|0|0|0|17".
            return string.Join("|",
                data.Count,
                data.Enabled,
                data.FogTransitionDuration,
                data.Position.x,
                data.Position.y,
                data.Position.z,
                data.Events.Count,
                h);
        }
    }

    private static IEnumerable<string> EnumerateCandidateJsonFiles()
    {
        // Case-insensitive full paths keep a folder listed twice from being scanned twice.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddRoot(BepInEx.Paths.PluginPath);
        AddRoot(Path.Combine(BepInEx.Paths.BepInExRootPath, "GameData"));
        AddRoot(Path.Combine(BepInEx.Paths.BepInExRootPath, "Custom"));

        foreach (var root in roots)
        {
            IEnumerable<string> files;
            // ToArray forces enumeration inside the try, since a yield cannot sit in a try with a
            // catch; a failing root is skipped whole.
            try { files = Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories).ToArray(); }
            catch { continue; }

            foreach (var file in files)
                yield return file;
        }

        void AddRoot(string root)
        {
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
                _ = roots.Add(Path.GetFullPath(root));
        }
    }

    private static List<AddEventsType2004EventData> ParseType2004Nodes(string json)
    {
        var parsed = new List<AddEventsType2004EventData>();

        try
        {
            // Lenient parsing: case-insensitive property names, trailing commas and skipped
            // comments. Any parse error leaves the list empty.
            var root = JsonNode.Parse(json, new JsonNodeOptions { PropertyNameCaseInsensitive = true },
                new System.Text.Json.JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip
                });

            if (root != null)
                TraverseJson(root, parsed);
        }
        catch
        {
            // Let the normal deserialization path report malformed files when possible.
        }

        return parsed;
    }

    private static void TraverseJson(JsonNode node, List<AddEventsType2004EventData> output)
    {
        if (node is JsonObject obj)
        {
            // A matching object is still descended into, so a type 2004 object nested in another's
            // Events is also collected as its own definition.
            if (IsType2004Object(obj))
                output.Add(ParseEventData(obj));

            foreach (var pair in obj)
            {
                if (pair.Value != null)
                    TraverseJson(pair.Value, output);
            }

            return;
        }

        if (node is JsonArray arr)
        {
            foreach (var item in arr)
            {
                if (item != null)
                    TraverseJson(item, output);
            }
        }
    }

    private static bool IsType2004Object(JsonObject obj)
    {
        if (!obj.TryGetPropertyValue("Type", out var typeNode) || typeNode is not JsonValue value)
            return false;

        // Accepts the numeric code, or the string "2004" or the enum name in any casing.
        if (value.TryGetValue<int>(out var numericType))
            return numericType == (int)AddEventsCustomEventType.AddPlayersToDeathEventGroup;

        if (value.TryGetValue<string>(out var stringType))
            return string.Equals(stringType, "2004", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(stringType, "AddPlayersToDeathEventGroup", StringComparison.OrdinalIgnoreCase);

        return false;
    }

    private static AddEventsType2004EventData ParseEventData(JsonObject obj)
    {
        // The Has flags record whether a key was present, so defaults such as Enabled true or a
        // zero vector can be told apart from explicit values.
        var data = new AddEventsType2004EventData
        {
            Count = ReadInt(obj, "Count", 0),
            HasEnabled = obj.ContainsKey("Enabled"),
            Enabled = ReadBool(obj, "Enabled", true),
            HasPosition = obj.ContainsKey("Position"),
            Position = ReadVector3(obj.TryGetPropertyValue("Position", out var position) ? position : null),
            HasFogTransitionDuration = obj.ContainsKey("FogTransitionDuration"),
            FogTransitionDuration = ReadFloat(obj, "FogTransitionDuration", 0f)
        };

        if (obj.TryGetPropertyValue("Events", out var eventsNode) && eventsNode != null)
            data.Events = DeserializeEvents(eventsNode.ToJsonString());

        return data;
    }

    private static List<WardenObjectiveEventData> DeserializeEvents(string json)
    {
        try
        {
            // The flag blocks Capture during this inner deserialization, and the finally block
            // clears it even on failure.
            _isDeserializingSidecarEvents = true;
            return EOSJson.Deserialize<List<WardenObjectiveEventData>>(json) ?? new List<WardenObjectiveEventData>();
        }
        catch (Exception ex)
        {
            // A bad nested list is logged and becomes empty rather than failing the whole
            // definition.
            AddEventsRuntime.Log?.LogWarning($"AddEvents Type 2004 could not deserialize nested Events: {ex.GetType().Name}: {ex.Message}");
            return new List<WardenObjectiveEventData>();
        }
        finally
        {
            _isDeserializingSidecarEvents = false;
        }
    }

    private static void CollectEvents(object? obj, List<WardenObjectiveEventData> output, HashSet<object> visited, int depth)
    {
        // Recursion stops on null, beyond depth 12, or on an object already visited.
        if (obj == null || depth > 12 || !visited.Add(obj))
            return;

        if (obj is WardenObjectiveEventData eventData)
        {
            output.Add(eventData);
            // Event objects are collected without descending into their members.
            return;
        }

        // Strings are excluded because they would enumerate as characters.
        if (obj is IEnumerable enumerable && obj is not string)
        {
            foreach (var item in enumerable)
                CollectEvents(item, output, visited, depth + 1);

            return;
        }

        var type = obj.GetType();
        if (type.IsPrimitive || type.IsEnum || type == typeof(string))
            return;

        foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Indexers need arguments and cannot be read plainly.
            if (property.GetIndexParameters().Length != 0)
                continue;

            try
            {
                var value = property.GetValue(obj);
                if (value != null)
                    CollectEvents(value, output, visited, depth + 1);
            }
            catch
            {
                // Native Il2Cpp collections can fail property access. Fields below may still be readable.
            }
        }

        // Fields are read after properties; objects reached both ways are caught by the visited
        // set.
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            try
            {
                var value = field.GetValue(obj);
                if (value != null)
                    CollectEvents(value, output, visited, depth + 1);
            }
            catch
            {
                // Avoid taking down the whole WOF if one Il2Cpp field is unavailable at this point.
            }
        }
    }

    private static int ReadInt(JsonObject node, string name, int fallback)
    {
        try
        {
            if (node.TryGetPropertyValue(name, out var n) && n is JsonValue value)
            {
                // Accepts a JSON number or a numeric string, so "5" gives 5; anything else returns
                // the fallback.
                if (value.TryGetValue<int>(out var result)) return result;
                if (value.TryGetValue<string>(out var text) && int.TryParse(text, out result)) return result;
            }
        }
        catch
        {
        }

        return fallback;
    }

    private static float ReadFloat(JsonObject node, string name, float fallback)
    {
        try
        {
            if (node.TryGetPropertyValue(name, out var n) && n is JsonValue value)
            {
                // Tries float, then a narrowed double, then an invariant-culture string, so "0.5"
                // parses under any locale.
                if (value.TryGetValue<float>(out var result)) return result;
                if (value.TryGetValue<double>(out var doubleValue)) return (float)doubleValue;
                if (value.TryGetValue<string>(out var text)
                    && float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result))
                    return result;
            }
        }
        catch
        {
        }

        return fallback;
    }

    private static bool ReadBool(JsonObject node, string name, bool fallback)
    {
        try
        {
            if (node.TryGetPropertyValue(name, out var n) && n is JsonValue value)
            {
                if (value.TryGetValue<bool>(out var result)) return result;
                // Strings such as "true" or "False" are accepted through bool.TryParse.
                if (value.TryGetValue<string>(out var text) && bool.TryParse(text, out result)) return result;
            }
        }
        catch
        {
        }

        return fallback;
    }

    private static UnityEngine.Vector3 ReadVector3(JsonNode? node)
    {
        // A missing or non-object node gives the zero vector; missing components are zero, so
        // {"x":1} gives (1,0,0).
        if (node is not JsonObject obj)
            return UnityEngine.Vector3.zero;

        return new UnityEngine.Vector3(ReadFloat(obj, "x", 0f), ReadFloat(obj, "y", 0f), ReadFloat(obj, "z", 0f));
    }
}
