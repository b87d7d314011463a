/*
 * Turns a boss's journal sprite into a cached portrait sprite: a stone-shaded statue through For,
 * or a straight-colour card through ColorFor. Both look up the journal record, prefer its enemy
 * sprite over its icon, and pass it to Petrify. Petrify renders the sprite twice off-screen with a
 * throwaway camera, recovers each pixel's opacity and colour from the two renders, crops to the
 * solid body and fades the covered edges. Results are stored per boss id in two separate caches,
 * including null for a boss with no usable image or a failed render. Each boss is therefore built
 * at most once per mode, unless its cached sprite has lost its texture.
 */
using System;
using System.Collections.Generic;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using UnityEngine;

namespace SilkenPantheon.Hall
{
    /// <summary>
    /// Builds boss portraits from the enemy's journal sprite. The sprite is rendered off-screen
    /// once against black and once against white. The two renders give every pixel its opacity
    /// and its true colour. From them comes either a stone version (the statue) or a colour
    /// version (the card), cropped to the body of the figure with faded edges.
    /// </summary>
    internal static class StatuePortraits
    {
        /// <summary>
        /// The portrait camera draws only this layer, because its culling mask int.MinValue is the
        /// single bit 31.
        /// </summary>
        private const int RenderLayer = 31;
        /// <summary>
        /// Render scale in pixels per world unit. Petrify lowers it for large sprites so that the
        /// longer side stays near MaxSide pixels.
        /// </summary>
        private const float PixelsPerUnit = 110f;
        private const int MaxSide = 560;
        /// <summary>
        /// Stone shades run from StoneDark at zero brightness to StoneLight at full brightness, and
        /// Petrify interpolates between them.
        /// </summary>
        private static readonly Color StoneDark = new Color(0.07f, 0.065f, 0.06f, 1f);
        private static readonly Color StoneLight = new Color(0.44f, 0.42f, 0.39f, 1f);
        /// <summary>
        /// Stone sprites and colour sprites are cached separately, keyed by boss id, and nothing
        /// here clears them.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Sprite> ColorCache = new Dictionary<string, Sprite>();

        /// <summary>The boss in its own colours, kept as a sprite.</summary>
        internal static Sprite ColorFor(BossEntry boss)
        {
            if (ColorCache.TryGetValue(boss.id, out Sprite cached))
            {
                // A cached null is returned as it is, so a boss whose card failed is not retried.
                if (cached == null || cached.texture != null) return cached;
            }
            Sprite colored = null;
            try
            {
                EnemyJournalRecord record = EnemyJournalManager.GetRecord(boss.journal);
                // The source is chosen as in For, but a record without any sprite is not logged
                // here; it just yields null.
                Sprite source = record == null ? null
                    : record.EnemySprite != null ? record.EnemySprite : record.IconSprite;
                if (source != null) colored = Petrify(source, boss.id, false);
            }
            catch (Exception ex)
            {
                Log.Warn($"Fiche {boss.id} : image impossible ({ex.Message}).");
            }
            // Stored even when null or after an exception.
            ColorCache[boss.id] = colored;
            return colored;
        }

