/*
 * Stands in for SceneLoad.Begin when the hall is the target: the original is skipped and a
 * coroutine on the load's own runner walks the same stages. It waits on the load's gates, unloads
 * the previous scene's additive scenes, builds the hall and raises SceneLoad's events by
 * reflection in a fixed order. Build failures are logged and not thrown, so the sequence always
 * goes on to set IsFinished and raise Finish.
 */
using System;
using System.Collections;
using HarmonyLib;
using SilkenPantheon.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilkenPantheon.Hall
{
    // Intercepte SceneLoad.Begin pour la scène du hall : le hall est construit par code
    // au lieu d'être chargé, et les événements de SceneLoad sont déclenchés à la main.
    internal static class HallSceneLoader
    {
        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(SceneLoad), nameof(SceneLoad.Begin)),
                prefix: new HarmonyMethod(typeof(HallSceneLoader), nameof(BeginPrefix)));
        }

        private static bool BeginPrefix(SceneLoad __instance)
        {
            // Returning true lets Harmony run the original Begin for every other scene; returning
            // false skips it.
            if (__instance.TargetSceneName != "SilkenPantheon_Hall")
                return true;

            // The coroutine runs on the load's private runner field, reached through reflection.
            var runner = Traverse.Create(__instance).Field("runner").GetValue<MonoBehaviour>();
            runner.StartCoroutine(Load(__instance));
            return false;
        }

        private static IEnumerator Load(SceneLoad load)
        {
            Log.Info("Chargement du hall.");

            while (!load.IsFetchAllowed) yield return null;
            Raise(load, nameof(SceneLoad.FetchComplete));

            while (!load.IsActivationAllowed) yield return null;

            // Décharge les scènes additives de la scène active avant de construire.
            var toUnload = new System.Collections.Generic.List<
                UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<
                    UnityEngine.ResourceManagement.ResourceProviders.SceneInstance>>();
            // The handles are only collected here and are awaited after the hall is built and
            // ActivationComplete is raised.
            SceneAdditiveLoadConditional.Unload(SceneManager.GetActiveScene(), toUnload);
            Raise(load, nameof(SceneLoad.WillActivate));

            try { HallBuilder.Build(); }
            catch (Exception e) { Log.Error("Construction du hall : " + e); }

            Raise(load, nameof(SceneLoad.ActivationComplete));

            foreach (var handle in toUnload) yield return handle;

            // Kit copies survive this pass because of their DontUnloadUnusedAsset flag.
            if (load.IsUnloadAssetsRequired)
                yield return Resources.UnloadUnusedAssets();

            GameManager.IsCollectingGarbage = false;
            Raise(load, nameof(SceneLoad.Complete));

            // StartCalled is raised one frame after Complete.
            yield return null;
            Raise(load, "StartCalled");

            try { ScenePreloader.Cleanup(); }
            catch (Exception e) { Log.Warn("ScenePreloader.Cleanup : " + e.Message); }

            Traverse.Create(load).Property(nameof(SceneLoad.IsFinished)).SetValue(true);
            Raise(load, nameof(SceneLoad.Finish));
        }

        private static void Raise(SceneLoad load, string eventName)
        {
            // A field-like event's backing field is null when nothing has subscribed, which ends
            // the call here. DynamicInvoke wraps listener exceptions, so the inner exception is
            // the one logged.
            if (!(AccessTools.Field(typeof(SceneLoad), eventName).GetValue(load) is Delegate d)) return;
            try { d.DynamicInvoke(); }
            catch (Exception e) { Log.Error($"Hall, réponse à SceneLoad.{eventName} : {e.InnerException ?? e}"); }
        }
    }
}
