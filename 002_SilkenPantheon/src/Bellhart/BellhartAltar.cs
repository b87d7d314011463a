/*
 * Each time the Bellhart scene loads, places the altar on the ground below a fixed point, builds
 * its visuals and adds a door into the hall scene. It then captures the town scenery, scene
 * manager and bench for later hall building. The altar step and the capture step are each wrapped
 * on their own, so a failure in one is logged without skipping the other. Init must run once to
 * hook scene loading. Current and Door are set only when a build reaches its end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using SilkenPantheon.Core;
using SilkenPantheon.Hall;

namespace SilkenPantheon.Bellhart
{
    public static class BellhartAltar
    {
        public const string RootName = "SilkenPantheon Altar";

        private const int HeroDetectorLayer = 13;
        /// <summary>
        /// Restricts the ground raycast to layer 8 only.
        /// </summary>
        private const int TerrainMask = 1 << HallBuilder.TerrainLayer;

        /// <summary>
        /// The world point under which ground is searched.
        /// </summary>
        public static readonly Vector2 Position = new Vector2(34f, 6f);

        public static GameObject Current { get; private set; }
        public static TransitionPoint Door { get; private set; }

        internal static void Init()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != HallRoute.BellhartScene)
                return;

            var sw = Stopwatch.StartNew();
            try { Build(scene); }
            catch (Exception e) { Log.Error("Construction de l'autel impossible : " + e); }

            try
            {
                HallKit.Capture(scene, HallDecor.Palette(), HallDecor.Shaders);
                HallBuilder.RememberSceneManager(scene);
                HallBench.Remember(scene);
            }
            catch (Exception e) { Log.Error("Copie du décor du hall : " + e); }

            Log.Info($"Clochelle : autel et copie du décor en {sw.ElapsedMilliseconds} ms.");
        }

        private static void Build(Scene scene)
        {
            // Skips building when an altar root already exists in the scene, so there are no
            // duplicates.
            if (scene.GetRootGameObjects().Any(g => g.name == RootName))
                return;

            Dictionary<string, SpriteRenderer> artRenderers = FindSprites(scene);
            Vector2 ground = FindGround(Position);

            var root = new GameObject(RootName);
            // New objects go into the active scene, so the root is moved into Bellhart to belong
            // to that scene.
            SceneManager.MoveGameObjectToScene(root, scene);
            root.transform.position = new Vector3(ground.x, ground.y, 0f);

            AltarVisual.Build(root.transform, artRenderers);

            Door = BuildDoor(root.transform);
            Current = root;

            Log.Info($"Autel installé à Bellhart en ({ground.x:0.0}, {ground.y:0.0}).");
        }

        private static Vector2 FindGround(Vector2 wanted)
        {
            // The ray starts 1.5 above the wanted point and travels 6 down, so it finds ground
            // from 1.5 above to 4.5 below it. Example: wanted (34, 6) covers y 7.5 down to 1.5.
            RaycastHit2D hit = Physics2D.Raycast(wanted + new Vector2(0f, 1.5f), Vector2.down, 6f, TerrainMask);
            if (hit.collider == null)
            {
                Log.Warn("Sol introuvable sous l'autel, position par défaut.");
                return wanted;
            }
            return hit.point;
        }

        private static Dictionary<string, SpriteRenderer> FindSprites(Scene scene)
        {
            var found = new Dictionary<string, SpriteRenderer>();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                // Includes inactive children, and the first renderer found for each sprite name
                // wins.
                foreach (SpriteRenderer renderer in root.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (renderer.sprite != null && !found.ContainsKey(renderer.sprite.name))
                        found[renderer.sprite.name] = renderer;
                }
            }
            return found;
        }

        private static TransitionPoint BuildDoor(Transform parent)
        {
            var door = new GameObject("door_silkenPantheon");
            // Stays inactive until the TransitionPoint fields are filled, so its Awake runs only
            // after setup.
            door.SetActive(false);
            door.layer = HeroDetectorLayer;
            door.transform.SetParent(parent, false);
            door.transform.localPosition = new Vector3(0f, 0.9f, 0f);

            var trigger = door.AddComponent<BoxCollider2D>();
            trigger.isTrigger = true;
            // Centred 0.9 above the root, the 1.8-high trigger spans from the ground up to 1.8.
            trigger.size = new Vector2(3f, 1.8f);

            var marker = new GameObject("Prompt Marker");
            marker.transform.SetParent(door.transform, false);
            marker.transform.localPosition = new Vector3(0f, 4.6f, 0f);

            var respawnMarker = new GameObject("Hazard Respawn Marker");
            respawnMarker.transform.SetParent(door.transform, false);
            var respawn = respawnMarker.AddComponent<HazardRespawnMarker>();

            var transition = door.AddComponent<TransitionPoint>();
            transition.isADoor = true;
            transition.targetScene = HallRoute.HallScene;
            transition.entryPoint = HallRoute.HallEntryGate;
            transition.respawnMarker = respawn;
            transition.OnDoorEnter = new UnityEvent();
            transition.sceneLoadVisualization = GameManager.SceneLoadVisualizations.Default;
            transition.PromptMarker = marker.transform;
            // Sets a private field through Harmony's reflection helper.
            Traverse.Create(transition).Field("skipSceneMapCheck").SetValue(true);

            door.SetActive(true);
            transition.InteractLabel = InteractableBase.PromptLabels.Enter;

            return transition;
        }
    }
}
