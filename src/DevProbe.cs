/*
 * Logs diagnostics about enemy waves, the player rig and nearby items, and runs a one-off damage
 * test, all gated on DevOptions.Probe. OnScene resets the hit-test state, logs spawners,
 * pre-placed enemies and player damage bridges, and schedules an item survey ten seconds later.
 * Update, polled by its caller, runs that survey when due, prints wave status every three seconds,
 * picks the first listed enemy as a test target, shoots it twenty seconds later and logs its
 * health for half a second. Two Harmony postfixes feed newly created and spawned enemies into
 * OnInstantiated and OnSpawned. All timing uses unscaled time, so time-scale changes do not
 * stretch the delays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Weapons;
using Il2CppHurricaneVR.Framework.Weapons.Guns;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrutalistickMP;

/// <summary>
/// Discovery instrumentation, enabled through DevOptions.Probe.
///
/// Logs what enemies and their controllers look like the instant they appear, and measures whether a
/// clean shot damages them at all.
/// </summary>
internal static class DevProbe
{
    /// <summary>
    /// Keys of enemy prefabs whose hierarchy has already been dumped. The set is never cleared, so
    /// each key is dumped at most once per process, even across scene loads.
    /// </summary>
    private static readonly HashSet<string> DumpedPrefabs = new();

    public static void Update()
    {
        if (!DevOptions.Probe) return;
        float now = Time.unscaledTime;
        // A value of -1 means no survey is pending. It is reset before the survey runs, so a
        // survey that throws is logged once and not retried every call.
        if (_itemSurveyAt > 0f && now >= _itemSurveyAt)
        {
            _itemSurveyAt = -1f;
            try { ItemSurvey(); }
            catch (Exception e) { Log($"item survey failed: {e.Message}"); }
        }

        if (now >= _nextStatus)
        {
            // _nextStatus starts at zero, so the first call after startup logs immediately. After
            // that it logs every three seconds, with one line per spawner found.
            _nextStatus = now + 3f;
            foreach (var spawner in Object.FindObjectsOfType<EnemyWaveSpawner>())
            {
                var list = spawner.stickHealthScripts;
                var kills = KillCounterScript.instanceOfThis;
                // Health and mission lookups repeat for each spawner. Missing objects print -1 or
                // false instead of failing.
                var health = Object.FindObjectsOfType<PlayerHealthManager>().FirstOrDefault();
                var mission = Object.FindObjectsOfType<MissionComplete>().FirstOrDefault();
                Log($"wave[{MultiplayerMod.Session?.Role}]: hp={(health != null ? health.health : -1):F0} " +
                    $"complete={mission != null && mission.isMissionComplete} " +
                    $"active={spawner.spawnerActive} current={spawner.waveEnemyCurrentCount}/{spawner.waveEnemyCount} " +
                    $"alive={spawner.enemiesCurrentlyAlive} list={(list != null ? list.Count : -1)} " +
                    $"breach={spawner.breachEnemyCurrentCount}/{spawner.breachEnemyCount} dead={spawner.breachDeadBodiesCount} " +
                    $"kills={(kills != null ? kills.killsCounted : -1)}");
                // A target is chosen only while none is set, so it is the first enemy of the first
                // non-empty spawner. It stays chosen until OnScene clears it. For example, a
                // target picked at t=100 is shot at t=120.
                if (_hitTarget == null && list != null && list.Count > 0)
                {
                    // Give the enemy some time before the test shot.
                    _hitTarget = list[0];
                    _hitAt = now + 20f;
                }
                // The current first enemy is re-dumped on every status tick, not just when it is
                // chosen as the target.
                if (list != null && list.Count > 0) LogTargets(list[0]);
            }
        }

        // HitTest sets _hitDone first thing, so each target is shot exactly once, even if the shot
        // throws.
        if (_hitTarget != null && !_hitDone && now >= _hitAt) HitTest(_hitTarget);
        // Every call in the half second after the shot logs a line, so the number of lines depends
        // on how often Update is called.
        if (_hitTarget != null && _hitDone && now < _watchUntil)
        {
            // Keep watching for a short while after the shot.
            Log($"  after: health={_hitTarget.StickCurrentHealth:F1} cp={_hitTarget.StickCurrentCP:F1} " +
                $"queue={_hitTarget.damageInfoList?.Count} dead={_hitTarget.isDead} enabled={_hitTarget.enabled}");
        }
    }

    /// <summary>
    /// Calls the enemy's ColliderBridge directly with 40 damage, bypassing real bullets. The
    /// before, right-after and later readings show whether damage lands at once or first appears as
    /// entries in damageInfoList.
    /// </summary>
    private static void HitTest(StickHealth stick)
    {
        _hitDone = true;
        _watchUntil = Time.unscaledTime + 0.5f;
        // Prefer a bridge on the head; fall back to any bridge.
        var colliders = stick.GetComponentsInChildren<ColliderBridge>(true);
        // The region match is case-sensitive, and a null region counts as empty. If there are no
        // bridges at all, both lookups yield null.
        var bridge = colliders.FirstOrDefault(b => (b.damageRegion ?? "").Contains("Head")) ?? colliders.FirstOrDefault();
        if (bridge == null) { Log("hit test: no ColliderBridge"); return; }
        Log($"hit test on '{Path(bridge.transform)}' region={bridge.damageRegion} mult={bridge.damageMultiplier}: " +
            $"before health={stick.StickCurrentHealth:F1} cp={stick.StickCurrentCP:F1} queue={stick.damageInfoList?.Count}");
        // Uses the first caliber the bridge lists, or "9mm" when the list is null or empty.
        string caliber = bridge.bulletCalibers != null && bridge.bulletCalibers.Count > 0 ? bridge.bulletCalibers[0] : "9mm";
        Transform at = bridge.transform;
        // The hit point is the bridge's own position, with direction forward and normal facing
        // backward.
        bridge.HitByBullet(40f, caliber, at.position, at.forward, -at.forward, 0.5f);
        Log($"  right after: health={stick.StickCurrentHealth:F1} queue={stick.damageInfoList?.Count}");
    }

    /// <summary>
    /// Hit-test state: _hitTarget null means no target yet, _hitAt is when to shoot, _hitDone marks
    /// the shot as fired, and _watchUntil ends the follow-up logging. _nextStatus is not reset by
    /// OnScene.
    /// </summary>
    private static float _nextStatus;
    private static StickHealth? _hitTarget;
    private static float _hitAt;
    private static float _watchUntil;
    private static bool _hitDone;

    private static void Log(string msg) => MelonLogger.Msg($"[probe] {msg}");

    /// <summary>
    /// Clearing _hitTarget and _hitDone allows one new hit test per scene. A target from the
    /// previous scene is never reused.
    /// </summary>
    public static void OnScene(string scene)
    {
        if (!DevOptions.Probe) return;
        _hitTarget = null;
        _hitDone = false;
        // Passing true includes inactive spawners, so spawners that are disabled at load still
        // appear, with active=False.
        foreach (var spawner in Object.FindObjectsOfType<EnemyWaveSpawner>(true))
        {
            Log(
                $"spawner '{Path(spawner.transform)}' active={spawner.isActiveAndEnabled} waveType={spawner.waveType} " +
                $"difficulty={spawner.waveDifficulty} waveEnemyCount={spawner.waveEnemyCount} breach={spawner.breachEnemyCount} " +
                $"aliveAtOnce={spawner.enemiesAliveAtOnce} maxDead={spawner.maxDeadBodies} " +
                $"ranged={Names(spawner.rangedPrefabs)} melee={Names(spawner.meleePrefabs)} zombie={Names(spawner.zombiePrefabs)} " +
                $"dummy={(spawner.dummyEnemyPrefab != null ? spawner.dummyEnemyPrefab.name : "-")}");
        }

        // Enemies that already exist when the scene loads.
        StickHealth[] preexisting = Object.FindObjectsOfType<StickHealth>(true);
        Log($"scene {scene}: {preexisting.Length} StickHealth objects already in the scene");
        // Only the first five pre-placed enemies are listed. The count on the line above covers
        // all of them.
        foreach (var h in preexisting.Take(5)) Log($"  pre-placed stick '{Path(h.transform)}' active={h.transform.gameObject.activeInHierarchy}");

        foreach (var bridge in Object.FindObjectsOfType<PlayerDamageBridge>(true))
        {
            Collider? col = bridge.GetComponent<Collider>();
            Log($"player damage bridge '{Path(bridge.transform)}' layer={LayerMask.LayerToName(bridge.gameObject.layer)} " +
                $"collider={(col != null ? col.GetIl2CppType().Name : "-")} mult={bridge.dmgMultiplier}");
        }
        PlayerHealthManager? health = Object.FindObjectsOfType<PlayerHealthManager>(true).FirstOrDefault();
        if (health != null) Log($"player health {health.health}/{health.startHealth} on '{Path(health.transform)}'");
        // Survey items a little later, once the scene has settled.
        _itemSurveyAt = Time.unscaledTime + 10f;
    }

    /// <summary>
    /// -1 is the idle sentinel checked in Update. OnScene sets it to a future time.
    /// </summary>
    private static float _itemSurveyAt = -1f;

    /// <summary>
    /// Each section stands alone. The player-body section is skipped when playerHexaPelvisStatic is
    /// null, but the catalog, hand, grabbable and gun sections still run.
    /// </summary>
    private static void ItemSurvey()
    {
        if (PlayerStaticReferences.playerHexaPelvisStatic != null)
        {
            Log($"player body under '{Path(PlayerStaticReferences.playerHexaPelvisStatic.transform)}':");
            foreach (var renderer in PlayerStaticReferences.playerHexaPelvisStatic.GetComponentsInChildren<Renderer>(true))
            {
                Transform t = renderer.transform;
                // Takes the mesh name from a MeshFilter when it has one, otherwise from a
                // SkinnedMeshRenderer, and uses "-" if neither applies.
                string mesh = renderer.GetComponent<MeshFilter>() is { sharedMesh: not null } mf ? mf.sharedMesh.name
                    : renderer.TryCast<SkinnedMeshRenderer>()?.sharedMesh?.name ?? "-";
                string mats = string.Join(",", renderer.sharedMaterials.Select(m => m != null ? m.name : "null"));
                Log($"  {renderer.GetIl2CppType().Name} '{Path(t)}' on={renderer.enabled && renderer.gameObject.activeInHierarchy} " +
                    $"layer={LayerMask.LayerToName(t.gameObject.layer)} mesh={mesh} mats=[{mats}] pos={t.position} scale={t.lossyScale}");
            }

            // Everything below is counted from the pelvis's root transform, so it covers the whole
            // rig, not only the body.
            Transform rig = PlayerStaticReferences.playerHexaPelvisStatic.transform.root;
            int skinned = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
            Log($"  rig '{rig.name}' has {rig.GetComponentsInChildren<Renderer>(true).Length} renderers ({skinned} skinned)");
            // Count renderers per branch instead of listing each one.
            var branches = new Dictionary<string, (int Total, int Shown)>();
            foreach (var r in rig.GetComponentsInChildren<Renderer>(true))
            {
                string[] parts = Path(r.transform).Split('/');
                // The leaf name is always dropped and at most four segments are kept. For example,
                // "Rig/A/B/C/D/Mesh" has 6 parts and gives "Rig/A/B/C", "Rig/Mesh" gives "Rig",
                // and a root-level renderer gives "".
                string key = string.Join("/", parts.Take(Math.Min(4, parts.Length - 1)));
                // For a new key, TryGetValue leaves c as (0, 0), so the first renderer counts as
                // (1, 0 or 1).
                branches.TryGetValue(key, out var c);
                branches[key] = (c.Total + 1, c.Shown + (r.enabled && r.gameObject.activeInHierarchy ? 1 : 0));
                if (r.TryCast<SkinnedMeshRenderer>() is { } sm)
                {
                    Log($"  skinned '{Path(r.transform)}' shown={r.enabled && r.gameObject.activeInHierarchy} " +
                        $"mesh={sm.sharedMesh?.name} bones={sm.bones?.Length} rootBone={(sm.rootBone != null ? Path(sm.rootBone) : "-")}");
                }
            }
            foreach (var (branch, (total, shown)) in branches) Log($"  renderers under '{branch}': {total} ({shown} shown)");

            var listing = new StringBuilder("visible body parts:\n");
            // Passing false skips inactive objects. Together with the enabled check and the path
            // filter, only visible parts under the three named branches are listed.
            foreach (var mr in rig.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (!mr.enabled) continue;
                string p = Path(mr.transform);
                if (!p.Contains("PhysicalUpperbody") && !p.Contains("CameraRig") && !p.Contains("HandModel")) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                Bounds b = mr.bounds;
                // Path starts with the root name, which is rig.name, so Substring leaves a path
                // beginning with "/".
                listing.Append($"  {p.Substring(rig.name.Length)} mesh={(mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "-")} " +
                               $"mats={string.Join(",", mr.sharedMaterials.Select(m => m != null ? m.name : "null"))} size={b.size} at={mr.transform.position}\n");
            }
            Log(listing.ToString());
        }

        Il2CppSystem.Collections.Generic.List<SpawnableItemInfo>? catalog = SpawnGunManager.spawnableItems;
        Log($"items: catalog has {(catalog != null ? catalog.Count : -1)} entries");
        if (catalog != null)
        {
            // Samples about a dozen entries evenly. With 100 entries the step is 8, giving indexes
            // 0, 8 … 96 (13 lines). With fewer than 24 entries the step is 1, and every entry is
            // listed.
            for (int i = 0; i < catalog.Count; i += Math.Max(1, catalog.Count / 12))
            {
                SpawnableItemInfo entry = catalog[i];
                Log($"  catalog[{i}] '{entry.spawnableName}' {entry.spawnableType} prefab='{(entry.itemPrefab != null ? entry.itemPrefab.name : "-")}' modded={entry.isModded}");
            }
        }

        foreach (var hand in Object.FindObjectsOfType<HVRHandGrabber>(true))
        {
            Log($"  hand '{Path(hand.transform)}' left={hand.IsLeftHand} active={hand.isActiveAndEnabled} " +
                $"holding={(hand.GrabbedTarget != null ? hand.GrabbedTarget.name : "-")}");
        }

        Transform? playerHead = PlayerRig.Head;
        var near = 0;
        foreach (var grabbable in Object.FindObjectsOfType<HVRGrabbable>())
        {
            // The null-head check sits inside the loop, so the grabbables are still gathered
            // before it exits.
            if (playerHead == null) break;
            // Logs at most 25 grabbables, all within 2.5 units of the head, and skips those whose
            // root name contains "Hexa".
            if (near >= 25) break;
            if (Vector3.Distance(grabbable.transform.position, playerHead.position) > 2.5f) continue;
            if (grabbable.transform.root.name.Contains("Hexa")) continue;   // the player's own body
            near++;
            Rigidbody rb = grabbable.Rigidbody;
            Collider? col = grabbable.GetComponentInChildren<Collider>();
            Log($"  near player: '{Path(grabbable.transform)}' rb={(rb != null ? $"kin={rb.isKinematic}" : "-")} " +
                $"layer={LayerMask.LayerToName(grabbable.gameObject.layer)} col={(col != null ? LayerMask.LayerToName(col.gameObject.layer) : "-")} socketed={grabbable.IsSocketed}");
        }

        // Without the includeInactive flag only active guns are found, and just the first five are
        // logged.
        foreach (var gun in Object.FindObjectsOfType<HVRGunBase>().Take(5))
        {
            Log($"  gun '{Path(gun.transform)}' bullet={(gun.BulletPrefab != null ? gun.BulletPrefab.name : "-")} " +
                $"speed={gun.BulletSpeed} origin={(gun.BulletOrigin != null ? gun.BulletOrigin.name : "-")} " +
                $"sounds={gun.GetComponent<HVRGunSounds>() != null}");
        }
    }

    /// <summary>
    /// Logs every instantiation, but dumps the hierarchy only the first time a prefab key appears.
    /// The key is the PrefabRef text, such as "Kind[Index]", or the enemy name when Identify
    /// returns null.
    /// </summary>
    public static void OnInstantiated(EnemyWaveSpawner spawner, int enemNum, GameObject enemy)
    {
        if (!DevOptions.Probe || enemy == null) return;
        PrefabRef? prefab = EnemyCatalog.Identify(spawner, enemy);
        Log($"InstantiateEnemy({enemNum}) -> '{enemy.name}' prefab={prefab} active={enemy.activeSelf}");
        string key = prefab?.ToString() ?? enemy.name;
        if (!DumpedPrefabs.Add(key)) return;
        DumpHierarchy(enemy);
    }

    public static void OnSpawned(EnemyWaveSpawner spawner)
    {
        if (!DevOptions.Probe) return;
        var list = spawner.stickHealthScripts;
        if (list == null || list.Count == 0) return;
        // Reads the last entry of stickHealthScripts as the enemy just spawned. An empty or null
        // list logs nothing.
        StickHealth stick = list[list.Count - 1];
        Log($"SpawnNewEnemy -> '{stick.transform.root.name}' at {stick.pelvisTransform?.position} health={stick.StickCurrentHealth}");
        LogTargets(stick);
    }

    /// <summary>Everything that decides "the player" for one enemy, dumped the moment it appears.</summary>
    private static void LogTargets(StickHealth stick)
    {
        // The distance line needs both the enemy's pelvis rigidbody and the player head. Each
        // component section below logs the first match under the root, inactive children included,
        // or is skipped when there is none.
        GameObject root = stick.transform.root.gameObject;
        Transform? playerHead = PlayerRig.Head;
        Transform? pelvis = stick.pelvisRb != null ? stick.pelvisRb.transform : null;
        if (pelvis != null && playerHead != null)
        {
            Log($"  enemy '{root.name}' pelvis {pelvis.position} player head {playerHead.position} " +
                $"dist {Vector3.Distance(pelvis.position, playerHead.position):F1} health={stick.StickCurrentHealth:F0} dead={stick.isDead}");
        }

        if (root.GetComponentInChildren<MovementBasic>(true) is { } move)
        {
            Log($"  MovementBasic target={Describe(move.targetObject)} playerPelvis={Describe(move.playerPelvisObject)} targetTransform={Describe(move.targetTransformObject)}");
        }
        if (root.GetComponentInChildren<EnemyFOV>(true) is { } fov)
        {
            Log($"  EnemyFOV player={Describe(fov.playerObject)} mask={fov.layerMask.value} start={Describe(fov.viewConeStartPosition)}");
        }
        if (root.GetComponentInChildren<StickGunManager>(true) is { } gun)
        {
            Log($"  StickGunManager gunTarget={Describe(gun.gunTarget)} head={Describe(gun.headTarget)} " +
                $"rHand={Describe(gun.rHandTarget)} lHand={Describe(gun.lHandTarget)} bullet={gun.bulletPrefab?.name}");
        }
        if (root.GetComponentInChildren<EnemyMeleeManager>(true) is { } melee)
        {
            Log($"  EnemyMeleeManager playerBodyPart={Describe(melee.playerBodyPart)}");
        }
        if (root.GetComponentInChildren<EnemyAIManager>(true) is { } ai)
        {
            Log($"  EnemyAIManager type={ai.enemyType} activated={ai.isAIActivated}");
        }
    }

    /// <summary>
    /// Depth-first dump with two spaces of indent per level, starting at depth 1. Each line holds
    /// the name, "(inactive)" when needed, the layer name, component types other than Transform,
    /// rigidbody kinematic state and mass, collider types with "*" marking triggers, and any damage
    /// region.
    /// </summary>
    private static void DumpHierarchy(GameObject root)
    {
        var sb = new StringBuilder();
        void Walk(Transform t, int depth)
        {
            GameObject go = t.gameObject;
            IEnumerable<string> comps = go.GetComponents<Component>().Where(c => c != null).Select(c => c.GetIl2CppType().Name)
                .Where(n => n != "Transform");
            Rigidbody? rb = go.GetComponent<Rigidbody>();
            Collider[] cols = go.GetComponents<Collider>();
            sb.Append(' ', depth * 2).Append(go.name).Append(go.activeSelf ? "" : " (inactive)")
                .Append(" [").Append(LayerMask.LayerToName(go.layer)).Append("] ").Append(string.Join(",", comps));
            if (rb != null) sb.Append($" rb(kin={rb.isKinematic},m={rb.mass:F1})");
            if (cols.Length > 0) sb.Append($" cols({string.Join(",", cols.Select(v => v.GetIl2CppType().Name + (v.isTrigger ? "*" : "")))})");
            ColliderBridge? bridge = go.GetComponent<ColliderBridge>();
            if (bridge != null) sb.Append($" region={bridge.damageRegion}");
            sb.AppendLine();
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1);
        }
        sb.AppendLine($"hierarchy of '{root.name}':");
        Walk(root.transform, 1);
        Log(sb.ToString());
    }

    /// <summary>
    /// Gives "-" for a missing array and "null" for each empty slot, for example "[A,null,B]".
    /// </summary>
    private static string Names(Il2CppReferenceArray<GameObject>? arr) =>
        arr == null ? "-" : "[" + string.Join(",", arr.Select(g => g != null ? g.name : "null")) + "]";

    /// <summary>
    /// Formats an object as its quoted full path followed by its layer name in brackets. A missing
    /// object prints "null".
    /// </summary>
    private static string Describe(GameObject? go) =>
        go == null ? "null" : $"'{Path(go.transform)}'[{LayerMask.LayerToName(go.layer)}]";

    private static string Describe(Transform? t) => t == null ? "null" : Describe(t.gameObject);

    /// <summary>
    /// Walks parent links up to the root, then reverses them. For example, Hand under Arm under Rig
    /// gives "Rig/Arm/Hand". A null transform gives an empty string.
    /// </summary>
    public static string Path(Transform? t)
    {
        var parts = new List<string>();
        for (Transform? cur = t; cur != null; cur = cur.parent) parts.Add(cur.name);
        parts.Reverse();
        return string.Join("/", parts);
    }
}

/// <summary>
/// Prepare is read when patches are applied: if Probe is off then, Harmony skips this patch, and
/// turning Probe on later does not install it.
/// </summary>
[HarmonyPatch(typeof(EnemyWaveSpawner), nameof(EnemyWaveSpawner.InstantiateEnemy))]
internal static class ProbeInstantiatePatch
{
    private static bool Prepare() => DevOptions.Probe;
    private static void Postfix(EnemyWaveSpawner __instance, int enemNum, GameObject __result)
    {
        // Exceptions are caught and logged so that a probe failure does not escape into
        // InstantiateEnemy. __result is the enemy object that method returned.
        try { DevProbe.OnInstantiated(__instance, enemNum, __result); }
        catch (Exception e) { MelonLogger.Error($"[probe] {e}"); }
    }
}

[HarmonyPatch(typeof(EnemyWaveSpawner), nameof(EnemyWaveSpawner.SpawnNewEnemy))]
internal static class ProbeSpawnPatch
{
    /// <summary>
    /// The same gating and exception handling as the instantiate patch, applied after
    /// SpawnNewEnemy.
    /// </summary>
    private static bool Prepare() => DevOptions.Probe;
    private static void Postfix(EnemyWaveSpawner __instance)
    {
        try { DevProbe.OnSpawned(__instance); }
        catch (Exception e) { MelonLogger.Error($"[probe] {e}"); }
    }
}

/// <summary>Identifies an enemy prefab by its kind and its index in the spawner's list.</summary>
internal readonly record struct PrefabRef(PrefabKind Kind, int Index)
{
    /// <summary>
    /// This text is also the deduplication key in OnInstantiated, so two refs with the same kind
    /// and index count as one prefab.
    /// </summary>
    public override string ToString() => $"{Kind}[{Index}]";
}