        internal static Sprite For(BossEntry boss)
        {
            if (Cache.TryGetValue(boss.id, out Sprite cached))
            {
                // A sprite destroyed with its old scene must never be handed out again.
                if (cached == null || cached.texture != null) return cached;
            }

            Sprite stone = null;
            try
            {
                EnemyJournalRecord record = EnemyJournalManager.GetRecord(boss.journal);
                Sprite source = record == null ? null
                    : record.EnemySprite != null ? record.EnemySprite : record.IconSprite;
                if (source != null)
                {
                    stone = Petrify(source, boss.id);
                }
                else
                {
                    Log.Warn($"Statue {boss.id} : pas d'image au Journal ({boss.journal}).");
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Statue {boss.id} : portrait impossible ({ex.Message}).");
            }
            // Failures are cached as null too, so the journal lookup and its warning happen only
            // once per boss.
            Cache[boss.id] = stone;
            return stone;
        }

        /// <summary>What the camera paints on white is colour*alpha + 255*(1-alpha); on black it
        /// is colour*alpha. Two renders therefore give both the opacity and the true colour of
        /// every pixel.</summary>
        private static Color32[] RenderOn(Camera cam, int w, int h, Color background)
        {
            // Borrowed from Unity's temporary pool and handed back below, so repeated portraits
            // reuse render textures.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            cam.backgroundColor = background;
            cam.targetTexture = rt;
            cam.Render();
            cam.targetTexture = null;

            // ReadPixels copies from RenderTexture.active, so the target is made active only for
            // the read, and the previous active texture is restored afterwards.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = tex.GetPixels32();
            // The staging texture is destroyed at once, and only the pixel array leaves this
            // method.
            UnityEngine.Object.DestroyImmediate(tex);
            return px;
        }

        private static Sprite Petrify(Sprite source, string id, bool stone = true)
        {
            // A temporary object on RenderLayer, placed far from the origin, draws the sprite. The
            // camera below is aimed at its bounds and sees only that layer.
            var holder = new GameObject("SilkenPantheon Portrait");
            holder.layer = RenderLayer;
            holder.transform.position = new Vector3(-9000f, -9000f, 0f);
            var renderer = holder.AddComponent<SpriteRenderer>();
            renderer.sprite = source;
            renderer.sharedMaterial = HallKit.Plain();

            Bounds bounds = renderer.bounds;
            // Example: bounds of 8 by 4 units give 560 / 8 = 70, which is below 110, so ppu = 70,
            // w = 560 + 4 = 564 and h = 280 + 4 = 284. The 4 extra pixels leave a margin, and 8 is
            // the floor for a tiny sprite.
            float ppu = Mathf.Min(PixelsPerUnit, MaxSide / Mathf.Max(bounds.size.x, bounds.size.y));
            int w = Mathf.Max(8, Mathf.CeilToInt(bounds.size.x * ppu) + 4);
            int h = Mathf.Max(8, Mathf.CeilToInt(bounds.size.y * ppu) + 4);

            var camGo = new GameObject("SilkenPantheon Portrait Camera");
            Camera cam = camGo.AddComponent<Camera>();
            // Disabled so that it draws only through the explicit Render calls in RenderOn.
            cam.enabled = false;
            cam.orthographic = true;
            // Half the height in world units at ppu, so one texture pixel covers 1/ppu units and
            // the view matches w by h exactly.
            cam.orthographicSize = h / ppu / 2f;
            cam.aspect = w / (float)h;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.cullingMask = int.MinValue;
            cam.transform.position = new Vector3(bounds.center.x, bounds.center.y, -10f);

            // Both renders must use the same camera and framing, because pixel i of each is
            // combined below.
            Color32[] dark = RenderOn(cam, w, h, Color.black);
            Color32[] light = RenderOn(cam, w, h, Color.white);

            UnityEngine.Object.DestroyImmediate(camGo);
            UnityEngine.Object.DestroyImmediate(holder);

            var cropped = new Texture2D(w, h, TextureFormat.RGBA32, false);
            cropped.name = (stone ? "SilkenPantheon Statue " : "SilkenPantheon Fiche ") + id;
            // This buffer receives the output. Covered reads it only after the main loop, so it sees
            // the final alpha values.
            var px = new Color32[w * h];

            // A side counts as covered when more than 12% of its line is solidly opaque.
            bool Covered(int x0, int y0, int dx, int dy, int span)
            {
                // Example: a span of 100 needs at least 13 pixels with alpha above 128.
                int covered = 0;
                for (int i = 0; i < span; i++)
                {
                    if (px[(y0 + i * dy) * w + x0 + i * dx].a > 128) covered++;
                }
                return covered > span * 0.12f;
            }

            // Bounds of the parts that form the actual body; faint wisps do not widen them.
            const float substanceAlpha = 0.12f;
            // The bounds start inverted. If no pixel passes substanceAlpha, maxX stays below minX
            // and no sprite is made.
            int minX = w, minY = h, maxX = -1, maxY = -1;

            for (int i = 0; i < px.Length; i++)
            {
                Color32 d = dark[i];
                Color32 l = light[i];
                // How much of the white ground shows through is what the sprite does not cover.
                float alpha = 1f - (l.r - d.r + (l.g - d.g) + (l.b - d.b)) / 765f;
                // Nearly transparent pixels become fully clear and are left out of the bounds.
                if (alpha <= 0.02f)
                {
                    px[i] = new Color32(0, 0, 0, 0);
                    continue;
                }
                // The colour below is recovered with the measured coverage, before any reshaping.
                float coverage = alpha;
                if (stone)
                {
                    // Faint coverage is pushed down; from 0.45 on a pixel counts as solid.
                    alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.04f, 0.45f, alpha));
                }
                // Bounds only count pixels of real body.
                if (alpha > substanceAlpha)
                {
                    int bx = i % w, by = i / w;
                    minX = Mathf.Min(minX, bx);
                    maxX = Mathf.Max(maxX, bx);
                    minY = Mathf.Min(minY, by);
                    maxY = Mathf.Max(maxY, by);
                }
                // On the black ground a pixel holds coverage * colour, so the straight-alpha
                // colour is that value over coverage.
                float red = Mathf.Clamp01(d.r / 255f / coverage);
                float green = Mathf.Clamp01(d.g / 255f / coverage);
                float blue = Mathf.Clamp01(d.b / 255f / coverage);
                // A colour card keeps the recovered colour and alpha; only stone pixels are
                // reshaded.
                if (!stone)
                {
                    px[i] = new Color32(
                        (byte)(red * 255f),
                        (byte)(green * 255f),
                        (byte)(blue * 255f),
                        (byte)(alpha * 255f));
                    continue;
                }
                // The stone shade follows the brightness of the true colour.
                float lum = Mathf.Clamp01(0.299f * red + 0.587f * green + 0.114f * blue);
                // The power below 1 lifts the mid tones, and SmoothStep then steepens the contrast
                // around the middle.
                lum = Mathf.SmoothStep(0f, 1f, Mathf.Pow(lum, 0.85f));
                // Per-pixel noise from the index: the wrapped 32-bit product keeps its top 8 bits,
                // giving 0..255, which maps to roughly -0.035..+0.035.
                float grain = (((uint)(i * unchecked((int)2654435761u)) >> 24) / 255f - 0.5f) * 0.07f;
                // Stone wears itself unevenly: top lighter than base.
                float wear = (i / w / (float)h - 0.5f) * 0.16f;
                // Row 0 of the read-back is the bottom, so wear runs from -0.08 at the base to
                // about +0.08 at the top. Grain and wear shift the blend position before clamping.
                Color stoneColor = Color.Lerp(StoneDark, StoneLight,
                    Mathf.Clamp01(lum + grain + wear));
                px[i] = new Color32((byte)(stoneColor.r * 255f), (byte)(stoneColor.g * 255f),
                    (byte)(stoneColor.b * 255f), (byte)(alpha * 255f));
            }

