/*
 * Builds and runs configurable laser hazards from definition data, with optional per-sensor
 * overrides. Setup must run after Definition and Sensor are assigned. It places the object at the
 * midpoint of the start and end points, builds the movement path, the line-renderer visuals, a
 * capsule trigger and an optional point light, and then creates a state replicator. The replicated
 * enabled flag drives visibility and collision through ApplyEnabled. While the laser is enabled,
 * the trigger damages only the local player and Update moves the laser along its path.
 */
using System;
using System.Collections.Generic;
using FloLib.Networks.Replications;
using ExtraObjectiveSetup;
using GameData;
using Player;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;

namespace AddEvents;

/// <summary>
/// Configuration for one laser room. Count serves as its identifier in log messages and in the
/// replicator names.
/// </summary>
public sealed class LaserRoomDefinition
{
    public int Count { get; set; }
    public bool Enabled { get; set; }
    public bool StartEnabled { get; set; }
    public List<LaserRoomSensorDefinition> LaserGroup { get; set; }
    public List<LaserRoomSensorDefinition> SensorGroup { get; set; }
    public LaserRoomVec3 StartPosition { get; set; }
    public LaserRoomVec3 EndPosition { get; set; }
    public float Radius { get; set; }
    public float DamagePerSecond { get; set; }
    public bool DamagePlayers { get; set; }
    public int VisualLayers { get; set; }
    public float CoreWidthScale { get; set; }
    public float GlowWidthScale { get; set; }
    public float LightIntensity { get; set; }
    public float LightRange { get; set; }
    public LaserRoomVec4 Color { get; set; }
    public string SensorType { get; set; }
    public float MovingSpeedMulti { get; set; }
    public List<LaserRoomVec3> MovingPosition { get; set; }
}

/// <summary>
/// Per-sensor overrides: a non-null StartPosition or EndPosition replaces the definition's value,
/// and a non-empty MovingPosition list replaces the definition's path.
/// </summary>
public sealed class LaserRoomSensorDefinition
{
    public LaserRoomVec3 StartPosition { get; set; }
    public LaserRoomVec3 EndPosition { get; set; }
    public List<LaserRoomVec3> MovingPosition { get; set; }
}

public sealed class LaserRoomVec4
{
    public float r { get; set; }
    public float g { get; set; }
    public float b { get; set; }
    /// <summary>
    /// Alpha defaults to 1, so a colour given without alpha is opaque.
    /// </summary>
    public float a { get; set; } = 1f;
}

/// <summary>
/// Runtime behaviour for one laser: geometry, trigger damage, path movement and replicated on/off
/// state.
/// </summary>
internal sealed class LaserRoomComponent : MonoBehaviour
{
    private const string ShaderName = "Unlit/Color";
    /// <summary>
    /// Materials are created at runtime for each line and destroyed in OnDestroy.
    /// </summary>
    private readonly List<LineRenderer> _lines = new();
    private readonly List<Material> _materials = new();
    /// <summary>
    /// World-space centre positions visited in order; Update loops from the last segment back to
    /// the first.
    /// </summary>
    private readonly List<Vector3> _movingPositions = new();
    private GameObject _visual;
    private CapsuleCollider _trigger;
    private Light _light;
    private Vector3 _basePosition;
    private bool _isMovable;
    private int _moveSegmentIndex;
    /// <summary>
    /// Progress from 0 to 1 along the current segment, from _moveSegmentIndex to the next point.
    /// </summary>
    private float _moveSegmentLerp;
    /// <summary>
    /// Movement speed in world units per second.
    /// </summary>
    private float _movementSpeed;
    private bool _enabled;
    /// <summary>
    /// Vector from the start point to the centre, which equals the vector from the centre to the
    /// end point. It converts path points given for an endpoint into centre positions.
    /// </summary>
    private Vector3 _centerOffsetFromStart;
    private LaserMovementAnchor _movementAnchor;
    private StateReplicator<LaserRoomSyncState> _stateReplicator;

    internal LaserRoomDefinition Definition;
    internal LaserRoomSensorDefinition Sensor;

    /// <summary>
    /// Registers the type with Il2Cpp so it can be added as a component; this runs once, before the
    /// type is first used.
    /// </summary>
    static LaserRoomComponent()
    {
        ClassInjector.RegisterTypeInIl2Cpp<LaserRoomComponent>();
    }

