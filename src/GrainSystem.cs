using System;
using System.Collections.Generic;
using UnityEngine;

namespace SotfRealisticWinter;

/// <summary>
/// Snow from single flakes. Each flake is a ray straight down from a random spot on a disc around the camera.
/// Where it lands, it adds thickness to the patch of its cell (CellSize wide, 0.5 m high), or it starts a new one.
/// Patches never move. They melt above freezing, sublimate slowly in dry cold, and soak away on open water.
/// Shelter from the wind and a smooth noise decide how much a spot collects.
/// Near the camera, patches are drawn thinner (the trench). At the patch cap, the farthest ones are dropped.
/// </summary>
internal sealed class GrainSystem
{
    // surface codes, for the log: solid / liquid water / ice / ignored
    private const byte SurfSolid = 0, SurfWater = 1, SurfIce = 2, SurfIgnore = 3;
    /// <summary>
    /// Height of a cell in the grid key; the cell width comes from CellSize in the config.
    /// </summary>
    private const float CellHeight = 0.5f;
    /// <summary>
    /// A patch whose thickness drops to this or below is removed in Tick rather than drawn.
    /// </summary>
    private const float RemoveBelow = 0.0008f;

    private readonly WinterConfig _c;
    /// <summary>
    /// Fixed seed, so the flake positions repeat from run to run.
    /// </summary>
    private readonly System.Random _rng = new System.Random(4242);

    private readonly List<Cell> _cells = new List<Cell>();
    /// <summary>
    /// Maps a packed cell key to the patch's slot in _cells; RemoveAt keeps both in step.
    /// </summary>
    private readonly Dictionary<long, int> _index = new Dictionary<long, int>();
    /// <summary>
    /// Keyed by collider instance ID; Classify empties it once it passes 20000 entries.
    /// </summary>
    private readonly Dictionary<int, byte> _surfCache = new Dictionary<int, byte>();  // instanceID -> surface kind
    private readonly GrainRenderer _render = new GrainRenderer();

    /// <summary>
    /// -1 hits every layer; once water layers exist, it becomes every layer but those.
    /// </summary>
    private int _solidMask = -1;
    private int _waterMask;
    private string[] _waterKw, _iceKw, _ignoreKw, _ignoreSceneKw;
    private float _minNormalY;
    private float _depthPerFlake;
    private Vector3 _upwind;
    private bool _rendererTried, _disabled, _forced, _inputBroken, _skipScene;
    private KeyCode _forceKey, _clearKey;
    private string _sceneName = "";

    private float _rayDebt, _tickAcc, _statAcc;
    private float _camWarnAt, _nextRebuildAt;
    private Vector3 _camPos, _lastRebuildCam;

    // For the log: counted up per frame, written out and cleared every StatsEverySeconds.
    private int _stRays, _stMiss, _stLanded, _stWaterMelted, _stSlope, _stMoving, _stIgnored, _stCap;
    private readonly int[] _stSurf = new int[4];

