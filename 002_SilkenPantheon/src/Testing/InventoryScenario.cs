/*
 * Drives automated checks against a loaded save in slot 1: boss arenas, jump physics, whole-scene
 * renderer maps and a dump of one object's components and state machines. Every scenario is a
 * coroutine that yields to the AutoTest helpers for loading and scene changes, then reports
 * through Step and Fail. The inventory path first checks every registry entry against the game's
 * Journal and PlayerData, then visits each selected arena in turn. Each visit clears the boss's
 * flag, waits for the scene and any sub-scene, looks up the boss object, and then releases forced
 * loads and puts the flag back.
 */
using System.Collections.Generic;
using System.Linq;
using SilkenPantheon.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilkenPantheon.Testing
{
    /// <summary>
    /// Visite de chaque arène des boss : le boss doit y être.
    /// </summary>
    internal static class InventoryScenario
    {
        /// <summary>Budget de chargement d'une arène (secondes).</summary>
        const float LoadTimeout = 60f;

        /// <summary>
        /// A null only visits every registry entry; otherwise it is a comma-separated id list, so
        /// "a,b" keeps just the entries with id a or b.
        /// </summary>
        internal static System.Collections.IEnumerator Run(AutoTest t, string only)
        {
            yield return t.LoadSaveSlot(1);
            if (t.Failed) { yield break; }
            CheatManager.Invincibility = CheatManager.InvincibilityStates.Invincible;

            // Mismatches are only recorded as failures; the arena visits still run afterwards.
            CheckRegistryAgainstGame(t);

            var bosses = BossRegistry.All.Where(b => only == null || only.Split(',').Contains(b.id)).ToList();
            var found = 0;
            foreach (var boss in bosses)
            {
                var ok = false;
                // A coroutine cannot return a value, so each visit reports through this callback
                // before ok is read.
                yield return Visit(t, boss, r => ok = r);
                if (ok) { found++; }
            }
            t.Step($"arènes : {found}/{bosses.Count} boss trouvés");
        }

        /// <summary>Le registre contre les cibles du jeu : record du Journal, booléen PlayerData.</summary>
        static void CheckRegistryAgainstGame(AutoTest t)
        {
            var defeated = 0;
            foreach (var b in BossRegistry.All)
            {
                // A null Journal record means the entry's journal name matches no record in the
                // game.
                if (EnemyJournalManager.GetRecord(b.journal) == null) { t.Fail($"{b.id} : record du Journal « {b.journal} » introuvable"); }
                // An entry with an empty flag skips the check; otherwise reflection requires a
                // public PlayerData field with that exact name.
                if (!string.IsNullOrEmpty(b.flag) && typeof(PlayerData).GetField(b.flag) == null)
                {
                    t.Fail($"{b.id} : booléen PlayerData « {b.flag} » introuvable");
                }
                // Bosses already beaten in the save are only counted and logged; nothing here
                // depends on that count.
                if (Core.StatueUnlocks.IsDefeatedInSave(b))
                {
                    defeated++;
                    t.Step($"{b.id} : vaincu dans la partie ({Core.StatueUnlocks.KillCount(b)} au Journal)");
                }
            }
            t.Step($"registre : {BossRegistry.All.Count} statues, {defeated} débloquées par la partie");
        }

        /// <summary>
        /// Visite d'une arène avec le drapeau du tombeau forcé à « non vaincu », sans perturber la partie.
        /// </summary>
        static System.Collections.IEnumerator Visit(AutoTest t, BossEntry boss, System.Action<bool> result)
        {
            var pd = PlayerData.instance;
            // The flag is restored only if it was true before, so flags that were already false
            // are never written.
            var restoreFlag = !string.IsNullOrEmpty(boss.flag) && pd.GetBool(boss.flag);
            if (restoreFlag) { pd.SetBool(boss.flag, false); }
            try
            {
                // An early yield break inside VisitArena ends only that inner routine, so
                // ReleaseForced still runs after every visit.
                yield return VisitArena(t, boss, result);
                yield return Core.ArenaLoader.ReleaseForced();
            }
            finally
            {
                // The C# finally also runs if the enumerator is disposed before it ends, so the
                // save's flag comes back either way.
                if (restoreFlag) { pd.SetBool(boss.flag, true); }
            }
        }

        static System.Collections.IEnumerator VisitArena(AutoTest t, BossEntry boss, System.Action<bool> result)
        {
            // GoToScene reports trouble only through t.Fail, so a rise in the failure count is how
            // a failed load is detected.
            var failuresBefore = t.FailureCount;
            yield return t.GoToScene(boss.scene, boss.gate, LoadTimeout);
            if (t.FailureCount > failuresBefore) { result(false); yield break; }
            // The transition time is read right after the load, before the fixed waits below can
            // be counted in it.
            var waited = t.LastTransitionSeconds;
            yield return new WaitForSecondsRealtime(3f);
            var forcedNote = "";

            if (!string.IsNullOrEmpty(boss.additive))
            {
                var forced = false; string error = null;
                // The callback gives back whether the sub-scene had to be loaded by force and an
                // error text; a non-null error ends the visit as not found.
                yield return Core.ArenaLoader.EnsureAdditive(boss.additive,
                    (f, e) => { forced = f; error = e; });
                if (error != null) { t.Fail($"{boss.id} : sous-scène {boss.additive} impossible à charger : {error}"); result(false); yield break; }
                // A forced sub-scene gets two more seconds to settle, and the note marks it in the
                // log line.
                if (forced) { forcedNote = " [sous-scène forcée]"; yield return new WaitForSecondsRealtime(2f); }
            }
            // Entries with no boss object path count as found once the scene loads, after a
            // capture is taken.
            if (string.IsNullOrEmpty(boss.boss))
            {
                t.Step($"{boss.id} : scène {boss.scene} chargée (objet du boss non référencé)");
                yield return t.Capture($"arene-{boss.act}-{boss.id}");
                result(true); yield break;
            }
            // The lookup uses BossScene, which can differ from the scene that was loaded, and
            // searches every loaded scene.
            var found = FindInLoadedScenes(boss.BossScene, boss.boss);
            if (found == null)
            {
                // The list of loaded scenes is added so a missing object can be told apart from a
                // sub-scene that never loaded.
                t.Fail($"{boss.id} : objet « {boss.boss} » absent de {boss.BossScene} (scènes chargées : {LoadedScenes()})");
                result(false);
            }
            else
            {
                // The true flag includes inactive children, so HP is reported even for a boss that
                // has not been activated yet; a dash stands for no HealthManager.
                var health = found.GetComponentInChildren<HealthManager>(true);
                t.Step($"{boss.id} : trouvé dans {found.scene.name} (actif : {found.activeInHierarchy}, PV : {(health != null ? $"{health.hp}" : "-")}) en {waited:0.0} s{forcedNote}");
                Core.Log.Info($"[zone] {boss.id} {GameManager.instance.GetCurrentMapZoneEnum()}");
                result(true);
            }
            // The capture is taken whether or not the object was found, under the same act-and-id
            // name as the scene-only case.
            yield return t.Capture($"arene-{boss.act}-{boss.id}");
        }

        /// <summary>Cherche un chemin de transform parmi les scènes chargées.</summary>
        internal static GameObject FindInLoadedScenes(string sceneName, string path)
        {
            return Core.ArenaLoader.Find(sceneName, path);
        }

        static string LoadedScenes()
        {
            var names = new List<string>();
            for (var i = 0; i < SceneManager.sceneCount; i++) { names.Add(SceneManager.GetSceneAt(i).name); }
            return string.Join(", ", names);
        }
    }

    /// <summary>
    /// Sonde de déplacement : sauts debout, en courant et courts, mesurés en hauteur et en portée.
    /// </summary>
    internal static class JumpProbeScenario
    {
        /// <summary>
        /// Four passes from the same spot: pass 0 stands still, passes 1 to 3 run, and pass 3
        /// releases the button early for a short jump.
        /// </summary>
        internal static System.Collections.IEnumerator Run(AutoTest t)
        {
            FakeInput.Install();
            yield return t.LoadSaveSlot(1);
            if (t.Failed) { yield break; }
            yield return t.GoToScene("Belltown", "right2", 60f);
            yield return HallScenario.EnterHall(t);
            var hero = GameManager.instance.hero_ctrl;
            // The hero is put at x 50 on the floor of level 1 of the hall, so every pass starts
            // from a known place.
            HallScenario.Put(hero, 50f, Hall.HallLayout.FloorY(1));
            var body = hero.GetComponent<Collider2D>();
            for (var i = 0; i < 4; i++)
            {
                yield return new WaitForSecondsRealtime(0.8f);
                // Height is measured from the collider's lower edge, not the transform, so the
                // pivot position has no effect on it.
                var y0 = body.bounds.min.y;
                var x0 = hero.transform.position.x;
                var run = i > 0;
                if (run)
                {
                    FakeInput.Move = 1f;
                    yield return new WaitForSecondsRealtime(0.6f);
                    // The start x is taken after the 0.6 s run-up, so the reach leaves out the
                    // distance covered before the jump.
                    x0 = hero.transform.position.x;
                }
                FakeInput.Press();
                var top = y0;
                var landX = x0;
                var leftGround = false;
                // The loop gives up after 2.5 s of unscaled time; a jump that never lands keeps
                // landX at x0 and reports a reach of 0.
                for (var s = 0f; s < 2.5f; s += Time.unscaledDeltaTime)
                {
                    var feetY = body.bounds.min.y;
                    top = Mathf.Max(top, feetY);
                    // The button is held 0.9 s for a full jump and 0.12 s on pass 3; once past
                    // that time, Release is called on every later frame.
                    if (s > (i == 3 ? 0.12f : 0.9f)) { FakeInput.Release(); }
                    // A landing only counts after the feet have first risen 0.3 above the start; a
                    // return to within 0.05 of y0 then marks the landing x.
                    leftGround |= feetY > y0 + 0.3f;
                    if (leftGround && feetY <= y0 + 0.05f) { landX = hero.transform.position.x; break; }
                    yield return null;
                }
                // Input is reset after each pass, so the run axis and the button state do not
                // carry into the next one.
                FakeInput.Reset();
                t.Step($"saut {(run ? "en courant" : "debout")}{(i == 3 ? " court" : "")} : hauteur {top - y0:0.00}, portée {Mathf.Abs(landX - x0):0.00}");
            }
            t.Step($"vitesse de course {hero.RUN_SPEED:0.00}, marche {hero.WALK_SPEED:0.00}, saut {hero.JUMP_SPEED:0.00} x{hero.JUMP_STEPS}");
        }
    }

    internal static class MapScenario
    {
        internal static System.Collections.IEnumerator Run(AutoTest t, string scene, string gate)
        {
            // Both the scene name and the gate are required; without them the scenario fails
            // before any save is loaded.
            if (string.IsNullOrEmpty(scene) || string.IsNullOrEmpty(gate)) { t.Fail("map : -Scene et -Gate requis"); yield break; }
            yield return t.LoadSaveSlot(1);
            if (t.Failed) { yield break; }
            yield return t.GoToScene(scene, gate, 60f);
            if (t.Failed) { yield break; }
            yield return new WaitForSecondsRealtime(3f);

            var sc = UnityEngine.SceneManagement.SceneManager.GetSceneByName(scene);
            // Only renderers under the named scene's roots are listed, including inactive ones;
            // objects in other loaded scenes are left out.
            var renderers = sc.GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<Renderer>(true)).ToList();

            // The invariant culture keeps a dot as the decimal separator, so the tab-separated
            // columns parse the same on any system locale.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var listing = new System.Text.StringBuilder("chemin\ttype\tactif\tsprite\ttexture\tx\ty\tz\tw\th\tcalque\tordre\tshader\tcouleur\n");
            foreach (var r in renderers)
            {
                var b = r.bounds;
                var sprite = (r as SpriteRenderer)?.sprite != null ? (r as SpriteRenderer).sprite.name : "";
                // Sprite renderers take the texture of their sprite; other renderers fall back to
                // the main texture of their shared material, or an empty field.
                var tex = (r as SpriteRenderer)?.sprite != null ? (r as SpriteRenderer).sprite.texture.name
                    : (r.sharedMaterial != null && r.sharedMaterial.mainTexture != null ? r.sharedMaterial.mainTexture.name : "");
                var color = (r as SpriteRenderer) != null ? ColorUtility.ToHtmlStringRGBA((r as SpriteRenderer).color) : "";
                // The active column is 1 only when the object is active in the hierarchy and the
                // renderer is enabled.
                listing.Append(PathOf(r.transform)).Append('\t').Append(r.GetType().Name).Append('\t')
                    .Append(r.gameObject.activeInHierarchy && r.enabled ? "1" : "0").Append('\t')
                    .Append(sprite).Append('\t').Append(tex).Append('\t')
                    .Append(b.center.x.ToString("0.00", ci)).Append('\t')
                    .Append(b.center.y.ToString("0.00", ci)).Append('\t')
                    .Append(r.transform.position.z.ToString("0.00", ci)).Append('\t')
                    .Append(b.size.x.ToString("0.00", ci)).Append('\t')
                    .Append(b.size.y.ToString("0.00", ci)).Append('\t')
                    .Append(SortingLayer.IDToName(r.sortingLayerID)).Append('\t')
                    .Append(r.sortingOrder.ToString(ci)).Append('\t')
                    .Append(r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "").Append('\t')
                    .Append(color).Append('\n');
            }
            System.IO.File.WriteAllText(System.IO.Path.Combine(t.OutDir, "renderers.tsv"), listing.ToString());
            t.Step($"{renderers.Count} rendus listés");

            /* Une vue de toute la scène par tranche de profondeur : les rendus hors de la tranche sont masqués. */
            var gm = GameManager.instance;
            var w = gm.sceneWidth;
            var h = gm.sceneHeight;
            var slices = new[]
            {
                ("1-avant", -1000f, -0.5f), ("2-jeu", -0.5f, 0.5f), ("3-proche", 0.5f, 5f), ("4-moyen", 5f, 20f),
                ("5-loin", 20f, 1000f), ("0-tout", -1000f, 1000f),
            };
            foreach (var slice in slices)
            {
                // A slice keeps renderers with z in [min, max); for "3-proche" a renderer at z 5
                // is hidden and one at z 0.5 is shown. Renderers that are already disabled are
                // never touched.
                var hidden = renderers.Where(r => r.enabled && (r.transform.position.z < slice.Item2 || r.transform.position.z >= slice.Item3)).ToList();
                foreach (var r in hidden) { r.enabled = false; }
                Render(System.IO.Path.Combine(t.OutDir, "map-" + slice.Item1 + ".png"), w, h);
                // Only the renderers this slice turned off are turned back on, so the scene's own
                // disabled renderers stay as they were.
                foreach (var r in hidden) { r.enabled = true; }
                yield return null;
            }
            t.Step($"vues de la scène {w}x{h} enregistrées");
        }

        static void Render(string file, float w, float h)
        {
            const int px = 24;
            // The scale is 24 pixels per world unit, lowered alike for both sides so that neither
            // passes 8192: a scene 100 units wide gives 2400 pixels, one 400 units wide gives 8192
            // at 20.48 pixels per unit, and its height takes that scale too.
            var scale = Mathf.Min(px, 8192f / w, 8192f / h);
            var rw = Mathf.Min(8192, Mathf.RoundToInt(w * scale));
            var rh = Mathf.Min(8192, Mathf.RoundToInt(h * scale));
            var camGo = new GameObject("Map Camera");
            var cam = camGo.AddComponent<Camera>();
            cam.orthographic = true;
            // An orthographic half-height of h/2 with an aspect of w/h frames exactly w by h
            // units; centring at (w/2, h/2) frames the rectangle from the origin to (w, h).
            cam.orthographicSize = h / 2f;
            cam.aspect = w / h;
            // With the camera at z -500 and clip planes of 0.1 and 2000, it sees z from about -500
            // to 1500, which covers every slice bound of plus or minus 1000.
            cam.transform.position = new Vector3(w / 2f, h / 2f, -500f);
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 2000f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Areas that no renderer covers come out magenta.
            cam.backgroundColor = new Color(1f, 0f, 1f, 1f);
            cam.cullingMask = -1;
            var tex = new RenderTexture(rw, rh, 24);
            cam.targetTexture = tex;
            cam.Render();
            var prev = RenderTexture.active;
            // ReadPixels copies from the active render texture, so the target is made active just
            // for the read and the previous one is restored afterwards.
            RenderTexture.active = tex;
            var img = new Texture2D(rw, rh, TextureFormat.RGB24, false);
            img.ReadPixels(new Rect(0, 0, rw, rh), 0, 0);
            img.Apply();
            RenderTexture.active = prev;
            System.IO.File.WriteAllBytes(file, img.EncodeToPNG());
            cam.targetTexture = null;
            // The camera, render texture and readback image are made again for each slice and
            // destroyed here.
            Object.Destroy(tex); Object.Destroy(img); Object.Destroy(camGo);
        }

        static string PathOf(Transform t)
        {
            // Builds a slash-separated path from the scene root, such as "Root/Child/Leaf"; names
            // that repeat among siblings give identical paths.
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }
    }

    internal static class ObjectPlanScenario
    {
        /// <summary>
        /// Relève, pour diagnostic, tout ce qu'un objet d'une scène embarque : composants, FSM et états.
        /// </summary>
        internal static System.Collections.IEnumerator Run(AutoTest t, string scene, string gate, string path)
        {
            yield return t.LoadSaveSlot(1);
            if (t.Failed) { yield break; }
            yield return t.GoToScene(scene, gate, 60f);
            yield return new WaitForSecondsRealtime(2f);
            var sc = UnityEngine.SceneManagement.SceneManager.GetSceneByName(scene);
            GameObject go = null;
            foreach (var root in sc.GetRootGameObjects())
            {
                // A path equal to a root's name picks that root; otherwise Transform.Find resolves
                // it below each root, so the path leaves out the root name. The first root that
                // matches wins.
                go = root.name == path ? root : root.transform.Find(path)?.gameObject;
                if (go != null) { break; }
            }
            if (go == null) { t.Fail("objet introuvable : " + path); yield break; }
            // The object itself and all of its descendants are listed, inactive ones included.
            foreach (var node in go.GetComponentsInChildren<Transform>(true))
            {
                Core.Log.Info($"[objet] {node.name} actif {node.gameObject.activeSelf} pos {node.position} calque {node.gameObject.layer} : " +
                    string.Join(", ", node.GetComponents<Component>().Select(c => c?.GetType().Name)));
            }
            foreach (var fsm in go.GetComponentsInChildren<PlayMakerFSM>(true))
            {
                Core.Log.Info($"[automate] {fsm.gameObject.name}/{fsm.FsmName} départ {fsm.Fsm?.StartState}");
                foreach (var state in fsm.FsmStates)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.Append($"[état] {fsm.FsmName}/{state.Name} → ");
                    sb.Append(string.Join(", ", state.Transitions.Select(tr => tr.EventName + "→" + tr.ToState)));
                    foreach (var action in state.Actions)
                    {
                        sb.Append(" | ").Append(action.GetType().Name);
                        // Only public fields of each action are read, through reflection.
                        foreach (var f in action.GetType().GetFields())
                        {
                            var v = f.GetValue(action);
                            // Known PlayMaker variable types are turned into their current value;
                            // any other type maps to null and is then skipped.
                            string s = v switch
                            {
                                HutongGames.PlayMaker.FsmString fs => fs.Value,
                                HutongGames.PlayMaker.FsmBool fb => fb.Value.ToString(),
                                HutongGames.PlayMaker.FsmInt fi => fi.Value.ToString(),
                                HutongGames.PlayMaker.FsmFloat ff => ff.Value.ToString("0.##"),
                                HutongGames.PlayMaker.FsmEvent fe => fe.Name,
                                HutongGames.PlayMaker.FsmGameObject fgo => fgo.Value?.name,
                                HutongGames.PlayMaker.FsmOwnerDefault fo => fo.GameObject?.Value?.name ?? fo.OwnerOption.ToString(),
                                string st => st,
                                _ => null,
                            };
                            // Fields whose value is empty or null are left out to keep each state
                            // line short.
                            if (!string.IsNullOrEmpty(s)) { sb.Append($" {f.Name}={s}"); }
                        }
                    }
                    Core.Log.Info(sb.ToString());
                }
            }
            t.Step("relevé de " + path);
        }
    }
}