    internal void Setup()
    {
        LaserRoomDefinition definition = Definition;
        if (definition == null)
        {
            AddEventsRuntime.Log?.LogError("LaserRoom Setup failed: definition is null.");
            return;
        }

        LaserRoomSensorDefinition sensor = Sensor;
        Vector3 start = GetStartPosition(definition, sensor);
        Vector3 end = GetEndPosition(definition, sensor);
        Vector3 delta = end - start;
        float length = delta.magnitude;
        // The radius is kept at least 0.01 so that the collider and line widths stay positive.
        float radius = Mathf.Max(0.01f, definition.Radius);
        // Below 0.1 units no visual, collider or replicator is made, so later enable calls only
        // change _enabled.
        if (length < 0.1f)
        {
            AddEventsRuntime.Log?.LogWarning($"LaserRoom Count={definition.Count} endpoint distance is too short. Laser skipped.");
            return;
        }

        Vector3 center = (start + end) * 0.5f;
        // Local +Z points from start to end, so the visuals and the capsule can be laid out along
        // local Z.
        Quaternion rotation = Quaternion.LookRotation(delta.normalized, Vector3.up);
        _centerOffsetFromStart = center - start;
        transform.position = center;
        transform.rotation = rotation;
        _basePosition = center;
        // SetupMovement reads _basePosition and _centerOffsetFromStart, so it must run after both
        // are set.
        SetupMovement();

        _visual = new GameObject("Visual");
        _visual.transform.SetParent(transform, false);

        Color color = ToColor(definition.Color);
        BuildLaserVisual(length, radius, color, definition.VisualLayers, definition.CoreWidthScale, definition.GlowWidthScale);

        _trigger = gameObject.AddComponent<CapsuleCollider>();
        _trigger.isTrigger = true;
        // Direction 2 is the Z axis. With height equal to length, the capsule spans start to end,
        // caps included.
        _trigger.direction = 2;
        _trigger.radius = radius;
        _trigger.height = length;
        _trigger.center = Vector3.zero;
        // A kinematic rigidbody lets the trigger report contacts without physics moving the
        // object.
        Rigidbody rigidbody = gameObject.AddComponent<Rigidbody>();
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;

        // The light is made only when both values are positive. It sits on _visual, so it is
        // hidden together with the laser.
        if (definition.LightIntensity > 0f && definition.LightRange > 0f)
        {
            _light = _visual.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = color;
            _light.intensity = definition.LightIntensity;
            _light.range = definition.LightRange;
        }

        // The replicator is seeded with the same StartEnabled value that is applied locally next.
        SetupNetworkState(definition.StartEnabled);
        ApplyEnabled(definition.StartEnabled);

        // Rebuilds the endpoints from the transform, so the log shows the orientation actually
        // applied.
        Vector3 worldStart = transform.TransformPoint(new Vector3(0f, 0f, -length * 0.5f));
        Vector3 worldEnd = transform.TransformPoint(new Vector3(0f, 0f, length * 0.5f));
        AddEventsRuntime.Log?.LogMessage($"LaserRoom built Count={definition.Count} Center={FormatVector(center)} Start={FormatVector(worldStart)} End={FormatVector(worldEnd)} Length={length:0.###} Radius={radius:0.###}.");
    }

    /// <summary>
    /// Applies the change locally first, even when no replicator exists or the audit denies the
    /// write, so local state can differ from the replicated state.
    /// </summary>
    internal void SetEnabled(bool enabled)
    {
        ApplyEnabled(enabled);

        LaserRoomDefinition definition = Definition;
        if (_stateReplicator != null && definition != null)
        {
            // Same key string as the one used when the replicator was created.
            string breakerId = $"LaserRoom:{definition.Count}";
            if (!AddEventsNetworkStateAudit.Current.CanMasterWrite(breakerId, $"SetEnabled:{enabled}"))
            {
                return;
            }

            _stateReplicator.SetState(new LaserRoomSyncState
            {
                Enabled = enabled ? (byte)1 : (byte)0
            });
        }
    }

    private void ApplyEnabled(bool enabled)
    {
        _enabled = enabled;
        if (_visual != null)
        {
            _visual.SetActive(enabled);
        }

        if (_trigger != null)
        {
            _trigger.enabled = enabled;
        }
    }