    public GrainSystem(WinterConfig c)
    {
        _c = c;
        _waterKw = Split(c.WaterKeywords.Value);
        _iceKw = Split(c.IceKeywords.Value);
        _ignoreKw = Split(c.IgnoreKeywords.Value);
        _ignoreSceneKw = Split(c.IgnoreSceneKeywords.Value);
        // Cosine of the steepest slope allowed, compared with the hit normal's y. At 45 degrees
        // this is about 0.707.
        _minNormalY = Mathf.Cos(c.MaxSlopeDeg.Value * Mathf.Deg2Rad);

        _forced = c.DebugForceSnow.Value;
        if (!Enum.TryParse(c.DebugForceKey.Value, true, out _forceKey)) _forceKey = KeyCode.None;
        if (!Enum.TryParse(c.ClearKey.Value, true, out _clearKey)) _clearKey = KeyCode.None;

        float a = c.WindDirectionDeg.Value * Mathf.Deg2Rad;
        // Unit vector opposite the wind direction, in the XZ plane; ComputeDrift casts along it to
        // find shelter.
        _upwind = new Vector3(-Mathf.Cos(a), 0f, -Mathf.Sin(a));

        // Layer names are matched as written, so they are not lowercased like the keywords.
        foreach (string layer in c.WaterLayers.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int l = LayerMask.NameToLayer(layer.Trim());
            if (l >= 0) _waterMask |= 1 << l;
            else Plugin.Logger.LogInfo($"Grains: layer '{layer}' does not exist, ignored.");
        }
        // With no water layer found, _waterMask stays 0 and the solid ray keeps hitting every
        // layer.
        if (_waterMask != 0) _solidMask = ~_waterMask;

        // depth per flake, so that full snowfall gives EffDepthPerDay per virtual day
        float spd = Mathf.Max(1f, c.VirtualDayMinutes.Value * 60f);
        // Area of the disc the flakes come from, so the flakes per cell do not depend on
        // GrainRadius.
        float area = Mathf.PI * c.GrainRadius * c.GrainRadius;
        float cellRate = c.FlakesPerSecond * c.CellSize * c.CellSize / area;   // flakes per cell per second at 100% snowfall
        // Example: a 10 m radius (314 m2), 200 flakes/s and 0.25 m cells give about 0.04 flakes
        // per cell per second. With a 20 minute day (1200 s) and 0.3 m/day, that is about 0.006 m
        // per flake. The 0.0001 floor prevents a division by zero.
        _depthPerFlake = c.EffDepthPerDay / spd / Mathf.Max(0.0001f, cellRate);

        Plugin.Logger.LogInfo($"Grains: preset {c.Preset.Value}, {c.EffDepthPerDay} m/day, max depth " +
            (c.EffMaxDepth > 0 ? c.EffMaxDepth + " m" : "unlimited") +
            $", radius {c.GrainRadius} m, {c.FlakesPerSecond} flakes/s, up to {c.MaxCells} patches, " +
            $"{c.MaxRaysPerFrame} rays/frame, {_depthPerFlake:0.0000} m per flake, waterMask={_waterMask}");
    }

    /// <summary>Every frame. 'ice' is the frozen fraction of open water (0..1).</summary>
    public void Frame(float dt, in WeatherSample w, float ice)
    {
        if (_disabled) return;
        HandleKeys();
        CheckScene();

        WeatherSample ws = w;
        if (_forced)
        {
            ws.Snowfall = 1f;
            ws.TempC = -5f;
            // Test snowfall also treats the water as fully frozen, so flakes land on it.
            ice = Mathf.Max(ice, 1f);
        }

        Camera cam = Camera.main;
        if (cam == null)
        {
            if (Time.time >= _camWarnAt)
            {
                _camWarnAt = Time.time + 20f;
                Plugin.Logger.LogInfo("Grains: no main camera right now.");
            }
            return;
        }

        // The scene check comes after the camera check, so the renderer is not set up while a
        // skipped scene is active.
        if (_skipScene) return;

        if (!_rendererTried)
        {
            _rendererTried = true;
            // Init runs only once. If it fails, the system stays off for the rest of the session.
            if (!_render.Init(_c)) { _disabled = true; return; }
        }

        _camPos = cam.transform.position;

        Spawn(dt, in ws, ice);

        // When the camera has moved, the trench around it is redrawn for all patches.
        float ox = _camPos.x - _lastRebuildCam.x, oy = _camPos.y - _lastRebuildCam.y, oz = _camPos.z - _lastRebuildCam.z;
        // The camera must move more than 0.25 m (compared squared) since the last rebuild before
        // all patches are redrawn.
        if (_c.TrenchRadius.Value > 0f && ox * ox + oy * oy + oz * oz > 0.25f * 0.25f && Time.time >= _nextRebuildAt)
        {
            _nextRebuildAt = Time.time + 0.1f;   // at most 10 times a second, so a flying camera cannot rewrite on every frame
            RebuildAll();
        }

        _tickAcc += dt;
        if (_tickAcc >= 0.5f)
        {
            // Melt runs in half-second steps over the whole time collected. _tickAcc is reset to
            // zero, not reduced, so any remainder is dropped.
            Tick(_tickAcc, in ws, ice);
            _tickAcc = 0f;
        }

        _render.Draw(_cells.Count);
        Stats(dt);
    }

    // ------------------------------------------------------------ keys & scene

