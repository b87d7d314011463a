/*
 * Copies a rest bench from the Bellhart scene into an inactive template that survives scene loads.
 * It then clones that template onto hall floors at the bench's measured height above ground.
 * Snapshot captures PlayerData respawn fields through reflection. A Guard on each placed bench
 * calls Restore when its bench FSM enters a resting or leaving state, so sitting on a hall bench
 * does not keep the respawn it writes. Remember must run before Place and Snapshot before Restore,
 * or the later call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HutongGames.PlayMaker;
using SilkenPantheon.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilkenPantheon.Hall;

internal static class HallBench
{
    // Champs de réapparition du joueur que le banc du hall peut réécrire.
    private static readonly string[] RespawnFields =
    [
        "respawnScene", "respawnMarkerName", "respawnType", "mapZone", "extraRestZone",
        "tempRespawnScene", "tempRespawnMarker", "tempRespawnType",
        "nonLethalRespawnScene", "nonLethalRespawnMarker", "nonLethalRespawnType",
    ];
    /// <summary>
    /// Maps each field name to the value read by the last Snapshot; Restore reads it but never
    /// clears it, so one snapshot can be reapplied many times.
    /// </summary>
    private static readonly Dictionary<string, object?> saved = new();
    private static GameObject? template;
    /// <summary>
    /// This default is kept when the raycast under the Bellhart bench hits no terrain.
    /// </summary>
    private static float heightAboveGround = 1.3f;
    private const string FsmName = "Bench Control";

    internal static bool Ready => template != null;

    /// <summary>Copie l’un des bancs de Clochelle avant que la scène ne soit oubliée. </summary>
    internal static void Remember(Scene bellhart)
    {
        // Only the first successful call copies a bench; later calls keep the existing template.
        if (template != null) return;

        RestBench? bench = null;
        // The first root that has a RestBench anywhere beneath it, active or not, supplies the
        // bench.
        foreach (var root in bellhart.GetRootGameObjects())
        {
            bench = root.GetComponentInChildren<RestBench>(true);
            if (bench != null) break;
        }
        if (bench == null)
        {
            Log.Warn("Banc de Clochelle introuvable : le hall n'aura pas de banc.");
            return;
        }

        // Casts 10 units down against the terrain layer only (mask 1 << 8). On a hit, the bench's
        // height over that point replaces the default: bench y 12.4 over ground 11.0 gives 1.4.
        var ground = Physics2D.Raycast(bench.transform.position, Vector2.down, 10f,
                                       1 << HallBuilder.TerrainLayer);
        // Position relative du sol
        if (ground.collider != null)
            heightAboveGround = bench.transform.position.y - ground.point.y;

        // Le modèle reste inactif, hors scène, jusqu'à sa pose dans le hall.
        var holder = new GameObject("SilkenPantheon Bench Template");
        // The holder is inactive before the copy is made under it, so the copy's scripts do not
        // start, and DontDestroyOnLoad keeps it after Bellhart unloads.
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        template = UnityEngine.Object.Instantiate(bench.gameObject, holder.transform);
        template.name = "RestBench";
        HallKit.Rehost(template);

        Log.Info($"Banc de Clochelle copié (hauteur au-dessus du sol {heightAboveGround:0.00}).");
    }

    /// <summary>Un banc posé dans le hall. </summary>
    internal static GameObject? Place(Transform parent, float x, float floorY, string name)
    {
        if (template == null) return null;

        var bench = UnityEngine.Object.Instantiate(template, parent);
        bench.name = name;
        // Adding the measured height to floorY rebuilds the Bellhart spacing: floor 20 with height
        // 1.3 puts the bench at 21.3; z stays the template's.
        bench.transform.position = new Vector3(x, floorY + heightAboveGround,
                                               template.transform.position.z);
        // Guard is added while the clone is still inactive, so its Awake runs on activation and
        // can already see the copied Bench Control FSM.
        bench.AddComponent<Guard>();
        bench.SetActive(true);
        return bench;
    }

    /// <summary>Retient les champs de réapparition du joueur.</summary>
    internal static void Snapshot()
    {
        var pd = PlayerData.instance;
        if (pd is null) return;
        saved.Clear();
        foreach (var field in RespawnFields)
        {
            // Only public instance fields are looked up; a name PlayerData lacks is skipped and
            // never stored.
            var info = typeof(PlayerData).GetField(field, BindingFlags.Public | BindingFlags.Instance);
            if (info != null) saved[field] = info.GetValue(pd);
        }
    }

    /// <summary>Rétablit la renaissance du joueur.</summary>
    internal static void Restore()
    {
        var pd = PlayerData.instance;
        if (pd is null || saved.Count == 0) return;

        var restored = 0;
        foreach (var kv in saved)
        {
            var info = typeof(PlayerData).GetField(kv.Key, BindingFlags.Public | BindingFlags.Instance);
            // Fields already equal to the snapshot are neither written nor counted; the static
            // Equals handles nulls and compares boxed values by value.
            if (info is null || Equals(info.GetValue(pd), kv.Value)) continue;
            info.SetValue(pd, kv.Value);
            restored++;
        }
        // Also removes the hall from the list of benches met, which adds one to the count that is
        // logged.
        if (pd.scenesEncounteredBench != null && pd.scenesEncounteredBench.Remove("SilkenPantheon_Hall")) restored++;
        if (restored > 0) Log.Info($"Banc du hall : {restored} champ(s) de réapparition remis comme avant.");
    }

    /// <summary>Rétablit la réapparition quand le banc du hall l'a réécrite.</summary>
    private sealed class Guard : MonoBehaviour
    {
        private PlayMakerFSM? fsm;
        private string last = "";

        private void Awake()
        {
            foreach (var f in GetComponents<PlayMakerFSM>())
                if (f.FsmName == FsmName) fsm = f;
        }

        private void LateUpdate()
        {
            // Without the FSM the state stays empty and matches last, so the guard never acts.
            var state = fsm != null ? fsm.ActiveStateName : "";
            if (state == last) return;
            last = state;
            // Acting only on a state change runs Restore once per entry into these states rather
            // than every frame.
            if (state is "Resting" or "Get Off" or "Regain Control") HallBench.Restore();
        }
    }
}
