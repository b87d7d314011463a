/*
 * Runs one end-to-end pass of the boss hall as a Unity coroutine, recording each check as a step
 * or a failure on the AutoTest it is given. Run loads slot 1, empties the progress file and keeps
 * the save bytes, then enters the hall and picks a boss. It then runs the phases in a fixed order:
 * a snapshot round trip, a real Attuned kill, a simulated Ascended win, a Radiant defeat, leaving
 * the arena through a door, and quitting to the menu mid-fight. Each phase takes a GameSnapshot
 * JSON first and compares it afterwards through Diff and Walk, which skip the Clock paths. The
 * expected marks build on each other (Attuned, then Ascended, which the defeat and the exit leave
 * in place), so reordering the phases breaks the mark checks. The static fields hallZone and
 * damageWatch carry state from one phase to the next.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using SilkenPantheon.Hall;
using SilkenPantheon.Combat;
using SilkenPantheon.UI;

namespace SilkenPantheon.Testing;

/// <summary>Cycle complet : entrée dans l'arène par la statue, victoires et défaite sur les paliers,
/// puis le retour au hall doit rétablir l'état d'avant au détail près.</summary>
internal static class FightScenario
{
    /// <summary>Champs du temps de jeu mis à part : par nature, ils ne reviennent jamais au détail près.</summary>
    private static readonly HashSet<string> Clock =
        new() { "playerData.playTime", "playerData.FisherWalkerIdleTimeLeft" };

    /// <summary>
    /// Map zone read once Hornet is in the hall and before any fight; every Cycle requires the zone
    /// to be back to this value after returning.
    /// </summary>
    private static GlobalEnums.MapZone hallZone;
    /// <summary>
    /// Set once the TakeDamage patch is applied, so KillBoss patches only once; being static, it
    /// stays set for later runs in the same process.
    /// </summary>
    private static bool damageWatch;

    /// <summary>Fins que le jeu scénarise : la mort du boss n'y suffit pas, le combat continue jusqu'à l'éliminer net.</summary>
    private static readonly Dictionary<string, string> ScriptedEnd = new()
    {
        ["phantom"] = "parade de l'assaut final",
        ["great_conchflies"] = "PV partagés, coup de grâce sur la seconde foreuse",
    };

    /// <summary>
    /// An empty or null only picks the first registry boss already defeated in the save; otherwise
    /// only an exact id match is accepted. Failures are only checked to stop early after loading
    /// and after entering the hall; a failing phase later on is recorded but the remaining phases
    /// still run.
    /// </summary>
    internal static IEnumerator Run(AutoTest t, string only)
    {
        // The user1.dat read below belongs to this slot, so every later save comparison refers to
        // the file loaded here.
        yield return t.LoadSaveSlot(1);
        // Nothing has been changed yet, so stopping here leaves no progress file or setting
        // touched.
        if (t.Failed) yield break;

        // Sans fichier de progression vierge, celui trouvé sur le disque repartirait avec la session.
        var progressFile = Progress.FileFor(Progress.Slot);
        // Removing the file and then reloading leaves every mark at None, so the first kill must
        // give exactly Attuned and not a mark left over from an earlier session.
        if (System.IO.File.Exists(progressFile)) System.IO.File.Delete(progressFile);
        Progress.Reload();
        var savePath = System.IO.Path.Combine(TestSandbox.SaveDir, "user1.dat");
        // Read before any scene change, so the final comparison catches a write made at any point
        // in the session, including on the way into the hall.
        var saveBefore = System.IO.File.ReadAllBytes(savePath);

        // Entrée dans le hall depuis Belltown.
        yield return t.GoToScene("Belltown", "right2", 60f);
        // Failures inside EnterHall are seen only through t.Failed, which is why the check follows
        // straight after.
        yield return HallScenario.EnterHall(t);
        if (t.Failed) yield break;
        // Game errors are collected from here until the watch is turned off just before the save
        // comparison, so they cover all three cycles and the exit from the arena.
        t.WatchGameErrors(true);
        yield return new WaitForSecondsRealtime(1f);

        // Sans boss demandé, le premier déjà vaincu dans la save sert de cible.
        var boss = string.IsNullOrEmpty(only) ? BossRegistry.All.FirstOrDefault(StatueUnlocks.IsDefeatedInSave)
            : BossRegistry.All.FirstOrDefault(b => b.id == only);
        // Null either when no boss is defeated in the save and none was named, or when the
        // requested id matches no entry.
        if (boss == null) { t.Fail($"boss introuvable pour le test : {only}"); yield break; }
        t.Step($"boss testé : {boss.id} ({boss.scene})");
        // S'il n'est pas vaincu dans la save, ses paliers restent accessibles grâce au réglage.
        if (!StatueUnlocks.IsDefeatedInSave(boss))
        {
            var cfg = SilkenPantheonPlugin.Instance?.Settings;
            // Without a plugin instance or settings nothing is changed, but the step is still
            // logged.
            if (cfg != null) cfg.UnlockAllStatues.Value = true;
            t.Step("boss non vaincu dans la save : statues débloquées par le réglage (en mémoire)");
        }

        // Instantané aller-retour avant toute action : un champ mal restauré se voit ici plutôt qu'ailleurs.
        hallZone = GameManager.instance.GetCurrentMapZoneEnum();
        // Runs before the first reference is taken, so that reference already reflects the
        // restored state and any field the restore misses fails here, not in a later phase.
        SnapshotRoundTrip(t);
        // A JSON string; it is taken again before each following phase so each comparison only
        // covers what that phase changed.
        var reference = GameSnapshot.Current();

        // kill: true makes Hornet invincible and really defeats the boss through KillBoss instead
        // of faking the win.
        yield return Cycle(t, boss, Tier.Attuned, victory: true, kill: true);
        Compare(t, reference, "après la victoire réelle");
        // The progress file was emptied, so the best mark after this first win must be exactly
        // Attuned.
        if (Progress.Best(boss.id) != Tier.Attuned)
            t.Fail($"marque après la victoire réelle : {Progress.Best(boss.id)} au lieu de Attuned");
        // Nullable: no value, or a value of zero or less, means the fight was not timed. The
        // record must match within 1e-3 s: with a win of 42.300 s, a record of 42.3004 passes and
        // 42.302 fails.
        var fightTime = PantheonFight.LastFightTime;
        if (!fightTime.HasValue || fightTime.Value <= 0) t.Fail("victoire réelle sans temps de combat");
        else if (Progress.BestTime(boss.id, Tier.Attuned) is not { } record || Mathf.Abs(record - fightTime.Value) > 1e-3f)
            t.Fail($"temps {fightTime.Value:0.00} s non enregistré comme record ({Progress.BestTime(boss.id, Tier.Attuned)?.ToString() ?? "aucun"})");
        else t.Step($"chrono : {PantheonFight.FormatTime(fightTime.Value)}, record Attuned enregistré ; PV relevés : {Progress.SeenHp(boss.id)}");

        reference = GameSnapshot.Current();
        // Simulated win: the boss flag or a journal kill is set without a fight, so this checks
        // how the mod reads a win rather than the combat itself.
        yield return Cycle(t, boss, Tier.Ascended, victory: true);
        Compare(t, reference, "après la victoire");
        if (Progress.Best(boss.id) != Tier.Ascended)
            t.Fail($"marque après la victoire : {Progress.Best(boss.id)} au lieu de Ascended");
        else t.Step("victoire : marque Ascended enregistrée");

        reference = GameSnapshot.Current();
        // Defeat through HeroController.Die; the best mark must stay Ascended because a loss
        // records nothing.
        yield return Cycle(t, boss, Tier.Radiant, victory: false);
        Compare(t, reference, "après la défaite");
        // Radiant is higher than Ascended, so a loss that still counted as a mark would show up
        // here.
        if (Progress.Best(boss.id) != Tier.Ascended)
            t.Fail($"marque après la défaite : {Progress.Best(boss.id)} au lieu de Ascended");
        else t.Step("défaite : marque inchangée");

        reference = GameSnapshot.Current();
        // Starts an Attuned fight directly rather than through the statue and walks out; the mark
        // must still be the Ascended won earlier.
        yield return LeaveArena(t, boss);
        Compare(t, reference, "après la sortie de l'arène");

        // Court délai avant de relever les erreurs du jeu et de comparer la save.
        yield return new WaitForSecondsRealtime(1f);
        // Ends the error watch started on entering the hall, after a one-second delay so late
        // errors are still caught.
        t.WatchGameErrors(false);
        t.Step($"succès bloqués pendant les combats : {PantheonFight.BlockedAchievements}");
        var saveAfter = System.IO.File.ReadAllBytes(savePath);
        // SequenceEqual needs the same length and the same bytes at every position, so any write
        // to the save, even an identical rewrite of a different size, fails.
        var sameSave = saveAfter.SequenceEqual(saveBefore);
        t.Step($"save identique : {sameSave}");
        if (!sameSave) t.Fail("la save a changé");

        // Entrer dans un combat pour le seul plaisir de le quitter ne doit laisser nulle part un orphelin, et surtout
        // pas écrire un combat en cours dans la save : rouvrir le jeu doit reprendre là où il avait été laissé.
        yield return QuitDuringFight(t, boss, savePath, saveBefore);
    }

    /// <summary>Journalise, pendant un combat, chaque coup qui suffirait à tuer Hornet.</summary>
    private static void TakeDamageWatch(GameObject go, int damageAmount, GlobalEnums.HazardType hazardType)
    {
        // A Harmony prefix on TakeDamage: the parameters are bound by name to the original's
        // arguments, and returning void never skips the original. Only hits during a fight that
        // are at least the current health are logged: with 3 health, a 3-damage hit is logged and
        // a 2-damage hit is not.
        if (!PantheonFight.Active || damageAmount < PlayerData.instance.health) return;
        Log.Info($"[coup] {go?.name} ({go?.transform.parent?.name}) : {damageAmount} dégâts, danger {hazardType}, vie {PlayerData.instance.health}, invulnérable {PlayerData.instance.isInvincible}");
    }

    /// <summary>Ce qui manque à une source pour pouvoir activer sa scène : un objet inactif ne démarre aucun enfant d'état.</summary>
    private static void DumpActivators(GameObject bossGo)
    {
        // Diagnostic only: an active boss needs no explaining, so nothing is logged. The walk goes
        // from the boss up to the root, logging each object's own active flag; c?. keeps a missing
        // component that comes back null from stopping the listing.
        if (bossGo.activeInHierarchy) return;
        for (var p = bossGo.transform; p != null; p = p.parent)
            Log.Info($"[ancêtre] {p.name} actif {p.gameObject.activeSelf} : " + string.Join(", ", p.GetComponents<Component>().Select(c => c?.GetType().Name)));
        // Lists the boss's siblings, or its own children when it has no parent.
        foreach (Transform s in bossGo.transform.parent != null ? bossGo.transform.parent : bossGo.transform)
            Log.Info($"[voisin] {s.name} actif {s.gameObject.activeSelf} : " + string.Join(", ", s.GetComponents<Component>().Select(c => c?.GetType().Name)));
        // Les gardiens sont posés sur l'un des ancêtres (souvent son propre conteneur) : on les cherche
        // sur les ancêtres et sur les voisins, pour voir lequel porte une chaîne qui mène au boss.
        var gated = new List<Transform>();
        // The candidates are the ancestors (the boss included) plus the parent's children; their
        // activator components are logged as JSON.
        for (var c = bossGo.transform; c != null; c = c.parent) gated.Add(c);
        if (bossGo.transform.parent != null) gated.AddRange(bossGo.transform.parent.Cast<Transform>());
        foreach (var n in gated.SelectMany(n => n.GetComponents<TestGameObjectActivator>()))
            Log.Info($"[condition] {n.name} : {JsonUtility.ToJson(n)}");
        // L'état qui achève l'activation est propre à la scène : on les lit tous, dans toute scène chargée.
        foreach (var m in Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i))
                     .Where(sc => sc.isLoaded).SelectMany(sc => sc.GetRootGameObjects())
                     .SelectMany(r => r.GetComponentsInChildren<PlayMakerFSM>(true)))
        {
            // Scans every state of every FSM in all loaded scenes, inactive objects included, and
            // reads each action's public fields by reflection to find the ones that point at the
            // boss or one of its ancestors.
            foreach (var st in m.FsmStates) foreach (var a in st.Actions)
                foreach (var f in a.GetType().GetFields())
                {
                    var v = f.GetValue(a);
                    // An owner-default target is tried first; a plain FsmGameObject field is the
                    // fallback, and any other field type yields null and is skipped.
                    var go = (v as FsmOwnerDefault)?.GameObject?.Value ?? (v as FsmGameObject)?.Value;
                    // IsChildOf is also true for the boss itself; scene roots are left out, since
                    // every object below a root is its child and every action aimed at a root
                    // would match. Each hit logs the FSM's current state with its transitions and
                    // the states whose transitions lead into the matching state.
                    if (go != null && bossGo.transform.IsChildOf(go.transform) && go.transform.parent != null)
                        Log.Info($"[activateur] {m.transform.parent?.name}/{m.gameObject.name}/{m.FsmName} (actif {m.gameObject.activeInHierarchy}, état {m.ActiveStateName} → " +
                            string.Join(", ", (m.Fsm?.GetState(m.ActiveStateName)?.Transitions ?? System.Array.Empty<FsmTransition>()).Select(tr => $"{tr.EventName}→{tr.ToState}")) +
                            $") : état {st.Name} → {a.GetType().Name} {go.name} ; entrées : " +
                            string.Join(", ", m.FsmStates.SelectMany(x => x.Transitions.Where(tr => tr.ToState == st.Name).Select(tr => $"{x.Name}:{tr.EventName}"))));
                }
        }
    }

    /// <summary>Décrit l'état actif d'un FSM : ses transitions et les champs lisibles de ses actions.</summary>
    private static string DescribeFsm(PlayMakerFSM m)
    {
        // Null when the FSM has no Fsm or its active state name is not found, which gives the
        // short "no active state" line instead.
        var st = m.Fsm?.GetState(m.ActiveStateName);
        if (st == null) return $"{m.gameObject.name}/{m.FsmName} : aucun état actif";
        // Result format: object/fsm [state] → EVENT→To, ... followed by " | ActionType
        // field=value" for each action.
        var sb = new System.Text.StringBuilder($"{m.gameObject.name}/{m.FsmName} [{st.Name}] → ");
        sb.Append(string.Join(", ", st.Transitions.Select(t => $"{t.EventName}→{t.ToState}")));
        foreach (var a in st.Actions)
        {
            sb.Append(" | ").Append(a.GetType().Name);
            foreach (var f in a.GetType().GetFields())
            {
                var v = f.GetValue(a);
                // Only these field types are rendered; any other type gives null, and null or
                // empty values are left out. FsmString is matched before plain string, and FsmInt
                // is formatted with the invariant culture so the log reads the same under any
                // locale.
                var val = v switch
                {
                    FsmString s => s.Value,
                    FsmBool b => b.Value.ToString(),
                    FsmEvent e => e?.Name,
                    FsmGameObject g => g.Value != null ? g.Value.name : null,
                    FsmEventTarget t => $"{t.target}:{(t.gameObject?.GameObject?.Value != null ? t.gameObject.GameObject.Value.name : "")}",
                    FsmOwnerDefault o => o.GameObject?.Value != null ? o.GameObject.Value.name : null,
                    FsmInt i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    string s => s,
                    _ => null,
                };
                if (!string.IsNullOrEmpty(val)) sb.Append(' ').Append(f.Name).Append('=').Append(val);
            }
        }
        return sb.ToString();
    }

    /// <summary>Cibles chargées : celles de l'arène et les sources actives proches d'Hornet.</summary>
    private static IEnumerable<HealthManager> Targets(Transform arena, HeroController hero)
    {
        // Only active HealthManagers are taken. Those inside the arena all count; those elsewhere
        // in any loaded scene count only when active and within 25 units of Hornet.
        var inside = arena.GetComponentsInChildren<HealthManager>(false);
        var woken = Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i))
            .Where(sc => sc.isLoaded).SelectMany(sc => sc.GetRootGameObjects())
            .SelectMany(r => r.GetComponentsInChildren<HealthManager>(false))
            .Where(h => !h.transform.IsChildOf(arena) && h.gameObject.activeInHierarchy && Vector2.Distance(h.transform.position, hero.transform.position) < 25f);
        // Distinct drops objects found by both queries, and targets with 100000 hp or more are
        // left out. ToList fixes the set before the caller starts hitting, so kills during the
        // loop do not change what is enumerated.
        return inside.Concat(woken).Distinct().Where(h => h.hp < 100000).ToList();
    }

    /// <summary>Pose Hornet sur le sol trouvé sous le point visé ; sans sol, elle reste où elle est.</summary>
    private static void PutGrounded(HeroController hero, float x, float y)
    {
        // The ray starts 3 units above the aimed point and goes 40 units down on layer mask 256.
        // For y = 10 it searches from 13 down to -27, and Hornet is placed at the hit point's
        // height.
        var ground = Physics2D.Raycast(new Vector2(x, y + 3f), Vector2.down, 40f, 256);
        if (ground.collider != null) HallScenario.Put(hero, x, ground.point.y);
        else Log.Info($"[test] pas de sol sous ({x:0.0}, {y:0.0}) : Hornet reste en ({hero.transform.position.x:0.0}, {hero.transform.position.y:0.0}).");
    }

    /// <summary>Une source est menaçante pour Hornet quand au moins un de ses blessants actifs touche pour de bon.</summary>
    private static bool Engaged(HealthManager hm)
    {
        // True when any active, enabled DamageHero under the source deals more than zero damage
        // and has an enabled Collider2D on its own object; a missing collider counts as not
        // dangerous.
        return hm.GetComponentsInChildren<DamageHero>(false).Any(d =>
        {
            var col = d.GetComponent<Collider2D>();
            return d.isActiveAndEnabled && d.damageDealt > 0 && col != null && col.enabled;
        });
    }

    /// <summary>Quitter le jeu pendant un combat doit n'y laisser aucune trace : la save est relue à l'identique et le
    /// retour au dernier banc prime sur l'arène abandonnée.</summary>
    private static IEnumerator QuitDuringFight(AutoTest t, BossEntry boss, string savePath, byte[] saveBefore)
    {
        var gm = GameManager.instance;
        // Read before the fight starts, because after reloading the save the game must resume in
        // this scene and not in the arena.
        var bench = PlayerData.instance.respawnScene;
        if (!PantheonFight.Start(boss, Tier.Attuned)) { t.Fail("quitter en combat : le combat n'a pas démarré"); yield break; }
        // Waits up to 90 s of unscaled time for the arena scene, the end of the transition and the
        // end of scene entry. A timeout does not fail the test; the quit is tried anyway.
        for (var waited = 0f; (gm.sceneName != boss.scene || gm.IsInSceneTransition || !gm.HasFinishedEnteringScene) && waited < 90f; waited += Time.unscaledDeltaTime)
            yield return null;
        yield return new WaitForSecondsRealtime(1f);

        // Started on the game manager so the return to the menu runs on the game's own object and
        // not on the test's.
        gm.StartCoroutine(gm.ReturnToMainMenu(true, null, false, false));
        // GameManager.instance is read again on each frame because it can be null while the menu
        // loads. The wait ends on the title scene once no hero controller remains, or after 60 s.
        for (var waited = 0f; (GameManager.instance == null || GameManager.instance.sceneName != "Menu_Title" || GameManager.instance.hero_ctrl != null) && waited < 60f; waited += Time.unscaledDeltaTime)
            yield return null;
        yield return t.WaitForMainMenu();
        yield return new WaitForSecondsRealtime(2f);

        // Compared with the bytes read at the very start of Run, so this also shows that nothing
        // was written between the earlier check and the quit.
        var same = System.IO.File.ReadAllBytes(savePath).SequenceEqual(saveBefore);
        // The fight engine must have ended with the return to the menu; otherwise a later load
        // would start with a fight still marked as running.
        if (PantheonFight.Active || !same) { t.Fail($"quitter en combat : moteur actif {PantheonFight.Active}, save identique {same}"); yield break; }

        // Reload of the same slot; resuming in the arena instead of the bench scene read earlier
        // means the fight leaked into the save.
        yield return t.LoadSaveSlot(1);
        if (t.Failed || GameManager.instance == null) yield break;
        var scene = GameManager.instance.sceneName;
        if (scene != bench) t.Fail($"quitter en combat : reprise dans {scene} au lieu de {bench}");
        else t.Step($"quitter en combat : save inchangée, reprise au dernier banc ({scene})");
    }

    /// <summary>Vérifie que capturer puis restaurer ramène la partie telle quelle, sur des valeurs fictives connues.</summary>
    private static void SnapshotRoundTrip(AutoTest t)
    {
        var pd = PlayerData.instance;
        // The snapshot is taken before the changes below, so its JSON is the state that Restore
        // must bring back.
        var snap = GameSnapshot.Take();
        var geo = pd.geo; var health = pd.health;
        // Health goes down by one but never below 1: 5 becomes 4, while 1 stays 1. Geo goes up by
        // 321, so 500 becomes 821 and must go back to 500.
        pd.geo = geo + 321; pd.health = Mathf.Max(1, health - 1);
        pd.HeroCorpseScene = "SilkenPantheon_Test";
        // Adds a persistent bool in a scene name that exists only for this check; Restore must
        // remove it for the JSON to match.
        SceneData.instance.PersistentBools.SetValue(new PersistentItemData<bool>
        { SceneName = "SilkenPantheon_Test", ID = "test", Value = true });

        // Restore returns the number of fields it copied back, which only goes into the step
        // message.
        var copied = snap.Restore();
        var diffs = Diff(snap.Json, GameSnapshot.Current());
        // geo and health are also checked directly, so the check does not depend only on the JSON
        // diff.
        if (diffs.Count > 0 || pd.geo != geo || pd.health != health)
        { t.Fail($"instantané : restauration incomplète : " + string.Join(", ", diffs.Take(10))); return; }
        t.Step($"instantané : modification puis restauration, JSON identique ({copied} champs recopiés)");
    }

    /// <summary>
    /// Lists at most 12 differences, so a long diff stays readable in the failure message.
    /// </summary>
    private static void Compare(AutoTest t, string reference, string when)
    {
        var diffs = Diff(reference, GameSnapshot.Current());
        if (diffs.Count > 0) t.Fail($"partie modifiée {when} : " + string.Join(", ", diffs.Take(12)));
        else t.Step($"partie identique {when} (hors temps de jeu)");
    }

    /// <summary>
    /// Parses both snapshot strings and collects the paths that differ, skipping the Clock paths.
    /// </summary>
    internal static List<string> Diff(string a, string b)
    {
        var diffs = new List<string>();
        Walk(JToken.Parse(a), JToken.Parse(b), diffs);
        return diffs;
    }

    /// <summary>
    /// Returns at once on a Clock path, so a whole play-time subtree is never compared.
    /// </summary>
    private static void Walk(JToken a, JToken b, List<string> diffs)
    {
        if (Clock.Contains(a.Path)) return;
        switch (a)
        {
            case JObject oa when b is JObject ob:
                // Works over the union of both objects' keys, so a key missing on either side is
                // reported by its path, a missing Clock key included.
                foreach (var key in oa.Properties().Select(p => p.Name).Union(ob.Properties().Select(p => p.Name)))
                {
                    var va = oa[key]; var vb = ob[key];
                    if (va == null || vb == null) diffs.Add((va ?? vb).Path);
                    else Walk(va, vb, diffs);
                }
                break;
            // Arrays, plain values and a type mismatch are compared as a whole, so a change deep
            // inside an array is reported at the array's path along with both shortened values.
            default:
                if (!JToken.DeepEquals(a, b)) diffs.Add($"{a.Path} ({Short(a)} → {Short(b)})");
                break;
        }
    }

    private static string Short(JToken token)
    {
        var text = token.ToString(Newtonsoft.Json.Formatting.None);
        // Keeps the compact JSON when it is 40 characters or fewer; a 55-character value becomes
        // its first 40 characters followed by an ellipsis.
        return text.Length <= 40 ? text : text[..40] + "…";
    }

    /// <summary>Un cycle : choix du palier, arrivée, combat gagné ou perdu, retour au hall.
    /// En victoire réelle, le boss est vraiment éliminé et l'issue enregistrée par le mod fait passer la scène
    /// comme une victoire naturelle.</summary>
    private static IEnumerator Cycle(AutoTest t, BossEntry boss, Tier tier, bool victory, bool kill = false)
    {
        var label = $"{boss.id} {tier}";
        var gm = GameManager.instance;
        var hero = HeroController.instance;
        // First throws when no statue in the hall matches the boss id, which ends the coroutine
        // with an exception rather than a recorded failure.
        var statue = Object.FindObjectsByType<HallStatue>(FindObjectsSortMode.None)
            .First(s => s.Boss.id == boss.id);
        // Kept so the check after the return can require the statue to be exactly as open as it
        // was before.
        var wasUnlocked = statue.Unlocked;
        var heroLeft = statue.Foot.x + 3f;
        // Hornet stands 3 units to the right of the statue's foot; the return check later expects
        // her back within 5 units of it.
        HallScenario.Put(hero, heroLeft, statue.Foot.y);
        yield return new WaitForSecondsRealtime(0.8f);

        FightOutcome? outcome = null;
        // The local handler keeps the last outcome reported by the Finished event. The finally
        // block unsubscribes it on every exit, including the yield break paths, so a later cycle
        // never receives a stale outcome.
        void onFinish(BossEntry b, Tier ti, FightOutcome o) => outcome = o;
        PantheonFight.Finished += onFinish;
        try
        {
            var chosen = false;
            // The callback only marks that the menu reported a choice; the fight itself is checked
            // separately through PantheonFight.Active.
            statue.OpenTierMenu(() => chosen = true);
            yield return new WaitForSecondsRealtime(0.6f);
            var menu = Object.FindObjectsByType<PantheonMenu>(FindObjectsSortMode.None).FirstOrDefault();
            if (menu == null) { t.Fail($"{label} : menu des paliers absent"); yield break; }
            // The menu row is the tier's numeric value minus one.
            menu.Choose((int)tier - 1);

            // On attend que le menu signale le choix, puis l'arrivée dans l'arène.
            var waited = 0f;
            // Waits up to 3 s for the choice; a timeout is not a failure by itself, since the next
            // line checks whether the fight started.
            for (; !chosen && waited < 3f; waited += Time.unscaledDeltaTime) yield return null;
            if (!PantheonFight.Active) { t.Fail($"{label} : le combat n'a pas démarré"); yield break; }
            // Up to 90 s for the boss scene, the end of the transition and the end of scene entry,
            // all three together.
            for (waited = 0f; (gm.sceneName != boss.scene || gm.IsInSceneTransition || !gm.HasFinishedEnteringScene) && waited < 90f; waited += Time.unscaledDeltaTime) yield return null;
            if (gm.sceneName != boss.scene) { t.Fail($"{label} : arène non atteinte ({gm.sceneName})"); yield break; }
            for (waited = 0f; BossSceneController.Instance == null && waited < 15f; waited += Time.unscaledDeltaTime) yield return null;
            // Attuned maps to boss level 0, Ascended to 1 and Radiant to 2; the scene's controller
            // must report exactly that level.
            var expectedLevel = tier == Tier.Radiant ? 2 : tier == Tier.Ascended ? 1 : 0;
            var bsc = BossSceneController.Instance;
            if (bsc == null || bsc.BossLevel != expectedLevel) { t.Fail($"{label} : contrôleur de boss {(bsc == null ? "absent" : $"niveau {bsc.BossLevel}")} (attendu {expectedLevel})"); yield break; }
            t.Step($"{label} : arène {boss.scene} atteinte en {waited:0.0} s, contrôleur de boss niveau {bsc.BossLevel}");

            var arrivedBoss = ArenaLoader.Find(boss.BossScene, boss.boss);
            if (arrivedBoss != null)
            {
                // Only the horizontal distance counts; arriving more than 22 units from the boss
                // fails.
                var gap = Mathf.Abs(hero.transform.position.x - arrivedBoss.transform.position.x);
                // An NPC counts as left behind when it is active, has an enabled renderer, lies
                // outside the arena and is within 40 units horizontally and 20 vertically of the
                // boss.
                var stayed = Object.FindObjectsByType<NPCControlBase>(FindObjectsSortMode.None)
                    .Where(n => n.gameObject.activeInHierarchy
                        && n.GetComponentsInChildren<Renderer>().Any(r => r.enabled)
                        && !n.transform.IsChildOf(PantheonFight.Arena(arrivedBoss.transform))
                        && Mathf.Abs(n.transform.position.x - arrivedBoss.transform.position.x) < 40f
                        && Mathf.Abs(n.transform.position.y - arrivedBoss.transform.position.y) < 20f)
                    .Select(n => n.name).ToList();
                if (gap > 22f || stayed.Count > 0) t.Fail($"{label} : arrivée à {gap:0.0} du boss, PNJ restés : {string.Join(", ", stayed)}");
                else t.Step($"{label} : arrivée à {gap:0.0} du boss, aucun PNJ dans l'arène");

                // Le chrono affiché en combat : réglage activé le temps de vérifier l'affichage, puis rétabli.
                var timerItem = SilkenPantheonPlugin.Instance?.Settings?.ShowFightTimer;
                // With no setting available, the previous value counts as false, and nothing is
                // switched or restored.
                var timerWas = timerItem?.Value ?? false;
                if (timerItem != null) timerItem.Value = true;
                yield return new WaitForSecondsRealtime(0.4f);
                yield return t.Capture($"{tier.ToString().ToLowerInvariant()}-arrivee", null);
                // Read after the capture so the timer has had 0.4 s and the capture's frame to
                // draw; the setting is put back to its previous value just after.
                var shown = FightTimerHud.Shown;
                if (timerItem != null) timerItem.Value = timerWas;
                if (string.IsNullOrEmpty(shown)) t.Fail($"{label} : chrono non affiché alors que le réglage est activé");
                else t.Step($"{label} : chrono affiché ({shown})");
            }

            // Hornet posée près du boss ; on attend que ses PV soient ajustés au palier, s'il y a lieu.
            if (kill) PlayerData.instance.isInvincible = true;
            var bossGo = ArenaLoader.Find(boss.BossScene, boss.boss);
            if (bossGo != null) PutGrounded(hero, bossGo.transform.position.x - 3f, bossGo.transform.position.y);
            var hpWaited = 0f;
            // True when the boss object exists but has no HealthManager anywhere below it,
            // inactive ones included; such a boss's health cannot be scaled.
            var noHealthManager = bossGo != null && bossGo.GetComponentInChildren<HealthManager>(true) == null;
            var factor = Difficulty.Factor(boss, tier);
            // The 1.001 margin keeps a factor that is 1 up to rounding from counting as scaled.
            var scaled = factor > 1.001f;
            // LastBossHp.after stays 0 until the mod reports a scaled value, so the wait lasts up to
            // 20 s and only when scaling is expected.
            while (scaled && !noHealthManager && PantheonFight.LastBossHp.after == 0 && hpWaited < 20f) { hpWaited += Time.unscaledDeltaTime; yield return null; }
            var hp = PantheonFight.LastBossHp;
            if (!scaled)
            {
                // An unscaled tier must leave hp.after at 0; any reported value means the boss's
                // health was changed anyway.
                if (hp.after != 0)
                    t.Fail($"{label} : PV du boss modifiés alors qu'ils sont prévus pour l'aiguille au maximum ({hp.before} → {hp.after})");
            }
            else if (noHealthManager) t.Step($"{label} : boss sans PV (mené par son automate), seuls les dégâts reçus changent");
            else if (hp.after != Difficulty.Hp(boss, tier, hp.before) || hp.after != BossCard.TierHp(boss, tier))
                t.Fail($"{label} : PV du boss {hp.before} → {hp.after}, attendus {Difficulty.Hp(boss, tier, hp.before)} (fiche : {BossCard.TierHp(boss, tier)})");
            else t.Step($"{label} : PV du boss {hp.before} → {hp.after} (×{factor:0.00}), comme sur la fiche");
            yield return new WaitForSecondsRealtime(1.5f);
            yield return t.Capture($"{tier.ToString().ToLowerInvariant()}-arene", null);

            // Victoire réelle : le boss est éliminé. Victoire simulée : drapeau du boss ou entrée du journal.
            // Défaite : la mort d'Hornet passe par Die.
            if (victory && kill) yield return KillBoss(t, label, boss);
            else if (victory)
            {
                // Without a boss flag the win is reported as a journal kill instead, with
                // killedLethally set to false.
                if (!string.IsNullOrEmpty(boss.flag)) PlayerData.instance.SetBool(boss.flag, true);
                else EnemyJournalManager.RecordKill(EnemyJournalManager.GetRecord(boss.journal), killedLethally: false);
            }
            else
            {
                // Die is found by reflection; its second argument's enum type is read from the
                // method and set to value 0, and the first argument is false. The returned
                // coroutine runs on the hero.
                var die = AccessTools.Method(typeof(HeroController), "Die");
                var context = System.Enum.ToObject(die.GetParameters()[1].ParameterType, 0);
                hero.StartCoroutine((IEnumerator)die.Invoke(hero, new object[] { false, context }));
            }

            // Up to 60 s for Finished to report an outcome, whether won or lost.
            for (waited = 0f; outcome == null && waited < 60f; waited += Time.unscaledDeltaTime) yield return null;
            var expected = victory ? FightOutcome.Victory : FightOutcome.Defeat;
            if (outcome != expected)
            { t.Fail($"{label} : issue {outcome?.ToString() ?? "aucune"} au lieu de {expected} (scène : {gm.sceneName})"); yield break; }

            // Au retour, la caméra ne doit plus trembler : on mesure pendant une seconde la dérive de position
            // des gestionnaires de secousse.
            yield return new WaitForSecondsRealtime(2.5f);
            var shakeManagers = Object.FindObjectsByType<CameraShakeManager>(FindObjectsSortMode.None);
            // Each manager's local position is recorded as a rest point; the largest distance from
            // it over the next second is the drift, and more than 0.02 fails.
            var restPositions = shakeManagers.Select(m => m.transform.localPosition).ToArray();
            var drift = 0f;
            for (var watched = 0f; watched < 1f; watched += Time.unscaledDeltaTime)
            {
                for (var i = 0; i < shakeManagers.Length; i++) drift = Mathf.Max(drift, Vector3.Distance(shakeManagers[i].transform.localPosition, restPositions[i]));
                yield return null;
            }
            if (drift > 0.02f)
            {
                // On failure, lists each manager's active shakes, read by reflection, and marks
                // those set to persist through scenes.
                var shakes = string.Join(" ; ", shakeManagers.Select(m => $"{m.name} : " +
                    string.Join(", ", ((System.Collections.IEnumerable)AccessTools.Field(typeof(CameraShakeManager), "currentShakes").GetValue(m))
                        .Cast<object>().Select(tr => Traverse.Create(tr).Field("Shake").GetValue() + (Traverse.Create(tr).Field("PersistThroughScenes").GetValue<bool>() ? " (persistante)" : string.Empty)))));
                var fsm = GameCameras.instance.cameraShakeFSM;
                t.Fail($"{label} : la caméra tremble encore au retour (écart {drift:0.000}) ; secousses : {shakes} ; automate : {fsm?.ActiveStateName}");
            }
            else t.Step($"{label} : caméra immobile au retour (écart {drift:0.000})");

            var back = Mathf.Abs(hero.transform.position.x - statue.Foot.x);
            // The return is correct only in the hall, within 5 units horizontally and 3 vertically
            // of the statue's foot, and with Hornet alive.
            if (!HallSession.InHall || back >= 5f || Mathf.Abs(hero.transform.position.y - statue.Foot.y) >= 3f || hero.cState.dead)
                t.Fail($"{label} : retour mal placé (hall : {HallSession.InHall}, écart x {back:0.0}, morte : {hero.cState.dead})");
            else t.Step($"{label} : {outcome}, retour devant la statue en {waited:0.0} s ({PantheonFight.LastRestoredFields} champs restaurés)");
            if (PantheonFight.Active) t.Fail($"{label} : le moteur se croit encore en combat");

            var zone = gm.GetCurrentMapZoneEnum();
            // Looked up again rather than reusing the earlier statue, so the checks read the
            // statue present after the return.
            var statueAfter = Object.FindObjectsByType<HallStatue>(FindObjectsSortMode.None).First(s => s.Boss.id == boss.id);
            // A boss with an additive scene must have had it unloaded; if it is still loaded, the
            // return counts as incomplete.
            var additiveLoaded = !string.IsNullOrEmpty(boss.additive) && SceneManager.GetSceneByName(boss.additive).isLoaded;
            // Null-conditional: with no area title instance, no boss title counts as shown.
            var bossTitleShown = ManagerSingleton<AreaTitle>.UnsafeInstance?.gameObject.activeSelf ?? false;
            // Le hall doit être redevenu ce qu'il était : sa zone et l'absence de titre de boss ne se voient pas autrement.
            if (statueAfter.Honored != (Progress.Best(boss.id) != Tier.None))
                t.Fail($"{label} : lumière de la statue {statueAfter.Honored} pour la marque {Progress.Best(boss.id)}");
            else if (statueAfter.Honored) t.Step($"{label} : statue illuminée (marque {Progress.Best(boss.id)})");
            // Zone, statue state, controller, additive scene and boss title are checked together
            // and reported in one message.
            if (zone != hallZone || statueAfter.Unlocked != wasUnlocked || BossSceneController.Instance != null || additiveLoaded || bossTitleShown)
                t.Fail($"{label} : retour : zone {zone} (attendu {hallZone}), statue ouverte : {statueAfter.Unlocked} (avant : {wasUnlocked}), contrôleur restant : {BossSceneController.Instance != null}, sous-scène restante : {additiveLoaded}, titre de boss affiché : {bossTitleShown}");
            else t.Step($"{label} : hall à l'ambiance de Clochelle ({zone}), statue inchangée, arène libérée");
            yield return t.Capture($"{tier.ToString().ToLowerInvariant()}-retour", null);
        }
        finally { PantheonFight.Finished -= onFinish; }
    }

    /// <summary>Tue le boss : déclenche sa bataille s'il en a une, puis frappe ses cibles par sixièmes de PV
    /// toutes les demi-secondes jusqu'à l'issue du combat, fin scénarisée du jeu comprise.</summary>
    private static IEnumerator KillBoss(AutoTest t, string label, BossEntry boss)
    {
        // Les coups qui tueraient Hornet sont journalisés, une fois pour toute la session.
        if (!damageWatch)
        {
            // Set before patching so that KillBoss, which runs once per real kill, never adds the
            // same prefix twice.
            damageWatch = true;
            new Harmony("silkenpantheon.test.damage").Patch(AccessTools.Method(typeof(HeroController), "TakeDamage"),
                new HarmonyMethod(typeof(FightScenario), nameof(TakeDamageWatch)));
        }

        var hero = HeroController.instance;
        var bossGo = ArenaLoader.Find(boss.BossScene, boss.boss);
        // The battle is searched for among the boss's parents, inactive ones included, because it
        // may wait inactive until it is triggered.
        var battle = bossGo != null ? bossGo.GetComponentInParent<BattleScene>(true) : null;

        // Une bataille attend d'être déclenchée : Hornet traverse sa zone, comme un joueur qui l'approche.
        // Sans bataille, elle est posée au sol près du boss.
        var waited = 0f;
        if (battle != null)
        {
            // started is read through Traverse on each loop. While the trigger is enabled, Hornet
            // is placed 2 units left of it and then at its centre, crossing it as a player walking
            // in would. Only the second half-second of each loop is added to waited, which stops
            // at 20.
            var battleStarted = Traverse.Create(battle).Field<bool>("started");
            var trigger = battle.GetComponent<Collider2D>();
            while (!battleStarted.Value && waited < 20f)
            {
                if (trigger != null && trigger.enabled)
                {
                    var b = trigger.bounds;
                    HallScenario.Put(hero, b.min.x - 2f, b.min.y + 0.5f);
                    yield return new WaitForSecondsRealtime(0.5f);
                    HallScenario.Put(hero, b.center.x, b.min.y + 0.5f);
                }
                yield return new WaitForSecondsRealtime(0.5f); waited += 0.5f;
            }
            if (!battleStarted.Value)
            {
                var battleTr = Traverse.Create(battle);
                t.Fail($"{label} : la bataille ne démarre pas (zone : {(trigger == null ? "aucune" : $"{trigger.GetType().Name} actif {trigger.enabled} déclencheur {trigger.isTrigger} {trigger.bounds}")}, " +
                    $"Hornet {hero.transform.position} en place {hero.isHeroInPosition}, terminée {battleTr.Field<bool>("completed").Value}, vague {battle.currentWave}, " +
                    $"boucles {battleTr.Field<int>("loopsUntilDeactivate").Value}, objet actif {battle.gameObject.activeInHierarchy}, chemin {battle.transform.parent?.name}/{battle.name}, drapeaux {battle.setPDBoolOnEnd}|{battle.setExtraPDBoolOnEnd})");
                // On failure, logs every active FSM under the battle's root whose current state
                // has outgoing transitions.
                foreach (var m in battle.transform.root.GetComponentsInChildren<PlayMakerFSM>(false))
                    if ((m.Fsm?.GetState(m.ActiveStateName)?.Transitions.Length ?? 0) > 0)
                        Log.Info($"[relevé] {DescribeFsm(m)}");
                yield break;
            }
            t.Step($"{label} : bataille démarrée en {waited:0.0} s");
        }
        else if (bossGo != null)
        {
            // Without a battle, Hornet is grounded 11 units left of the boss and then 3 units
            // left, approaching it as a player would; the 0.8 s of waiting is counted in waited.
            float px = bossGo.transform.position.x - 3f, py = bossGo.transform.position.y;
            PutGrounded(hero, px - 8f, py);
            yield return new WaitForSecondsRealtime(0.4f);
            PutGrounded(hero, px, py);
            yield return new WaitForSecondsRealtime(0.4f);
            waited += 0.8f;
        }
        // wake stays negative until the first hit lands; progressed is the time of the last hit
        // and starts at the time already spent.
        float wake = -1, progressed = waited;
        var killedTargets = new List<string>();
        var arena = bossGo != null ? PantheonFight.Arena(bossGo.transform) : null;
        bool hitUnwoken = false, forced = false;
        // Runs until the fight ends, an outcome is known, or waited reaches 75 s, at 0.5 s per
        // loop.
        while (PantheonFight.Active && PantheonFight.LastOutcome == null && waited < 75f)
        {
            // Soigner Hornet entre deux coups : on mesure la réaction du boss, pas la fragilité de l'héroïne.
            hero.ResetSaltEffect();
            // Health is raised back to the maximum on every loop, together with the salt-effect
            // reset, so the boss's own attacks never end the test.
            if (PlayerData.instance.health < PlayerData.instance.CurrentMaxHealth) PlayerData.instance.health = PlayerData.instance.CurrentMaxHealth;
            bossGo = ArenaLoader.Find(boss.BossScene, boss.boss);
            if (arena != null)
                foreach (var hm in Targets(arena, hero))
                {
                    var hmTr = Traverse.Create(hm);
                    // A target counts as piercable when it is invincible but its private piercable
                    // flag is set or its invincibility is only from one direction; such hits use
                    // the Sharp special type, and other invincible targets are skipped.
                    var piercable = hm.IsInvincible && (hmTr.Field<bool>("piercable").Value || hm.InvincibleFromDirection != 0);
                    // wakeTimedOut makes the loop hit without waiting for engagement once 12 s pass
                    // with no hit.
                    var wakeTimedOut = wake < 0 && waited > 12f;
                    if (hm.isDead || hm.hp <= 0 || (hm.IsInvincible && !piercable)) continue;
                    // Tant que le combat n'est pas éveillé, seule une source menaçante est frappée ;
                    // passé 12 s, on frappe quand même.
                    if (wake < 0 && !wakeTimedOut && !Engaged(hm)) continue;
                    // hitUnwoken records that the first hit came from the 12 s timeout and not from an
                    // engaged source, which changes the final step message.
                    if (wake < 0) { wake = waited; hitUnwoken = wakeTimedOut; }
                    progressed = waited;
                    var start = hmTr.Field<int>("initHp").Value;
                    // Damage is ceil(max(initHp, hp) / 6), at least 1: with initHp 600 each hit
                    // deals 100, so six hits at two per second take about 3 s. The direction is 0
                    // when the target is at or to the right of Hornet, otherwise 180.
                    hm.Hit(new HitInstance
                    {
                        Source = hero.gameObject,
                        IsFirstHit = true,
                        AttackType = AttackTypes.Nail,
                        DamageDealt = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(start, hm.hp) / 6f)),
                        StunDamage = 1,
                        // Le coup part d'Hornet vers la cible.
                        Direction = hm.transform.position.x >= hero.transform.position.x ? 0 : 180,
                        MagnitudeMultiplier = 1f,
                        Multiplier = 1f,
                        SpecialType = piercable ? SpecialTypes.Sharp : SpecialTypes.None,
                    });
                    // A target killed by this hit is recorded with its initial health for the
                    // final report.
                    if (hm.hp <= 0) killedTargets.Add($"{hm.name}({start})");
                }
            // Boss sans HealthManager propre : on le frappe par ses relais de dégâts.
            if (bossGo != null && bossGo.GetComponent<HealthManager>() == null && waited > 3f)
                foreach (var r in bossGo.GetComponentsInChildren<ReceivedDamageProxy>(false))
                {
                    ((IHitResponder)r).Hit(new HitInstance { Source = hero.gameObject, IsFirstHit = true, AttackType = AttackTypes.Nail,
                        DamageDealt = 10, Direction = r.transform.position.x >= hero.transform.position.x ? 0 : 180,
                        MagnitudeMultiplier = 1f, Multiplier = 1f });
                    // Proxy hits, tried only after 3 s and only for a boss with no HealthManager
                    // of its own, also count as waking the fight and as progress, but never set
                    // hitUnwoken.
                    if (wake < 0) wake = waited;
                    progressed = waited;
                }

            // Rien ne progresse depuis 3 s : Hornet est posée au sol près de la cible restante la plus proche de l'arène.
            if (wake >= 0 && waited - progressed > 3f && arena != null)
            {
                // After 3 s without a hit since the wake, Hornet is grounded 3 units left of the
                // nearest living target in the arena below 100000 hp. Resetting progressed spaces
                // these moves at least 3 s apart, even when no target remains.
                var leftover = arena.GetComponentsInChildren<HealthManager>(false).Where(h => !h.isDead && h.hp > 0 && h.hp < 100000);
                var nearest = leftover.OrderBy(h => Vector2.Distance(h.transform.position, hero.transform.position)).FirstOrDefault();
                if (nearest != null)
                {
                    PutGrounded(hero, nearest.transform.position.x - 3f, nearest.transform.position.y);
                }
                progressed = waited;
            }
            // Fin scénarisée : le boss à 0 PV ne suffit pas, le drapeau de victoire est posé comme le jeu le ferait.
            if (ScriptedEnd.TryGetValue(boss.id, out var ending) && wake >= 0 && bossGo != null
                && bossGo.GetComponentInChildren<HealthManager>(true)?.hp <= 0 && waited - wake > 8f
                && PantheonFight.LastOutcome == null && !forced)
            {
                // Only after 8 s since the wake, with the boss's HealthManager at 0 or less and no
                // outcome yet.
                t.Step($"{label} : boss à 0 PV, fin scénarisée ({ending}) : drapeau posé comme le jeu");
                PlayerData.instance.SetBool(boss.flag, true);
                // Forced at most once per kill; each fight clears the flag again in Start.
                forced = true;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            waited += 0.5f;
        }
        // Shows at most 12 kills, followed by the total when there were more.
        var killed = string.Join(", ", killedTargets.Take(12)) + (killedTargets.Count > 12 ? $" … ({killedTargets.Count})" : "");
        // Never woken means no target was ever hit within the time limit; the logs below describe
        // the boss, its FSMs and what could activate it.
        if (wake < 0)
        {
            var target = ArenaLoader.Find(boss.BossScene, boss.boss);
            var tinfo = target == null ? "boss introuvable" : $"boss {target.transform.position} actif {target.activeInHierarchy}, " +
                string.Join(", ", target.GetComponentsInChildren<PlayMakerFSM>(true).Take(4).Select(m => $"{m.FsmName}:{m.ActiveStateName}")) +
                $", PV {target.GetComponentInChildren<HealthManager>(true)?.hp} invulnérable {target.GetComponentInChildren<HealthManager>(true)?.IsInvincible}";
            t.Fail($"{label} : boss jamais éveillé ni vulnérable en {waited:0} s (Hornet {hero.transform.position} ; {tinfo})");
            // Relevé des automates du boss pour comprendre l'absence d'éveil.
            if (target != null)
            {
                // The wake FSM is the one named by the boss entry, or "Control" when none is
                // given.
                foreach (var m in target.GetComponentsInChildren<PlayMakerFSM>(true))
                    Log.Info($"[relevé] {DescribeFsm(m)}");
                DumpActivators(target);
                // Plan de l'automate d'éveil : les transitions de chacun de ses états.
                foreach (var m in target.GetComponents<PlayMakerFSM>().Where(m => m.FsmName == (string.IsNullOrEmpty(boss.wakeFsm) ? "Control" : boss.wakeFsm)))
                    foreach (var st in m.FsmStates)
                        Log.Info($"[plan] {m.FsmName}/{st.Name} : {string.Join(", ", st.Transitions.Select(tr => $"{tr.EventName}→{tr.ToState}"))}");
            }
        }
        else if (PantheonFight.LastOutcome == null && PantheonFight.Active)
        {
            // Woken but with no outcome and the fight still running: the report adds the battle's
            // wave and enemy count when there is a battle.
            var where = battle == null ? "" : $", vague {battle.currentWave}, ennemis {battle.currentEnemies}";
            t.Fail($"{label} : aucune issue après la mort du boss (vaincus : {killed}{where})");
            yield return t.Capture("bloque", null);
            if (bossGo != null) DumpActivators(bossGo);
            if (arena != null)
            {
                // FindObjectsOfTypeAll also returns inactive objects and objects outside any
                // scene; IsValid keeps only those placed in a scene.
                foreach (var hm in Resources.FindObjectsOfTypeAll<HealthManager>().Where(h => h.gameObject.scene.IsValid() && !h.transform.IsChildOf(arena)))
                    Log.Info($"[relevé] hors arène : {hm.gameObject.scene.name}:{hm.transform.parent?.name}/{hm.name} actif {hm.gameObject.activeInHierarchy} mort {hm.isDead} PV {hm.hp} à {hm.transform.position}");
                foreach (var hm in arena.GetComponentsInChildren<HealthManager>(true).Where(h => !h.isDead))
                {
                    Log.Info($"[relevé] restant : {hm.name} actif {hm.gameObject.activeInHierarchy} PV {hm.hp} invulnérable {hm.IsInvincible} à {hm.transform.position}");
                    foreach (var m in hm.GetComponents<PlayMakerFSM>())
                        Log.Info($"[relevé] {DescribeFsm(m)}");
                }
                // Caps the scene dump at 60 FSMs, skips FSMs on objects with a HealthManager
                // (already logged above), and logs only states with at least one transition other
                // than FINISHED.
                var logged = 0;
                foreach (var sceneRoot in arena.gameObject.scene.GetRootGameObjects())
                    foreach (var m in sceneRoot.GetComponentsInChildren<PlayMakerFSM>(false))
                    {
                        if (logged >= 60 || m.GetComponent<HealthManager>() != null) continue;
                        if (m.Fsm?.GetState(m.ActiveStateName)?.Transitions.Any(tr => tr.EventName != "FINISHED") ?? false)
                        {
                            logged++;
                            Log.Info($"[relevé scène] {m.transform.parent?.name}/{DescribeFsm(m)}");
                        }
                    }
            }
        }
        else t.Step($"{label} : boss {(hitUnwoken ? "frappé sans réveil observé" : "éveillé")} après {wake:0.0} s, issue après {waited:0.0} s (vaincus : {killed})");
    }

    /// <summary>Sortie de l'arène sans avoir tué le boss, par la porte de l'entrée : rentre au hall et lâche le combat.</summary>
    private static IEnumerator LeaveArena(AutoTest t, BossEntry boss)
    {
        // Leaving by a door without a kill must end the fight as Aborted and keep the mark at the
        // Ascended from the earlier cycles.
        var gm = GameManager.instance;
        FightOutcome? outcome = null;
        void onFinish(BossEntry b, Tier ti, FightOutcome o) => outcome = o;
        PantheonFight.Finished += onFinish;
        try
        {
            // The fight is started directly, the same way QuitDuringFight does, so the check
            // covers only the exit from the arena.
            if (!PantheonFight.Start(boss, Tier.Attuned)) { t.Fail("sortie de l'arène : le combat n'a pas démarré"); yield break; }
            var waited = 0f;
            for (; (gm.sceneName != boss.scene || gm.IsInSceneTransition || !gm.HasFinishedEnteringScene) && waited < 90f; waited += Time.unscaledDeltaTime) yield return null;
            yield return new WaitForSecondsRealtime(1f);

            // Sends Hornet to the same Belltown gate used to reach the hall at the start; the mod
            // must turn this door exit back into a return to the hall.
            gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = "Belltown", EntryGateName = "right2", Visualization = GameManager.SceneLoadVisualizations.Default });
            for (waited = 0f; outcome == null && waited < 60f; waited += Time.unscaledDeltaTime) yield return null;
            // All four must hold: an Aborted outcome, Hornet in the hall, the fight over, and the
            // mark unchanged.
            if (outcome != FightOutcome.Aborted || !HallSession.InHall || PantheonFight.Active || Progress.Best(boss.id) != Tier.Ascended)
                t.Fail($"sortie de l'arène : issue {outcome?.ToString() ?? "aucune"}, hall {HallSession.InHall}, moteur actif {PantheonFight.Active}, marque {Progress.Best(boss.id)}");
            else t.Step($"sortie de l'arène par une porte : ramenée au hall en {waited:0.0} s, combat quitté sans marque");
            yield return new WaitForSecondsRealtime(1.5f);
        }
        finally
        {
            // Unsubscribed on every exit, so a later fight never reports to this handler.
            PantheonFight.Finished -= onFinish;
        }
    }
}
