/*
 * Builds the hall as a new runtime scene made active, so every new object lands in it. It copies a
 * scene manager (the remembered Bellhart one, else the leaving scene's) and the PlayMaker 2D
 * relay. Then it adds a tile map, the collision shell, camera locks, the exit door, elevator,
 * decor and benches. When a fight return is pending, it also adds a return point before that
 * boss's statue. Trigger objects are built inactive, configured, then activated. The layout shares
 * one frame: a 165 by 96 area, inner wall faces at x 8 and 157, and act slabs from 19 to 146.
 */
using System;
using System.Linq;
using HarmonyLib;
using HutongGames.PlayMaker;
using SilkenPantheon.Combat;
using SilkenPantheon.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilkenPantheon.Hall;

internal static class HallBuilder
{
    internal const int TerrainLayer = 8;
    internal const int DetectorLayer = 13;
    private const float CameraHalfWidth = 14.5f;
    private const float WallInView = 2.2f;
    private static GameObject? template;

    internal static GameObject? Root { get; private set; }

    internal static void Build()
    {
        var leaving = SceneManager.GetActiveScene();
        // SetActiveScene must follow creation at once, because new GameObjects go into the active
        // scene and everything below must belong to the hall.
        var scene = SceneManager.CreateScene("SilkenPantheon_Hall");
        SceneManager.SetActiveScene(scene);

        CloneSceneManager(leaving, scene);
        ClonePlayMaker2D(leaving);
        AddTileMap();

        Root = new GameObject("Hall");
        Root.AddComponent<HallCameraSort>();
        var geometry = new GameObject("Geometry");
        geometry.transform.SetParent(Root.transform, false);
        BuildShell(geometry.transform);
        // There is one camera lock per act floor and one per shaft; the bench loop below uses the
        // same act list and puts one bench at x 36.5 on each floor.
        foreach (var act in HallLayout.Acts) AddCameraLock($"Camera Lock Acte {act}", act);
        foreach (var side in HallLayout.Shafts) AddShaftCameraLock(side);
        BuildExitDoor();
        HallElevator.Build(Root.transform);
        HallDecor.Build(Root.transform);
        foreach (int act in HallLayout.Acts)
            HallBench.Place(Root.transform, HallLayout.BenchX, HallLayout.FloorY(act), $"Banc Acte {act}");
        // This must follow decor building because it searches Root for the boss statue;
        // HallSession is told last, once the whole hall exists.
        BuildFightReturn();
        HallSession.OnHallBuilt();

        Log.Info($"Hall construit. Kit : {HallKit.Health()}.");
    }

