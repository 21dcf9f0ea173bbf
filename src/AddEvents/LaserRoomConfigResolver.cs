/*
 * Turns a MainLevelLayout value from an external JSON config into a numeric layout id. It tries,
 * in order: a JSON number, a numeric string, a GUID looked up in a persistent-ID file, and a
 * LevelLayoutDataBlock name. The GUID map is loaded lazily, once, under a lock. Its folder comes
 * from a PartialDataPath static property that reflection finds on the partial-blocks plugin, or
 * else from the first "_persistentID.json" found under the plugin folder. That file is read as a
 * JSON array or object, with a regex scan if JSON parsing throws, and failures are logged with
 * throttling instead of being thrown.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AddEvents
{
    internal static class LaserRoomConfigResolver
    {

        /// <summary>
        /// Returns true only for a nonzero id. Numeric forms are tried first, so the string " 1234
        /// " trims to "1234" and resolves as 1234 before any GUID or block lookup. A numeric 0 sets
        /// the id to 0 and returns false at once, without trying the other forms.
        /// </summary>
        internal static bool TryResolveMainLevelLayoutForExternalConfig(System.Text.Json.JsonElement element, out uint mainLevelLayout, out string resolvedBy)
        {
            mainLevelLayout = 0;
            resolvedBy = string.Empty;

            try
            {
                // A number that does not fit a uint, such as -1 or 3.5, fails here and then fails
                // the String check below, so it returns false.
                if (element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetUInt32(out uint numeric))
                {
                    mainLevelLayout = numeric;
                    resolvedBy = "numeric";
                    return numeric != 0;
                }

                if (element.ValueKind != System.Text.Json.JsonValueKind.String)
                {
                    return false;
                }

                string raw = element.GetString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return false;
                }

                if (uint.TryParse(raw, out uint directNumeric))
                {
                    mainLevelLayout = directNumeric;
                    resolvedBy = "numeric string";
                    return directNumeric != 0;
                }

                // A GUID that maps to 0 is treated as a miss, so the string is then tried as a
                // data block name.
                if (MTFOPartialDataIdResolver.TryResolve(raw, out uint guidId) && guidId != 0)
                {
                    mainLevelLayout = guidId;
                    resolvedBy = "MTFO PartialData:" + raw;
                    return true;
                }

                // A block found by name whose id is 0 falls through to the final false.
                if (GameData.GameDataBlockBase<GameData.LevelLayoutDataBlock>.HasBlock(raw))
                {
                    uint id = GameData.GameDataBlockBase<GameData.LevelLayoutDataBlock>.GetBlockID(raw);
                    if (id != 0)
                    {
                        mainLevelLayout = id;
                        resolvedBy = "LevelLayoutDataBlock:" + raw;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                AddEventsRuntime.LogThrottled("LaserRoom MainLevelLayout resolver failed: " + ex.Message);
            }

            return false;
        }
    }

    internal static class MTFOPartialDataIdResolver
    {
        private const string PartialDataPluginGuid = "MTFO.Extension.PartialBlocks";
        private const string IdFileName = "_persistentID.json";
        /// <summary>
        /// Guards both fields below, since TryResolve may run from several threads.
        /// </summary>
        private static readonly object Sync = new();
        private static Dictionary<string, uint>? _guidToId;
        /// <summary>
        /// Once set, loading is never retried, so a missing file or a failed parse leaves _guidToId
        /// null for the life of the process.
        /// </summary>
        private static bool _loadAttempted;

        /// <summary>
        /// The guid is trimmed before lookup, and the map ignores case, so " ABC " finds an entry
        /// stored as "abc".
        /// </summary>
        internal static bool TryResolve(string guid, out uint id)
        {
            id = 0;
            if (string.IsNullOrWhiteSpace(guid)) return false;
            EnsureLoaded();
            lock (Sync)
                return _guidToId != null && _guidToId.TryGetValue(guid.Trim(), out id);
        }

        private static void EnsureLoaded()
        {
            lock (Sync)
            {
                if (_loadAttempted) return;
                // Set before the load runs, so an exception thrown part way through still counts
                // as an attempt.
                _loadAttempted = true;
                try
                {
                    string? partialDataPath = TryGetPartialDataPathFromPlugin();
                    if (string.IsNullOrWhiteSpace(partialDataPath)) return;

                    string idFilePath = Path.Combine(partialDataPath, IdFileName);
                    if (!File.Exists(idFilePath)) return;

                    Dictionary<string, uint> mapping = ReadPersistentIdFile(idFilePath);
                    // An empty mapping is not stored, so lookups treat it the same as a missing
                    // file.
                    if (mapping.Count > 0) _guidToId = mapping;
                }
                catch (Exception ex)
                {
                    AddEventsRuntime.LogThrottled("MTFO PartialData persistentID resolver failed: " + ex.Message);
                }
            }
        }

        private static string? TryGetPartialDataPathFromPlugin()
        {
            try
            {
                // Any reflection failure is swallowed, and control falls through to the
                // file-system scan.
                if (IL2CPPChainloader.Instance.Plugins.TryGetValue(PartialDataPluginGuid, out PluginInfo info))
                {
                    Assembly? assembly = info?.Instance?.GetType()?.Assembly;
                    if (assembly is not null)
                    {
                        Type? manager = assembly.GetTypes()
                            .FirstOrDefault(t => string.Equals(t.Name, "PartialDataManager", StringComparison.Ordinal));
                        if (manager?.GetProperty("PartialDataPath", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is string pathFromPlugin
                            && !string.IsNullOrWhiteSpace(pathFromPlugin))
                            return pathFromPlugin;
                    }
                }
            }
            catch { }
            // Also reached when the plugin is absent, or when its property is missing, null or
            // blank.
            return DiscoverPartialDataPathFromFileSystem();
        }

        private static string DiscoverPartialDataPathFromFileSystem()
        {
            try
            {
                // The first match found wins, and enumeration order depends on the file system.
                foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, IdFileName, SearchOption.AllDirectories))
                {
                    string? directory = Path.GetDirectoryName(file);
                    if (!string.IsNullOrWhiteSpace(directory)) return directory;
                }
            }
            catch { }
            return string.Empty;
        }

        private static Dictionary<string, uint> ReadPersistentIdFile(string idFilePath)
        {
            // Case-insensitive keys, where later duplicates overwrite earlier ones.
            // File.ReadAllText sits outside the try, so I/O errors propagate to EnsureLoaded's
            // handler.
            Dictionary<string, uint> mapping = new(StringComparer.OrdinalIgnoreCase);
            string fileContents = File.ReadAllText(idFilePath);
            try
            {
                using JsonDocument document = JsonDocument.Parse(fileContents, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (document.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement entry in document.RootElement.EnumerateArray())
                        if (TryReadGuidEntry(entry, out string guid, out uint id)) mapping[guid] = id;
                }
                else if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Object form maps property name to id. Unlike array entries, an id of 0 is
                    // accepted here.
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                        if (TryReadUIntElement(property.Value, out uint id) && !string.IsNullOrWhiteSpace(property.Name)) mapping[property.Name.Trim()] = id;
                }
            }
            catch
            {
                // Matches flat objects with no nested braces, where a "GUID" string appears before
                // a numeric "ID". For example, {"GUID":"a\"b","ID":12} captures a\"b, which
                // Regex.Unescape turns into a"b, with id 12. An ID too large for a uint fails
                // TryParse and is skipped.
                foreach (Match match in Regex.Matches(fileContents, "\\{[^{}]*\\\"GUID\\\"\\s*:\\s*\\\"(?<guid>(?:\\\\.|[^\\\"])*)\\\"[^{}]*\\\"ID\\\"\\s*:\\s*(?<id>\\d+)[^{}]*\\}", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant))
                {
                    string guid = Regex.Unescape(match.Groups["guid"].Value).Trim();
                    if (!string.IsNullOrWhiteSpace(guid) && uint.TryParse(match.Groups["id"].Value, out uint id)) mapping[guid] = id;
                }
            }
            return mapping;
        }

        /// <summary>
        /// Any key matching GUID or persistentID, ignoring case, sets the guid. Non-string values
        /// use their raw JSON text, and a later matching key overwrites an earlier one. The entry
        /// counts only with a non-blank guid and a nonzero id.
        /// </summary>
        private static bool TryReadGuidEntry(JsonElement entry, out string guid, out uint id)
        {
            guid = string.Empty;
            id = 0;
            if (entry.ValueKind != JsonValueKind.Object) return false;
            foreach (JsonProperty p in entry.EnumerateObject())
            {
                if (string.Equals(p.Name, "GUID", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, "Guid", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, "persistentID", StringComparison.OrdinalIgnoreCase))
                    guid = p.Value.ValueKind == JsonValueKind.String ? (p.Value.GetString() ?? string.Empty).Trim() : p.Value.ToString().Trim();
                else if (string.Equals(p.Name, "ID", StringComparison.OrdinalIgnoreCase) || string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase))
                    TryReadUIntElement(p.Value, out id);
            }
            return !string.IsNullOrWhiteSpace(guid) && id != 0;
        }

        private static bool TryReadUIntElement(JsonElement element, out uint id)
        {
            id = 0;
            // Accepts a whole number within uint range, or a string such as "17". Negative,
            // fractional or out-of-range values return false with id 0.
            if (element.ValueKind == JsonValueKind.Number && element.TryGetUInt32(out uint numeric)) { id = numeric; return true; }
            if (element.ValueKind == JsonValueKind.String && uint.TryParse(element.GetString(), out uint parsed)) { id = parsed; return true; }
            return false;
        }
    }
}