            // Runs only when a body was found; otherwise the texture is discarded further down.
            if (maxX >= minX)
            {
                // Each side whose edge line is covered fades out; the others stay sharp.
                int bw = maxX - minX + 1, bh = maxY - minY + 1;
                // The left and right sides are tested along columns minX and maxX, and the top and
                // bottom along rows maxY and minY. A covered side fades over 7% of the body's
                // size. An uncovered side gets 0.0001, so its ratio clamps to 1 from the first
                // pixel and the side stays sharp.
                float fadeLeft = Covered(minX, minY, 0, 1, bh) ? bw * 0.07f : 0.0001f;
                float fadeRight = Covered(maxX, minY, 0, 1, bh) ? bw * 0.07f : 0.0001f;
                float fadeTop = Covered(minX, maxY, 1, 0, bw) ? bh * 0.07f : 0.0001f;
                // The bottom fades less on a statue than on a colour card.
                float fadeBottom = Covered(minX, minY, 1, 0, bw)
                    ? bh * (stone ? 0.025f : 0.16f) : 0.0001f;
                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        // Each side's distance in pixels is divided by that side's fade width and
                        // clamped, and the smallest result wins. Example: with bw = 200 and a
                        // covered left side, fadeLeft = 14, so the pixel at minX gets edge 1/14 and
                        // pixels 14 or more inside are untouched.
                        float edge = Mathf.Min(
                            Mathf.Min(Mathf.Clamp01((x - minX + 1) / fadeLeft),
                                      Mathf.Clamp01((maxX - x + 1) / fadeRight)),
                            Mathf.Min(Mathf.Clamp01((maxY - y + 1) / fadeTop),
                                      Mathf.Clamp01((y - minY + 1) / fadeBottom)));
                        if (edge < 1f)
                        {
                            int o = y * w + x;
                            // SmoothStep eases the ramp so the fade has no hard start.
                            px[o].a = (byte)(px[o].a * Mathf.SmoothStep(0f, 1f, edge));
                        }
                    }
                }
            }
            cropped.SetPixels32(px);
            // Test runs keep a PNG of every statue.
            if (stone && Testing.TestSandbox.Active && Testing.TestSandbox.SaveDir != null)
            {
                string dir = System.IO.Path.Combine(Testing.TestSandbox.SaveDir, "portraits");
                System.IO.Directory.CreateDirectory(dir);
                // Written from a separate readable copy, because Apply below frees the CPU-side
                // pixels of cropped.
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                copy.SetPixels32(px);
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, id + ".png"),
                    copy.EncodeToPNG());
                UnityEngine.Object.DestroyImmediate(copy);
            }
            cropped.wrapMode = TextureWrapMode.Clamp;
            // No mipmaps are generated, and the second argument makes the texture unreadable
            // afterwards.
            cropped.Apply(false, true);
            // Kept through Unity's unused-asset unloading; the sprite below gets the same flag.
            cropped.hideFlags = HideFlags.DontUnloadUnusedAsset;

            if (maxX < minX)
            {
                UnityEngine.Object.Destroy(cropped);
                return null;
            }
            var rect = new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
            // The sprite covers only the body rectangle and pivots at its bottom centre, so the
            // figure stands on its base. It uses the render ppu, so it keeps the source's size in
            // world units.
            Sprite stoneSprite = Sprite.Create(cropped, rect, new Vector2(0.5f, 0f), ppu, 0,
                SpriteMeshType.FullRect);
            stoneSprite.name = cropped.name;
            stoneSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return stoneSprite;
        }
    }
}