    /// <summary>Retient le gestionnaire de scène de Clochelle pour le prochain hall.</summary>
    internal static void RememberSceneManager(Scene bellhart)
    {
        var manager = FindSceneManager(bellhart);
        if (manager == null)
        {
            Log.Warn("Gestionnaire de scène de Clochelle introuvable : le hall reprendra "
                     + "celui de la scène quittée.");
            return;
        }
        // Only one template is kept: a newer Bellhart manager destroys the previous copy together
        // with its holder.
        if (template != null)
            UnityEngine.Object.Destroy(template.transform.parent.gameObject);

        var holder = new GameObject("SilkenPantheon SceneManager Template");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        template = UnityEngine.Object.Instantiate(manager, holder.transform);
        template.name = "_SceneManager";
        // Children are removed from the last index down so the indices stay valid;
        // DestroyImmediate empties the copy at once, leaving only the root's own components.
        for (int i = template.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(template.transform.GetChild(i).gameObject);
    }

    /// <summary>Cherche la racine marquée SceneManager d'une scène.</summary>
    private static GameObject? FindSceneManager(Scene scene)
    {
        foreach (var r in scene.GetRootGameObjects())
            if (r.CompareTag("SceneManager")) return r;
        return null;
    }

    /// <summary>Copie le relais PlayMaker 2D de la scène quittée.</summary>
    private static void ClonePlayMaker2D(Scene leaving)
    {
        GameObject? source = null;
        foreach (var r in leaving.GetRootGameObjects())
        {
            var relay = r.GetComponentInChildren<PlayMakerUnity2d>(true);
            if (relay != null) { source = relay.gameObject; break; }
        }
        if (source == null) { Log.Warn("Relais PlayMaker 2D introuvable dans " + leaving.name + "."); return; }

        var copy = UnityEngine.Object.Instantiate(source);
        copy.name = source.name;
        copy.SetActive(true);
        Log.Debug("Relais PlayMaker 2D copié depuis " + leaving.name + " ("
                  + (source.transform.parent?.name ?? "racine") + ").");
    }

    /// <summary>Copie la gestion de scène</summary>
    private static void CloneSceneManager(Scene leaving, Scene scene)
    {
        // The remembered Bellhart template comes first. Without it, the leaving scene's
        // SceneManager-tagged root is used, and if neither exists the build throws.
        var source = template != null ? template : FindSceneManager(leaving);
        if (source == null)
            throw new InvalidOperationException($"gestionnaire de scène introuvable dans {leaving.name}");
        var holder = new GameObject("_holder");
        // Instantiating under an inactive holder keeps the copy from starting while it still has
        // children and the source's settings.
        holder.SetActive(false);

        var manager = UnityEngine.Object.Instantiate(source, holder.transform);
        manager.name = "_SceneManager";
        for (int i = manager.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(manager.transform.GetChild(i).gameObject);

        var sceneManager = manager.GetComponent<CustomSceneManager>();
        sceneManager.manualMapTrigger = true;
        // manualMapTrigger is set and the private scenePools field is emptied while the copy is
        // still inactive.
        Traverse.Create(sceneManager).Field("scenePools").SetValue(new SceneObjectPool[0]);

        // Moving the copy to the root of the active hall scene activates it, and the now empty
        // holder is then destroyed.
        manager.transform.SetParent(null, false);
        UnityEngine.Object.Destroy(holder);
    }

    private static void AddTileMap()
    {
        // Width and height round to 165 and 96, the same spans BuildShell uses for the hall.
        var map = new GameObject("TileMap") { tag = "TileMap" }.AddComponent<tk2dTileMap>();
        map.width = Mathf.RoundToInt(HallLayout.Width);
        map.height = Mathf.RoundToInt(HallLayout.Height);
    }

    /// <summary>Monte une boîte de collision standard.</summary>
    internal static GameObject Solid(Transform parent, string name,
                                     float xMin, float yMin, float xMax, float yMax, bool mass = true)
    {
        var solid = new GameObject(name) { layer = TerrainLayer };
        solid.transform.SetParent(parent, false);
        // The box is centred between the bounds and sized to them: xMin 0 and xMax 165 give centre
        // 82.5 and width 165.
        solid.transform.position = new Vector3((xMin + xMax) / 2, (yMin + yMax) / 2, 0);
        var col = solid.AddComponent<BoxCollider2D>();
        col.size = new Vector2(xMax - xMin, yMax - yMin);
        if (mass) HallDecor.Mass(solid.transform, col.size);
        return solid;
    }

    private static void BuildShell(Transform parent)
    {
        float spanX = HallLayout.Width, spanY = HallLayout.Height;
        float floor = HallLayout.FloorY(4), ceiling = HallLayout.CeilingY(1);

        // The block under the act 4 floor and the roof above the act 1 ceiling close the stack,
        // since act 1 sits highest; the side walls' inner faces are at x 8 and 157.
        Solid(parent, "Sous-sol", 0, -4, spanX, floor);
        Solid(parent, "Toit", 0, ceiling, spanX, spanY + 4);
        Solid(parent, "Mur gauche", -4, 0, HallLayout.LeftWall, spanY);
        Solid(parent, "Mur droit", HallLayout.RightWall, 0, spanX + 4, spanY);

        // Each slab fills from the ceiling of the act below up to the floor of the act above,
        // between x 19 and 146. This leaves 11-wide shafts at 8–19 and 146–157 linking the floors.
        for (int act = 1; act <= 3; act++)
            Solid(parent, $"Dalle {act}-{act + 1}", HallLayout.CorridorLeft, HallLayout.CeilingY(act + 1),
                  HallLayout.CorridorRight, HallLayout.FloorY(act));

        foreach (var side in HallLayout.Shafts)
        {
            int i = 0;
            foreach (var (x0, x1, topY) in HallLayout.Ledges(side))
                Solid(parent, $"Corniche {side.Name} {++i}", x0, topY - 0.5f, x1, topY, mass: false);
        }
    }

    private static void AddCameraLock(string name, int act)
    {
        var go = new GameObject(name) { layer = DetectorLayer };
        go.SetActive(false);
        // Centred at x 82.5 and 127 wide, the trigger covers x 19 to 146, the slab span, and
        // reaches 14 up from the act floor.
        go.transform.position = new Vector3(82.5f, HallLayout.FloorY(act) + 7);
        var col = go.AddComponent<BoxCollider2D>();
        col.isTrigger = true;
        col.size = new Vector2(127f, 14);

        var lockArea = go.AddComponent<CameraLockArea>();
        float camY = HallLayout.CameraY(act);
        // 20.3 is 8 + CameraHalfWidth − WallInView and 144.7 is 157 − 14.5 + 2.2, so at either
        // limit 2.2 units of wall stay in view; Y and both look limits are pinned to the act's
        // camera height.
        lockArea.cameraXMin = 20.3f;
        lockArea.cameraXMax = 144.7f;
        lockArea.cameraYMin = camY;
        lockArea.cameraYMax = camY;
        lockArea.preventLookUp = true;
        lockArea.lookYMax = camY;
        lockArea.preventLookDown = true;
        lockArea.lookYMin = camY;
        go.SetActive(true);
    }

    private static void AddShaftCameraLock(ShaftSide side)
    {
        var go = new GameObject("Camera Lock Puits " + side.Name) { layer = DetectorLayer };
        go.SetActive(false);
        go.transform.position = new Vector3((side.Min + side.Max) / 2, (HallLayout.CeilingY(1) + HallLayout.FloorY(4)) / 2);
        var col = go.AddComponent<BoxCollider2D>();
        col.isTrigger = true;
        // The trigger spans from the act 4 floor to the act 1 ceiling and is 11 wide, the width of
        // a shaft gap.
        col.size = new Vector2(HallLayout.ShaftWidth, HallLayout.CeilingY(1) - HallLayout.FloorY(4));

        var lockArea = go.AddComponent<CameraLockArea>();
        // In a shaft, camera X is pinned to that side's wall limit (positive Dir uses the right
        // one), while Y ranges between the act 4 and act 1 camera heights.
        float wallIn = side.Dir > 0 ? 144.7f : 20.3f;
        lockArea.cameraXMin = wallIn;
        lockArea.cameraXMax = wallIn;
        lockArea.cameraYMin = HallLayout.CameraY(4);
        lockArea.cameraYMax = HallLayout.CameraY(1);
        go.SetActive(true);
    }

    private static void BuildExitDoor()
    {
        float floor = HallLayout.FloorY(1);

        var door = new GameObject("door_entry") { layer = DetectorLayer };
        door.SetActive(false);
        // The door stands on the act 1 floor; its 1.8-high trigger is centred 0.9 above, so its
        // bottom rests on the floor.
        door.transform.position = new Vector3(HallLayout.EntranceX, floor + 0.9f);
        var col = door.AddComponent<BoxCollider2D>();
        col.isTrigger = true;
        col.size = new Vector2(3, 1.8f);

        var prompt = new GameObject("Prompt Marker");
        prompt.transform.SetParent(door.transform, false);
        prompt.transform.localPosition = new Vector3(0, 4.4f, 0);

        var respawn = new GameObject("Hazard Respawn Marker");
        respawn.transform.SetParent(door.transform, false);

        var trigger = door.AddComponent<TransitionPoint>();
        trigger.isADoor = true;
        trigger.targetScene = "Belltown";
        // The door leads to Belltown at the entry named door_silkenPantheon; the hazard respawn
        // marker sits at the door's origin.
        trigger.entryPoint = "door_silkenPantheon";
        trigger.respawnMarker = respawn.AddComponent<HazardRespawnMarker>();
        trigger.OnDoorEnter = new UnityEngine.Events.UnityEvent();
        trigger.PromptMarker = prompt.transform;
        // skipSceneMapCheck is private, so it is set through Harmony's Traverse before the door is
        // activated.
        Traverse.Create(trigger).Field("skipSceneMapCheck").SetValue(true);
        door.SetActive(true);
        trigger.InteractLabel = InteractableBase.PromptLabels.Leave;

        HallDecor.Doorway(door.transform);
    }

    /// <summary>retour au combat</summary>
    private static void BuildFightReturn()
    {
        // Without a pending return id, neither the return point nor its door is built.
        string? id = PantheonFight.ReturnBossId;
        if (id == null) return;

        var statue = Root!.GetComponentsInChildren<HallStatue>(true)
                          .FirstOrDefault(s => s.Boss.id == id);
        if (statue == null)
        {
            Log.Warn($"Retour de combat : statue {id} introuvable dans le hall.");
            return;
        }

        // The return point is 3.2 right of the statue foot and 0.9 above it, with the marker
        // facing left toward the statue.
        var spawn = new Vector3(statue.Foot.x + 3.2f,
                                statue.Foot.y + 0.9f, 0);

        var respawn = new GameObject("SilkenPantheon_Respawn");
        respawn.SetActive(false);
        respawn.transform.SetParent(Root.transform, false);
        respawn.transform.position = spawn;
        var marker = respawn.AddComponent<RespawnMarker>();
        marker.respawnFacingRight = false;
        // These override objects are created only when the marker left them null.
        marker.customFadeDuration ??= new TeamCherry.SharedUtils.OverrideFloat();
        marker.overrideMapZone ??= new OverrideMapZone();
        respawn.SetActive(true);

        var door = new GameObject("door_silkenPantheonReturn") { layer = DetectorLayer };
        door.SetActive(false);
        door.transform.SetParent(Root.transform, false);
        door.transform.position = spawn;
        var col = door.AddComponent<BoxCollider2D>();
        col.isTrigger = true;
        col.size = new Vector2(0.5f, 0.5f);

        var respawnAt = new GameObject("Hazard Respawn Marker");
        respawnAt.transform.SetParent(door.transform, false);
        var trigger = door.AddComponent<TransitionPoint>();
        trigger.isADoor = true;
        // This transition point targets the hall itself at entry door_entry and stands on the
        // return spawn.
        trigger.targetScene = "SilkenPantheon_Hall";
        trigger.entryPoint = "door_entry";
        trigger.respawnMarker = respawnAt.AddComponent<HazardRespawnMarker>();
        trigger.OnDoorEnter = new UnityEngine.Events.UnityEvent();
        Traverse.Create(trigger).Field("skipSceneMapCheck").SetValue(true);
        door.SetActive(true);
        // The collider is disabled right after activation, so touch never triggers it; the object
        // stays as a named transition point at the spawn.
        col.enabled = false;

        Log.Info($"Retour de combat préparé devant la statue {id} ({spawn.x:0.0}, {spawn.y:0.0}).");
    }
}
