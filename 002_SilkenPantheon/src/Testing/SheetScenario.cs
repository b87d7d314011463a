/*
 * Renders the loaded sprites whose names are given onto contact sheets of 6 columns by 4 rows of
 * 320-pixel cells and writes each sheet as a PNG. One sprite renderer and one camera are reused
 * across a sheet: for each sprite the camera is framed on its bounds and its viewport is moved to
 * the next cell. Each render adds onto the sheet without clearing it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SilkenPantheon.Testing
{
    /// <summary>Planches des sprites chargés, cherchés par nom, pour vérifier leur rendu.</summary>
    internal static class SheetScenario
    {
        const int Cell = 320;
        const int Cols = 6;
        const int Rows = 4;

        /// <summary>
        /// The scene change is optional; with no scene the search covers whatever is already loaded
        /// after the save.
        /// </summary>
        internal static IEnumerator Run(AutoTest t, string scene, string gate, string[] names)
        {
            yield return t.LoadSaveSlot(1);
            if (t.Failed) { yield break; }
            if (!string.IsNullOrEmpty(scene))
            {
                yield return t.GoToScene(scene, gate ?? "", 60f);
                yield return new WaitForSecondsRealtime(2f);
            }

            var byName = new Dictionary<string, Sprite>();
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                // When several loaded sprites share a name, the first one returned is kept and the
                // rest are ignored.
                if (!byName.ContainsKey(s.name)) { byName[s.name] = s; }
            }
            var found = names.Where(byName.ContainsKey).Select(n => byName[n]).ToList();
            foreach (var miss in names.Where(n => !byName.ContainsKey(n))) { t.Step("absent : " + miss); }

            var mat = new Material(Shader.Find("Sprites/Default"));
            var perPage = Cols * Rows;
            // Each sheet holds 24 sprites: 30 found sprites give sheet 0 with 24 and sheet 1 with
            // 6. An empty list writes no sheet.
            for (var page = 0; page * perPage < found.Count; page++)
            {
                var tex = new RenderTexture(Cols * Cell, Rows * Cell, 24);
                var prev = RenderTexture.active;
                RenderTexture.active = tex;
                // The background is cleared once here, because the camera below never clears, so
                // each cell keeps the cells drawn before it.
                GL.Clear(true, true, new Color(0.22f, 0.22f, 0.25f));
                RenderTexture.active = prev;
                var holderGo = new GameObject("Sheet");
                holderGo.transform.position = new Vector3(-5000, -5000, 0);
                var holder = holderGo.AddComponent<SpriteRenderer>();
                holder.sharedMaterial = mat;
                var camGo = new GameObject("Sheet Camera");
                var cam = camGo.AddComponent<Camera>();
                cam.orthographic = true;
                cam.clearFlags = CameraClearFlags.Nothing;
                cam.targetTexture = tex;
                // int.MinValue has only bit 31 set, so this camera draws layer 31 alone, the layer
                // given to the holder; the far-off position adds more distance from the scene.
                cam.cullingMask = int.MinValue;
                holderGo.layer = 31;
                for (var i = 0; i < perPage && page * perPage + i < found.Count; i++)
                {
                    var s = found[page * perPage + i];
                    var col = i % Cols;
                    var rowIndex = i / Cols;
                    holder.sprite = s;
                    var b = holder.bounds;
                    // An orthographic size is half the view height, so 0.55 times the largest side
                    // frames the sprite at 1.1 times its size, a 5% margin on each side.
                    cam.orthographicSize = Mathf.Max(b.size.x, b.size.y) * 0.55f;
                    cam.aspect = 1f;
                    cam.transform.position = new Vector3(b.center.x, b.center.y, -10);
                    // Viewport y starts at the bottom, so row 0 takes y 0.75 to 1 and sits at the
                    // top; column 2 starts at x 2/6.
                    cam.rect = new Rect((float)col / Cols, 1f - (float)(rowIndex + 1) / Rows,
                        1f / Cols, 1f / Rows);
                    cam.Render();
                    t.Step($"planche {page} case {i} (ligne {rowIndex}, colonne {col}) : {s.name} {b.size.x:0.0}x{b.size.y:0.0}");
                }
                RenderTexture.active = tex;
                var img = new Texture2D(tex.width, tex.height, TextureFormat.RGB24, false);
                img.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                img.Apply();
                RenderTexture.active = prev;
                File.WriteAllBytes(Path.Combine(t.OutDir, $"planche-{page}.png"), img.EncodeToPNG());
                Object.Destroy(img);
                Object.Destroy(camGo);
                Object.Destroy(holderGo);
                // The render texture is released and destroyed with the image, camera and holder
                // of each sheet.
                tex.Release();
                Object.Destroy(tex);
                yield return null;
            }
        }
    }
}
