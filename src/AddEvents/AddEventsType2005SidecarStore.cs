/*
 * Keeps Type 2005 definitions parsed from raw JSON, including their nested Events list, and ties
 * them to event instances. Capture takes JSON text with its deserialized result, parses every
 * object whose Type is 2005 into a sidecar record, and registers it in the loose indexes. It then
 * binds the events found in the result to sidecars by Count, Enabled, FogTransitionDuration and
 * Position. ScanDiskForDefinitions registers definitions from JSON files under the plugin,
 * GameData and Custom folders, at most once. TryGet resolves an event by native pointer, then by
 * loose signature, then by a lone registered definition, and caches each hit by pointer.
 */
using BepInEx;
using ExtraObjectiveSetup.JSON;
using GameData;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

namespace AddEvents;

internal static class AddEventsType2005SidecarStore
{
	/// <summary>
	/// Maps an event's native Pointer to its sidecar; filled by Capture and by successful TryGet
	/// fallbacks, so later lookups skip matching.
	/// </summary>
	private static readonly Dictionary<IntPtr, AddEventsType2005EventData> ByEventPointer = new Dictionary<IntPtr, AddEventsType2005EventData>();

	/// <summary>
	/// A list per key, because distinct definitions can share all four signature values.
	/// </summary>
	private static readonly Dictionary<AddEventsType2005Signature, List<AddEventsType2005EventData>> ByLooseSignature = new Dictionary<AddEventsType2005Signature, List<AddEventsType2005EventData>>();

	/// <summary>
	/// Every registered definition in order; TryGet falls back to it only when it holds exactly one
	/// entry.
	/// </summary>
	private static readonly List<AddEventsType2005EventData> LooseFallback = new List<AddEventsType2005EventData>();

	/// <summary>
	/// Fingerprints already registered, so a definition seen by both the disk scan and Capture is
	/// indexed once.
	/// </summary>
	private static readonly HashSet<string> RegisteredLooseFingerprints = new HashSet<string>(StringComparer.Ordinal);

	/// <summary>
	/// Limits the ambiguity warning to once per signature.
	/// </summary>
	private static readonly HashSet<AddEventsType2005Signature> AmbiguousWarningPrinted = new HashSet<AddEventsType2005Signature>();

	/// <summary>
	/// Capture returns early while this is set; it is true only inside DeserializeEvents.
	/// </summary>
	private static bool _isDeserializingSidecarEvents;

	/// <summary>
	/// Set before scanning, so a failed scan is not retried.
	/// </summary>
	private static bool _diskScanned;

	internal static bool TryGet(WardenObjectiveEventData eventData, out AddEventsType2005EventData data)
	{
		if (eventData != null && ByEventPointer.TryGetValue(eventData.Pointer, out data))
		{
			return true;
		}
		if (eventData != null)
		{
			AddEventsType2005Signature signature = AddEventsType2005Signature.FromEvent(eventData);
			if (ByLooseSignature.TryGetValue(signature, out List<AddEventsType2005EventData> matches) && matches.Count > 0)
			{
				data = matches[0];
				// The first registered definition wins.
				if (matches.Count > 1 && AmbiguousWarningPrinted.Add(signature))
				{
					AddEventsRuntime.Log?.LogWarning("AddEvents Type 2005 sidecar fallback matched multiple definitions with the same vanilla signature. Using the first match. Make Count/Position/FogTransitionDuration/Enabled unique if this is not intended.");
				}
				ByEventPointer[eventData.Pointer] = data;
				return true;
			}
		}
		// With no pointer or signature match, a single registered definition is returned for any
		// event, even null; with two or more, the lookup fails.
		if (LooseFallback.Count == 1)
		{
			data = LooseFallback[0];
			if (eventData != null)
			{
				ByEventPointer[eventData.Pointer] = data;
			}
			return true;
		}
		data = null;
		return false;
	}

