/*
 * Builds the altar's sprites under a given root: a slab, a bell stacked on it, and a halo and
 * emblem centred on the bell's span. Parts are found by sprite name in a map of the scene's
 * renderers. A running height passed by ref stacks them upward from the root. Each renderer copies
 * the hero's sorting layer and order, and small z offsets order the parts (slab 0.3, bell 0.25,
 * halo 0.2, emblem 0.15). The halo texture and the shared sprite material are made once and
 * cached, and AltarGlow animates the halo and emblem every frame.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SilkenPantheon.Core;

namespace SilkenPantheon.Bellhart
{
    internal static class AltarVisual
    {
        private const string SlabSprite   = "Belltown_0028_statue_base_02";
        private const string BellSprite   = "Belltown_0043_bell_large_06_closed";
        private const string EmblemSprite = "Crest__0007_warrior";

        /// <summary>
        /// Target sizes in world units: the slab's width, the bell's height and the emblem's larger
        /// side.
        /// </summary>
        private const float SlabWidth   = 4.4f;
        private const float BellHeight  = 4.2f;
        private const float EmblemSize  = 1.6f;

        /// <summary>
        /// Created on first use and reused by every later Build.
        /// </summary>
        private static Sprite haloSprite;
        private static Material spriteMaterial;

        internal static void Build(Transform root, Dictionary<string, SpriteRenderer> scene)
        {
            Renderer sorting = FindSortingReference();
            float totalH = 0f;

            // The slab starts at height 0 with no sink, so its bottom sits on the root, which is
            // the ground point.
            var slab = Part(root, "Dalle", SlabSprite, scene, sorting, SlabWidth, true, ref totalH, 0f);
            if (slab != null) slab.transform.localPosition += new Vector3(0f, 0f, 0.3f);

            // Kept so the emblem is centred on the bell alone; it stays 0 if the slab sprite is
            // missing.
            float slabTop = totalH;

            // A sink of 0.08 pushes the bell's bottom into the slab top. With slabTop 1.0 and a
            // bell height of 4.2, the bottom is 1.0 - 0.336 = 0.664 and totalH becomes 4.864.
            var bell = Part(root, "Cloche", BellSprite, scene, sorting, BellHeight, false, ref totalH, 0.08f);
            if (bell != null)
            {
                // Replaces the scene material copied by Part with the shared Sprites/Default
                // material so the grey-blue tint applies.
                bell.sharedMaterial = SpriteMaterial();
                bell.color = new Color(0.5f, 0.52f, 0.6f, 1f);
                bell.transform.localPosition += new Vector3(0f, 0f, 0.25f);
            }

            // This is the midpoint of the bell: with the numbers above, 1.0 + 3.864 * 0.5 = 2.932.
            // With no bell, totalH equals slabTop and the emblem sits on the slab top.
            float emblemY = slabTop + (totalH - slabTop) * 0.5f;

            var halo = NewRenderer(root, "Halo", Halo(), sorting, SpriteMaterial());
            halo.transform.localPosition = new Vector3(0f, emblemY, 0.2f);
            // The halo sprite is one unit across, so this makes it 3.2 units wide.
            halo.transform.localScale = new Vector3(3.2f, 3.2f, 1f);
            halo.color = new Color(0.86f, 0.9f, 1f, 0.55f);
            halo.gameObject.AddComponent<AltarGlow>().Configure(0.55f, 1f);

            Sprite emblem = FindSprite(EmblemSprite, scene);
            if (emblem != null)
            {
                var e = NewRenderer(root, "Emblème", emblem, sorting, SpriteMaterial());
                // Fits the larger side to 1.6 units, and the position offset puts the sprite's
                // bounds centre, not its pivot, at (0, emblemY).
                float s = EmblemSize / Mathf.Max(emblem.bounds.size.x, emblem.bounds.size.y);
                e.transform.localScale = new Vector3(s, s, 1f);
                e.transform.localPosition = new Vector3(
                    -emblem.bounds.center.x * s,
                    emblemY - emblem.bounds.center.y * s,
                    0.15f);
                e.color = new Color(0.93f, 0.95f, 1f, 0.95f);
                // A scale amount of 0 means the emblem only pulses in alpha, while the halo also
                // pulses in size.
                e.gameObject.AddComponent<AltarGlow>().Configure(0.95f, 0f);
            }
            else
            {
                Log.Warn("Sprite " + EmblemSprite + " introuvable : autel sans emblème.");
            }
        }

        /// <summary>
        /// Scales one part to a target width or height, lowers its bottom by sink times its own
        /// height, and moves y to its top. It returns null and leaves y unchanged when the sprite
        /// is not in the map.
        /// </summary>
        private static SpriteRenderer Part(Transform root, string name, string spriteName,
            Dictionary<string, SpriteRenderer> scene, Renderer sorting, float size, bool fitWidth,
            ref float y, float sink)
        {
            if (!scene.TryGetValue(spriteName, out SpriteRenderer source))
            {
                Log.Warn("Sprite " + spriteName + " absent de Bellhart : autel sans « " + name + " ».");
                return null;
            }

            Sprite sprite = source.sprite;
            var part = NewRenderer(root, name, sprite, sorting, source.sharedMaterial);
            // Example: a bell sprite 2 units tall with size 4.2 gives s = 2.1 and a height of 4.2.
            float s = size / (fitWidth ? sprite.bounds.size.x : sprite.bounds.size.y);
            part.transform.localScale = new Vector3(s, s, 1f);

            float height = sprite.bounds.size.y * s;
            float bottom = y - height * sink;

            // Subtracting the scaled bounds centre makes placement independent of the sprite's
            // pivot and centres the part horizontally on the root.
            part.transform.localPosition = new Vector3(
                -sprite.bounds.center.x * s,
                bottom + height / 2f - sprite.bounds.center.y * s,
                0f);

            y = bottom + height;
            return part;
        }

        private static Sprite FindSprite(string name, Dictionary<string, SpriteRenderer> scene)
        {
            if (scene.TryGetValue(name, out SpriteRenderer local))
                return local.sprite;

            // Falls back to every loaded sprite, including assets outside the scene, and takes the
            // first name match or null.
            return Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == name);
        }

        private static Renderer FindSortingReference()
        {
            HeroController hero = HeroController.instance;
            // With no hero, the result is null and NewRenderer keeps the default sorting.
            return hero != null ? hero.GetComponent<Renderer>() : null;
        }

        private static SpriteRenderer NewRenderer(Transform root, string name, Sprite sprite, Renderer sorting, Material material)
        {
            var go = new GameObject(name);
            // Passing false keeps the transform local to the root.
            go.transform.SetParent(root, false);

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            if (material != null)
                sr.sharedMaterial = material;
            if (sorting != null)
            {
                sr.sortingLayerID = sorting.sortingLayerID;
                sr.sortingOrder = sorting.sortingOrder;
            }
            return sr;
        }

        private static Material SpriteMaterial()
        {
            if (spriteMaterial == null)
            {
                // The DontUnloadUnusedAsset flag stops unused-asset unloading from freeing the
                // shared material between builds.
                spriteMaterial = new Material(Shader.Find("Sprites/Default"))
                {
                    name = "SilkenPantheon Sprite",
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
            }
            return spriteMaterial;
        }

        /// <summary>
        /// Builds a white radial gradient: the distance from the centre becomes r = 1 - d, is
        /// smoothstepped, and the alpha is its square. At the centre alpha is about 255; at d = 0.5
        /// it is 0.25 * 255 ≈ 63; at d ≥ 1 (the corners) it is 0.
        /// </summary>
        private static Sprite Halo()
        {
            if (haloSprite != null)
                return haloSprite;

            const int Size = 128;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                name = "SilkenPantheon Halo"
            };

            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Maps pixel centres into the range -1..1.
                    float dx = (x + 0.5f) / Size * 2f - 1f;
                    float dy = (y + 0.5f) / Size * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    r = r * r * (3f - 2f * r);
                    pixels[y * Size + x] = new Color32(255, 255, 255, (byte)(r * r * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU-side pixel copy.
            tex.Apply(false, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // A pixels-per-unit value equal to Size makes the sprite 1×1 unit with a centred
            // pivot.
            haloSprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), Size);
            haloSprite.name = "SilkenPantheon Halo";
            haloSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return haloSprite;
        }
    }

    /// <summary>
    /// Pulses a sprite's alpha, and optionally its scale, around the values captured at setup.
    /// Awake runs inside AddComponent, before Configure. Start then re-reads the scale so that any
    /// change made after AddComponent is used as the base.
    /// </summary>
    internal sealed class AltarGlow : MonoBehaviour
    {
        private SpriteRenderer sr;
        private Vector3 baseScale;
        private float baseAlpha;
        private float scaleAmount;
        private float phase;

        internal void Configure(float alpha, float scale)
        {
            baseAlpha = alpha;
            scaleAmount = scale;
        }

        private void Awake()
        {
            sr = GetComponent<SpriteRenderer>();
            baseScale = transform.localScale;
            // A random phase from 0 to 6 radians keeps the halo and emblem out of step.
            phase = Random.value * 6f;
        }

        private void Start()
        {
            baseScale = transform.localScale;
        }

        private void Update()
        {
            // wave runs from 0 to 1 with a period of 2π/1.2 ≈ 5.2 s.
            float wave = Mathf.Sin(Time.time * 1.2f + phase) * 0.5f + 0.5f;
            // The scale swings by ±3.5% times scaleAmount; for the halo, 3.2 varies between about
            // 3.09 and 3.31.
            transform.localScale = baseScale * (1f + 0.07f * scaleAmount * (wave - 0.5f));
            Color c = sr.color;
            // Alpha runs from 72% to 100% of the base; for the halo, about 0.40 to 0.55.
            c.a = baseAlpha * (0.72f + 0.28f * wave);
            sr.color = c;
        }
    }
}
