/*
 * Copies sprites, materials and textures out of loaded host scenes into a persistent kit keyed by
 * sprite name, then places them in the hall. Capture picks the best renderer for each wanted name
 * and builds a Piece from copies made by CopySprite, CopyMaterial and CopyTexture. Those three
 * share caches keyed by source, so each asset is copied only once. Put, Get and Has read that kit,
 * so Capture must run on the host scenes before pieces are placed, and Rehost reuses the same
 * caches for whole objects. Every copy carries DontUnloadUnusedAsset so it outlives its host scene
 * and Resources.UnloadUnusedAssets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SilkenPantheon.Core;
using SilkenPantheon.Testing;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SilkenPantheon.Hall
{
    // Copie depuis les scènes hôtes les sprites, matériaux et textures dont le hall a besoin.
    internal static class HallKit
    {
        /// <summary>
        /// Snapshot of one source renderer as Put replays it: copied sprite and material, tint,
        /// absolute world scale and sorting.
        /// </summary>
        internal sealed class Piece
        {
            public Sprite Sprite;
            public Material Material;
            public Color Color;
            public Vector2 Scale;
            public int SortingLayer;
            public int SortingOrder;
        }

        // Textures copiées une par une depuis les scènes hôtes, pour pouvoir rebaser
        // les UV d'un sprite resserré dans son atlas.
        private static readonly Dictionary<Texture, Texture> TextureCopies = new Dictionary<Texture, Texture>();
        /// <summary>
        /// A cache hit returns the earlier copy, so pieces that share one material or one atlas
        /// also share one copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> MaterialCopies = new Dictionary<Material, Material>();
        private static readonly Dictionary<Sprite, Sprite> SpriteCopies = new Dictionary<Sprite, Sprite>();
        // Orientation originale d'un sprite aplati dans son atlas (degrés + miroir), connue
        // depuis que les UV sont rebasés par la transformée affine exacte.
        private static readonly Dictionary<Sprite, (float angle, bool flip)> Corrections = new Dictionary<Sprite, (float, bool)>();

        /// <summary>
        /// Kit content, keyed by sprite name, which is the name Capture matches in host scenes and
        /// the name callers pass to Put and Get.
        /// </summary>
        private static readonly Dictionary<string, Piece> Pieces = new Dictionary<string, Piece>();
        private static Sprite white;
        private static Material plain;

        /// <summary>
        /// Set only at the end of a Capture call that still had pieces to look for, and never
        /// reset.
        /// </summary>
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Put caps the sorting order of pieces anchored at z of 1 or more at BackOrder, so they
        /// draw behind anything at order -1 or above.
        /// </summary>
        internal const int BackOrder = -2;
        internal const int StatueOrder = -1;

        internal static bool Has(string name) => Pieces.ContainsKey(name);

        /// <summary>
        /// Returns null for a name never captured, and Put relies on this to skip missing pieces.
        /// </summary>
        internal static Piece Get(string name)
            => Pieces.TryGetValue(name, out var piece) ? piece : null;

        // On ne copie que les pièces demandées qui ne sont pas encore dans le kit. Une même
        // pièce peut apparaître plusieurs fois dans la scène : celle qui a le meilleur score l'emporte.
        internal static void Capture(Scene scene, IEnumerable<string> pieces,
            IReadOnlyDictionary<string, string> shaders = null)
        {
            // Names already in the kit are dropped, so captures over several scenes only fill gaps
            // and never overwrite a piece.
            var wanted = new HashSet<string>(pieces.Where(n => !Pieces.ContainsKey(n)));

            // Une pièce active vaut 1 point, le shader attendu en vaut 2.
            int Score(SpriteRenderer sr)
            {
                // An active renderer with the expected shader scores 3. An inactive one with that
                // shader scores 2 and still beats an active one with another shader, which scores
                // 1.
                int s = sr.gameObject.activeInHierarchy ? 1 : 0;

                if (shaders != null
                    && shaders.TryGetValue(sr.sprite.name, out var want)
                    && sr.sharedMaterial != null
                    && sr.sharedMaterial.shader.name == want) s += 2;

                return s;
            }

            // Returning here leaves Ready as it was.
            if (wanted.Count == 0) return;

            var best = new Dictionary<string, SpriteRenderer>();

            // Passing true includes inactive children, which is why activity only counts toward
            // the score.
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (SpriteRenderer sr
                    in root.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    if (sr.sprite == null || !wanted.Contains(sr.sprite.name)) continue;

                    // Strictly greater keeps the first renderer found in hierarchy order when
                    // scores tie.
                    if (!best.TryGetValue(sr.sprite.name, out var kept) || Score(sr) > Score(kept))
                        best[sr.sprite.name] = sr;
                }

            int copied = 0;
            foreach (var (name, source) in best)
            {
                try
                {
                    // Null means the atlas was not a Texture2D, the mesh could not be solved or
                    // the sprite was distorted in its atlas; the name then stays missing and is
                    // reported below.
                    var sprite = CopySprite(source.sprite);
                    if (sprite == null) continue;

                    // lossyScale is the source's world scale, so a piece scaled up in its host
                    // scene keeps that size. The absolute value drops mirroring, which Put applies
                    // again only through flipX and flipY.
                    var ls = source.transform.lossyScale;

                    // Le matériau doit rester celui de la pièce dessinée là-bas.
                    Pieces[name] = new Piece
                    {
                        Sprite = sprite,
                        Material = CopyMaterial(source.sharedMaterial) ?? Plain(),
                        Color = source.color,
                        Scale = new Vector2(Mathf.Abs(ls.x), Mathf.Abs(ls.y)),
                        SortingLayer = source.sortingLayerID,
                        SortingOrder = source.sortingOrder,
                    };
                    copied++;

                    if (TestSandbox.Active)
                    {
                        Log.Info($"Kit : {name} shader={source.sharedMaterial?.shader?.name} " +
                                 $"couleur={source.color} échelle={Pieces[name].Scale} " +
                                 $"calque={SortingLayer.IDToName(source.sortingLayerID)}/{source.sortingOrder} " +
                                 $"z={source.transform.position.z:0.0}");
                    }
                }
                catch (Exception e)
                {
                    // A failure is logged and the loop goes on with the remaining pieces.
                    Log.Warn($"Kit du hall : pièce {name} non copiée ({e.Message}).");
                }
            }

            // Ce qu'une scène a régressé ne doit pas passer pour un hall fini.
            foreach (string missing in wanted.Where(n => !Pieces.ContainsKey(n)))
                Log.Warn($"Kit du hall : pièce absente de {scene.name} : {missing}");

            Ready = true;
            Log.Info($"Kit du hall : {copied} pièces, {TextureCopies.Count} textures copiées.");
        }

        // Place une pièce du kit ; selon align, le bas, le haut ou le centre du sprite
        // est calé sur l'ancre.
        internal static SpriteRenderer Put(Transform parent, string name, Vector3 anchor,
            float size = 1f, bool flipX = false, float rotation = 0f,
            Align align = Align.Bottom, Color? tint = null, bool flipY = false)
        {
            // Returns null without creating any object when the piece was never captured, so
            // callers must handle a missing renderer.
            var piece = Get(name);
            if (piece == null) return null;

            // L'objet d'accueil reçoit l'ancre, la taille demandée et la rotation ;
            // le sprite va dans un enfant qui restitue l'orientation resserrée de l'atlas.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = anchor;
            go.transform.rotation = Quaternion.Euler(0f, 0f, rotation);
            // Mirroring is applied on the host object, outside the child's correction, so flipX
            // and flipY act on the piece as it appears once corrected.
            go.transform.localScale = new Vector3(
                piece.Scale.x * size * (flipX ? -1f : 1f),
                piece.Scale.y * size * (flipY ? -1f : 1f), 1f);

            var visual = new GameObject("sprite");
            visual.transform.SetParent(go.transform, false);

            // Only sprites packed rotated or mirrored in their atlas have an entry. The child's
            // rotation and y flip turn the copied geometry back to the source's orientation.
            if (Corrections.TryGetValue(piece.Sprite, out var fix))
            {
                visual.transform.localRotation = Quaternion.Euler(0f, 0f, fix.angle);
                visual.transform.localScale = new Vector3(1f, fix.flip ? -1f : 1f, 1f);
            }

            var sr = visual.AddComponent<SpriteRenderer>();
            sr.sprite = piece.Sprite;
            sr.sharedMaterial = piece.Material;
            sr.color = tint ?? piece.Color;
            sr.sortingLayerID = piece.SortingLayer;
            // At z of 1 or more, a source order of 5 becomes -2 while -4 stays -4. Below z 1 the
            // source order is kept.
            sr.sortingOrder = anchor.z >= 1f
                ? Math.Min(piece.SortingOrder, BackOrder) : piece.SortingOrder;

            // Measured only after transform, scale and correction are set, so the box matches what
            // is actually drawn, rotation included.
            var b = VisibleBounds(sr);
            float originY = align switch
            {
                Align.Bottom => b.min.y,
                Align.Top => b.max.y,
                _ => b.center.y,
            };
            // Centers the box on anchor.x and puts the chosen edge on anchor.y. With Bottom, a box
            // from y 3.2 to 5 and anchor.y 4, the object moves up 0.8. z stays at anchor.z.
            go.transform.position += new Vector3(anchor.x - b.center.x, anchor.y - originY, 0f);

            return sr;
        }

        // Boîte englobante des sommets du sprite dans le monde : les sprites pivotés
        // n'ont pas la boîte englobante de leur rectangle visible.
        internal static Bounds VisibleBounds(SpriteRenderer sr)
        {
            var sprite = sr.sprite;
            if (sprite == null) return sr.bounds;

            // Uses the renderer's own transform, which already includes the correction child's
            // rotation and flip. sr.bounds is the fallback when there is no sprite or no vertex.
            var local = sr.transform.localToWorldMatrix;
            var verts = sprite.vertices;
            if (verts.Length == 0) return sr.bounds;

            // Starting from the first vertex with zero size keeps the world origin out of the box.
            var b = new Bounds(local.MultiplyPoint3x4(verts[0]), Vector3.zero);
            for (int i = 1; i < verts.Length; i++)
                b.Encapsulate(local.MultiplyPoint3x4(verts[i]));
            return b;
        }

        internal static Sprite White
        {
            get
            {
                if (white == null)
                {
                    // Sprite blanc uni de 4 × 4 pixels.
                    var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false)
                        { name = "SilkenPantheon White", hideFlags = HideFlags.DontUnloadUnusedAsset };
                    tex.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                    // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read
                    // or changed afterwards.
                    tex.Apply(false, true);
                    // 4 pixels at 4 pixels per unit give a one-unit square pivoted at its center.
                    white = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);
                    white.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return white;
            }
        }

        internal static Material Plain()
        {
            // Created once and shared by every piece whose source renderer had no material.
            if (plain == null)
                plain = new Material(Shader.Find("Sprites/Default")) { name = "SilkenPantheon Plain", hideFlags = HideFlags.DontUnloadUnusedAsset };
            return plain;
        }

        // Bilan diagnostique : pièces réellement copiées (avec texture et matériau) et
        // sprites originaux déjà détruits.
        internal static string Health()
        {
            // A piece counts only if its sprite, that sprite's texture, its material and that
            // material's shader are all still alive.
            int valid = Pieces.Values.Count(p => p.Sprite != null && p.Sprite.texture != null && p.Material != null && p.Material.shader != null);
            // Unity's overloaded == reports a destroyed object as null, so this counts cached
            // source sprites that have been destroyed while their copies remain.
            int released = SpriteCopies.Keys.Count(k => k == null);
            return $"{valid}/{Pieces.Count} pièces valides, {released}/{SpriteCopies.Count} originaux libérés";
        }

        // Remplace les sprites et matériaux d'un objet par leurs copies du kit.
        internal static void Rehost(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // A sprite that cannot be copied keeps its original, as does a null material slot.
                // The array is assigned back because sharedMaterials hands out a copy.
                if (r.sprite != null) r.sprite = CopySprite(r.sprite) ?? r.sprite;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = CopyMaterial(mats[i]) ?? mats[i];
                r.sharedMaterials = mats;
            }
            // Particle renderers only get their materials swapped; the textures those materials
            // hold are copied through CopyMaterial.
            foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = CopyMaterial(mats[i]) ?? mats[i];
                r.sharedMaterials = mats;
            }
        }

        private static Texture CopyTexture(Texture source)
        {
            // RenderTextures and textures that are not Texture2D come back unchanged and uncached,
            // so a material can still point at a texture owned by the host scene.
            if (source == null || source is RenderTexture) return source;
            if (TextureCopies.TryGetValue(source, out var cached)) return cached;
            if (source is not Texture2D t2) return source;

            // Same size, format and mip count let Graphics.CopyTexture copy the whole mip chain on
            // the GPU, which works even when the source is not CPU-readable. The last argument
            // asks for a linear texture when the source does not hold sRGB data.
            var copy = new Texture2D(t2.width, t2.height, t2.format, t2.mipmapCount, !t2.isDataSRGB)
            {
                name = "SilkenPantheon " + t2.name,
                wrapMode = t2.wrapMode,
                filterMode = t2.filterMode,
                anisoLevel = t2.anisoLevel,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            Graphics.CopyTexture(t2, copy);
            TextureCopies[source] = copy;
            return copy;
        }

        private static Material CopyMaterial(Material source)
        {
            if (source == null) return null;
            if (MaterialCopies.TryGetValue(source, out var cached)) return cached;

            // The Material constructor copies the shader and its properties, but the texture slots
            // still point at host textures until they are replaced below.
            var copy = new Material(source) { name = "SilkenPantheon " + source.name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            foreach (int id in source.GetTexturePropertyNameIDs())
            {
                var tex = source.GetTexture(id);
                if (tex != null) copy.SetTexture(id, CopyTexture(tex));
            }
            MaterialCopies[source] = copy;
            return copy;
        }

        private static Sprite CopySprite(Sprite source)
        {
            // Only successful copies are cached, so a sprite that failed is examined again on
            // every call.
            if (SpriteCopies.TryGetValue(source, out var cached)) return cached;

            // Null when the atlas is not a Texture2D, RenderTextures included.
            var tex = CopyTexture(source.texture) as Texture2D;
            if (tex == null) return null;

            var uvs = source.uv;
            var verts = source.vertices;
            var tris = source.triangles;

            // Each vertex needs its own UV to solve the mapping, and at least three vertices are
            // needed for two independent edges.
            if (uvs.Length < 3 || uvs.Length != verts.Length) return null;

            // UV convertis en pixels de l'atlas.
            float ppu = source.pixelsPerUnit;
            // UVs run from 0 to 1, so multiplying by the copy's size, which equals the source's,
            // gives atlas pixels.
            var px = uvs.Select(u => new Vector2(u.x * tex.width, u.y * tex.height)).ToArray();

            // Deux arêtes non colinéaires en espace local, puis correspondance affine
            // exacte des sommets vers les pixels de l'atlas.
            int i1 = -1, i2 = -1;
            // i1 is the first vertex away from vertex 0, and i2 is the first that spans a non-zero
            // area together with i1, so det below cannot be zero.
            for (int i = 1; i < verts.Length && i2 < 0; i++)
            {
                if (i1 < 0) { if ((verts[i] - verts[0]).sqrMagnitude > 1e-6f) i1 = i; }
                else if (Mathf.Abs(Cross(verts[i1] - verts[0], verts[i] - verts[0])) > 1e-6f) i2 = i;
            }
            if (i2 < 0) return null;

            var dv1 = verts[i1] - verts[0]; var dv2 = verts[i2] - verts[0];
            var du1 = px[i1] - px[0]; var du2 = px[i2] - px[0];
            // Solves the 2×2 matrix M with M·dv1 = du1 and M·dv2 = du2 through the inverse of the
            // matrix with columns dv1 and dv2. t0 then makes vertex 0 land exactly on its pixel.
            float det = Cross(dv1, dv2);
            float a00 = (du1.x * dv2.y - du2.x * dv1.y) / det;
            float a01 = (du2.x * dv1.x - du1.x * dv2.x) / det;
            float a10 = (du1.y * dv2.y - du2.y * dv1.y) / det;
            float a11 = (du2.y * dv1.x - du1.y * dv2.x) / det;
            Vector2 Map(Vector2 v) => new Vector2(a00 * v.x + a01 * v.y, a10 * v.x + a11 * v.y);
            var t0 = px[0] - Map(verts[0]);

            // Tous les sommets doivent suivre la même transformée, sinon le sprite est ignoré.
            for (int i = 1; i < px.Length; i++)
                if ((Map(verts[i]) + t0 - px[i]).sqrMagnitude > 4f)
                {
                    // A squared error above 4 means some vertex lands more than 2 pixels from
                    // where the shared mapping puts it.
                    Log.Warn("Kit du hall : sprite " + source.name + " déformé dans son atlas, ignoré.");
                    return null;
                }

            // Partie linéaire sommets vers pixels ; sa première colonne donne l'axe x local.
            float c0x = a00 / ppu, c0y = a10 / ppu;
            // A negative determinant means the atlas stores the sprite mirrored.
            bool reflect = a00 * a11 - a01 * a10 < 0f;
            // At 100 pixels per unit with the sprite packed a quarter turn, a00 = 0, a10 = 100,
            // a01 = -100 and a11 = 0. That gives determinant 10000, no reflection, angle 90 and
            // unrotated -90. With no turn and no mirror, angle is 0 and no correction is stored.
            float angle = Mathf.Atan2(c0y, c0x) * Mathf.Rad2Deg;
            float unrotated = reflect ? angle : -angle;
            // Anything within half a degree of upright and not mirrored is placed without a
            // correction.
            bool needsCorrection = reflect || Mathf.Abs(Mathf.DeltaAngle(unrotated, 0f)) > 0.5f;

            // Rectangle entier englobant les UV ; le pivot est l'image de l'origine locale.
            float minX = Mathf.Floor(px.Min(p => p.x)), minY = Mathf.Floor(px.Min(p => p.y));
            float maxX = Mathf.Ceil(px.Max(p => p.x)), maxY = Mathf.Ceil(px.Max(p => p.y));
            var r = new Rect(minX, minY, Mathf.Max(1f, maxX - minX), Mathf.Max(1f, maxY - minY));
            // t0 is the pixel image of local (0,0), so expressing it as a fraction of the rect
            // keeps the source pivot.
            var anchor = new Vector2((t0.x - r.x) / r.width, (t0.y - r.y) / r.height);

            // FullRect builds a plain quad, which the geometry override replaces straight away.
            var copy = Sprite.Create(tex, r, anchor, ppu, 0, SpriteMeshType.FullRect);
            copy.name = source.name;
            copy.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Positions are in pixels relative to the rect, the same pixels as the source UVs.
            // They are clamped because OverrideGeometry rejects points outside the rect, and the
            // triangle indices are reused unchanged.
            var vertices = px.Select(p => new Vector2(Mathf.Clamp(p.x - r.x, 0f, r.width),
                                         Mathf.Clamp(p.y - r.y, 0f, r.height))).ToArray();
            copy.OverrideGeometry(vertices, tris);

            SpriteCopies[source] = copy;
            // Keyed by the copy, since that is the sprite Put finds in a Piece.
            if (needsCorrection) Corrections[copy] = (unrotated, reflect);
            return copy;
        }

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
    }
}