    private void HandleKeys()
    {
        if (_inputBroken) return;
        try
        {
            if (_forceKey != KeyCode.None && Input.GetKeyDown(_forceKey))
            {
                _forced = !_forced;
                Plugin.Logger.LogInfo($"Grains: test snowfall {(_forced ? "ON" : "OFF")}");
            }
            if (_clearKey != KeyCode.None && Input.GetKeyDown(_clearKey))
            {
                ClearAll();
                Plugin.Logger.LogInfo("Grains: cleared");
            }
        }
        catch (Exception) { _inputBroken = true; }   // input not available in this Il2Cpp build: disable the keys, keep the mod
    }

    /// <summary>
    /// The rays are the main cost here. IgnoreSceneKeywords looks at the active scene's name; while it
    /// matches, no rays are fired, no cells are added and nothing is rebuilt or drawn. The keywords are a config
    /// value (comma or semicolon separated in BepInEx/config), read once at startup.
    /// </summary>
    private void CheckScene()
    {
        string name = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? "";
        // The keyword match runs only when the scene name changes, not on every frame.
        if (name == _sceneName) return;
        _sceneName = name;
        _skipScene = _ignoreSceneKw.Length > 0 && ContainsAny(name.ToLowerInvariant(), _ignoreSceneKw);
        Plugin.Logger.LogInfo($"Grains: active scene '{name}' -> " + (_skipScene ? "grains paused (IgnoreSceneKeywords)" : "grains active"));
    }

    // ------------------------------------------------------------ spawn

    /// <summary>
    /// Turns the snowfall into rays, one flake per ray, at most MaxRaysPerFrame per frame.
    /// </summary>
    private void Spawn(float dt, in WeatherSample w, float ice)
    {
        // Above freezing the snowfall fades out and is gone at +1.5 degrees.
        float tf = w.TempC <= 0f ? 1f : Mathf.Clamp01(1f - w.TempC / 1.5f);
        float rate = _c.FlakesPerSecond * w.Snowfall * tf * _c.SnowIntensity.Value;
        // With no snowfall, the leftover fraction of a flake is cleared, so old rate does not fire
        // later.
        if (rate <= 0f) { _rayDebt = 0f; return; }

        int budget = _c.MaxRaysPerFrame;
        _rayDebt += rate * dt;
        // The fractional part stays in _rayDebt, so low rates still fire one flake every few
        // frames.
        int due = (int)_rayDebt;
        int spend = Math.Min(due, budget);

        // More rays wanted than allowed per frame: each flake carries more, up to 8 times.
        // Same millimetres per second on the ground, just fewer and thicker deposits.
        float mult = 1f;
        if (due > budget)
        {
            // Example: 400 flakes due with a budget of 100 gives a 4x multiplier; 2000 due is
            // capped at 8x.
            mult = Mathf.Min(8f, (float)due / budget);
            _rayDebt -= due;   // what the frame did not fire is dropped, it does not pile up
        }
        else _rayDebt -= spend;

        for (int i = 0; i < spend; i++) OneFlake(ice, mult);
    }

    private void OneFlake(float ice, float mult)
    {
        // Disc around the player (camera).
        double a = _rng.NextDouble() * Math.PI * 2.0;
        // Taking the square root spreads the flakes evenly over the disc's area instead of
        // bunching them at the centre.
        float r = _c.GrainRadius * (float)Math.Sqrt(_rng.NextDouble());
        float raise = _c.RayStartHeight.Value;
        Vector3 start = new Vector3(
            _camPos.x + r * (float)Math.Cos(a),
            _camPos.y + raise,
            _camPos.z + r * (float)Math.Sin(a));

        _stRays++;
        if (!Physics.Raycast(start, Vector3.down, out RaycastHit hit,
                raise + 60f, _solidMask, QueryTriggerInteraction.Ignore))
        {
            _stMiss++;
            return;
        }

        Vector3 pos = hit.point;
        Vector3 n = hit.normal;
        Collider col = hit.collider;

        // Surface character: water above the solid hit wins, else the collider is classified by its names.
        byte surf;
        // The water ray only reaches as far as the solid hit. It registers triggers, so water set
        // up as a trigger collider is still found.
        if (_waterMask != 0 && Physics.Raycast(start, Vector3.down, out RaycastHit wh,
                hit.distance, _waterMask, QueryTriggerInteraction.Collide))
        {
            // The water surface counts as flat, so the normal is set to straight up.
            surf = SurfWater; pos = wh.point; n = Vector3.up;
        }
        else surf = Classify(col);

        _stSurf[surf]++;
        bool onWater = false;
        // Water and ice get no slope or movement test: a wave or a bobbing float must not keep snow off.
        switch (surf)
        {
            case SurfIgnore: _stIgnored++; return;
            case SurfWater:
                // Open water melts the flake unless SnowOnLiquidWater is set. The flake is counted
                // but not stored.
                if (ice < _c.WaterFreezeThreshold.Value && !_c.SnowOnLiquidWater.Value) { _stWaterMelted++; return; }
                onWater = true;
                break;
            case SurfIce:
                break;
            default:
                if (n.y < _minNormalY) { _stSlope++; return; }
                if (_c.SkipMoving.Value && col != null && col.attachedRigidbody != null) { _stMoving++; return; }
                break;
        }

        AddFlake(pos, n, onWater, mult);
    }

