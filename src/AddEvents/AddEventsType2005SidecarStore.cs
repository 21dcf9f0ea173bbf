using BepInEx;
using BepInEx.Logging;
using ExtraObjectiveSetup.JSON;
using GameData;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

namespace AddEvents;

internal static class AddEventsType2005SidecarStore
{
	private static readonly Dictionary<IntPtr, AddEventsType2005EventData> ByEventPointer = new Dictionary<IntPtr, AddEventsType2005EventData>();

	private static readonly Dictionary<AddEventsType2005Signature, List<AddEventsType2005EventData>> ByLooseSignature = new Dictionary<AddEventsType2005Signature, List<AddEventsType2005EventData>>();

	private static readonly List<AddEventsType2005EventData> LooseFallback = new List<AddEventsType2005EventData>();

	private static readonly HashSet<string> RegisteredLooseFingerprints = new HashSet<string>(StringComparer.Ordinal);

	private static readonly HashSet<AddEventsType2005Signature> AmbiguousWarningPrinted = new HashSet<AddEventsType2005Signature>();

	private static bool _isDeserializingSidecarEvents;

	private static bool _diskScanned;

	internal static bool TryGet(WardenObjectiveEventData eventData, out AddEventsType2005EventData data)
	{
		if ((eventData != null) && ByEventPointer.TryGetValue(eventData.Pointer, out data))
		{
			return true;
		}
		if (eventData != null)
		{
			AddEventsType2005Signature key = AddEventsType2005Signature.FromEvent(eventData);
			if (ByLooseSignature.TryGetValue(key, out List<AddEventsType2005EventData> value) && value.Count > 0)
			{
				data = value[0];
				if ((value.Count > 1) && AmbiguousWarningPrinted.Add(key))
				{
					AddEventsRuntime.Log?.LogWarning("AddEvents Type 2005 sidecar fallback matched multiple definitions with the same vanilla signature. Using the first match. Make Count/Position/FogTransitionDuration/Enabled unique if this is not intended.");
				}
				ByEventPointer[eventData.Pointer] = data;
				return true;
			}
		}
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
		int num = 0;
		int num2 = 0;
		int num3 = 0;
		try
		{
			foreach (string item in EnumerateCandidateJsonFiles())
			{
				num++;
				string json;
				try
				{
					json = File.ReadAllText(item);
				}
				catch
				{
					continue;
				}
				if (json.IndexOf("2005", StringComparison.OrdinalIgnoreCase) < 0)
				{
					continue;
				}
				List<AddEventsType2005EventData> list = ParseType2005Nodes(json);
				if (list.Count != 0)
				{
					num2++;
					num3 += list.Count;
					RegisterLoose(list);
				}
			}
		}
		catch (Exception ex)
		{
			AddEventsRuntime.Log?.LogWarning($"AddEvents Type 2005 disk sidecar scan failed: {ex.GetType().Name}: {ex.Message}");
		}
		if (num3 > 0)
		{
			AddEventsRuntime.Log?.LogMessage($"AddEvents Type 2005 disk sidecar scan complete. FilesScanned={num}, FilesWithType2005={num2}, Definitions={num3}.");
		}
		else
		{
			AddEventsRuntime.Log?.LogDebug($"AddEvents Type 2005 disk sidecar scan complete. FilesScanned={num}, Definitions=0.");
		}
	}