	internal static void ScanDiskForDefinitions()
	{
		if (_diskScanned)
		{
			return;
		}
		_diskScanned = true;
		int scanned = 0;
		int matchingFiles = 0;
		int definitions = 0;
		try
		{
			foreach (string file in EnumerateCandidateJsonFiles())
			{
				scanned++;
				string json;
				try
				{
					json = File.ReadAllText(file);
				}
				catch
				{
					// Unreadable files are skipped silently.
					continue;
				}
				// A cheap text filter; a file that passes may still hold no Type 2005 object, in
				// which case parsing returns an empty list.
				if (json.IndexOf("2005", StringComparison.OrdinalIgnoreCase) < 0)
				{
					continue;
				}
				List<AddEventsType2005EventData> parsed = ParseType2005Nodes(json);
				if (parsed.Count != 0)
				{
					matchingFiles++;
					definitions += parsed.Count;
					RegisterLoose(parsed);
				}
			}
		}
		catch (Exception ex)
		{
			// Per-file errors are caught above, so this handles failures in the enumeration
			// itself; definitions registered before the failure stay.
			AddEventsRuntime.Log?.LogWarning($"AddEvents Type 2005 disk sidecar scan failed: {ex.GetType().Name}: {ex.Message}");
		}
		if (definitions > 0)
		{
			AddEventsRuntime.Log?.LogMessage($"AddEvents Type 2005 disk sidecar scan complete. FilesScanned={scanned}, FilesWithType2005={matchingFiles}, Definitions={definitions}.");
		}
		else
		{
			AddEventsRuntime.Log?.LogDebug($"AddEvents Type 2005 disk sidecar scan complete. FilesScanned={scanned}, Definitions=0.");
		}
	}