    private void SetupNetworkState(bool startEnabled)
    {
        LaserRoomDefinition definition = Definition;
        if (definition == null)
        {
            return;
        }

        uint replicatorID = EOSNetworking.AllotReplicatorID();
        // An ID of 0 means no ID was allotted; the laser then works locally without sync.
        if (replicatorID == 0U)
        {
            AddEventsNetworkStateAudit.Current.ReplicatorFailed($"LaserRoom:{definition.Count}", "Replicator ID depleted");
            AddEventsRuntime.Log?.LogError($"LaserRoom Count={definition.Count}: Replicator ID depleted, state sync disabled.");
            return;
        }

        _stateReplicator = AddEventsStateReplicatorCompat.Create(replicatorID, new LaserRoomSyncState
        {
            Enabled = startEnabled ? (byte)1 : (byte)0
        }, LifeTimeType.Session, $"LaserRoom:{definition.Count}");

        if (_stateReplicator == null)
        {
            AddEventsNetworkStateAudit.Current.ReplicatorFailed($"LaserRoom:{definition.Count}", "StateReplicator creation failed");
            AddEventsRuntime.Log?.LogError($"LaserRoom Count={definition.Count}: StateReplicator creation failed, state sync disabled.");
            return;
        }

        _stateReplicator.OnStateChanged += OnStateChanged;
        AddEventsNetworkStateAudit.Current.ReplicatorCreated($"LaserRoom:{definition.Count}", replicatorID, "Level");
    }

    /// <summary>
    /// Every replicated change is applied locally; recalls are additionally reported to the audit
    /// with the old and new values.
    /// </summary>
    private void OnStateChanged(LaserRoomSyncState oldState, LaserRoomSyncState newState, bool isRecall)
    {
        LaserRoomDefinition definition = Definition;
        bool enabled = newState.Enabled != 0;
        ApplyEnabled(enabled);
        if (definition != null && isRecall)
        {
            AddEventsNetworkStateAudit.Current.StateRecall($"LaserRoom:{definition.Count}", (oldState.Enabled != 0).ToString(), enabled.ToString());
        }
    }

    /// <summary>
    /// Runs each physics step while a collider overlaps. There Time.deltaTime is the fixed step, so
    /// with DamagePerSecond 20 and a 0.02 s step each call deals 0.4. Only the local player's own
    /// agent is damaged.
    /// </summary>
    private void OnTriggerStay(Collider other)
    {
        LaserRoomDefinition definition = Definition;
        if (!_enabled || definition == null)
        {
            return;
        }

        if (definition.DamagePlayers)
        {
            PlayerAgent player = ResolvePlayer(other);
            if (player != null && player.Owner.IsLocal && definition.DamagePerSecond > 0f)
            {
                ApplySmoothDamage(player, definition.DamagePerSecond * Time.deltaTime);
            }
        }
    }