    /// <summary>
    /// The flake belongs to the cell (CellSize x 0.5 m x CellSize) that holds the landing point. If a patch is already
    /// there, the thickness is added to that one; otherwise a new patch starts at the landing point.
    /// </summary>
    private void AddFlake(Vector3 point, Vector3 normal, bool onWater, float mult)
    {
        float s = _c.CellSize;
        // Each axis is packed into 21 bits, so cells about a million steps apart wrap onto the
        // same key.
        long key = Pack(Mathf.FloorToInt(point.x / s), Mathf.FloorToInt(point.y / CellHeight), Mathf.FloorToInt(point.z / s));

        float cap = _c.EffMaxDepth;
        if (_index.TryGetValue(key, out int idx))
        {
            Cell c = _cells[idx];
            // A patch's Drift is fixed, so repeat landings keep the same shelter factor.
            c.Depth += _depthPerFlake * mult * c.Drift;
            if (cap > 0f && c.Depth > cap) c.Depth = cap;
            c.OnWater = onWater;            // the last landing sits on top
            Rebuild(c, idx);
            _stLanded++;
            return;
        }

        // When the cap is full, only new patches are refused; flakes on existing patches still add
        // thickness.
        if (_cells.Count >= _c.MaxCells) { _stCap++; return; }

        Cell nc = new Cell
        {
            Key = key,
            Pos = point,                                                // landing point, inside the cell
            Normal = normal.normalized,
            OnWater = onWater,
            Jitter = Hash01(key) * 0.004f,       // up to 4 mm, so neighbouring patches do not sit at the same height
        };
        nc.Drift = ComputeDrift(point);          // how much it piles up here, see below
        // A new patch starts at 60% of one flake, and never under 1.5 mm so it is visible.
        nc.Depth = Mathf.Max(0.0015f, _depthPerFlake * mult * nc.Drift * 0.6f);
        if (cap > 0f && nc.Depth > cap) nc.Depth = cap;

        int newIdx = _cells.Count;
        _cells.Add(nc);
        _index[key] = newIdx;
        Rebuild(nc, newIdx);
        _stLanded++;
    }

    /// <summary>
    /// How much snow a spot collects compared to its surroundings: a smooth noise on a 6 m scale, more in the lee
    /// of an obstacle upwind (the closer, the more), a little less in the open. Never below 0.05.
    /// </summary>
    private float ComputeDrift(Vector3 point)
    {
        // The noise (0..1) becomes a factor between 0.65 and 1.45.
        float noise = Mathf.Lerp(0.65f, 1.45f, Noise2(point.x / 6f, point.z / 6f));

        float strength = _c.DriftStrength.Value;
        if (strength <= 0f) return noise;

        float sh = _c.ShelterMeters.Value;
        // The shelter ray starts 0.8 m above the landing point, so the ground itself does not
        // count as cover.
        Vector3 org = point + Vector3.up * 0.8f;
        if (Physics.Raycast(org, _upwind, out RaycastHit hit, sh, _solidMask, QueryTriggerInteraction.Ignore))
        {
            // closer obstacle = more shelter = more snow in the lee
            float lee = 1f - hit.distance / sh;
            // Example: strength 1 with an obstacle at a quarter of ShelterMeters gives lee 0.75,
            // so the factor is 1 + 2.5 * 0.75 = 2.875.
            noise *= 1f + strength * 2.5f * lee;
        }
        else noise *= Mathf.Lerp(1f, 0.85f, Mathf.Clamp01(strength));     // in the open a little less snow stays
        return MathF.Max(0.05f, noise);
    }

