/*
 * Runs one boss fight launched from the hall and returns the player there afterwards. Start
 * snapshots the save, rewrites the boss's progress flags, starts the Fight coroutine and loads the
 * arena scene. While Active, Harmony patches do several jobs: they can replace the entry gate with
 * a generated one on a probed safe floor, turn deaths and stray exits into returns to the hall,
 * and swallow achievements. Fight waits for arrival, injects a boss scene controller for the tier,
 * scales boss and peer HP, times the fight and detects the kill. Reaching the hall scene runs
 * AfterReturn, which restores the snapshot, records progress and raises Finished. All state is
 * static, so only one fight can run at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.Hall;
using SilkenPantheon.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilkenPantheon.Combat;

/// <summary>
/// Every field is static and shared across the patches, coroutines and the hall code; Reset is the
/// single place that clears Active.
/// </summary>
public static class PantheonFight
{
    /// <summary>
    /// Name of the respawn marker that DiePrefix and RespawnInfoPrefix point to when the player
    /// wakes up in the hall.
    /// </summary>
    internal const string ReturnMarker = "SilkenPantheon_Respawn";
    /// <summary>
    /// Entry gate in the hall scene, used by ReturnToHall and by redirected exits in
    /// TransitionPrefix.
    /// </summary>
    internal const string ReturnGate = "door_silkenPantheonReturn";
    /// <summary>
    /// Object name given to the door that BuildArenaGate generates inside the arena scene.
    /// </summary>
    internal const string ArenaGate = "door_silkenPantheonArena";
    /// <summary>
    /// Seconds of scaled game time to wait after the kill, with the player invincible, before
    /// leaving for the hall.
    /// </summary>
    private const float VictoryDelay = 3.5f;
    /// <summary>
    /// When a peer's HP rises to this value or above, it is not scaled again, so very large refills
    /// keep their own value.
    /// </summary>
    private const int ShieldHp = 9000;

    /// <summary>
    /// Taken in Start before any flag is touched, restored by AfterReturn or Abort, and set to null
    /// by Reset.
    /// </summary>
    private static GameSnapshot snapshot;
    /// <summary>
    /// Journal kill count captured at Start, so Defeated can spot a fresh kill even when the boss
    /// has no flag.
    /// </summary>
    private static int journalKillsBefore;
    /// <summary>
    /// Set by InstallController; Unsubscribe detaches its damage handler and clears this reference.
    /// </summary>
    private static BossSceneController controller;
    /// <summary>
    /// Seconds counted by the timer, advanced by unscaled time and only while the game is not
    /// paused.
    /// </summary>
    private static float elapsed;
    /// <summary>
    /// The main boss's HP when Track first sees it, before any scaling. AfterReturn passes it to
    /// Progress.RecordHp.
    /// </summary>
    private static int seenHp;
    public static bool Active { get; private set; }
    /// <summary>
    /// Set by Start and not cleared by Reset, so handlers that run after the fight can still read
    /// it.
    /// </summary>
    public static BossEntry Boss { get; private set; }
    public static Tier Tier { get; private set; }
    /// <summary>
    /// Id of the last boss launched. Nothing in this class clears it after the fight.
    /// </summary>
    internal static string ReturnBossId { get; private set; }
    public static FightOutcome? LastOutcome { get; private set; }
    /// <summary>
    /// The main boss's HP before and after scaling, recorded only by its first BoostHp call; (0, 0)
    /// when it was never scaled.
    /// </summary>
    public static (int before, int after) LastBossHp { get; private set; }
    internal static bool TimerStarted { get; private set; }
    /// <summary>
    /// While the fight is undecided this is the running count. Once fatalAt holds a value, the
    /// shown time is frozen at the moment of the fatal blow.
    /// </summary>
    internal static float TimerValue => fatalAt >= 0f ? fatalAt : elapsed;

    /// <summary>Le combat est terminé : le chrono est figé à sa valeur et n'avance plus.</summary>
    internal static bool TimerStopped => fatalAt >= 0f;
    /// <summary>
    /// Null unless the last fight was won with a started timer.
    /// </summary>
    internal static float? LastFightTime { get; private set; }
    internal static bool LastTimeRecord { get; private set; }

    /// <summary>Le combat est terminé et le chrono replié : l'écran peut s'afficher.</summary>
    internal static event Action TimerFinished;
    /// <summary>
    /// -1 means not frozen. Otherwise it holds the elapsed value at the moment every peer went
    /// down, and it returns to -1 if a peer comes back.
    /// </summary>
    private static float fatalAt = -1f;
    public static int LastRestoredFields { get; private set; }
    /// <summary>
    /// Counts across all fights; nothing in this class resets it.
    /// </summary>
    public static int BlockedAchievements { get; private set; }

    public static event Action<BossEntry, Tier, FightOutcome> Finished;

    /// <summary>
    /// True from Start until EnterScenePrefix has handled the arena arrival once;
    /// NeedsArenaAdditive also depends on it.
    /// </summary>
    private static bool arrivalPending;
    /// <summary>
    /// Horizontal distance from the generated spawn point to the boss, or -1 when the player came
    /// in by the original gate.
    /// </summary>
    internal static float LastArrivalGap { get; private set; } = -1f;
    /// <summary>
    /// Opaque foreground sprites gathered by each ArenaSpawn call; Hidden tests candidate points
    /// against them.
    /// </summary>
    private static List<SpriteRenderer> foreground = new();
    /// <summary>
    /// Names of the sprites that covered the last point Hidden tested; used only in the debug log.
    /// </summary>
    private static readonly List<string> hiders = [];
    private static List<CameraLockArea> cameraLocks = [];
    /// <summary>
    /// Counts of rejection reasons for one ArenaSpawn call, logged when no floor is accepted.
    /// </summary>
    private static readonly Dictionary<string, int> Rejections = [];
    /// <summary>
    /// Latest rejection reason. GroundAt and Candidate overwrite it at each step, and Tally reads
    /// it when a probe fails.
    /// </summary>
    private static string rejected = string.Empty;
    /// <summary>
    /// Name of the collider of the last solid hit that Candidate examined, used in the arrival log.
    /// </summary>
    private static string groundName = string.Empty;
    private static readonly FieldInfo ShakeList =
        AccessTools.Field(typeof(CameraShakeManager), "currentShakes");
    /// <summary>
    /// Scaled HP is also written into this private field, so the boosted value becomes the health
    /// manager's initial HP.
    /// </summary>
    private static readonly FieldInfo InitHp =
        AccessTools.Field(typeof(HealthManager), "initHp");

    /// <summary>
    /// The boss transform, looked up at most once per frame because the persistent-item patch can
    /// fire many times in one frame.
    /// </summary>
    private static Transform freshBoss;
    private static int freshFrame = -1;

    /// <summary>
    /// Prefix on TryGetValue of persistent bool and int items. When the cached boss sits under the
    /// item's object, it reports no saved value and skips the original method, so the arena loads
    /// as it did on the first encounter. Items outside the boss's hierarchy, and calls made when no
    /// fight is active, run normally.
    /// </summary>
    private static bool FreshArenaPrefix(Component __instance, ref bool __result)
    {
        if (!Active || Boss is null) return true;
        if (freshFrame != Time.frameCount)
        {
            freshFrame = Time.frameCount;
            freshBoss = ArenaLoader.Find(Boss.BossScene, Boss.boss)?.transform;
        }
        if (freshBoss == null || !freshBoss.IsChildOf(__instance.transform)) return true;
        Log.Info($"Combat {Boss.id} : état « {__instance.name} » de la partie ignoré (arène comme au premier combat).");
        __result = false;
        return false;
    }

    /// <summary>
    /// Installs every patch and event hook once. Each prefix checks Active itself, so the game
    /// behaves normally outside a fight, with one exception: PreloaderPrefix applies at all times.
    /// </summary>
    internal static void Init(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(HeroController), nameof(HeroController.Die)),
            prefix: new HarmonyMethod(typeof(PantheonFight), nameof(DiePrefix)));

        harmony.Patch(AccessTools.Method(typeof(ScenePreloader), nameof(ScenePreloader.SpawnPreloader)),
            prefix: new HarmonyMethod(typeof(PantheonFight), nameof(PreloaderPrefix)));

        harmony.Patch(AccessTools.Method(typeof(GameManager), nameof(GameManager.GetRespawnInfo)),
            prefix: new HarmonyMethod(typeof(PantheonFight), nameof(RespawnInfoPrefix)));

        harmony.Patch(AccessTools.Method(typeof(GameManager), nameof(GameManager.BeginSceneTransition),
                new[] { typeof(GameManager.SceneLoadInfo) }),
            prefix: new HarmonyMethod(typeof(PantheonFight), nameof(TransitionPrefix)));

        // A single prefix is shared by the four achievement entry points, and each call made
        // during a fight is counted and dropped.
        var suppress = new HarmonyMethod(typeof(PantheonFight), nameof(AchievementPrefix));
        foreach (var name in new[] { "AwardAchievementToPlayer", "UpdateAchievementProgress",
                     "QueueAchievement", "QueueAchievementProgress" })
            harmony.Patch(AccessTools.Method(typeof(AchievementHandler), name), prefix: suppress);

        if (Config is not null)
            Config.GodMode.SettingChanged += OnGodModeChanged;

        // The statue's callback is invoked before Start and whether or not Start accepts the
        // fight.
        HallStatue.FightLauncher = (boss, tier, done) =>
        {
            done();
            Start(boss, tier);
        };

        SceneManager.activeSceneChanged += OnActiveSceneChanged;
        harmony.Patch(AccessTools.Method(typeof(DisplayBossTitle), nameof(DisplayBossTitle.OnEnter)),
            postfix: new HarmonyMethod(typeof(PantheonFight), nameof(BossTitlePostfix)));
        FightTimerHud.Install();
        harmony.Patch(AccessTools.Method(typeof(HeroController), nameof(HeroController.EnterScene)),
            prefix: new HarmonyMethod(typeof(PantheonFight), nameof(EnterScenePrefix)));
        harmony.Patch(AccessTools.PropertyGetter(typeof(SceneAdditiveLoadConditional), nameof(SceneAdditiveLoadConditional.ShouldLoadBoss)),
            postfix: new HarmonyMethod(typeof(PantheonFight), nameof(ShouldLoadBossPostfix)));
        harmony.Patch(AccessTools.Method(typeof(SceneAdditiveLoadConditional), nameof(SceneAdditiveLoadConditional.LoadAll)),
            postfix: new HarmonyMethod(typeof(PantheonFight), nameof(LoadAllPostfix)));
        GameManager.SceneTransitionBegan += OnSceneTransitionBegan;

        // The same prefix covers both persistent item types; the method name is taken from the
        // bool type and looked up on each type in turn.
        var freshPersisted = new HarmonyMethod(typeof(PantheonFight), nameof(FreshArenaPrefix));
        foreach (Type t in new[] { typeof(PersistentBoolItem), typeof(PersistentIntItem) })
            harmony.Patch(AccessTools.Method(t, nameof(PersistentBoolItem.TryGetValue)),
                prefix: freshPersisted);
    }

    /// <summary>
    /// Null when the plugin instance is missing, in which case callers fall back to GodMode.Off.
    /// </summary>
    private static PantheonConfig Config => SilkenPantheonPlugin.Instance?.Settings;

    /// <summary>
    /// True only before arrival, once the boss scene is loaded and while the boss's additive
    /// sub-scene is still missing.
    /// </summary>
    private static bool NeedsArenaAdditive =>
        Active && arrivalPending && Boss is { } b && !string.IsNullOrEmpty(b.additive) &&
        SceneManager.GetSceneByName(b.scene).isLoaded && !ArenaLoader.IsLoaded(b.additive);

    /// <summary>
    /// Forces the additive loader to report that it should load, so LoadAll runs and can be
    /// wrapped.
    /// </summary>
    private static void ShouldLoadBossPostfix(ref bool __result)
    {
        if (!__result && NeedsArenaAdditive) __result = true;
    }

    private static void LoadAllPostfix(ref IEnumerator __result)
    {
        __result = WithArenaAdditive(__result);
    }

    /// <summary>
    /// Runs the game's own loading first and then, if the sub-scene is still absent, loads it
    /// before the player enters. A failure here is only logged, because Fight calls EnsureAdditive
    /// again and aborts there.
    /// </summary>
    private static IEnumerator WithArenaAdditive(IEnumerator original)
    {
        yield return original;
        if (!NeedsArenaAdditive) yield break;
        string name = Boss.additive;
        yield return ArenaLoader.EnsureAdditive(name, (_, error) =>
        {
            if (error is not null) Log.Warn($"Combat {Boss?.id} : sous-scène {name} non chargée avant l'arrivée ({error}).");
        });
    }

    internal static string LastArrival { get; private set; }

    /// <summary>
    /// Runs once per fight, on the first entry into the boss scene, and may replace enterGate with
    /// a generated door at a safe floor near the boss. It keeps the original gate when the boss is
    /// not loaded yet, when the entry asks for "gate", when no floor passes the checks, or when an
    /// exception occurs.
    /// </summary>
    private static void EnterScenePrefix(ref TransitionPoint enterGate)
    {
        if (!Active || !arrivalPending || Boss is null || enterGate == null
            || GameManager.instance.sceneName != Boss.scene) return;
        arrivalPending = false;
        LastArrival = null;
        LastArrivalGap = -1f;
        try
        {
            // Brings physics up to date with the transforms of newly loaded objects, so the
            // raycasts below see their colliders.
            Physics2D.SyncTransforms();
            GameObject bossGo = ArenaLoader.Find(Boss.BossScene, Boss.boss);
            if (bossGo == null)
            {
                LastArrival = "porte d'origine (boss pas chargé)";
                Log.Info($"Combat {Boss.id} : boss pas encore chargé, arrivée par la porte {enterGate.name}.");
                return;
            }
            HideBystanders(bossGo);
            if (Boss.arrival == "gate")
            {
                LastArrival = "porte d'origine (voulue)";
                Log.Info($"Combat {Boss.id} : arrivée par la porte d'origine {enterGate.name} (arène mobile).");
                return;
            }
            // The generated door faces toward the boss. For example, feet at x=30 with the boss at
            // x=40 give faceRight true.
            if (ArenaSpawn(bossGo, enterGate.transform.position) is { } feet)
            {
                enterGate = BuildArenaGate(enterGate.gameObject.scene, feet, bossGo.transform.position.x > feet.x);
                LastArrival = "bord de l'arène";
                LastArrivalGap = Mathf.Abs(feet.x - bossGo.transform.position.x);
                Log.Info($"Combat {Boss.id} : arrivée au bord de l'arène en ({feet.x:0.0}, {feet.y:0.0}) sur {groundName}, boss en {bossGo.transform.position}.");
            }
            else
            {
                LastArrival = "porte d'origine (pas de sol sûr)";
                Log.Info($"Combat {Boss.id} : pas de sol sûr près du boss ({bossGo.transform.position}), arrivée par la porte {enterGate.name} ({enterGate.transform.position}) ; sols écartés : {string.Join(", ", Rejections.Select(p => $"{p.Key} ×{p.Value}"))}.");
            }
        }
        catch (Exception e) { Log.Error($"Arrivée dans l'arène : {e}"); }
    }

    /// <summary>
    /// Searches for a floor point near the boss, preferring the side the player entered from. When
    /// the arena has a BattleScene box, the scan starts 2.5 units inside its edge. Example: gate at
    /// x=50, boss and box centre at x=40, half width 12. Then away is +1, scanX is 49.5, clear is
    /// 11, and the first offset is min(max(9, 9.5), max(6, 11)) = 9.5. Without a box, scanX is the
    /// boss x plus 6 and clear is unbounded, so the first offset is 9.
    /// </summary>
    private static Vector2? ArenaSpawn(GameObject bossGo, Vector3 gatePos)
    {
        Vector3 bossPos = bossGo.transform.position;
        float away = gatePos.x >= bossPos.x ? 1f : -1f;
        Vector2 sightTarget = bossPos;
        float scanX, floorY, probeDepth;
        float clear = float.MaxValue;
        var battle = bossGo.GetComponentInParent<BattleScene>(true);
        BoxCollider2D battleBox = battle != null ? battle.GetComponent<BoxCollider2D>() : null;
        if (battleBox != null)
        {
            Vector3 c = battleBox.transform.TransformPoint(battleBox.offset);
            Vector2 half = Vector2.Scale(battleBox.size, new Vector2(
                Mathf.Abs(battleBox.transform.lossyScale.x), Mathf.Abs(battleBox.transform.lossyScale.y))) / 2f;
            scanX = c.x + away * Mathf.Max(0f, half.x - 2.5f);
            floorY = c.y;
            probeDepth = half.y * 2f + 4f;
            sightTarget = c;
            // How far the box's inner edge, 1 unit in from its side, lies from the boss on the
            // entry side; this caps the first offset.
            clear = away * (c.x + away * (half.x - 1f) - bossPos.x);
        }
        else
        {
            scanX = bossPos.x + away * 6f;
            floorY = bossPos.y + 1f;
            probeDepth = 80f;
        }
        float start = Mathf.Min(Mathf.Max(9f, away * (scanX - bossPos.x)), Mathf.Max(6f, clear));
        float[] offsets = [start, start + 1.5f, start - 1.5f, start + 3f, 9f, 10.5f, 12f, 7.5f, 13.5f,
                15f, 6f, 16.5f, 18f];
        Rejections.Clear();
        cameraLocks = UnityEngine.Object.FindObjectsByType<CameraLockArea>(
                FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(a => a.gameObject.scene.isLoaded).ToList();
        var gm = GameManager.instance;
        // Keeps the sight target and the probe height inside the scene's frame whenever the scene
        // reports a width.
        if (gm != null && gm.sceneWidth > 0f)
        {
            sightTarget = new Vector2(Mathf.Clamp(sightTarget.x, 1f, gm.sceneWidth - 1f),
                Mathf.Clamp(sightTarget.y, 1f, gm.sceneHeight - 2f));
            floorY = Mathf.Min(floorY, gm.sceneHeight - 1f);
        }
        // Occluders must be visible, mostly opaque, in front of the play plane (z between -9.5 and
        // -0.15), smaller than 20 units and not on the HUD or Vignette layers. Sprites whose names
        // match soft decor are excluded.
        foreground = UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None)
            .Where(r => r.enabled && r.gameObject.activeInHierarchy && r.sprite != null
                        && r.color.a > 0.5f && r.transform.position.z < -0.15f
                        && r.transform.position.z > -9.5f && r.sortingLayerName != "HUD"
                        && r.sortingLayerName != "Vignette" && r.bounds.size.x < 20f && r.bounds.size.y < 20f
                        && !SoftDecor(r.name))
            .ToList();
        // The first pass also requires a clear line from 1.5 units above the feet to the sight
        // target on layer mask 256. The second pass drops that requirement.
        bool[] tryingSight = [true, false];
        for (int pass = 0; pass < tryingSight.Length; pass++)
        {
            bool sight = tryingSight[pass];
            // Search order, outermost first: probe height raised by dy, then the side (entry side
            // first), then each offset. The first point accepted is returned.
            foreach (float dy in new[] { 0f, 5f, 10f, 16f, 24f, 32f })
                foreach (float side in new[] { away, -away })
                    foreach (float d in offsets)
                    {
                        float x = bossPos.x + side * d;
                        if (d < 4f) continue;
                        if (Tally(GroundAt(x, floorY + dy, Mathf.Max(probeDepth, 30f) + dy,
                                f => !sight || Physics2D.Linecast(f + new Vector2(0f, 1.5f), sightTarget, 256).collider == null))
                            is { } feet) return feet;
                    }
        }
        return null;
    }

    /// <summary>
    /// Counts failures by the reason's prefix alone, dropping the coordinate part. For example,
    /// "pas plat en (3.0, 4.0)" is counted under "pas plat", so different points share one count.
    /// </summary>
    private static Vector2? Tally(Vector2? feet)
    {
        if (feet is null)
        {
            string reason = rejected.Split(new[] { " en (", " (" }, StringSplitOptions.None)[0];
            Rejections[reason] = Rejections.TryGetValue(reason, out int n) ? n + 1 : 1;
        }
        return feet;
    }

    /// <summary>
    /// Tells whether the camera can frame a point, given the camera lock areas that contain it. The
    /// camera centre is limited to the lock bounds, so a point more than a half view (less 1 unit
    /// of margin) beyond a bound cannot be shown. Example: lower x bound 10 and half width 16
    /// reject any x below -5. A negative bound is treated as no limit on that side, and the check
    /// passes when no camera exists.
    /// </summary>
    private static bool OnCamera(Vector2 point)
    {
        Camera cam = GameCameras.instance != null ? GameCameras.instance.mainCamera : null;
        if (cam == null) return true;
        // Half height of the view: the orthographic size, or, for a perspective camera, the
        // distance along z times the tangent of half the field of view.
        float halfH = cam.orthographic
            ? cam.orthographicSize
            : Mathf.Abs(cam.transform.position.z) * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float halfW = halfH * cam.aspect;
        float xMin = 0f, yMin = 0f, xMax = 0f, yMax = 0f, width = 0f, height = 0f;
        foreach (CameraLockArea lockArea in cameraLocks)
        {
            if (lockArea == null) continue;
            BoxCollider2D box = lockArea.GetComponent<BoxCollider2D>();
            if (box is null) continue;
            Vector3 center = box.transform.TransformPoint(box.offset);
            Vector2 extent = Vector2.Scale(box.size, new Vector2(
                Mathf.Abs(box.transform.lossyScale.x), Mathf.Abs(box.transform.lossyScale.y))) / 2f;
            if (Mathf.Abs(point.x - center.x) > extent.x || Mathf.Abs(point.y - center.y) > extent.y) continue;
            lockArea.GetWorldBounds(ref xMin, ref yMin, ref xMax, ref yMax, ref width, ref height);
            if ((xMin >= 0f && point.x < xMin - halfW + 1f) || (xMax >= 0f && xMax >= xMin
                    && point.x > xMax + halfW - 1f)
                || (yMin >= 0f && point.y < yMin - halfH + 1f) || (yMax >= 0f && yMax >= yMin
                    && point.y > yMax + halfH - 1f))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Case-insensitive substring match, so any name that merely contains one of these words also
    /// counts as soft decor.
    /// </summary>
    private static bool SoftDecor(string name)
    {
        foreach (string s in new[] { "haze", "fog", "light", "beam", "glow", "vignette", "shadow",
                     "dust", "mist", "particle", "ray", "shine" })
            if (name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Le corps de Hornet au point dit est-il caché ? Le haut du buste couvert, ou deux sprites devant les hanches.
    /// </summary>
    private static bool Hidden(Vector2 feet)
    {
        int n = 0;
        hiders.Clear();
        foreach (SpriteRenderer r in foreground)
            if (Covers(r, feet + new Vector2(0f, 1.2f)))
            {
                if (Covers(r, feet + new Vector2(0f, 1.9f)))
                {
                    hiders.Add($"{r.name} z{r.transform.position.z:0.0} (haut du corps)");
                    return true;
                }
                hiders.Add($"{r.name} z{r.transform.position.z:0.0}");
                if (++n >= 2) return true;
            }
        return false;
    }

    /// <summary>
    /// A quick reject on the renderer's bounds comes first. The point is then moved into the
    /// sprite's local space at the sprite's own z and mirrored for flips. Finally it is tested
    /// against the sprite mesh's triangles, so transparent areas outside the mesh do not count as
    /// cover.
    /// </summary>
    internal static bool Covers(SpriteRenderer r, Vector2 point)
    {
        Bounds bounds = r.bounds;
        if (point.x <= bounds.min.x || point.x >= bounds.max.x || point.y <= bounds.min.y || point.y >= bounds.max.y)
            return false;
        Sprite sprite = r.sprite;
        if (sprite == null) return false;
        Vector2 local = r.transform.InverseTransformPoint(new Vector3(point.x, point.y, r.transform.position.z));
        if (r.flipX) local.x = -local.x;
        if (r.flipY) local.y = -local.y;
        Vector2[] vertices = sprite.vertices;
        ushort[] triangles = sprite.triangles;
        for (int i = 0; i + 2 < triangles.Length; i += 3)
            if (InTriangle(local, vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]]))
                return true;
        return false;
    }

    /// <summary>
    /// Signs of the three edge cross products. The point is inside, or on an edge, unless both a
    /// negative and a positive sign appear.
    /// </summary>
    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
        float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
        float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
        bool negative = d1 < 0f || d2 < 0f || d3 < 0f;
        bool positive = d1 > 0f || d2 > 0f || d3 > 0f;
        return !(negative && positive);
    }

    /// <summary>
    /// Casts one ray straight down against layer mask 256 and tests the hits nearest first. The
    /// first hit that Candidate and the accept filter both pass wins. The default reason covers the
    /// case of no hit at all.
    /// </summary>
    private static Vector2? GroundAt(float x, float y, float depth, Func<Vector2, bool> accept)
    {
        rejected = "rien sous la sonde";
        foreach (RaycastHit2D hit in Physics2D.RaycastAll(new Vector2(x, y), Vector2.down, depth, 256)
                     .OrderBy(h => h.distance))
        {
            Vector2? c = Candidate(hit);
            if (c is null) continue;
            Vector2 feet = c.Value;
            if (!accept(feet)) { rejected = $"pas de vue sur l'arène en {feet}"; continue; }
            return c;
        }
        return null;
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, which is recorded in rejected. The floor
    /// must be solid and flat: probes 0.5 units to each side must land within 0.5 units of its
    /// height. There must be a 0.9 by 2.2 clear box above it, and no hazard, enemy body or water
    /// component within 2.5 by 3 on any layer. It must also lie inside the scene frame, be
    /// reachable by the camera and not be hidden by foreground.
    /// </summary>
    private static Vector2? Candidate(RaycastHit2D hit)
    {
        rejected = "pas de sol fixe (" + (hit.collider == null ? "rien" : hit.collider.name) + ")";
        if (!Solid(hit)) return null;
        Vector2 point = hit.point;
        groundName = hit.collider.name;
        foreach (float step in new[] { -0.5f, 0.5f })
        {
            RaycastHit2D next = Physics2D.Raycast(new Vector2(point.x + step, point.y + 1f),
                Vector2.down, 1.6f, 256);
            if (!Solid(next) || Mathf.Abs(next.point.y - point.y) > 0.5f)
            {
                rejected = $"pas plat en {point}";
                return null;
            }
        }
        // Headroom for a standing body on layer mask 256, from 0.2 to 2.4 units above the floor.
        Collider2D cramped = Physics2D.OverlapBox(point + new Vector2(0f, 1.3f), new Vector2(0.9f, 2.2f), 0f, 256);
        if (cramped is not null) { rejected = $"pas de place en {point} ({cramped.name})"; return null; }
        // This overlap runs on every layer, so triggers that damage, or objects named for lava or
        // acid, rule the spot out.
        foreach (Collider2D here in Physics2D.OverlapBoxAll(point + new Vector2(0f, 0.8f),
                     new Vector2(2.5f, 3f), 0f))
        {
            var hurt = here.GetComponent<DamageHero>();
            bool harms = (hurt is { enabled: true }
                          || here.name.IndexOf("Lava", StringComparison.OrdinalIgnoreCase) >= 0
                          || here.name.IndexOf("Acid", StringComparison.OrdinalIgnoreCase) >= 0);
            bool enemyBody = !here.isTrigger && here.GetComponentInParent<HealthManager>() != null;
            bool liquid = here.GetComponents<Component>().Any(c => c != null
                && c.GetType().Name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0);
            if (harms || enemyBody || liquid)
            {
                rejected = $"danger en {point} ({here.name})";
                return null;
            }
        }
        var gm = GameManager.instance;
        if (gm != null && gm.sceneWidth > 0f && (point.x < 1f || point.x > gm.sceneWidth - 1f
            || point.y < 0.5f || point.y + 3f > gm.sceneHeight)) { rejected = $"hors du cadre de la scène en {point}"; return null; }
        if (!OnCamera(point + new Vector2(0f, 1.2f)))
        { rejected = $"hors du champ de la caméra en {point}"; return null; }
        if (Hidden(point)) { rejected = $"caché par le premier plan en {point}"; Log.Debug($"[arrivée] {Boss?.id} : {point} caché par {string.Join(", ", hiders)}"); return null; }
        return point;
    }

    /// <summary>
    /// Rejects triggers, hits at distance 0 (a ray that starts inside a collider), colliders named
    /// like a roof, moving bodies and anything under a HealthManager. A collider with an FSM or
    /// Animator on itself or on any ancestor below the root is also rejected, since scripts may
    /// move it. The root itself is not checked.
    /// </summary>
    private static bool Solid(RaycastHit2D hit)
    {
        if (hit.collider == null || hit.collider.isTrigger || hit.distance <= 0f) return false;
        var c = hit.collider;
        if (c.name.IndexOf("Roof", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        for (var t = c.transform; t != null && t != c.transform.root; t = t.parent)
            if (t.GetComponent<PlayMakerFSM>() != null || t.GetComponent<Animator>() != null) return false;
        var body = c.attachedRigidbody;
        return (body == null || body.bodyType == RigidbodyType2D.Static)
               && c.GetComponentInParent<HealthManager>() == null;
    }

    /// <summary>
    /// Builds the door inactive, so every field is set before it wakes. It is moved into the arena
    /// scene so it belongs to that scene, and placed 0.9 units above the feet. Its target is the
    /// hall's door_entry. The trigger collider is switched off after activation, so the player
    /// standing at the spawn point never touches it as a door.
    /// </summary>
    private static TransitionPoint BuildArenaGate(Scene scene, Vector2 feet, bool faceRight)
    {
        var go = new GameObject(ArenaGate);
        go.SetActive(false);
        SceneManager.MoveGameObjectToScene(go, scene);
        go.transform.position = new Vector3(feet.x, feet.y + 0.9f, 0f);

        var trigger = go.AddComponent<BoxCollider2D>();
        trigger.isTrigger = true;
        trigger.size = new Vector2(0.5f, 0.5f);

        var marker = new GameObject("Hazard Respawn Marker");
        marker.transform.SetParent(go.transform, false);

        var gate = go.AddComponent<TransitionPoint>();
        gate.isADoor = true;
        gate.dontWalkOutOfDoor = true;
        gate.alwaysEnterRight = faceRight;
        gate.alwaysEnterLeft = !faceRight;
        gate.targetScene = "SilkenPantheon_Hall";
        gate.entryPoint = "door_entry";
        gate.respawnMarker = marker.AddComponent<HazardRespawnMarker>();
        gate.OnDoorEnter = new UnityEngine.Events.UnityEvent();
        Traverse.Create(gate).Field("skipSceneMapCheck").SetValue(true);

        go.SetActive(true);
        trigger.enabled = false;
        return gate;
    }

    /// <summary>
    /// Silences and hides NPCs within 40 units horizontally and 20 vertically of the boss. NPCs
    /// that belong to the arena or the boss hierarchy, or carry a HealthManager, are left alone.
    /// Nothing in this class turns them back on.
    /// </summary>
    private static void HideBystanders(GameObject bossGo)
    {
        Transform arena = Arena(bossGo.transform);
        Vector3 bossPos = bossGo.transform.position;
        foreach (var npc in UnityEngine.Object.FindObjectsByType<NPCControlBase>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Transform t = npc.transform;
            if (t.IsChildOf(arena) || arena.IsChildOf(t) || t.IsChildOf(bossGo.transform)
                || npc.GetComponentInParent<HealthManager>(true) != null
                || Mathf.Abs(t.position.x - bossPos.x) >= 40f || Mathf.Abs(t.position.y - bossPos.y) >= 20f)
                continue;
            Log.Info($"Combat {Boss.id} : {npc.name} retiré de l'arène pendant le combat.");
            foreach (var r in npc.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var col in npc.GetComponentsInChildren<Collider2D>(true)) col.enabled = false;
            foreach (var source in npc.GetComponentsInChildren<AudioSource>(true)) source.mute = true;
            npc.enabled = false;
        }
    }

    /// <summary>
    /// Stops camera shake at three levels: the main shake manager is cancelled, the shake FSM's
    /// Rumbling flags are cleared and StopRumble is sent, and every shake manager's live list has
    /// its vibrations stopped and is emptied through reflection. Any error only logs a warning.
    /// </summary>
    internal static void StopShakes()
    {
        try
        {
            GlobalSettings.Camera.MainCameraShakeManager?.CancelShake();
            var fsm = GameCameras.instance != null ? GameCameras.instance.cameraShakeFSM : null;
            if (fsm != null)
            {
                foreach (var flag in fsm.FsmVariables.BoolVariables.Where(
                             v => v.Name.StartsWith("Rumbling", StringComparison.Ordinal) && v.Value))
                    flag.Value = false;
                if (fsm.ActiveStateName.StartsWith("Rumbling", StringComparison.Ordinal))
                {
                    Log.Info($"Grondement de caméra {fsm.ActiveStateName} arrêté.");
                    fsm.SendEvent("StopRumble");
                }
            }
            foreach (var manager in UnityEngine.Object.FindObjectsByType<CameraShakeManager>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Reads the manager's private list of current shakes; managers with no list or an
                // empty one are skipped.
                if (ShakeList.GetValue(manager) is not IList live || live.Count == 0) continue;
                var stop = live.GetType().GetGenericArguments()[0].GetMethod("StopVibration");
                foreach (object entry in live) stop?.Invoke(entry, null);
                live.Clear();
            }
        }
        catch (Exception e) { Log.Warn($"Arrêt des secousses de caméra : {e.Message}"); }
    }

    /// <summary>
    /// Returns the nearest ancestor that has a BattleScene or a "Boss Scene" name. Failing that it
    /// returns the boss's parent, or the boss itself when it has no parent.
    /// </summary>
    internal static Transform Arena(Transform boss)
    {
        for (var t = boss.parent; t != null; t = t.parent)
            if (t.GetComponent<BattleScene>() != null || t.name.StartsWith("Boss Scene", StringComparison.Ordinal))
                return t;
        return boss.parent != null ? boss.parent : boss;
    }

    /// <summary>
    /// True when at least one peer is tracked and every peer is destroyed, dead or at 0 HP. This
    /// stops the timer at the blow itself, earlier than AllDead.
    /// </summary>
    private static bool FatalBlow(List<HealthManager> peers)
    {
        if (peers.Count == 0) return false;
        foreach (var peer in peers)
            if (peer != null && !peer.isDead && peer.hp > 0) return false;
        return true;
    }

    /// <summary>
    /// Runs only once per fight; later calls, from the title or the first hit, do nothing.
    /// </summary>
    private static void StartTimer(string why)
    {
        if (TimerStarted) return;
        TimerStarted = true;
        elapsed = 0f;
        fatalAt = -1f;
        Log.Info($"Combat {Boss?.id} : chrono lancé ({why}).");
    }

    private static void ResetTimer()
    {
        TimerStarted = false;
        elapsed = 0f;
        fatalAt = -1f;
        seenHp = 0;
    }

    /// <summary>
    /// The boss title card starts the timer, but only in the boss scene while the fight is still
    /// undecided.
    /// </summary>
    private static void BossTitlePostfix()
    {
        if (!Active || returning || won || GameManager.instance == null || Boss is null
            || GameManager.instance.sceneName != Boss.scene) return;
        StartTimer("titre du boss");
    }

    /// <summary>
    /// Hundredths are truncated, and negative values show as zero. For example, 75.456 s gives
    /// 1:15.45 and 3725.5 s gives 1:02:05.50.
    /// </summary>
    internal static string FormatTime(float seconds)
    {
        TimeSpan span = TimeSpan.FromSeconds(Mathf.Max(0f, seconds));
        int hundredths = span.Milliseconds / 10;
        if (span.TotalHours >= 1d)
            return $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}.{hundredths:00}";
        return $"{(int)span.TotalMinutes}:{span.Seconds:00}.{hundredths:00}";
    }

    /// <summary>
    /// Like FatalBlow, but a peer at 0 HP whose object is still active counts as alive, so death
    /// animations are allowed to finish.
    /// </summary>
    private static bool AllDead(List<HealthManager> peers)
    {
        if (peers.Count == 0) return false;
        foreach (var peer in peers)
            if (peer != null && !peer.isDead && (peer.hp > 0 || peer.gameObject.activeInHierarchy)) return false;
        return true;
    }

    /// <summary>
    /// The boss's flag was cleared in Start, so it must have been set again during this fight;
    /// otherwise a rise in the journal kill count since Start counts.
    /// </summary>
    private static bool Defeated(BossEntry boss)
    {
        if (!string.IsNullOrEmpty(boss.flag) && PlayerData.instance.GetBool(boss.flag)) return true;
        return JournalKills(boss) > journalKillsBefore;
    }

    private static int JournalKills(BossEntry boss)
    {
        if (string.IsNullOrEmpty(boss.journal)) return 0;
        EnemyJournalRecord record = EnemyJournalManager.GetRecord(boss.journal);
        return record != null ? record.KillCount : 0;
    }

    /// <summary>
    /// Refused while a fight is active, with no tier, outside the hall, with a dead hero or during
    /// a scene transition. The snapshot is taken before any flag is changed, so Restore undoes
    /// them. The coroutine starts before the transition so it can watch the scene load. Any
    /// exception aborts and restores.
    /// </summary>
    public static bool Start(BossEntry boss, Tier tier)
    {
        var gm = GameManager.instance;
        var hc = HeroController.instance;
        if (Active || tier == Tier.None || gm == null || hc == null || !HallSession.InHall || hc.cState.dead
            || gm.IsInSceneTransition)
        {
            Log.Warn($"Combat {boss.id} refusé (actif : {Active}, hall : {HallSession.InHall}).");
            return false;
        }
        try
        {
            snapshot = GameSnapshot.Take();
            Active = true;
            arrivalPending = true;
            Boss = boss;
            Tier = tier;
            ReturnBossId = boss.id;
            LastOutcome = null;
            LastBossHp = (0, 0);
            LastFightTime = null;
            LastTimeRecord = false;
            ResetTimer();
            returning = false;
            won = false;
            godUsed = false;
            ApplyGodMode(Config?.GodMode.Value ?? GodMode.Off);

            var pd = PlayerData.instance;
            // The boss's defeat flag and first-fight flags are cleared and its world flags set, so
            // the arena plays its encounter. The journal baseline is read after these changes.
            if (!string.IsNullOrEmpty(boss.flag)) pd.SetBool(boss.flag, false);
            foreach (var f in boss.firstFight) pd.SetBool(f, false);
            foreach (var f in boss.worldFlags) pd.SetBool(f, true);
            journalKillsBefore = JournalKills(boss);

            Log.Info($"Combat : {boss.id} au palier {tier}, arène {boss.scene} par {boss.gate}.");
            EnsureRunner().StartCoroutine(Fight(boss, tier));
            gm.BeginSceneTransition(new GameManager.SceneLoadInfo
            {
                SceneName = boss.scene,
                EntryGateName = boss.gate,
                Visualization = GameManager.SceneLoadVisualizations.Default,
                AlwaysUnloadUnusedAssets = true,
            });
            return true;
        }
        catch (Exception e)
        {
            Log.Error($"Départ du combat : {e}");
            Abort();
            return false;
        }
    }

    /// <summary>
    /// Maps Radiant to level 2, Ascended to 1 and anything else to 0. The host stays inactive while
    /// its public fields and the static SetupEvent hook are set. The private transition and
    /// bindings fields are turned off through reflection once it is active.
    /// </summary>
    private static void InstallController(Tier tier)
    {
        int level = tier switch { Tier.Radiant => 2, Tier.Ascended => 1, _ => 0 };
        var host = new GameObject("SilkenPantheon Boss Scene");
        host.SetActive(false);
        SceneManager.MoveGameObjectToScene(host, SceneManager.GetActiveScene());
        controller = host.AddComponent<BossSceneController>();
        controller.bosses = Array.Empty<HealthManager>();
        controller.doTransitionIn = false;
        controller.doTransitionOut = false;
        BossSceneController.SetupEvent = self => self.BossLevel = level;
        host.SetActive(true);
        var t = Traverse.Create(controller);
        t.Field("doTransition").SetValue(false);
        t.Field("restoreBindingsOnDestroy").SetValue(false);
        Log.Info($"Contrôleur de boss injecté, niveau {controller.BossLevel}.");
    }

    /// <summary>
    /// Never lowers HP: the result is max(before, round(before × factor)). For example, 800 HP at
    /// factor 1.35 becomes 1080. The value is written to both hp and initHp and reported to the
    /// boss scene controller.
    /// </summary>
    private static void BoostHp(HealthManager hm, float factor, bool first)
    {
        int before = hm.hp;
        int after = Mathf.Max(before, Mathf.RoundToInt(before * factor));
        hm.hp = after;
        InitHp.SetValue(hm, after);
        if (first) LastBossHp = (before, after);
        BossSceneController.ReportHealth(hm, before, after, true);
        Log.Info($"PV du boss : {before} → {after} (×{factor:0.00}){(first ? string.Empty : ", après remise par le combat")}.");
    }

    /// <summary>
    /// Drives the boss awake from a script string. A leading * drops the 14-unit distance check,
    /// &gt; separates steps and commas separate entries. In each step, "!battle" starts the
    /// BattleScene, "State@Target" forces FSMs named wakeFsm from that state, and other entries are
    /// sent as events the current state can take. A step completes only when something fired. The
    /// coroutine gives up after 30 s of scaled time. Example: "Idle@Roar&gt;WAKE".
    /// </summary>
    private static IEnumerator Wake(BossEntry boss, GameObject bossGo)
    {
        var hero = HeroController.instance;
        bool anywhere = boss.wakeEvent.StartsWith("*", StringComparison.Ordinal);
        string[][] steps = boss.wakeEvent.TrimStart('*').Split('>')
            .Select(step => step.Split(',').Select(e => e.Trim()).Where(e => e.Length > 0).ToArray())
            .Where(step => step.Length > 0).ToArray();
        int current = 0;
        float waited = 0f;
        while (Active && !returning && waited < 30f)
        {
            if (bossGo == null) yield break;
            // The script waits at least 1 s after arrival and until the hero is placed in the
            // scene.
            if (hero != null && hero.isHeroInPosition && (anywhere ||
                    Mathf.Abs(hero.transform.position.x - bossGo.transform.position.x) < 14f)
                && waited >= 1f)
            {
                string[] step = steps[current];
                int fired = 0;
                if (step.Contains("!battle"))
                {
                    var battle = Arena(bossGo.transform).GetComponentInParent<BattleScene>()
                        ?? Arena(bossGo.transform).root.GetComponentInChildren<BattleScene>();
                    if (battle != null)
                    {
                        Log.Info($"Combat {boss.id} : bataille {battle.name} démarrée.");
                        battle.StartBattle();
                        fired++;
                    }
                }
                foreach (var fsm in Arena(bossGo.transform).root.GetComponentsInChildren<PlayMakerFSM>(false))
                {
                    var state = fsm.FsmName == boss.wakeFsm ? fsm.Fsm?.GetState(fsm.ActiveStateName) : null;
                    string jump = state is null ? null
                        : step.FirstOrDefault(e => e.StartsWith(state.Name + "@", StringComparison.Ordinal));
                    if (jump is not null)
                    {
                        string target = jump.Substring(state.Name.Length + 1);
                        Log.Info($"Combat {boss.id} : {fsm.gameObject.name} passe de {state.Name} à {target} (sans dialogue).");
                        fsm.SetState(target);
                        fired++;
                    }
                    else
                    {
                        string wakeEvent = state is null ? null
                            : step.FirstOrDefault(e => state.Transitions.Any(tr => tr.EventName == e));
                        if (wakeEvent is not null)
                        {
                            Log.Info($"Combat {boss.id} : réveil de {fsm.gameObject.name} ({state.Name} → {wakeEvent}).");
                            fsm.SendEvent(wakeEvent);
                            fired++;
                        }
                    }
                }
                if (fired > 0 && ++current >= steps.Length) yield break;
            }
            waited += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// BattleScene ne commence qu'au franchissement de sa boîte : un joueur déjà dedans à l'arrivée
    /// n'est jamais détecté, la bataille est donc démarrée à la main. StartBattle est idempotent.
    /// </summary>
    private static IEnumerator StartBattleIfInside(BossEntry boss, BattleScene battle)
    {
        var hero = HeroController.instance;
        var started = Traverse.Create(battle).Field<bool>("started");
        for (float waited = 0f; Active && !returning && waited < 1.5f; waited += Time.deltaTime)
        {
            if (battle == null || started.Value) yield break;
            yield return null;
        }
        if (battle == null) yield break;
        var col = battle.GetComponent<Collider2D>();
        if (Active && !returning && !started.Value && hero != null && col != null
            && col.bounds.Contains(new Vector3(hero.transform.position.x, hero.transform.position.y, col.bounds.center.z)))
        {
            Log.Info($"Combat {boss.id} : bataille {battle.name} démarrée à l'arrivée.");
            battle.StartBattle();
        }
    }

    /// <summary>
    /// Runs the whole fight: arrival, setup, tracking, victory and return. Every wait rechecks
    /// Active, so Reset or an abort ends it at the next frame.
    /// </summary>
    private static IEnumerator Fight(BossEntry boss, Tier tier)
    {
        var gm = GameManager.instance;
        // L'entrée peut ne pas s'engager : au bout du délai, le combat se relâche.
        for (float waited = 0f; Active && (gm.IsInSceneTransition || gm.sceneName != boss.scene
                                                                   || !gm.HasFinishedEnteringScene) && waited < 90f; waited += Time.unscaledDeltaTime)
            yield return null;
        // The wait above allows up to 90 unscaled seconds for the transition and the scene entry.
        // Ending up in any other scene fails the fight.
        if (!Active) yield break;
        if (gm.sceneName != boss.scene)
        {
            Fail($"arène {boss.scene} non atteinte (scène : {gm.sceneName})");
            yield break;
        }
        if (!string.IsNullOrEmpty(boss.additive))
        {
            string error = null;
            yield return ArenaLoader.EnsureAdditive(boss.additive, (_, e) => error = e);
            if (error is not null) { Fail($"sous-scène {boss.additive} : {error}"); yield break; }
        }
        GameObject bossGo = null;
        // The boss may be spawned by scripts after load, so the lookup is retried for up to 10 s.
        // Setup continues even if it is never found.
        for (float waited = 0f; Active && bossGo == null && waited < 10f; waited += Time.unscaledDeltaTime)
        {
            bossGo = ArenaLoader.Find(boss.BossScene, boss.boss);
            yield return null;
        }
        if (!Active) yield break;
        try { InstallController(tier); }
        catch (Exception e) { Fail($"contrôleur de boss : {e}"); yield break; }
        // Turns on a boss that begins inactive when its entry asks for it, skipping the encounter
        // that would normally reveal it.
        if (bossGo != null && boss.activate && !bossGo.activeSelf)
        {
            Log.Info($"Combat {boss.id} : {bossGo.name} activé (rencontre d'avant-combat sautée).");
            bossGo.SetActive(true);
        }
        var hm = bossGo != null ? bossGo.GetComponentInChildren<HealthManager>(true) : null;
        if (hm == null) Log.Warn($"Combat {boss.id} : PV du boss introuvables ({boss.boss}), combat sans hausse de PV.");

        // A wake script takes priority; otherwise only a BattleScene above the boss is nudged into
        // starting.
        if (bossGo != null && !string.IsNullOrEmpty(boss.wakeEvent))
            EnsureRunner().StartCoroutine(Wake(boss, bossGo));
        else if (bossGo != null)
        {
            var battle = bossGo.GetComponentInParent<BattleScene>(true);
            if (battle is not null)
                EnsureRunner().StartCoroutine(StartBattleIfInside(boss, battle));
        }

        float factor = Difficulty.Factor(boss, tier);
        // Factors within 0.001 of 1 leave HP untouched.
        bool boost = factor > 1.001f;
        // Other HealthManagers in the arena count as peers only if they have at least half the
        // main boss's unscaled HP. For example, a boss at 1000 HP sets the minimum to 500, so a
        // 300-HP minion is ignored. With no main boss, no peer is ever added.
        int minimum = hm != null ? Mathf.Max(1, hm.hp / 2) : int.MaxValue;
        var arena = hm != null ? Arena(hm.transform) : null;
        var peers = new List<HealthManager>();
        var lastHp = new Dictionary<HealthManager, int>();
        var boostedTo = new Dictionary<HealthManager, int>();
        var startHp = new Dictionary<HealthManager, int>();
        // Adds a peer, scales it once and records its HP as the baseline for re-scaling and for
        // detecting the first hit. seenHp is read before scaling.
        void Track(HealthManager peer)
        {
            peers.Add(peer);
            if (peer == hm) seenHp = peer.hp;
            if (boost)
            {
                BoostHp(peer, factor, peer == hm);
                boostedTo[peer] = peer.hp;
            }
            lastHp[peer] = peer.hp;
            startHp[peer] = peer.hp;
            if (peer != hm) Log.Info($"Combat {boss.id} : autre boss dans l'arène : {peer.name} ({peer.hp} PV).");
        }
        // A peer counts as hit once its HP falls below the value recorded when it was tracked.
        bool Hit(HealthManager p)
            => p != null && startHp.TryGetValue(p, out int was) && p.hp < was;
        if (hm != null) Track(hm);

        float sweepIn = 0f;
        float defeatedSince = -1f;
        while (Active && !returning)
        {
            sweepIn -= Time.deltaTime;
            // Sweeps the arena every 0.5 s for peers that appear later. Peers with HP of 100000 or
            // more are skipped, as are parts of the main boss.
            if (arena != null && sweepIn <= 0f)
            {
                sweepIn = 0.5f;
                foreach (var found in arena.GetComponentsInChildren<HealthManager>(true))
                {
                    if (!peers.Contains(found) && !found.isDead && found.hp >= minimum && found.hp < 100000
                        && (hm == null || !found.transform.IsChildOf(hm.transform))) Track(found);
                }
            }
            foreach (var p in peers)
            {
                if (p == null) continue;
                // A rise in HP that is not the value just written means the fight refilled the
                // peer (a new phase, for example), so the refill is scaled again.
                if (boost && p.hp > lastHp[p] && p.hp != boostedTo[p] && p.hp < ShieldHp)
                {
                    BoostHp(p, factor, false);
                    boostedTo[p] = p.hp;
                }
                lastHp[p] = p.hp;
            }
            if (!TimerStarted && peers.Any(Hit))
                StartTimer("premier coup porté");
            if (TimerStarted)
            {
                if (!gm.IsGamePaused()) elapsed += Time.unscaledDeltaTime;
                // The timer freezes at the first frame on which the fight is decided, and thaws if
                // that stops being true.
                bool down = FatalBlow(peers)
                            || (boss.scripted && hm != null && hm.hp <= 0)
                            || Defeated(boss);
                if (down && fatalAt < 0f) fatalAt = elapsed;
                else if (!down) fatalAt = -1f;
            }
            bool gone = AllDead(peers)
                || (boss.scripted && hm != null && hm.hp <= 0);
            if (gone) defeatedSince = defeatedSince < 0f ? Time.time : defeatedSince;
            else defeatedSince = -1f;
            // Leaves on the defeat flag or journal kill, or after every peer has stayed gone for 2
            // s of game time.
            if (Defeated(boss) || (defeatedSince >= 0f && Time.time - defeatedSince >= 2f)) break;
            yield return null;
        }
        if (!Active || returning) yield break;
        // A win without a fatal-blow frame freezes the timer at the exit.
        if (TimerStarted && fatalAt < 0f) fatalAt = elapsed;
        Log.Info($"Combat {boss.id} : boss vaincu{(TimerStarted ? $" en {FormatTime(fatalAt)}" : string.Empty)}.");

        won = true;
        // The player cannot be hurt during the victory delay. AfterReturn's snapshot restore runs
        // afterwards.
        PlayerData.instance.isInvincible = true;
        yield return new WaitForSeconds(VictoryDelay);
        var hero = HeroController.instance;
        // The return waits until the hero is alive, not transitioning and no scene transition is
        // running.
        while (Active && hero != null && (hero.cState.dead || hero.cState.transitioning
                                          || gm.IsInSceneTransition))
            yield return null;
        if (!Active || returning) yield break;
        LastOutcome = FightOutcome.Victory;
        StopShakes();
        ReturnToHall(false);
    }

    /// <summary>
    /// Called only with false here; it sends the player to the hall by ReturnGate.
    /// </summary>
    private static void ReturnToHall(bool respawn)
    {
        if (respawn) return;
        GameManager.instance.BeginSceneTransition(new GameManager.SceneLoadInfo
        {
            SceneName = "SilkenPantheon_Hall",
            EntryGateName = ReturnGate,
            Visualization = GameManager.SceneLoadVisualizations.Default,
            AlwaysUnloadUnusedAssets = true,
        });
    }

    /// <summary>
    /// When a fight leaves for the hall while forced scenes are loaded, they are released 0.35 s of
    /// real time later, during the fade.
    /// </summary>
    private static void OnSceneTransitionBegan(SceneLoad sceneLoad)
    {
        if (Active && sceneLoad.TargetSceneName == "SilkenPantheon_Hall" && ArenaLoader.HasForced)
            EnsureRunner().StartCoroutine(ReleaseAfterFade());
    }

    private static IEnumerator ReleaseAfterFade()
    {
        yield return new WaitForSecondsRealtime(0.35f);
        yield return ArenaLoader.ReleaseForced();
    }

    /// <summary>
    /// Returning to the title menu restores the snapshot and drops the fight state. Entering the
    /// hall runs AfterReturn once; returning guards against a second run, and Defeat is assumed
    /// when no outcome was set.
    /// </summary>
    private static void OnActiveSceneChanged(Scene previous, Scene next)
    {
        if (!Active) return;
        if (next.name == "Menu_Title" || next.name == "Quit_To_Menu")
        {
            Log.Info("Combat interrompu par un retour au menu.");
            try
            {
                LastRestoredFields = snapshot?.Restore() ?? 0;
            }
            catch (Exception e) { Log.Error($"Restauration de l'instantané : {e}"); }
            Reset();
            return;
        }
        if (next.name != "SilkenPantheon_Hall" || returning) return;
        returning = true;
        LastOutcome ??= FightOutcome.Defeat;
        HideBossTitle();
        EnsureRunner().StartCoroutine(AfterReturn(Boss, Tier, LastOutcome.Value));
    }

    /// <summary>
    /// Waits for the hall to finish loading. The snapshot is restored before Reset, because Reset
    /// drops it. The god flag, time and HP are read before Reset as well. Progress and times are
    /// recorded only for a win without god mode. TimerFinished is raised after LastFightTime is
    /// set, so its listeners read the new value. Finished is raised last.
    /// </summary>
    private static IEnumerator AfterReturn(BossEntry boss, Tier tier, FightOutcome outcome)
    {
        var gm = GameManager.instance;
        while (gm.IsInSceneTransition || !gm.HasFinishedEnteringScene)
            yield return null;
        HideBossTitle();
        yield return ArenaLoader.ReleaseForced();
        try
        {
            LastRestoredFields = snapshot?.Restore() ?? 0;
        }
        catch (Exception e) { Log.Error($"Restauration de l'instantané : {e}"); }
        bool god = godUsed || (Config?.GodMode.Value ?? GodMode.Off) != GodMode.Off;
        float? time = outcome == FightOutcome.Victory && TimerStarted ? TimerValue : null;
        int hp = seenHp;
        Reset();
        Unsubscribe();
        StopShakes();
        Progress.RecordHp(boss.id, hp);
        LastFightTime = time;
        LastTimeRecord = false;
        if (outcome == FightOutcome.Victory && !god)
        {
            Progress.Record(boss.id, tier);
            if (time is { } t)
            {
                LastTimeRecord = Progress.RecordTime(boss.id, tier, t);
                Log.Info($"Combat {boss.id} : temps {FormatTime(t)}{(LastTimeRecord ? " (nouveau record)" : string.Empty)}.");
            }
        }
        TimerFinished?.Invoke();
        HallStatue.RebuildAll();
        RefreshHud();
        Log.Info($"Combat {boss.id} terminé : {outcome}{(god && outcome == FightOutcome.Victory ? " (mode dieu : pas de marque)" : string.Empty)}.");
        Finished?.Invoke(boss, tier, outcome);
    }

    private static void HideBossTitle()
    {
        AreaTitle title = ManagerSingleton<AreaTitle>.UnsafeInstance;
        if (title != null && title.gameObject.activeSelf)
        {
            title.gameObject.SetActive(false);
            Log.Info("Titre du boss refermé au retour dans le hall.");
        }
    }

    /// <summary>
    /// Removes the controller's SetKnightDamaged handler from the hero's damage event. A delegate
    /// built from the same instance and method compares equal to the one subscribed.
    /// </summary>
    private static void Unsubscribe()
    {
        var hero = HeroController.instance;
        if (controller is not null && hero != null)
            hero.OnTakenDamage -= (Action)Delegate.CreateDelegate(typeof(Action), controller,
                AccessTools.Method(typeof(BossSceneController), "SetKnightDamaged"));
        controller = null;
    }

    /// <summary>
    /// Sends health, silk and tool-equip refreshes so the HUD shows the restored save.
    /// </summary>
    internal static void RefreshHud()
    {
        var hero = HeroController.instance;
        if (hero == null) return;
        EventRegister.SendEvent(EventRegisterEvents.HealthUpdate, null);
        hero.RefreshSilk();
        EventRegister.SendEvent("TOOL EQUIPS CHANGED", null);
    }

    private static void Fail(string why)
    {
        Log.Error($"Combat {Boss?.id} interrompu : {why}");
        Abort();
    }

    /// <summary>
    /// If the fight never left the hall, or no GameManager exists, the snapshot is restored and
    /// Finished raised at once. Otherwise the player is sent to the hall, and since LastOutcome is
    /// already Aborted, the return path keeps that outcome.
    /// </summary>
    private static void Abort()
    {
        if (!Active) return;
        LastOutcome = FightOutcome.Aborted;
        if (GameManager.instance == null || HallSession.InHall)
        {
            try
            {
                LastRestoredFields = snapshot?.Restore() ?? 0;
            }
            catch (Exception e) { Log.Error($"Restauration de l'instantané : {e}"); }
            var boss = Boss;
            Reset();
            if (boss is not null) Finished?.Invoke(boss, Tier, FightOutcome.Aborted);
            return;
        }
        ReturnToHall(false);
    }

    /// <summary>
    /// Also puts back the cheat invincibility state saved by the first ApplyGodMode call.
    /// </summary>
    private static void Reset()
    {
        Active = false;
        arrivalPending = false;
        returning = false;
        snapshot = null;
        if (cheatBefore.HasValue)
        {
            CheatManager.Invincibility = cheatBefore.Value;
            cheatBefore = null;
        }
    }

    /// <summary>
    /// God mode changes take effect mid-fight. Once any mode other than None has applied, godUsed
    /// stays set, so the win is not recorded.
    /// </summary>
    private static void OnGodModeChanged(object sender, EventArgs e)
    {
        if (Active && !returning && Config is not null) ApplyGodMode(Config.GodMode.Value);
    }

    /// <summary>
    /// Mort non létale du joueur pendant un combat : réveil dans le hall.
    /// </summary>
    private static void DiePrefix(ref bool nonLethal)
    {
        if (!Active) return;
        var pd = PlayerData.instance;
        pd.nonLethalRespawnScene = "SilkenPantheon_Hall";
        pd.nonLethalRespawnMarker = ReturnMarker;
        pd.nonLethalRespawnType = 0;
        nonLethal = true;
        LastOutcome ??= won ? FightOutcome.Victory : FightOutcome.Defeat;
        var hero = HeroController.instance;
        string pos = hero != null ? hero.transform.position.ToString() : "?";
        string caller = new System.Diagnostics.StackTrace(1, false).GetFrames() is { } st
            ? string.Join(" < ", st.Skip(1).Take(4).Select(fr => fr.GetMethod()?.DeclaringType?.Name + "." + fr.GetMethod()?.Name))
            : string.Empty;
        Log.Info($"Combat {Boss?.id} : Hornet est tombée en {pos} (mort non létale, réveil devant la statue ; {caller}).");
    }

    /// <summary>
    /// Redirects every transition to the hall during a fight, except transitions already headed to
    /// the hall and the first entry into the boss scene. A missing outcome becomes Victory if the
    /// boss is defeated and Aborted otherwise.
    /// </summary>
    private static void TransitionPrefix(GameManager.SceneLoadInfo info)
    {
        if (!Active || Boss is null || info is null || info.SceneName == "SilkenPantheon_Hall") return;
        var gm = GameManager.instance;
        if (info.SceneName == Boss.scene && gm != null && gm.sceneName != Boss.scene) return;
        LastOutcome ??= Defeated(Boss) ? FightOutcome.Victory : FightOutcome.Aborted;
        Log.Info($"Combat {Boss.id} : sortie vers {info.SceneName} ({info.EntryGateName}) redirigée vers le hall ({LastOutcome}).");
        info.SceneName = "SilkenPantheon_Hall";
        info.EntryGateName = ReturnGate;
        info.Visualization = GameManager.SceneLoadVisualizations.Default;
    }

    /// <summary>
    /// Skips the preloader for the hall scene at all times, whether or not a fight is active.
    /// </summary>
    private static bool PreloaderPrefix(string sceneName) => sceneName != "SilkenPantheon_Hall";

    /// <summary>
    /// During a fight, a respawn aimed at the hall lands on ReturnMarker instead of the game's own
    /// marker.
    /// </summary>
    private static bool RespawnInfoPrefix(ref string scene, ref string marker)
    {
        if (!Active || PlayerData.instance.tempRespawnScene != "SilkenPantheon_Hall") return true;
        scene = "SilkenPantheon_Hall";
        marker = ReturnMarker;
        return false;
    }

    private static bool AchievementPrefix(string key)
    {
        if (!Active) return true;
        BlockedAchievements++;
        Log.Info($"Succès bloqué pendant un combat du Panthéon : {key}.");
        return false;
    }

    /// <summary>
    /// returning is set once the hall is reached; won is set once the kill is confirmed, and
    /// DiePrefix uses it to choose the outcome.
    /// </summary>
    private static bool returning;
    private static bool won;
    private static bool godUsed;
    /// <summary>
    /// Cheat invincibility state from before the first ApplyGodMode call; null when none is saved.
    /// </summary>
    private static CheatManager.InvincibilityStates? cheatBefore;

    /// <summary>
    /// Saves the original state only the first time, so later changes within the fight never
    /// overwrite it. GodMode.Off restores that saved state.
    /// </summary>
    private static void ApplyGodMode(GodMode mode)
    {
        cheatBefore ??= CheatManager.Invincibility;
        CheatManager.Invincibility = mode switch
        {
            GodMode.Immortal => CheatManager.InvincibilityStates.PreventDeath,
            GodMode.Invincible => CheatManager.InvincibilityStates.FullInvincible,
            _ => cheatBefore.Value,
        };
        if (mode != GodMode.Off)
        {
            godUsed = true;
            Log.Info($"Mode dieu {mode} actif pour ce combat (pas de marque).");
        }
    }

    private static Runner runner;

    /// <summary>
    /// Creates a host that survives scene loads, so fight coroutines keep running through
    /// transitions. It is rebuilt if Unity has destroyed it.
    /// </summary>
    private static Runner EnsureRunner()
    {
        if (runner == null)
        {
            var go = new GameObject("SilkenPantheon Fight Runner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }
        return runner;
    }

    /// <summary>
    /// Empty component whose only job is to run coroutines.
    /// </summary>
    private sealed class Runner : MonoBehaviour { }
}
