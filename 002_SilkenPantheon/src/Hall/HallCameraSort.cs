/*
 * Switches the main camera to orthographic transparency sorting while the hall root is enabled.
 * The camera it changed is kept, so OnDisable restores the old mode on that same camera; with no
 * camera, both steps are skipped.
 */
using UnityEngine;

namespace SilkenPantheon.Hall;

/// <summary>
/// Tant que le hall est actif, la caméra principale trie les objets transparents en mode
/// orthographique ; le réglage d'avant revient quand le composant est désactivé.
/// </summary>
internal sealed class HallCameraSort : MonoBehaviour
{
    private Camera? cam;
    private TransparencySortMode previous;

    private void OnEnable()
    {
        cam = GameCameras.instance != null ? GameCameras.instance.mainCamera : null;
        if (cam == null) return;
        previous = cam.transparencySortMode;
        cam.transparencySortMode = TransparencySortMode.Orthographic;
    }

    private void OnDisable()
    {
        if (cam != null) { cam.transparencySortMode = previous; cam = null; }
    }
}