    // ------------------------------------------------------------ tick: melt & thin

    private void Tick(float dt, in WeatherSample w, float ice)
    {
        float spd = Mathf.Max(1f, _c.VirtualDayMinutes.Value * 60f);
        float melt = 0f;
        // Example: 2 degrees, EffMelt 0.25, speed 1 and a 1200 s day melt about 0.0004 m per
        // second.
        if (w.TempC > 0f) melt = w.TempC * _c.EffMelt * _c.MeltSpeed.Value / spd * dt;   // degrees above zero times EffMelt
        else if (w.Snowfall < 0.05f) melt = 0.01f / spd * dt;           // slow sublimation

        // Below this much ice the water is open and snow on it soaks away.
        float freezing = _c.WaterFreezeThreshold.Value * 0.8f;

        // From the back, so a removed cell never moves the one that is checked.
        for (int i = _cells.Count - 1; i >= 0; i--)
        {
            Cell c = _cells[i];
            float m = melt;

            if (c.OnWater && ice < freezing)
            {
                // Snow on open water: the thicker it is, the quicker it goes.
                m += (0.05f + 0.5f * c.Depth) * dt;
            }

            if (m <= 0f) continue;
            c.Depth -= m;
            if (c.Depth <= RemoveBelow) RemoveAt(i);
            else Rebuild(c, i);   // also updates the visual depth, so melt shows up for the eye as well
        }

        int cap = _c.MaxCells;
        // When the count passes 95% of the cap it is cut to 85%, so pruning does not run on every
        // tick.
        if (_cells.Count > cap * 0.95f) PruneFarthest(_camPos, (int)(cap * 0.85f));
    }

    /// <summary>
    /// Removes the most distant cells.
    /// If you walk far, the snow close to you stays and the far snow disappears.
    /// This is not melting, it keeps room for new patches near the player.
    /// </summary>
    private void PruneFarthest(Vector3 camPos, int keep)
    {
        int drop = _cells.Count - keep;
        if (drop <= 0) return;

        // Each pair holds a squared distance and its patch.
        var dist = new List<KeyValuePair<float, Cell>>(_cells.Count);
        foreach (Cell c in _cells)
        {
            float dx = c.Pos.x - camPos.x, dy = c.Pos.y - camPos.y, dz = c.Pos.z - camPos.z;
            dist.Add(new KeyValuePair<float, Cell>(dx * dx + dy * dy + dz * dz, c));
        }
        dist.Sort((x, y) => y.Key.CompareTo(x.Key));   // most distant first

        // Removal swaps with the end, so the current index is looked up for every cell.
        for (int n = 0; n < drop && n < dist.Count; n++)
            if (_index.TryGetValue(dist[n].Value.Key, out int i)) RemoveAt(i);
    }

    /// <summary>Removes slot i by swapping with the last cell (no holes in the buffers).</summary>
    private void RemoveAt(int i)
    {
        int last = _cells.Count - 1;
        Cell rem = _cells[i];
        _index.Remove(rem.Key);

        if (i != last)
        {
            Cell c = _cells[last];
            _cells[i] = c;
            _index[c.Key] = i;
            // The renderer's matrix for the old last slot is not cleared. Draw is given the new
            // count, so it is not drawn.
            _render.Set(i, c.M);              // the moved cell's matrix goes to its new slot
        }
        _cells.RemoveAt(last);
    }

    private void ClearAll()
    {
        // The renderer's matrices stay as they are; after this, Draw receives a count of 0.
        _cells.Clear();
        _index.Clear();
    }