	internal static void Capture(string json, object result)
	{
		if (_isDeserializingSidecarEvents || string.IsNullOrWhiteSpace(json) || json.IndexOf("2005", StringComparison.OrdinalIgnoreCase) < 0)
		{
			return;
		}
		List<AddEventsType2005EventData> list = ParseType2005Nodes(json);
		if (list.Count == 0)
		{
			return;
		}
		RegisterLoose(list);
		if (result == null)
		{
			return;
		}
		List<WardenObjectiveEventData> list2 = new List<WardenObjectiveEventData>();
		CollectEvents(result, list2, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
		if (list2.Count == 0)
		{
			return;
		}
		Dictionary<AddEventsType2005Signature, Queue<AddEventsType2005EventData>> dictionary = new Dictionary<AddEventsType2005Signature, Queue<AddEventsType2005EventData>>();
		foreach (AddEventsType2005EventData item in list)
		{
			AddEventsType2005Signature key = new AddEventsType2005Signature(item.Count, item.Enabled, item.FogTransitionDuration, item.Position);
			if (!dictionary.TryGetValue(key, out Queue<AddEventsType2005EventData> value))
			{
				value = new Queue<AddEventsType2005EventData>();
				dictionary[key] = value;
			}
			value.Enqueue(item);
		}
		List<AddEventsType2005EventData> queue = new List<AddEventsType2005EventData>(list);
		foreach (WardenObjectiveEventData item2 in list2)
		{
			if ((int)item2.Type != 2005)
			{
				continue;
			}
			AddEventsType2005EventData value3 = null;
			AddEventsType2005Signature key2 = AddEventsType2005Signature.FromEvent(item2);
			if (dictionary.TryGetValue(key2, out Queue<AddEventsType2005EventData> value2) && value2.Count > 0)
			{
				value3 = value2.Dequeue();
			}
			else if (queue.Count > 0)
			{
				value3 = queue[0];
			}
			if (value3 != null)
			{
				queue.Remove(value3);
				ByEventPointer[item2.Pointer] = value3;
			}
		}
	}

	private static void RegisterLoose(IEnumerable<AddEventsType2005EventData> parsed)
	{
		foreach (AddEventsType2005EventData item in parsed)
		{
			string looseFingerprint = GetLooseFingerprint(item);
			if (RegisteredLooseFingerprints.Add(looseFingerprint))
			{
				AddEventsType2005Signature key = new AddEventsType2005Signature(item.Count, item.Enabled, item.FogTransitionDuration, item.Position);
				if (!ByLooseSignature.TryGetValue(key, out List<AddEventsType2005EventData> value))
				{
					value = new List<AddEventsType2005EventData>(1);
					ByLooseSignature[key] = value;
				}
				value.Add(item);
				LooseFallback.Add(item);
			}
		}
	}

	private static string GetLooseFingerprint(AddEventsType2005EventData data)
	{
		int num = 17;
		foreach (WardenObjectiveEventData @event in data.Events)
		{
			num = (num * 31) + (int)@event.Type;
			num = (num * 31) + @event.Count;
			num = (num * 31) + @event.LocalIndex.GetHashCode();
			num = (num * 31) + @event.Layer.GetHashCode();
			num = (num * 31) + @event.DimensionIndex.GetHashCode();
			num = (num * 31) + @event.Position.GetHashCode();
			num = (num * 31) + @event.FogTransitionDuration.GetHashCode();
		}
		return string.Join("|", data.Count, data.Enabled, data.FogTransitionDuration, data.Position.x, data.Position.y, data.Position.z, data.Events.Count, num);
	}

	private static IEnumerable<string> EnumerateCandidateJsonFiles()
	{
		HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		AddRootIfExists(Paths.PluginPath, roots);
		AddRootIfExists(Path.Combine(Paths.BepInExRootPath, "GameData"), roots);
		AddRootIfExists(Path.Combine(Paths.BepInExRootPath, "Custom"), roots);
		foreach (string root in roots)
		{
			IEnumerable<string> files;
			try
			{
				files = Enumerable.ToArray(Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories));
			}
			catch
			{
				continue;
			}
			foreach (string item in files)
			{
				yield return item;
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
		List<AddEventsType2005EventData> list = new List<AddEventsType2005EventData>();
		try
		{
			JsonNode? jsonNode = JsonNode.Parse(json, new JsonNodeOptions
			{
				PropertyNameCaseInsensitive = true
			}, new JsonDocumentOptions
			{
				AllowTrailingCommas = true,
				CommentHandling = JsonCommentHandling.Skip
			});
			if (jsonNode != null)
			{
				TraverseJson(jsonNode, list);
			}
		}
		catch
		{
		}
		return list;
	}

	private static void TraverseJson(JsonNode node, List<AddEventsType2005EventData> output)
	{
		if (node is JsonObject obj)
		{
			if (IsType2005Object(obj))
			{
				output.Add(ParseEventData(obj));
			}
			{
				foreach (KeyValuePair<string, JsonNode?> item in obj)
				{
					if (item.Value != null)
					{
						TraverseJson(item.Value, output);
					}
				}
				return;
			}
		}
		if (!(node is JsonArray jsonArray))
		{
			return;
		}
		foreach (JsonNode item2 in jsonArray)
		{
			if (item2 != null)
			{
				TraverseJson(item2, output);
			}
		}
	}

	private static bool IsType2005Object(JsonObject obj)
	{
		if (!obj.TryGetPropertyValue("Type", out JsonNode value))
		{
			return false;
		}
		if (value is JsonValue val)
		{
			if (val.TryGetValue<int>(out var value2))
			{
				return value2 == 2005;
			}
			if (val.TryGetValue<string>(out string value3))
			{
				if (!string.Equals(value3, "2005", StringComparison.OrdinalIgnoreCase))
				{
					return string.Equals(value3, "AddPlayersToAllDownEventGroup", StringComparison.OrdinalIgnoreCase);
				}
				return true;
			}
		}
		return false;
	}

	private static AddEventsType2005EventData ParseEventData(JsonObject obj)
	{
		AddEventsType2005EventData addEventsType2005EventData = new AddEventsType2005EventData
		{
			Count = ReadInt(obj, "Count"),
			HasEnabled = obj.ContainsKey("Enabled"),
			Enabled = ReadBool(obj, "Enabled", fallback: true),
			HasPosition = obj.ContainsKey("Position"),
			Position = ReadVector3(obj.TryGetPropertyValue("Position", out var value) ? value : null),
			HasFogTransitionDuration = obj.ContainsKey("FogTransitionDuration"),
			FogTransitionDuration = ReadFloat(obj, "FogTransitionDuration")
		};
		if (obj.TryGetPropertyValue("Events", out JsonNode value2) && value2 != null)
		{
			addEventsType2005EventData.Events = DeserializeEvents(value2.ToJsonString());
		}
		return addEventsType2005EventData;
	}

	private static List<WardenObjectiveEventData> DeserializeEvents(string json)
	{
		try
		{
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
		if (obj == null || depth > 12 || !visited.Add(obj))
		{
			return;
		}
		if (obj is WardenObjectiveEventData item)
		{
			output.Add(item);
			return;
		}
		if (obj is IEnumerable enumerable && !(obj is string))
		{
			foreach (object item2 in enumerable)
			{
				if (item2 != null)
				{
					CollectEvents(item2, output, visited, depth + 1);
				}
			}
			return;
		}
		Type type = obj.GetType();
		if (!type.IsPrimitive && !type.IsEnum && type != typeof(string))
		{
			PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			for (int i = 0; i < properties.Length; i++)
			{
				PropertyInfo propertyInfo = properties[i];
				if (propertyInfo.GetIndexParameters().Length != 0)
				{
					continue;
				}
				try
				{
					object value = propertyInfo.GetValue(obj);
					if (value != null)
					{
						CollectEvents(value, output, visited, depth + 1);
					}
				}
				catch
				{
				}
			}
			FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			for (int j = 0; j < fields.Length; j++)
			{
				FieldInfo fieldInfo = fields[j];
				try
				{
					object value2 = fieldInfo.GetValue(obj);
					if (value2 != null)
					{
						CollectEvents(value2, output, visited, depth + 1);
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
			if (node.TryGetPropertyValue(name, out JsonNode value) && value is JsonValue val)
			{
				if (val.TryGetValue<int>(out var value2))
				{
					return value2;
				}
				if (val.TryGetValue<string>(out string value3) && int.TryParse(value3, out value2))
				{
					return value2;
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
			if (node.TryGetPropertyValue(name, out JsonNode value) && value is JsonValue val)
			{
				if (val.TryGetValue<float>(out var value2))
				{
					return value2;
				}
				if (val.TryGetValue<double>(out var value3))
				{
					return (float)value3;
				}
				if (val.TryGetValue<string>(out string value4) && float.TryParse(value4, NumberStyles.Float, CultureInfo.InvariantCulture, out value2))
				{
					return value2;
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
			if (node.TryGetPropertyValue(name, out JsonNode value) && value is JsonValue val)
			{
				if (val.TryGetValue<bool>(out var value2))
				{
					return value2;
				}
				if (val.TryGetValue<string>(out string value3) && bool.TryParse(value3, out value2))
				{
					return value2;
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
		if (!(node is JsonObject node2))
		{
			return Vector3.zero;
		}
		return new Vector3(ReadFloat(node2, "x"), ReadFloat(node2, "y"), ReadFloat(node2, "z"));
	}
}