    /// <summary>
    /// Example: a 2 m segment at speed 1 advances _moveSegmentLerp by 0.5 per second. The while
    /// loop carries any overshoot into the next segments and wraps from the last index (Count - 2)
    /// back to 0.
    /// </summary>
    private void Update()
    {
        if (!_enabled || !_isMovable || _movingPositions.Count < 2)
        {
            return;
        }

        Vector3 from = _movingPositions[_moveSegmentIndex];
        Vector3 to = _movingPositions[_moveSegmentIndex + 1];
        // The 0.001 floor prevents division by zero for coincident points.
        float distance = Mathf.Max(0.001f, Vector3.Distance(from, to));
        _moveSegmentLerp += Time.deltaTime * _movementSpeed / distance;

        while (_moveSegmentLerp >= 1f)
        {
            _moveSegmentLerp -= 1f;
            _moveSegmentIndex++;
            if (_moveSegmentIndex >= _movingPositions.Count - 1)
            {
                _moveSegmentIndex = 0;
            }

            from = _movingPositions[_moveSegmentIndex];
            to = _movingPositions[_moveSegmentIndex + 1];
            distance = Mathf.Max(0.001f, Vector3.Distance(from, to));
        }

        // SmoothStep eases in and out, so the laser slows near each waypoint. Only position
        // changes; rotation stays as set in Setup.
        float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_moveSegmentLerp));
        transform.position = Vector3.Lerp(from, to, eased);
    }

    /// <summary>
    /// Draws one core line and, when visualLayers is 2 or more, one glow line, along local Z
    /// matching the collider. Example: with radius 0.1 and glowWidthScale 3, the glow is 0.6 wide
    /// with alpha 0.12 times the colour's alpha. The core is diameter × coreWidthScale wide at full
    /// alpha.
    /// </summary>
    private void BuildLaserVisual(float length, float radius, Color color, int visualLayers, float coreWidthScale, float glowWidthScale)
    {
        int layers = Mathf.Clamp(visualLayers, 1, 2);
        float diameter = radius * 2f;

        for (int i = 0; i < layers; i++)
        {
            GameObject lineObject = new(i == 0 ? "Core" : $"Glow_{i}");
            lineObject.transform.SetParent(_visual.transform, false);

            LineRenderer line = lineObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = 2;
            line.SetPosition(0, new Vector3(0f, 0f, -length * 0.5f));
            line.SetPosition(1, new Vector3(0f, 0f, length * 0.5f));
            line.numCapVertices = 4;
            line.numCornerVertices = 0;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            float placement = layers == 1 ? 0f : i / (float)(layers - 1);
            float width = i == 0 ? coreWidthScale : Mathf.Lerp(1f, glowWidthScale, placement);
            float alpha = i == 0 ? 1f : Mathf.Lerp(0.45f, 0.12f, placement);
            Color lineColor = new(color.r, color.g, color.b, color.a * alpha);
            // The floor of 0.005 keeps a zero or negative scale from hiding the line.
            line.startWidth = Mathf.Max(0.005f, diameter * width);
            line.endWidth = line.startWidth;
            line.material = CreateMaterial(lineColor);

            _lines.Add(line);
        }
    }

    /// <summary>
    /// Looks on the collider's own object first, then its parents. Any exception yields null, so no
    /// damage is dealt.
    /// </summary>
    private static PlayerAgent ResolvePlayer(Collider collider)
    {
        try
        {
            PlayerAgent player = collider.GetComponent<PlayerAgent>();
            return player != null ? player : collider.GetComponentInParent<PlayerAgent>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the centre path. Example: start (0,0,0), end (10,0,0), offset (5,0,0), points
    /// [(10,0,0),(10,0,5)]. The first point is nearest the end, so the anchor is End; it matches
    /// end, so nothing is prepended. The centres are (5,0,0) and (5,0,5), and the base (5,0,0) is
    /// appended to close the loop.
    /// </summary>
    private void SetupMovement()
    {
        LaserRoomDefinition definition = Definition;
        _movingPositions.Clear();
        _moveSegmentIndex = 0;
        _moveSegmentLerp = 0f;

        if (definition == null)
        {
            _isMovable = false;
            return;
        }

        // A speed multiplier of zero or less falls back to 1.
        _movementSpeed = definition.MovingSpeedMulti > 0f ? definition.MovingSpeedMulti : 1f;
        _isMovable = string.Equals(definition.SensorType, "MOVABLE", StringComparison.OrdinalIgnoreCase);
        List<LaserRoomVec3> movingPositions = GetMovingPosition(definition, Sensor);
        if (!_isMovable || movingPositions.Count < 1)
        {
            return;
        }

        Vector3 start = GetStartPosition(definition, Sensor);
        Vector3 end = GetEndPosition(definition, Sensor);
        Vector3 firstPoint = movingPositions[0].ToVector3();
        _movementAnchor = GetMovementAnchor(firstPoint, start, end);

        // When the first point is not on the anchored endpoint, the path starts from the placed
        // centre.
        if (!Approximately(_movementAnchor == LaserMovementAnchor.End ? end : start, firstPoint))
        {
            _movingPositions.Add(_basePosition);
        }

        for (int i = 0; i < movingPositions.Count; i++)
        {
            Vector3 anchorPoint = movingPositions[i].ToVector3();
            Vector3 position = AnchorPointToCenter(anchorPoint);
            // Consecutive duplicate centres are dropped so that no segment has zero length.
            if (_movingPositions.Count == 0 || !Approximately(_movingPositions[^1], position))
            {
                _movingPositions.Add(position);
            }
        }

        if (_movingPositions.Count > 0 && !Approximately(_basePosition, _movingPositions[^1]))
        {
            _movingPositions.Add(_basePosition);
        }

        // Fewer than two distinct centres leave nothing to move between.
        _isMovable = _movingPositions.Count >= 2;
    }

    private static bool Approximately(Vector3 a, Vector3 b)
    {
        // True within 0.01 units, since the squared distance is compared to 0.0001.
        return (a - b).sqrMagnitude < 0.0001f;
    }

    private Vector3 AnchorPointToCenter(Vector3 anchorPoint)
    {
        return _movementAnchor == LaserMovementAnchor.End ? anchorPoint - _centerOffsetFromStart : anchorPoint + _centerOffsetFromStart;
    }

    private static LaserMovementAnchor GetMovementAnchor(Vector3 firstPoint, Vector3 start, Vector3 end)
    {
        // On a tie, the Start anchor is chosen.
        float startDistance = (firstPoint - start).sqrMagnitude;
        float endDistance = (firstPoint - end).sqrMagnitude;
        return endDistance < startDistance ? LaserMovementAnchor.End : LaserMovementAnchor.Start;
    }

    private static Vector3 GetStartPosition(LaserRoomDefinition definition, LaserRoomSensorDefinition sensor)
    {
        // A null sensor or a null sensor field falls back to the definition's value.
        return (sensor?.StartPosition ?? definition.StartPosition).ToVector3();
    }

    private static Vector3 GetEndPosition(LaserRoomDefinition definition, LaserRoomSensorDefinition sensor)
    {
        return (sensor?.EndPosition ?? definition.EndPosition).ToVector3();
    }

    /// <summary>
    /// Returns the sensor's or the definition's own list, or a new empty list when neither has one.
    /// </summary>
    private static List<LaserRoomVec3> GetMovingPosition(LaserRoomDefinition definition, LaserRoomSensorDefinition sensor)
    {
        if (sensor?.MovingPosition != null && sensor.MovingPosition.Count > 0)
        {
            return sensor.MovingPosition;
        }

        return definition.MovingPosition ?? new List<LaserRoomVec3>();
    }

    private static void ApplySmoothDamage(PlayerAgent player, float damage)
    {
        // Skips non-positive amounts and agents without a damage component.
        if (damage <= 0f || player.Damage == null)
        {
            return;
        }

        try
        {
            player.Damage.NoAirDamage(damage);
            // When health is nearly gone after the hit, the same amount is also passed through
            // OnIncomingDamage with no source agent.
            if (player.Damage.Health <= 1.01f)
            {
                player.Damage.OnIncomingDamage(damage, 0f, (Agents.Agent)null);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged through LogThrottled instead of being thrown, since this runs
            // every physics step.
            AddEventsRuntime.LogThrottled($"LaserRoom player damage failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private Material CreateMaterial(Color color)
    {
        Shader shader = Shader.Find(ShaderName);
        // Falls back to Sprites/Default when Unlit/Color is not found.
        Material material = shader != null ? new Material(shader) : new Material(Shader.Find("Sprites/Default"));
        material.color = color;
        _materials.Add(material);
        return material;
    }

    private static Color ToColor(LaserRoomVec4 color)
    {
        // A missing colour becomes opaque black.
        color ??= new LaserRoomVec4();
        return new Color(color.r, color.g, color.b, color.a);
    }

    private static string FormatVector(Vector3 value)
    {
        return $"({value.x:0.###}, {value.y:0.###}, {value.z:0.###})";
    }

    /// <summary>
    /// Runtime-created materials are not freed with their GameObject, so they are destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        for (int i = 0; i < _materials.Count; i++)
        {
            Material material = _materials[i];
            if (material != null)
            {
                Destroy(material);
            }
        }
        _materials.Clear();
        _lines.Clear();
        _stateReplicator = null;
    }
}

internal static class LaserRoomEvents
{
    /// <summary>
    /// Forwards the warden event to the LaserRoomManager singleton, which chooses the laser and the
    /// state.
    /// </summary>
    internal static void ToggleLaserRoom(WardenObjectiveEventData eventData)
    {
        LaserRoomManager.Current.SetLaserEnabledFromEvent(eventData);
    }
}