    /// <summary>
    /// Thickness for this patch on this frame. Without a trench, a patch shows its own thickness. With one, a patch
    /// within TrenchRadius of the camera (and within 4 m of its height) shows at most TrenchDepth, and from one to two
    /// radii it blends back to its own thickness. The stored thickness is not touched.
    /// </summary>
    private float VisualDepth(Cell c)
    {
        float r = _c.TrenchRadius.Value;
        if (r <= 0f) return c.Depth;
        // Only patches within 4 m of the camera's height get the trench, so floors above or below
        // keep their snow.
        if (Mathf.Abs(c.Pos.y - _camPos.y) > 4f) return c.Depth;
        float dx = c.Pos.x - _camPos.x, dz = c.Pos.z - _camPos.z;
        float dist = MathF.Sqrt(dx * dx + dz * dz);
        // k is 0 up to one radius and reaches 1 at two radii.
        float k = Mathf.SmoothStep(0f, 1f, (dist - r) / r);
        return Mathf.Lerp(MathF.Min(c.Depth, _c.TrenchDepth.Value), c.Depth, k);
    }

    private void RebuildAll()
    {
        _lastRebuildCam = _camPos;
        for (int i = 0; i < _cells.Count; i++) Rebuild(_cells[i], i);
    }

    // ------------------------------------------------------------ shader

    /// <summary>
    /// Recomputes a patch's matrix from its visual thickness and normal, stores it in the patch and hands it to the renderer.
    /// The radius grows with the thickness, from 0.09 to 0.72 CellSize. On a slope, extra height lets the disc
    /// reach into the surface. Thick patches turn upright.
    /// </summary>
    private void Rebuild(Cell c, int slot)
    {
        float s = _c.CellSize;
        float depth = Mathf.Max(0.0005f, VisualDepth(c) + c.Jitter);   // visual thickness plus lift

        // The shape is full from 2 cm of thickness upward.
        float shape = Mathf.SmoothStep(0f, 1f, depth / 0.02f);
        float r = s * Mathf.Lerp(0.09f, 0.72f, shape);

        float ny = Mathf.Clamp(c.Normal.y, 0.2f, 1f);                  // limits how steep a disc may stand
        float nxz = MathF.Sqrt(MathF.Max(0f, 1f - ny * ny));
        // Example: ny 0.8 gives nxz 0.6; with r 0.1 the extra height is 0.06 + 0.075 = 0.135 m.
        float coneH = MathF.Min(1.2f, 0.06f + r * (nxz / ny));           // extra height to reach the slope, at most 1.2 m

        float spread = Mathf.SmoothStep(0f, 1f, depth / 0.25f);        // thick piles turn upright
        Vector3 axis = (c.Normal * (1f - spread) + Vector3.up * spread).normalized;

        float height = depth + coneH;
        Vector3 pos = c.Pos + axis * (height * 0.5f - coneH);           // the top ends at the thickness, the rest sinks into the surface

        Quaternion rot = Quaternion.FromToRotation(Vector3.up, axis);
        // The Y scale is half the height, which fits a mesh 2 units tall.
        c.M = Matrix4x4.TRS(pos, rot, new Vector3(2f * r, height * 0.5f, 2f * r));
        _render.Set(slot, c.M);
    }

    // ------------------------------------------------------------ classify

    private byte Classify(Collider col)
    {
        if (col == null) return SurfSolid;      // no collider: treat as ground

        int id = col.GetInstanceID();
        if (_surfCache.TryGetValue(id, out byte cached)) return cached;

        byte k = ClassifyUncached(col);
        // The cache is cleared all at once instead of trimmed, which bounds memory when many
        // colliders are seen.
        if (_surfCache.Count > 20000) _surfCache.Clear();
        _surfCache[id] = k;
        return k;
    }

    private byte ClassifyUncached(Collider col)
    {
        // If reading names fails, hay keeps whatever it had collected so far and is still matched.
        string hay = "";
        try
        {
            hay = col.name + "|" + LayerMask.LayerToName(col.gameObject.layer);
            var r = col.GetComponentInParent<Renderer>();
            if (r != null)
            {
                var m = r.sharedMaterial;
                if (m != null) { hay += "|" + m.name; if (m.shader != null) hay += "|" + m.shader.name; }
            }
        }
        catch (Exception) { /* ignore */ }
        hay = hay.ToLowerInvariant();

        // The order decides overlaps: ignore beats ice, and ice beats water.
        if (ContainsAny(hay, _ignoreKw)) return SurfIgnore;
        if (ContainsAny(hay, _iceKw)) return SurfIce;
        if (ContainsAny(hay, _waterKw)) return SurfWater;
        return SurfSolid;
    }

