/*
 * Loads laser room definitions from JSON files in a custom folder, keys them by a resolved main
 * level layout id, and spawns one laser GameObject per sensor when a level finishes building. The
 * constructor hooks Build to level build completion and Clear to level cleanup; Init prepares the
 * folder, loads every file and listens for live edits. Build re-reads the folder, with a cache
 * keyed on each file's write time and length, and picks the definitions for the active
 * expedition's layout. It expands each enabled definition into per-sensor build items and either
 * builds them at once or hands them to a frame-spread driver. A generation counter bumped by Clear
 * invalidates pending deferred items, and a per-Count desired state lets toggle events reach
 * lasers built later.
 */
using ExtraObjectiveSetup.BaseClasses;
using GameData;
using GTFO.API;
using GTFO.API.Utilities;
using MTFO.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace AddEvents
{
    /// <summary>
    /// Singleton whose per-level state (lasers, desired states, generation) is reset by Clear,
    /// while loaded definitions and the file cache persist across levels.
    /// </summary>
    internal sealed class LaserRoomManager
    {
        /// <summary>
        /// More build items than this go to the deferred driver, and this many or fewer are built
        /// in the same call. For example, two definitions with 5 sensors each make 10 items, which
        /// are deferred.
        /// </summary>
        private const int ImmediateBuildLimit = 8;
        /// <summary>
        /// Batch size passed to the deferred driver on Begin.
        /// </summary>
        private const int DeferredBuildPerFrame = 4;

        /// <summary>
        /// The static initializer runs the private constructor once, so the level event hooks are
        /// attached a single time.
        /// </summary>
        public static LaserRoomManager Current { get; } = new();

        /// <summary>
        /// Folder under the MTFO custom path that is scanned for *.json, including the generated
        /// Template.json.
        /// </summary>
        private readonly string _definitionPath = Path.Combine(MTFOPathAPI.CustomPath, "AddEvents", "LaserRoom");
        /// <summary>
        /// One definition set per resolved layout id; when two files resolve to the same id, the
        /// one processed later replaces the earlier.
        /// </summary>
        private readonly Dictionary<uint, GenericExpeditionDefinition<LaserRoomDefinition>> _definitions = new();
        /// <summary>
        /// Live components grouped by definition Count, the id that toggle events address;
        /// definitions sharing a Count share one list.
        /// </summary>
        private readonly Dictionary<int, List<LaserRoomComponent>> _lasers = new();
        /// <summary>
        /// Parsed files keyed by full path, compared case-insensitively, reused while the file's
        /// last write ticks and length are unchanged.
        /// </summary>
        private readonly Dictionary<string, CachedLaserRoomDefinitionFile> _definitionCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Wanted on/off state per Count, kept until Clear so lasers created after a toggle event
        /// still honor it.
        /// </summary>
        private readonly Dictionary<int, bool> _desiredEnabledStates = new();
        private LiveEditListener? _liveEditListener;
        private LaserRoomBuildDriver? _buildDriver;
        /// <summary>
        /// Incremented by every Clear; deferred work tagged with an older value is rejected.
        /// </summary>
        private int _buildGeneration;

        private LaserRoomManager()
        {
            LevelAPI.OnBuildDone += Build;
            LevelAPI.OnLevelCleanup += Clear;
        }

        /// <summary>
        /// Errors are logged rather than thrown. Definitions are reloaded on every call, but the
        /// live edit listener is created only on the first successful pass.
        /// </summary>
        internal void Init()
        {
            try
            {
                EnsureDefinitionPath();
                ReloadDefinitionsFromDisk();

                // Prevents a second call from attaching another FileChanged handler.
                if (_liveEditListener == null)
                {
                    _liveEditListener = LiveEdit.CreateListener(_definitionPath, "*.json", true);
                    _liveEditListener.FileChanged += FileChanged;
                }

                AddEventsRuntime.Log?.LogMessage($"LaserRoom definitions path: '{_definitionPath}'.");
            }
            catch (Exception e)
            {
                AddEventsRuntime.Log?.LogError($"LaserRoom Init failed: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// The template is written only when missing, so edits to an existing Template.json are
        /// kept.
        /// </summary>
        private void EnsureDefinitionPath()
        {
            Directory.CreateDirectory(_definitionPath);

            string templatePath = Path.Combine(_definitionPath, "Template.json");
            if (File.Exists(templatePath))
            {
                return;
            }

            File.WriteAllText(templatePath, CreateTemplateJson());
            AddEventsRuntime.Log?.LogMessage($"LaserRoom template generated: '{templatePath}'.");
        }

        /// <summary>
        /// Example file showing the full definition shape; MainLevelLayout is given as a string and
        /// turned into an id by LaserRoomConfigResolver during loading.
        /// </summary>
        private string CreateTemplateJson()
        {
            return "{\n" +
                   "  \"MainLevelLayout\": \"Layout-T-L1\",\n" +
                   "  \"Definitions\": [\n" +
                   "    {\n" +
                   "      \"Count\": 0,\n" +
                   "      \"Enabled\": true,\n" +
                   "      \"StartEnabled\": true,\n" +
                   "      \"Radius\": 0.06,\n" +
                   "      \"DamagePerSecond\": 8.0,\n" +
                   "      \"DamagePlayers\": true,\n" +
                   "      \"VisualLayers\": 1,\n" +
                   "      \"CoreWidthScale\": 1.0,\n" +
                   "      \"GlowWidthScale\": 1.0,\n" +
                   "      \"LightIntensity\": 0.0,\n" +
                   "      \"LightRange\": 3.0,\n" +
                   "      \"Color\": { \"r\": 1.0, \"g\": 0.0, \"b\": 0.0, \"a\": 1.0 },\n" +
                   "      \"SensorType\": \"BASIC\",\n" +
                   "      \"MovingSpeedMulti\": 1.0,\n" +
                   "      \"LaserGroup\": [\n" +
                   "        {\n" +
                   "          \"StartPosition\": { \"x\": 100.0, \"y\": 1.5, \"z\": -50.0 },\n" +
                   "          \"EndPosition\": { \"x\": 112.0, \"y\": 1.5, \"z\": -50.0 },\n" +
                   "          \"MovingPosition\": [\n" +
                   "            { \"x\": 100.0, \"y\": 1.5, \"z\": -50.0 }\n" +
                   "          ]\n" +
                   "        }\n" +
                   "      ]\n" +
                   "    }\n" +
                   "  ]\n" +
                   "}\n";
        }

        /// <summary>
        /// Parses the changed file and merges it into _definitions straight away. Lasers already in
        /// the level are not rebuilt here; the next Build reloads from disk anyway.
        /// </summary>
        private void FileChanged(LiveEditEventArgs e)
        {
            AddEventsRuntime.Log?.LogMessage($"LaserRoom LiveEdit file changed: '{e.FullPath}'.");
            LiveEdit.TryReadFileContent(e.FullPath, (content) =>
            {
                // On a parse or resolve failure the previously loaded definitions stay in place.
                if (!TryLoadDefinitionContent(content, e.FullPath, out uint mainLevelLayout, out var conf) || conf == null)
                {
                    return;
                }

                TryRefreshDefinitionCache(e.FullPath, mainLevelLayout, conf);
                // If the edited file now resolves to a different layout, the entry for its old
                // layout remains until the next full reload.
                AddDefinitions(mainLevelLayout, conf, e.FullPath);
            });
        }

        /// <summary>
        /// Collects into a fresh dictionary and then replaces _definitions wholesale. Layouts from
        /// deleted or now-failing files disappear unless another file supplies them.
        /// </summary>
        private void ReloadDefinitionsFromDisk()
        {
            var loadedDefinitions = new Dictionary<uint, GenericExpeditionDefinition<LaserRoomDefinition>>();
            int filesLoaded = 0;
            int filesFailed = 0;
            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string file in Directory.EnumerateFiles(_definitionPath, "*.json"))
            {
                try
                {
                    // Recorded before loading, so PruneDefinitionCache only drops entries for
                    // files that no longer exist.
                    seenFiles.Add(file);
                    if (!TryLoadDefinitionFile(file, out uint mainLevelLayout, out var conf) || conf == null)
                    {
                        filesFailed++;
                        continue;
                    }

                    AddDefinitions(loadedDefinitions, mainLevelLayout, conf, file);
                    filesLoaded++;
                }
                catch (Exception e)
                {
                    filesFailed++;
                    // Forces the next reload to re-read this file instead of trusting a cache
                    // entry.
                    _definitionCache.Remove(file);
                    AddEventsRuntime.Log?.LogError($"LaserRoom config load failed for '{file}': {e.GetType().Name}: {e.Message}");
                }
            }

            PruneDefinitionCache(seenFiles);
            _definitions.Clear();
            foreach (var kvp in loadedDefinitions)
            {
                _definitions[kvp.Key] = kvp.Value;
            }

            string layouts = loadedDefinitions.Count == 0
                ? "<none>"
                : string.Join(",", loadedDefinitions.Keys.OrderBy(id => id));
            AddEventsRuntime.Log?.LogMessage(
                $"LaserRoom config reload complete. FilesLoaded={filesLoaded}, FilesFailed={filesFailed}, MainLevelLayouts={layouts}.");
        }

        /// <summary>
        /// A cache hit requires both identical last-write ticks and identical length. On a hit, the
        /// same deserialized object is returned again, so components from different builds share
        /// definition instances.
        /// </summary>
        private bool TryLoadDefinitionFile(string file, out uint mainLevelLayout, out GenericExpeditionDefinition<LaserRoomDefinition>? conf)
        {
            mainLevelLayout = 0;
            conf = null;
            var fileInfo = new FileInfo(file);

            if (_definitionCache.TryGetValue(file, out var cached) &&
                cached.LastWriteUtcTicks == fileInfo.LastWriteTimeUtc.Ticks &&
                cached.Length == fileInfo.Length)
            {
                mainLevelLayout = cached.MainLevelLayout;
                conf = cached.Definition;
                return conf != null;
            }

            // Read errors propagate to the caller's catch, which counts the file as failed.
            string content = File.ReadAllText(file);
            if (!TryLoadDefinitionContent(content, file, out mainLevelLayout, out conf) || conf == null)
            {
                _definitionCache.Remove(file);
                return false;
            }

            _definitionCache[file] = new CachedLaserRoomDefinitionFile(
                fileInfo.LastWriteTimeUtc.Ticks,
                fileInfo.Length,
                mainLevelLayout,
                conf);
            return true;
        }

        /// <summary>
        /// Parses with comments and trailing commas allowed, finds MainLevelLayout by
        /// case-insensitive name and resolves it, then rewrites it as a number before deserializing
        /// with EOSJson. Every failure path logs and returns false, because exceptions are caught
        /// here.
        /// </summary>
        private bool TryLoadDefinitionContent(string content, string file, out uint mainLevelLayout, out GenericExpeditionDefinition<LaserRoomDefinition>? conf)
        {
            mainLevelLayout = 0;
            conf = null;

            try
            {
                using var document = JsonDocument.Parse(content, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                });

                // If the root is not a JSON object, EnumerateObject throws and the catch below
                // reports a parse failure.
                if (!TryGetPropertyCaseInsensitive(document.RootElement, "MainLevelLayout", out var layoutElement))
                {
                    AddEventsRuntime.Log?.LogError($"LaserRoom config '{file}' is missing MainLevelLayout.");
                    return false;
                }

                if (!LaserRoomConfigResolver.TryResolveMainLevelLayoutForExternalConfig(layoutElement, out mainLevelLayout, out var layoutSource))
                {
                    AddEventsRuntime.Log?.LogError($"LaserRoom config '{file}' MainLevelLayout could not be resolved: {layoutElement}.");
                    return false;
                }

                // The deserializer then sees a plain numeric layout even when the file wrote a
                // name.
                var normalizedContent = RewriteMainLevelLayout(document.RootElement, mainLevelLayout);
                conf = ExtraObjectiveSetup.JSON.EOSJson.Deserialize<GenericExpeditionDefinition<LaserRoomDefinition>>(normalizedContent);
                if (conf == null)
                {
                    AddEventsRuntime.Log?.LogError($"LaserRoom config '{file}' deserialized to null.");
                    return false;
                }

                // Reassigned after deserialization so the object carries the resolved id.
                conf.MainLevelLayout = mainLevelLayout;
                AddEventsRuntime.Log?.LogMessage($"LaserRoom config '{file}' MainLevelLayout resolved as {mainLevelLayout} ({layoutSource}).");
                return true;
            }
            catch (Exception e)
            {
                AddEventsRuntime.Log?.LogError($"LaserRoom config '{file}' parse failed: {e.GetType().Name}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the first property whose name matches ignoring case, in document order.
        /// </summary>
        private static bool TryGetPropertyCaseInsensitive(JsonElement element, string name, out JsonElement value)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Copies each root property unchanged except any named MainLevelLayout in any casing,
        /// which is written as the numeric id. For example,
        /// {"mainLevelLayout":"Layout-T-L1","Definitions":[...]} becomes
        /// {"MainLevelLayout":N,"Definitions":[...]} with N the resolved id.
        /// </summary>
        private static string RewriteMainLevelLayout(JsonElement root, uint mainLevelLayout)
        {
            using var buffer = new MemoryStream();
            // The writer's scope closes before the buffer is read, so disposing it flushes all
            // pending bytes into the stream.
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false }))
            {
                writer.WriteStartObject();
                foreach (var property in root.EnumerateObject())
                {
                    if (string.Equals(property.Name, "MainLevelLayout", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteNumber("MainLevelLayout", mainLevelLayout);
                        continue;
                    }

                    property.WriteTo(writer);
                }
                writer.WriteEndObject();
            }

            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        private void AddDefinitions(uint mainLevelLayout, GenericExpeditionDefinition<LaserRoomDefinition> conf, string file)
        {
            AddDefinitions(_definitions, mainLevelLayout, conf, file);
        }

        /// <summary>
        /// Last writer wins for a layout id, and a replacement is logged.
        /// </summary>
        private static void AddDefinitions(
            Dictionary<uint, GenericExpeditionDefinition<LaserRoomDefinition>> target,
            uint mainLevelLayout,
            GenericExpeditionDefinition<LaserRoomDefinition> conf,
            string file)
        {
            conf.MainLevelLayout = mainLevelLayout;
            if (target.ContainsKey(mainLevelLayout))
            {
                AddEventsRuntime.Log?.LogMessage(
                    $"LaserRoom config reload replaced MainLevelLayout {mainLevelLayout} from file '{file}'.");
            }

            target[mainLevelLayout] = conf;
        }

        private void Build()
        {
            try
            {
                // Re-reading at every build picks up edits made while live edit was not active;
                // unchanged files come from the cache without reparsing.
                ReloadDefinitionsFromDisk();

                if (RundownManager.ActiveExpedition == null)
                {
                    AddEventsRuntime.Log?.LogWarning("LaserRoom Build skipped: ActiveExpedition is null.");
                    return;
                }

                uint layoutId = RundownManager.ActiveExpedition.LevelLayoutData;
                if (!_definitions.TryGetValue(layoutId, out var conf))
                {
                    AddEventsRuntime.Log?.LogMessage($"LaserRoom Build: no LaserRoom definitions for LevelLayoutData={layoutId}.");
                    return;
                }

                // Runs only once definitions for this layout exist; otherwise earlier lasers are
                // left to the level cleanup hook. It also resets the desired states before they
                // are reseeded below.
                Clear();
                var buildItems = new List<LaserRoomBuildItem>();
                foreach (var def in conf.Definitions)
                {
                    if (!def.Enabled)
                    {
                        continue;
                    }

                    // Seeds the wanted state from StartEnabled. If several enabled definitions
                    // share a Count, the last one processed wins.
                    _desiredEnabledStates[def.Count] = def.StartEnabled;
                    var sensors = GetSensors(def);
                    for (int i = 0; i < sensors.Count; i++)
                    {
                        // The sensor index is kept for the GameObject name.
                        buildItems.Add(new LaserRoomBuildItem(def, sensors[i], i));
                    }
                }

                if (buildItems.Count > ImmediateBuildLimit)
                {
                    StartDeferredBuild(buildItems, layoutId, conf.Definitions.Count);
                    return;
                }

                int builtLasers = 0;
                for (int i = 0; i < buildItems.Count; i++)
                {
                    if (BuildLaserSensor(buildItems[i].Definition, buildItems[i].Sensor, buildItems[i].SensorIndex))
                    {
                        builtLasers++;
                    }
                }

                AddEventsRuntime.Log?.LogMessage(
                    $"LaserRoom Build: LevelLayoutData={layoutId}, Definitions={conf.Definitions.Count}, Lasers={builtLasers}.");
            }
            catch (Exception e)
            {
                AddEventsRuntime.Log?.LogError($"LaserRoom Build failed: {e.GetType().Name}: {e.Message}");
            }
        }

        private int BuildLaser(LaserRoomDefinition def)
        {
            if (!def.Enabled)
            {
                return 0;
            }

            var sensors = GetSensors(def);
            int built = 0;
            for (int i = 0; i < sensors.Count; i++)
            {
                if (BuildLaserSensor(def, sensors[i], i))
                {
                    built++;
                }
            }

            return built;
        }

        /// <summary>
        /// Creates a tracked GameObject named LaserRoom_{Count}_{index}, configures a
        /// LaserRoomComponent and registers it under its Count. Currently it always returns true.
        /// </summary>
        private bool BuildLaserSensor(LaserRoomDefinition def, LaserRoomSensorDefinition sensor, int sensorIndex)
        {
            var go = new GameObject($"LaserRoom_{def.Count}_{sensorIndex}");
            AddEventsLevelObjectTracker.Current.Track(go, "LaserRoom");
            var component = go.AddComponent<LaserRoomComponent>();
            component.Definition = def;
            component.Sensor = sensor;
            component.Setup();

            // SetEnabled is called only when the wanted state differs from StartEnabled. This
            // covers toggle events that arrive between Build and a deferred item being created.
            if (_desiredEnabledStates.TryGetValue(def.Count, out bool desiredEnabled) && desiredEnabled != def.StartEnabled)
            {
                component.SetEnabled(desiredEnabled);
            }

            if (!_lasers.TryGetValue(def.Count, out var list))
            {
                list = new List<LaserRoomComponent>();
                _lasers[def.Count] = list;
            }
            list.Add(component);

            return true;
        }

        /// <summary>
        /// Picks LaserGroup, then SensorGroup, and otherwise builds one sensor from the
        /// definition's own start, end and moving positions. In the first two cases it returns the
        /// definition's own list.
        /// </summary>
        private static List<LaserRoomSensorDefinition> GetSensors(LaserRoomDefinition def)
        {
            if (def.LaserGroup != null && def.LaserGroup.Count > 0)
            {
                return def.LaserGroup;
            }

            if (def.SensorGroup != null && def.SensorGroup.Count > 0)
            {
                return def.SensorGroup;
            }

            return new List<LaserRoomSensorDefinition>
            {
                new LaserRoomSensorDefinition
                {
                    // MovingPosition is never null in the fallback; a missing list becomes empty.
                    StartPosition = def.StartPosition,
                    EndPosition = def.EndPosition,
                    MovingPosition = def.MovingPosition ?? new List<LaserRoomVec3>()
                }
            };
        }

        /// <summary>
        /// Continues only when the network proxy returns true for this event.
        /// </summary>
        internal void SetLaserEnabledFromEvent(WardenObjectiveEventData eventData)
        {
            if (!AddEventsNetworkEventProxy.EnsureHostExecution(AddEventsCustomEventType.ToggleLaserRoom, eventData))
            {
                return;
            }

            SetLaserEnabled(eventData.Count, eventData.Enabled);
        }

        internal void SetLaserEnabled(int count, bool enabled)
        {
            // Stored even when no lasers exist yet, so lasers built later by the deferred driver
            // apply it.
            _desiredEnabledStates[count] = enabled;

            if (!_lasers.TryGetValue(count, out var lasers) || lasers.Count == 0)
            {
                AddEventsRuntime.Log?.LogWarning(
                    $"LaserRoom {(enabled ? "enable" : "disable")} skipped: Count={count} was not found.");
                return;
            }

            int changed = 0;
            foreach (var laser in lasers)
            {
                // Unity's null check also skips components whose GameObject was already destroyed.
                if (laser == null)
                {
                    continue;
                }

                laser.SetEnabled(enabled);
                changed++;
            }

            AddEventsRuntime.Log?.LogMessage(
                $"LaserRoom {(enabled ? "enabled" : "disabled")} Count={count}, Changed={changed}.");
        }

        /// <summary>
        /// Bumps the generation first, so deferred items queued earlier are refused, and then
        /// destroys every registered laser. Definitions and the file cache are left intact.
        /// </summary>
        private void Clear()
        {
            _buildGeneration++;
            if (_buildDriver != null)
            {
                _buildDriver.Cancel();
            }

            foreach (var lasers in _lasers.Values)
            {
                foreach (var laser in lasers)
                {
                    if (laser != null)
                    {
                        UnityEngine.Object.Destroy(laser.gameObject);
                    }
                }
            }

            _lasers.Clear();
            // Desired states are per level and must not carry into the next build.
            _desiredEnabledStates.Clear();
        }

        /// <summary>
        /// Falls back to building every item synchronously if no driver exists after
        /// EnsureBuildDriver.
        /// </summary>
        private void StartDeferredBuild(List<LaserRoomBuildItem> buildItems, uint layoutId, int definitionCount)
        {
            EnsureBuildDriver();
            if (_buildDriver == null)
            {
                int builtLasers = 0;
                for (int i = 0; i < buildItems.Count; i++)
                {
                    if (BuildLaserSensor(buildItems[i].Definition, buildItems[i].Sensor, buildItems[i].SensorIndex))
                    {
                        builtLasers++;
                    }
                }

                AddEventsRuntime.Log?.LogWarning(
                    $"LaserRoom deferred build driver unavailable; built synchronously. LevelLayoutData={layoutId}, Definitions={definitionCount}, Lasers={builtLasers}.");
                return;
            }

            // Captured after Build's Clear, so these items match the current generation until the
            // next Clear.
            int generation = _buildGeneration;
            _buildDriver.Begin(this, generation, layoutId, definitionCount, buildItems, DeferredBuildPerFrame);
            AddEventsRuntime.Log?.LogMessage(
                $"LaserRoom Build deferred: LevelLayoutData={layoutId}, Definitions={definitionCount}, PendingLasers={buildItems.Count}, PerFrame={DeferredBuildPerFrame}.");
        }

        /// <summary>
        /// The driver object is created once and marked DontDestroyOnLoad, so it survives scene
        /// changes and is reused by later builds.
        /// </summary>
        private void EnsureBuildDriver()
        {
            if (_buildDriver != null)
            {
                return;
            }

            var go = new GameObject("LaserRoom_BuildDriver");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _buildDriver = go.AddComponent<LaserRoomBuildDriver>();
        }

        /// <summary>
        /// Called by the driver per item. It returns false without building when the item belongs
        /// to a generation that a Clear has already retired.
        /// </summary>
        internal bool BuildDeferredItem(int generation, LaserRoomBuildItem item)
        {
            if (generation != _buildGeneration)
            {
                return false;
            }

            return BuildLaserSensor(item.Definition, item.Sensor, item.SensorIndex);
        }

        /// <summary>
        /// Lets the driver check whether its batch is still current.
        /// </summary>
        internal bool IsBuildGenerationActive(int generation)
        {
            return generation == _buildGeneration;
        }

        /// <summary>
        /// One sensor of one definition, with its index within that definition's sensor list.
        /// </summary>
        internal sealed class LaserRoomBuildItem
        {
            internal readonly LaserRoomDefinition Definition;
            internal readonly LaserRoomSensorDefinition Sensor;
            internal readonly int SensorIndex;

            internal LaserRoomBuildItem(LaserRoomDefinition definition, LaserRoomSensorDefinition sensor, int sensorIndex)
            {
                Definition = definition;
                Sensor = sensor;
                SensorIndex = sensorIndex;
            }
        }

        /// <summary>
        /// Snapshot of a parsed file plus the file stats that decide whether it can be reused.
        /// </summary>
        private sealed class CachedLaserRoomDefinitionFile
        {
            internal readonly long LastWriteUtcTicks;
            internal readonly long Length;
            internal readonly uint MainLevelLayout;
            internal readonly GenericExpeditionDefinition<LaserRoomDefinition> Definition;

            internal CachedLaserRoomDefinitionFile(
                long lastWriteUtcTicks,
                long length,
                uint mainLevelLayout,
                GenericExpeditionDefinition<LaserRoomDefinition> definition)
            {
                LastWriteUtcTicks = lastWriteUtcTicks;
                Length = length;
                MainLevelLayout = mainLevelLayout;
                Definition = definition;
            }
        }

        /// <summary>
        /// Records the live-edited file's current stats, so the next full reload reuses this parse
        /// instead of reading the file again. If the stats cannot be read, the entry is dropped.
        /// </summary>
        private void TryRefreshDefinitionCache(string file, uint mainLevelLayout, GenericExpeditionDefinition<LaserRoomDefinition> conf)
        {
            try
            {
                var fileInfo = new FileInfo(file);
                _definitionCache[file] = new CachedLaserRoomDefinitionFile(
                    fileInfo.LastWriteTimeUtc.Ticks,
                    fileInfo.Length,
                    mainLevelLayout,
                    conf);
            }
            catch
            {
                _definitionCache.Remove(file);
            }
        }

        private void PruneDefinitionCache(HashSet<string> seenFiles)
        {
            // Stale keys are copied to a list first, because removing entries while enumerating
            // the dictionary would throw.
            var stale = _definitionCache.Keys.Where(file => !seenFiles.Contains(file)).ToList();
            for (int i = 0; i < stale.Count; i++)
            {
                _definitionCache.Remove(stale[i]);
            }
        }
    }
}