	internal static void Capture(string json, object result)
	{
		if (_isDeserializingSidecarEvents || string.IsNullOrWhiteSpace(json) || json.IndexOf("2005", StringComparison.OrdinalIgnoreCase) < 0)
		{
			return;
		}
		List<AddEventsType2005EventData> parsed = ParseType2005Nodes(json);
		if (parsed.Count == 0)
		{
			return;
		}
		// Registered even when result is null, so TryGet can still match later events by
		// signature.
		RegisterLoose(parsed);
		if (result == null)
		{
			return;
		}
		List<WardenObjectiveEventData> events = new List<WardenObjectiveEventData>();
		// The reference-identity visited set stops cycles in the object graph.
		CollectEvents(result, events, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
		if (events.Count == 0)
		{
			return;
		}
		// Queues give events sharing a signature distinct sidecars in document order.
		Dictionary<AddEventsType2005Signature, Queue<AddEventsType2005EventData>> bySignature = new Dictionary<AddEventsType2005Signature, Queue<AddEventsType2005EventData>>();
		foreach (AddEventsType2005EventData sidecar in parsed)
		{
			AddEventsType2005Signature sig = new AddEventsType2005Signature(sidecar.Count, sidecar.Enabled, sidecar.FogTransitionDuration, sidecar.Position);
			if (!bySignature.TryGetValue(sig, out Queue<AddEventsType2005EventData> queue))
			{
				queue = new Queue<AddEventsType2005EventData>();
				bySignature[sig] = queue;
			}
			queue.Enqueue(sidecar);
		}
		List<AddEventsType2005EventData> fallbackQueue = new List<AddEventsType2005EventData>(parsed);
		foreach (WardenObjectiveEventData eventData in events)
		{
			if ((int)eventData.Type != (int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup)
			{
				continue;
			}
			AddEventsType2005EventData sidecar = null;
			AddEventsType2005Signature sig = AddEventsType2005Signature.FromEvent(eventData);
			if (bySignature.TryGetValue(sig, out Queue<AddEventsType2005EventData> queue) && queue.Count > 0)
			{
				sidecar = queue.Dequeue();
			}
			else if (fallbackQueue.Count > 0)
			{
				// An unmatched event takes the earliest unused sidecar. With parsed A (Count 1)
				// and B (Count 2), an event with Count 2 dequeues B, then an event with Count 3
				// finds no queue and takes A.
				sidecar = fallbackQueue[0];
			}
			if (sidecar != null)
			{
				// Removed so a sidecar bound by signature is not handed out again as a fallback.
				fallbackQueue.Remove(sidecar);
				ByEventPointer[eventData.Pointer] = sidecar;
			}
		}
	}

	private static void RegisterLoose(IEnumerable<AddEventsType2005EventData> parsed)
	{
		foreach (AddEventsType2005EventData sidecar in parsed)
		{
			string looseFingerprint = GetLooseFingerprint(sidecar);
			if (RegisteredLooseFingerprints.Add(looseFingerprint))
			{
				AddEventsType2005Signature sig = new AddEventsType2005Signature(sidecar.Count, sidecar.Enabled, sidecar.FogTransitionDuration, sidecar.Position);
				if (!ByLooseSignature.TryGetValue(sig, out List<AddEventsType2005EventData> list))
				{
					list = new List<AddEventsType2005EventData>(1);
					ByLooseSignature[sig] = list;
				}
				list.Add(sidecar);
				LooseFallback.Add(sidecar);
			}
		}
	}

	/// <summary>
	/// Combines the four signature values, the nested event count, and a 17/31 rolling hash over
	/// each nested event's fields. Definitions differing only in fields not hashed here produce the
	/// same fingerprint, and the second one is not registered.
	/// </summary>
	private static string GetLooseFingerprint(AddEventsType2005EventData data)
	{
		int hash = 17;
		foreach (WardenObjectiveEventData child in data.Events)
		{
			hash = (hash * 31) + (int)child.Type;
			hash = (hash * 31) + child.Count;
			hash = (hash * 31) + child.LocalIndex.GetHashCode();
			hash = (hash * 31) + child.Layer.GetHashCode();
			hash = (hash * 31) + child.DimensionIndex.GetHashCode();
			hash = (hash * 31) + child.Position.GetHashCode();
			hash = (hash * 31) + child.FogTransitionDuration.GetHashCode();
		}
		return string.Join("|", data.Count, data.Enabled, data.FogTransitionDuration, data.Position.x, data.Position.y, data.Position.z, data.Events.Count, hash);
	}

	private static IEnumerable<string> EnumerateCandidateJsonFiles()
	{
		// Case-insensitive full paths, so a folder reached twice is scanned once.
		HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		AddRootIfExists(Paths.PluginPath, roots);
		AddRootIfExists(Path.Combine(Paths.BepInExRootPath, "GameData"), roots);
		AddRootIfExists(Path.Combine(Paths.BepInExRootPath, "Custom"), roots);
		foreach (string root in roots)
		{
			IEnumerable<string> files;
			try
			{
				// ToArray forces enumeration inside the try, so a directory error skips that root
				// instead of escaping the iterator.
				files = Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories).ToArray();
			}
			catch
			{
				continue;
			}
			foreach (string file in files)
			{
				yield return file;
			}
		}
	}

	private static void AddRootIfExists(string root, HashSet<string> roots)
	{
		if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
		{
			roots.Add(Path.GetFullPath(root));
		}
	}

	private static List<AddEventsType2005EventData> ParseType2005Nodes(string json)
	{
		List<AddEventsType2005EventData> parsed = new List<AddEventsType2005EventData>();
		try
		{
			// Trailing commas and comments are tolerated, and property lookups ignore case; any
			// parse error yields an empty list.
			JsonNode? root = JsonNode.Parse(json, new JsonNodeOptions
			{
				PropertyNameCaseInsensitive = true
			}, new JsonDocumentOptions
			{
				AllowTrailingCommas = true,
				CommentHandling = JsonCommentHandling.Skip
			});
			if (root != null)
			{
				TraverseJson(root, parsed);
			}
		}
		catch
		{
		}
		return parsed;
	}

	private static void TraverseJson(JsonNode node, List<AddEventsType2005EventData> output)
	{
		if (node is JsonObject obj)
		{
			// A matching object is still descended into, so Type 2005 objects nested in its Events
			// are collected as separate definitions too.
			if (IsType2005Object(obj))
			{
				output.Add(ParseEventData(obj));
			}
			foreach (KeyValuePair<string, JsonNode?> pair in obj)
			{
				if (pair.Value != null)
				{
					TraverseJson(pair.Value, output);
				}
			}
			return;
		}
		if (node is not JsonArray array)
		{
			return;
		}
		foreach (JsonNode item in array)
		{
			if (item != null)
			{
				TraverseJson(item, output);
			}
		}
	}

	private static bool IsType2005Object(JsonObject obj)
	{
		if (!obj.TryGetPropertyValue("Type", out JsonNode typeNode))
		{
			return false;
		}
		if (typeNode is JsonValue value)
		{
			if (value.TryGetValue<int>(out var numericType))
			{
				// Numeric Type is compared with the value of AddPlayersToAllDownEventGroup; a
				// string Type may be "2005" or that name, in any case.
				return numericType == (int)AddEventsCustomEventType.AddPlayersToAllDownEventGroup;
			}
			if (value.TryGetValue<string>(out string stringType))
			{
				return string.Equals(stringType, "2005", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(stringType, "AddPlayersToAllDownEventGroup", StringComparison.OrdinalIgnoreCase);
			}
		}
		return false;
	}

	private static AddEventsType2005EventData ParseEventData(JsonObject obj)
	{
		// A missing Enabled defaults to true, and the Has flags record which keys were present, so
		// ResolvePlayers can fall back to the vanilla event values.
		AddEventsType2005EventData data = new AddEventsType2005EventData
		{
			Count = ReadInt(obj, "Count"),
			HasEnabled = obj.ContainsKey("Enabled"),
			Enabled = ReadBool(obj, "Enabled", fallback: true),
			HasPosition = obj.ContainsKey("Position"),
			Position = ReadVector3(obj.TryGetPropertyValue("Position", out var position) ? position : null),
			HasFogTransitionDuration = obj.ContainsKey("FogTransitionDuration"),
			FogTransitionDuration = ReadFloat(obj, "FogTransitionDuration")
		};
		if (obj.TryGetPropertyValue("Events", out JsonNode eventsNode) && eventsNode != null)
		{
			data.Events = DeserializeEvents(eventsNode.ToJsonString());
		}
		return data;
	}

	private static List<WardenObjectiveEventData> DeserializeEvents(string json)
	{
		try
		{
			// The finally block clears the flag on every path; a failed deserialization logs a
			// warning and yields an empty list.
			_isDeserializingSidecarEvents = true;
			return EOSJson.Deserialize<List<WardenObjectiveEventData>>(json) ?? new List<WardenObjectiveEventData>();
		}
		catch (Exception ex)
		{
			AddEventsRuntime.Log?.LogWarning($"AddEvents Type 2005 could not deserialize nested Events: {ex.GetType().Name}: {ex.Message}");
			return new List<WardenObjectiveEventData>();
		}
		finally
		{
			_isDeserializingSidecarEvents = false;
		}
	}

	private static void CollectEvents(object? obj, List<WardenObjectiveEventData> output, HashSet<object> visited, int depth)
	{
		// Stops at null, at a depth beyond 12, or at an object already visited.
		if (obj == null || depth > 12 || !visited.Add(obj))
		{
			return;
		}
		if (obj is WardenObjectiveEventData eventData)
		{
			output.Add(eventData);
			// Events are collected but not descended into.
			return;
		}
		if (obj is IEnumerable enumerable && obj is not string)
		{
			foreach (object item in enumerable)
			{
				if (item != null)
				{
					CollectEvents(item, output, visited, depth + 1);
				}
			}
			return;
		}
		Type type = obj.GetType();
		if (!type.IsPrimitive && !type.IsEnum && type != typeof(string))
		{
			foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				// Indexers need arguments for GetValue, so they are skipped; getters that throw
				// are ignored.
				if (property.GetIndexParameters().Length != 0)
				{
					continue;
				}
				try
				{
					object value = property.GetValue(obj);
					if (value != null)
					{
						CollectEvents(value, output, visited, depth + 1);
					}
				}
				catch
				{
				}
			}
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				try
				{
					object value = field.GetValue(obj);
					if (value != null)
					{
						CollectEvents(value, output, visited, depth + 1);
					}
				}
				catch
				{
				}
			}
		}
	}