    // ------------------------------------------------------------ debug

    /// <summary>
    /// Every StatsEverySeconds, in BepInEx/LogOutput.log: the number of patches, the deepest and the mean thickness,
    /// and since the last line how many rays went out, landed, missed, melted on water, were too steep, hit something
    /// moving, were ignored or found the patch cap full, plus the kinds of surface that were hit.
    /// </summary>
    private void Stats(float dt)
    {
        float every = _c.StatsEverySeconds.Value;
        if (every <= 0f) return;

        _statAcc += dt;
        if (_statAcc < every) return;

        float max = 0f, mean = 0f;
        foreach (Cell c in _cells)
        {
            if (c.Depth > max) max = c.Depth;
            mean += c.Depth;
        }
        if (_cells.Count > 0) mean /= _cells.Count;

        Plugin.Logger.LogInfo(
            $"Grains stats /{_statAcc:0}s: patches={_cells.Count} depth max={max:0.00} m mean={mean:0.00} m | " +
            $"rays={_stRays} landed={_stLanded} " +
            $"missed={_stMiss} water-melted={_stWaterMelted} too-steep={_stSlope} " +
            $"moving={_stMoving} ignored={_stIgnored} at-cap={_stCap} " +
            $"surfaces solid/water/ice/ignore={_stSurf[0]}/{_stSurf[1]}/{_stSurf[2]}/{_stSurf[3]}");

        _statAcc = 0f;
        _stRays = _stMiss = _stLanded = _stWaterMelted = _stSlope = _stMoving = _stIgnored = _stCap = 0;
        Array.Clear(_stSurf, 0, _stSurf.Length);
    }

    // ------------------------------------------------------------ helpers

    private static long Pack(int x, int y, int z)
    {
        const int MASK = (1 << 21) - 1;
        return ((long)(x & MASK) << 42) | ((long)(y & MASK) << 21) | (long)(z & MASK);
    }

    private static float Hash01(long k)
    {
        // The signed multiply wraps on overflow, and unchecked keeps it from throwing.
        ulong x = unchecked((ulong)(k * -7046029254386353131L));
        x = unchecked((x ^ (x >> 29)) * (ulong)-4658895280553007687L);
        x = x ^ (x >> 32);
        // The low 24 bits are scaled to the range 0..1.
        return (x & 0xFFFFFF) / 16777215f;
    }

    /// <summary>
    /// The uint cast keeps a negative z from filling the upper bits.
    /// </summary>
    private static float Hash2(int x, int z) => Hash01(((long)x << 32) ^ (uint)z);

    private static float Noise2(float x, float z)
    {
        int x0 = Mathf.FloorToInt(x), z0 = Mathf.FloorToInt(z);
        float tx = x - x0, tz = z - z0;
        // Smoothstep easing, so the noise has no visible creases at grid lines.
        tx = tx * tx * (3f - 2f * tx); tz = tz * tz * (3f - 2f * tz);
        float a = Hash2(x0, z0), b = Hash2(x0 + 1, z0), c = Hash2(x0, z0 + 1), d = Hash2(x0 + 1, z0 + 1);
        return Mathf.Lerp(Mathf.Lerp(a, b, tx), Mathf.Lerp(c, d, tx), tz);
    }

    private static string[] Split(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return Array.Empty<string>();
        var parts = s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim().ToLowerInvariant();
        return parts;
    }

    private static bool ContainsAny(string text, string[] kws)
    {
        for (int i = 0; i < kws.Length; i++)
            if (kws[i].Length > 0 && text.Contains(kws[i])) return true;
        return false;
    }

    /// <summary>One patch. Key is the cell it belongs to (in _index), Pos is the landing point inside that cell.</summary>
    private sealed class Cell
    {
        public long Key;
        public Vector3 Pos;
        public Vector3 Normal;
        public float Depth;                  // thickness in metres
        public float Jitter;                 // small lift added to the visual thickness in Rebuild
        public bool OnWater;                 // lies on liquid water: soaks away while the water is open
        public Matrix4x4 M;                  // current matrix, rebuilt in Rebuild (patch axis)
        public float Drift = 1f;             // thickness multiplier from shelter and wind, per patch, fixed at creation
    }
}