	private static int ReadInt(JsonObject node, string name, int fallback = 0)
	{
		try
		{
			if (node.TryGetPropertyValue(name, out JsonNode n) && n is JsonValue value)
			{
				if (value.TryGetValue<int>(out var result))
				{
					return result;
				}
				// Numbers sent as strings are accepted, so "3" gives 3; anything else gives the
				// fallback.
				if (value.TryGetValue<string>(out string text) && int.TryParse(text, out result))
				{
					return result;
				}
			}
		}
		catch
		{
		}
		return fallback;
	}

	private static float ReadFloat(JsonObject node, string name, float fallback = 0f)
	{
		try
		{
			if (node.TryGetPropertyValue(name, out JsonNode n) && n is JsonValue value)
			{
				if (value.TryGetValue<float>(out var result))
				{
					return result;
				}
				if (value.TryGetValue<double>(out var doubleValue))
				{
					return (float)doubleValue;
				}
				// The invariant culture makes "1.5" parse the same in every locale.
				if (value.TryGetValue<string>(out string text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				{
					return result;
				}
			}
		}
		catch
		{
		}
		return fallback;
	}

	private static bool ReadBool(JsonObject node, string name, bool fallback = false)
	{
		try
		{
			if (node.TryGetPropertyValue(name, out JsonNode n) && n is JsonValue value)
			{
				if (value.TryGetValue<bool>(out var result))
				{
					return result;
				}
				// bool.TryParse accepts strings such as "true" or "False".
				if (value.TryGetValue<string>(out string text) && bool.TryParse(text, out result))
				{
					return result;
				}
			}
		}
		catch
		{
		}
		return fallback;
	}

	private static Vector3 ReadVector3(JsonNode? node)
	{
		// A missing or non-object Position gives zero, and any missing component reads as 0.
		if (node is not JsonObject obj)
		{
			return Vector3.zero;
		}
		return new Vector3(ReadFloat(obj, "x"), ReadFloat(obj, "y"), ReadFloat(obj, "z"));
	}
}
