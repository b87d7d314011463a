/*
 * Builds the hall's static scenery from named sprites, each placed by HallKit.Put and then scaled
 * and moved by a few shared helpers. Build makes a Decor node and fills it in order: the
 * atmosphere, one corridor per act with its own seeded generator, the walls and posts between
 * floors, and the two side shafts. Most pieces go through Fit, which maps a sprite onto a world
 * box after Seen adjusts its vertical extent for depth. That adjustment applies only while
 * Corridor has set viewY for the current floor. NativeSize caches each sprite's unscaled size, so
 * strips, posts and wall columns can work out how many repeats fill a span.
 */
using System;
using System.Collections.Generic;
using SilkenPantheon.Core;
using SilkenPantheon.Data;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SilkenPantheon.Hall
{
    /// <summary>
    /// Holds little state: the size cache, the shared quad mesh, and viewY, which Corridor sets and
    /// clears around each floor.
    /// </summary>
    internal static class HallDecor
    {
        /// <summary>
        /// Sprite names passed to HallKit. Palette finds these by reflection, so any new string
        /// constant added to this class is also reported as a sprite name.
        /// </summary>
        internal const string FloorPlank  = "Belltown_0026_statue_base_04";
        internal const string ThinPlank   = "Belltown_floors_0001_1";
        internal const string Plinth      = "Belltown_0028_statue_base_02";
        internal const string VeiledBell  = "background_bell_generic_upright";
        internal const string BellHouse   = "Belltown_0043_bell_large_06";
        internal const string DoorGlow    = "door_glow_belltown";
        internal const string DoorGlowGround = "door_glow_belltown_ground";
        internal const string Baluster    = "belltown_standard_wall_0000_3_back_thin";
        internal const string WallSlats   = "belltown_front_brace_0002_1";
        internal const string Frieze      = "belltown_front_brace_0001_1";
        internal const string Carving     = "belltown_standard_wall_0000_3";
        internal const string Lantern     = "Belltown_0058_light_small_02";
        internal const string Glow        = "light_effect_v02";
        internal const string Beam        = "white_light";
        internal const string SoftGlow    = "white_fader_soft";
        internal const string DarkFade    = "black_fader";
        internal const string Fog         = "town_layered_0027_10";
        internal const string Chain       = "scorch_bone_0006_12_connected_big_chain";
        internal const string Strut       = "bell_scaffold_0004_1";
        internal const string Platform    = "bell_plat";
        internal const string LampPost    = "Belltown_0030_statue";
        internal const string Cog         = "Belltown_0039_cog";
        internal const string CogSmall    = "Belltown_0040_cog";
        internal const string CogArch     = "Belltown_0041_cog_arch";
        internal const string FarBell     = "Belltown_0061_bell_large_01";
        internal const string FarBellSmall = "Belltown_0031_bell_small_bg_far";
        internal const string MidBell     = "Belltown_0031_bell_small_bg";
        internal const string MidBell2    = "Belltown_0036_bell_small_bg";
        internal const string BigBell     = "Belltown_0050_bell_large_04";
        internal const string FgBell      = "Belltown_0025_bell_fg_01";
        internal const string FgBell2     = "Belltown_0002_bell_fg_07";
        internal const string Cord        = "belltown_cord";
        internal const string LampBug     = "shop_lamp_bug0000";
        internal const string WallA       = "belltown_standard_wall_0001_2";
        internal const string WallB       = "belltown_standard_wall_0002_1";
        internal const string WallCap     = "belltown_standard_wall_0000_3_cap";
        internal const string PlatBase    = "bell_plat_base";
        internal const string LedgePlat   = "bell_plat_small";
        internal const string FarTower    = "bell_core_bg";

        /// <summary>
        /// Every sprite name this class uses: its string constants and the named groups.
        /// </summary>
        internal static IEnumerable<string> Palette()
        {
            // NonPublic plus Static covers the internal constants, because reflection counts
            // internal members as non-public.
            foreach (var field in typeof(HallDecor).GetFields(System.Reflection.BindingFlags.NonPublic
                         | System.Reflection.BindingFlags.Static))
            {
                // IsLiteral drops the readonly arrays and the dictionary. The array groups are
                // added separately below, and duplicates are not removed.
                if (field.IsLiteral && field.FieldType == typeof(string))
                    yield return (string)field.GetRawConstantValue();
            }
            foreach (string[] group in new[] { Clusters, Piles, SmallBells })
                foreach (string name in group)
                    yield return name;
        }

        /// <summary>
        /// Shader name keyed by sprite name. Only the Lantern piece has an entry.
        /// </summary>
        internal static readonly Dictionary<string, string> Shaders = new Dictionary<string, string>
        {
            [Lantern] = "Sprites/Cherry-Default",
        };

        /// <summary>
        /// Camera distance to the z = 0 plane, used by Seen. A piece at depth z is scaled about the
        /// eye height by (38.1 + z) / 38.1, so z = 2 gives about 1.0525.
        /// </summary>
        private const float CameraDistance = 38.1f;
        /// <summary>
        /// Non-null only inside Corridor. When it is null, Seen returns y unchanged, so Atmosphere,
        /// Structure and Shaft place their pieces without parallax.
        /// </summary>
        private static float? viewY;

        /// <summary>
        /// Keyed by sprite name. A missing sprite is stored as zero, so it is probed only once.
        /// </summary>
        private static readonly Dictionary<string, Vector2> NativeSizes = new Dictionary<string, Vector2>();

        /// <summary>
        /// Built lazily by Quad and shared by every blur plane.
        /// </summary>
        private static Mesh quad;

        /// <summary>
        /// Tints for washes. The alpha sets how strongly each haze shows.
        /// </summary>
        private static readonly Color HazeLamp = new Color(1.00f, 0.89f, 0.75f, 0.42f);
        private static readonly Color HazeWide = new Color(0.96f, 0.96f, 0.96f, 0.18f);
        private static readonly Color HazeSoft = new Color(0.90f, 0.87f, 0.76f, 0.18f);
        private static readonly Color GroundBand = new Color(0.51f, 0.51f, 0.50f, 0.30f);
        private static readonly Color GroundWash = new Color(0.48f, 0.45f, 0.41f, 0.30f);
        private static readonly Color MassColor = new Color(0.02f, 0.018f, 0.02f, 1f);

        /// <summary>
        /// Named groups that Palette reports together with the constants.
        /// </summary>
        internal static readonly string[] Clusters =
        {
            "bell_old__0000_wall_large", "bell_old__0001_wall_large",
            "bell_old__0002_wall_large",
            "bell_old__0005_wall_mid", "bell_old__0006_wall_mid",
            "bell_old__0008_wall_mid",
        };

        internal static readonly string[] Piles =
        {
            "sc_bell_piles_0000_8", "sc_bell_piles_0001_7",
            "sc_bell_piles_0003_5", "sc_bell_piles_0002_6"
        };

        internal static readonly string[] SmallBells =
        {
            "Belltown_0021_bell_ground_04", "Belltown_0024_bell_ground_01"
        };

        internal static void Build(Transform root)
        {
            // The Decor node is made before the readiness check, so the root always gets one, even
            // when it stays empty.
            var decor = new GameObject("Decor").transform;
            decor.SetParent(root, false);

            // Without the kit, Build logs a warning and stops, leaving Decor empty.
            if (!HallKit.Ready)
            {
                Log.Warn("Décor du hall : kit vide (Bellhart non visité ?), décor minimal.");
                return;
            }

            Atmosphere(decor);
            // Each floor seeds its generator with 1000 + act, so its random choices are the same
            // on every build and don't depend on the other floors.
            foreach (int act in HallLayout.Acts)
            {
                var level = new GameObject($"Etage {act}").transform;
                level.SetParent(decor, false);
                Corridor(level, act, new System.Random(1000 + act));
            }
            // Structure and Shaft run after the corridors, when viewY is null again, so their Fit
            // boxes get no depth correction.
            Structure(decor);
            foreach (var side in HallLayout.Shafts)
                Shaft(decor, side);
        }

        // ------------------------------------------------------------------
        // the light

        private static void Atmosphere(Transform parent)
        {
            // Opaque backdrop at z 90 with sorting order -100, so it draws under everything else.
            Block(parent, "Fond", new Vector3(82.5f, 48f, 90f), new Vector2(825f, 480f),
                new Color(0.100f, 0.075f, 0.060f, 1f)).sortingOrder = -100;
            BlurPlaneAt(parent, 14.2f);

            float midX = 82.5f;
            float midY = 48f;
            Wash(parent, Glow, new Vector3(midX, midY, 70f), 495f, 230.40001f,
                new Color(1f, 0.78f, 0.52f, 0.32f));

            // One fixed-seed generator feeds the fog, the towers and the beams in turn. Changing
            // how many draws one loop makes shifts every later random value.
            var rng = new System.Random(3);
            // Fog grid: y runs from -30 in steps of 11 (15 rows) and x from -60 in steps of 26 (11
            // columns), giving 165 washes, each jittered in position, size and alpha.
            for (float y = -30f; y < 126f; y += 11f)
            {
                for (float x = -60f; x < 225f; x += 26f)
                {
                    // Fog depth 38 to 58 keeps it well behind the corridor layers.
                    float z = Range(rng, 38f, 58f);
                    Wash(parent, Fog, new Vector3(x + Range(rng, -8f, 8f), y + Range(rng, -3f, 3f), z),
                        Range(rng, 44f, 70f), Range(rng, 16f, 26f),
                        new Color(1f, 0.88f, 0.72f, Range(rng, 0.16f, 0.30f)));
                }
            }

            // Six tower columns (x = -50, -4, 42, 88, 134, 180), each stacked from seven 31-unit
            // segments. Each box is 31.5 tall, so neighbouring segments overlap by 0.5. Flips are
            // random per segment.
            for (float x = -50f; x < 225f; x += 46f)
            {
                float centre = x + Range(rng, -6f, 6f);
                float z = Range(rng, 44f, 52f);
                for (float y = -60f; y < 156f; y += 31f)
                    Fit(parent, FarTower, centre - 7f, centre + 7f, y, y + 31.5f, z,
                        flipX: rng.Next(2) == 0, tint: new Color(0.62f, 0.46f, 0.36f, 0.35f));
            }

            // Five tall vertical beams at x 10, 48, 86, 124 and 162, each jittered by up to 6
            // units.
            for (float x = 10f; x < 165f; x += 38f)
                Wash(parent, Beam, new Vector3(x + Range(rng, -6f, 6f), midY, 30f), 10f, 288f,
                    new Color(1f, 0.9f, 0.72f, 0.1f));
        }

        // ------------------------------------------------------------------
        // one floor

        private static void Corridor(Transform t, int act, System.Random rng)
        {
            // Sets the eye height for this floor so that Fit applies parallax around it. The
            // finally block clears it even if building fails, so later calls never see a stale
            // value.
            viewY = HallLayout.CameraY(act);
            try { CorridorLayers(t, act, rng); }
            finally { viewY = null; }
        }

        /// <summary>
        /// Scales the distance from the eye height by the depth factor. Example: eye 20, y 30, z 2
        /// gives 20 + 10 × 40.1 / 38.1 ≈ 30.53. A negative z pulls the point slightly toward the
        /// eye.
        /// </summary>
        private static float Seen(float y, float z)
        {
            float eye = viewY ?? y;
            return eye + (y - eye) * (CameraDistance + z) / CameraDistance;
        }

        /// <summary>
        /// Bay seams shared by the corridor planks and the Structure walls, so their joints line
        /// up. With (146 - 19) / 7.2 ≈ 17.6, this makes 18 bays, 19 joints and about 7.06 units per
        /// bay.
        /// </summary>
        internal static float[] Joints()
        {
            float left = HallLayout.CorridorLeft;
            float right = HallLayout.CorridorRight;
            int bays = Mathf.Max(1, Mathf.RoundToInt((right - left) / 7.2f));
            var joints = new float[bays + 1];
            for (int i = 0; i <= bays; i++)
                joints[i] = left + (right - left) * i / bays;
            return joints;
        }

        private static void CorridorLayers(Transform t, int act, System.Random rng)
        {
            float floor = HallLayout.FloorY(act);
            float ceiling = HallLayout.CeilingY(act);
            float xMin = HallLayout.CorridorLeft;
            float xMax = HallLayout.CorridorRight;
            float midX = (xMin + xMax) / 2f;
            float spanX = xMax - xMin;

            // Three washes along the floor, each nearer the camera (smaller z) and lower than the
            // last.
            Wash(t, Glow, new Vector3(midX, floor + 4.0f, 7.9f), spanX, 16f, HazeWide);
            Wash(t, DoorGlowGround, new Vector3(midX, floor + 2.0f, 6.7f), spanX, 14f, GroundWash);
            Wash(t, DoorGlowGround, new Vector3(midX, floor + 0.4f, 1.1f), spanX, 5f, GroundBand);

            // The 0.035 overlap pads each slat so the seams between repeats stay covered.
            Strip(t, WallSlats, xMin, xMax, floor - 0.15f, floor + 2.6f, 2f,
                tint: new Color(0.50f, 0.48f, 0.50f, 1f), overlap: 0.035f);

            float[] joints = Joints();
            // Per bay, one plank under the floor and one above the ceiling. Each is widened by
            // 0.05 at both ends to hide seams. The ceiling plank is flipped vertically and
            // alternates its flip on the opposite parity from the floor plank.
            for (int i = 0; i + 1 < joints.Length; i++)
            {
                Fit(t, ThinPlank, joints[i] - 0.05f, joints[i + 1] + 0.05f,
                    floor - 0.95f, floor + 0.08f, -0.15f, flipX: i % 2 == 1);
                Fit(t, ThinPlank, joints[i] - 0.05f, joints[i + 1] + 0.05f,
                    ceiling - 0.08f, ceiling + 0.95f, -0.20f,
                    flipX: i % 2 == 0, flipY: true);
            }
            Strip(t, Frieze, xMin, xMax, ceiling - 1.4f, ceiling + 0.1f, 2.6f);
            // The 0.45 inset equals half a strut's width in Post, so the end posts stay inside
            // xMin..xMax.
            foreach (float x in new[] { xMin + 0.45f, xMax - 0.45f })
                Post(t, x, floor - 0.1f, ceiling + 0.1f, 0.3f);

            var statues = HallLayout.StatueSlots(act);
            // Pitch is read from the first two statues, so the slots are taken as evenly spaced.
            // With fewer than two statues it falls back to 10.
            float pitch = statues.Count > 1 ? statues[1].top.x - statues[0].top.x : 10f;
            // Makes one column more than there are statues: half a pitch before each statue, plus
            // one half a pitch after the last. Example: statues at 30 and 42 with pitch 12 give
            // columns at 24, 36 and 48.
            for (int i = 0; i <= statues.Count; i++)
            {
                float x = i < statues.Count
                    ? statues[i].top.x - pitch / 2f
                    : statues[statues.Count - 1].top.x + pitch / 2f;
                Column(t, x, floor, ceiling);
            }
            foreach ((BossEntry boss, Vector2 pos) in statues)
                StatueSlot(t, boss, pos, rng);

            // A faint beam hangs from the ceiling over the statues at indexes 1, 4, 7 and so on.
            for (int i = 1; i < statues.Count; i += 3)
                HallKit.Put(t, Beam, new Vector3(statues[i].top.x, ceiling, 5f), 0.32f,
                    false, 0f, Align.Top, new Color(1f, 0.9f, 0.78f, 0.14f), false);

            // Wide spacing (pitch > 11) gets two lamps a quarter pitch either side of each gap's
            // midpoint. Example: statues at 30 and 42 give lamps at 33 and 39. Narrower spacing
            // gets one lamp in every other gap.
            for (int i = 0; i < statues.Count - 1; i++)
            {
                float gap = (statues[i].top.x + statues[i + 1].top.x) / 2f;
                if (pitch > 11f)
                {
                    HangingLantern(t, gap - pitch / 4f, ceiling, rng);
                    HangingLantern(t, gap + pitch / 4f, ceiling, rng);
                }
                else if (i % 2 == 0)
                {
                    HangingLantern(t, gap, ceiling, rng);
                }
            }
            // A fixed extra lamp, hung straight from the ceiling rather than 0.4 above it as in
            // HangingLantern.
            HangLamp(t, HallLayout.BenchX, ceiling, 3.6f, 0.3f);

            // Cover is half the width of a dark fade drawn at scale 2.2. Pieces start that far
            // inside xMin and repeat every 9 units while the whole piece still ends before xMax.
            // If cover is more than half the span, no fades are drawn.
            float cover = NativeSize(DarkFade).x * 2.2f / 2f;
            for (float x = xMin + cover; x + cover <= xMax; x += 9f)
            {
                HallKit.Put(t, DarkFade, new Vector3(x, ceiling + 1.2f, -3f),
                    2.2f, false, 0f, Align.Center, new Color(1f, 1f, 1f, 0.7f), false);
                HallKit.Put(t, DarkFade, new Vector3(x, floor - 2.3f, -3f),
                    2.0f, false, 0f, Align.Center, new Color(1f, 1f, 1f, 0.6f), false);
            }
        }

        private static void Structure(Transform t)
        {
            float[] joints = Joints();
            Color tint = new Color(0.42f, 0.40f, 0.42f, 1f);
            // Acts 1 to 4 are numbered downward: act + 1 lies below act.
            for (int act = 1; act <= 4; act++)
            {
                float floor = HallLayout.FloorY(act);
                // Below is the ceiling of the floor underneath. The lowest floor gets a band 6
                // units deep instead.
                float below = act < 4 ? HallLayout.CeilingY(act + 1) : floor - 6f;
                for (int i = 0; i + 1 < joints.Length; i++)
                    Fit(t, WallSlats, joints[i], joints[i + 1], below + 0.9f, floor - 0.9f, -0.1f,
                        flipX: i % 2 == 1, tint: tint);
                foreach (float joint in joints)
                {
                    // Clamping by 0.45 keeps each 0.9-wide strut inside the 19..146 span at both
                    // ends.
                    float x = Mathf.Clamp(joint, 19.45f, 145.55f);
                    Post(t, x, below - 0.05f, floor + 0.02f, -0.3f);
                }
            }
            // Act 1 is the top floor, so these posts rise 4 units above the highest ceiling.
            float top = HallLayout.CeilingY(1);
            foreach (float joint in joints)
            {
                float x = Mathf.Clamp(joint, 19.45f, 145.55f);
                Post(t, x, top - 0.05f, top + 4f, -0.3f);
            }
        }

        internal static void Post(Transform t, float x, float yMin, float yMax, float z)
        {
            Vector2 size = NativeSize(Strut);
            // Each strut is fitted into a box 0.9 wide, so its height keeps the native aspect at
            // that width. If the size is unknown, it falls back to 3.
            float height = size.x > 0f ? 0.9f * size.y / size.x : 3f;
            // Rounding, then dividing the span evenly, stretches members slightly. Example: a span
            // of 10 with height 3 gives 3 members of about 3.33. The 0.02 overlap and the
            // alternating vertical flip hide the joins.
            int members = Mathf.Max(1, Mathf.RoundToInt((yMax - yMin) / height));
            float each = (yMax - yMin) / members;
            for (int i = 0; i < members; i++)
                Fit(t, Strut, x - 0.45f, x + 0.45f, yMin + i * each - 0.02f,
                    yMin + (i + 1) * each + 0.02f, z, flipY: i % 2 == 1);
        }

        internal static void WallColumn(Transform t, float xMin, float xMax, float yMin, float yMax,
            float z, bool faceRight)
        {
            Vector2 size = NativeSize(WallA);
            float width = xMax - xMin;
            // The repeat height comes from WallA's aspect only, although WallB fills the even
            // members.
            float height = size.x > 0f ? width * size.y / size.x : width;
            int members = Mathf.Max(1, Mathf.RoundToInt((yMax - yMin) / height));
            float each = (yMax - yMin) / members;
            for (int i = 0; i < members; i++)
                Fit(t, i % 2 == 0 ? WallB : WallA, xMin, xMax,
                    yMin + i * each - 0.03f, yMin + (i + 1) * each + 0.03f, z, faceRight);
        }

        internal static void Strip(Transform t, string piece, float xMin, float xMax,
            float yMin, float yMax, float z, bool flipY = false,
            Color? tint = null, float overlap = 0f)
        {
            Vector2 size = NativeSize(piece);
            // A missing sprite measures zero, and the strip is skipped.
            if (size.x <= 0f)
                return;
            // The width one piece takes when scaled to the strip's height. Example: a 4 × 2 native
            // piece in a 1.5-tall strip is 3 wide, so a 127-unit span becomes 42 runs of about 3.02.
            float pieceWidth = size.x * (yMax - yMin) / size.y;
            int runs = Mathf.Max(1, Mathf.RoundToInt((xMax - xMin) / pieceWidth));
            float each = (xMax - xMin) / runs;
            for (int i = 0; i < runs; i++)
            {
                // Padding is at least 0.01 even when overlap is zero, so adjacent runs always
                // touch.
                float pad = Mathf.Max(0.01f, each * overlap);
                Fit(t, piece, xMin + i * each - pad, xMin + (i + 1) * each + pad,
                    yMin, yMax, z, flipX: i % 2 == 1, flipY: flipY, tint: tint);
            }
        }

        /// <summary>
        /// Fits any world sprite into a box.
        /// </summary>
        internal static SpriteRenderer Fit(Transform t, string piece, float xMin, float xMax,
            float yMin, float yMax, float z,
            bool flipX = false, bool flipY = false, Color? tint = null)
        {
            // Only the vertical bounds get the depth correction, using this piece's own z. The
            // horizontal box is kept as given.
            yMin = Seen(yMin, z);
            yMax = Seen(yMax, z);
            var seen = HallKit.Put(t, piece, new Vector3((xMin + xMax) / 2, yMin, z), 1f, flipX, 0f,
                Align.Bottom, tint, flipY);
            if (seen == null)
                return null;
            // Put returns a renderer under a holder transform. Scaling and moving the holder keeps
            // the renderer's own offset within it.
            Transform holder = seen.transform.parent;
            Vector3 visible = HallKit.VisibleBounds(seen).size;
            // The ratio of box size to visible size makes the sprite fill the box exactly. The
            // 0.01 floor avoids dividing by zero on empty bounds.
            holder.localScale = Vector3.Scale(holder.localScale,
                new Vector3((xMax - xMin) / Math.Max(visible.x, 0.01f),
                            (yMax - yMin) / Math.Max(visible.y, 0.01f), 1f));
            // Measures again after scaling and re-centres on the box, so the fit does not depend
            // on where the sprite's pivot lies.
            Bounds got = HallKit.VisibleBounds(seen);
            holder.position += new Vector3((xMin + xMax) / 2 - got.center.x,
                (yMin + yMax) / 2 - got.center.y, 0f);
            return seen;
        }

        private static Vector2 NativeSize(string piece)
        {
            if (NativeSizes.TryGetValue(piece, out Vector2 cached))
                return cached;
            // This renderer exists for one reading and is then destroyed.
            var probe = new GameObject("probe").transform;
            // Drawn at scale 1 with no tint, so the bounds read are the sprite's native visible
            // size.
            SpriteRenderer r = HallKit.Put(probe, piece, Vector3.zero, 1, false, 0f,
                Align.Bottom, null, false);
            cached = r != null ? (Vector2)HallKit.VisibleBounds(r).size : Vector2.zero;
            // DestroyImmediate removes the probe at once, so it is never rendered.
            Object.DestroyImmediate(probe.gameObject);
            NativeSizes[piece] = cached;
            return cached;
        }

        private static void Column(Transform t, float x, float floor, float ceiling)
        {
            // A 1.5-wide column from 0.3 below the floor to 0.6 above the ceiling. Its cap at the
            // foot is 0.3 wider and sits slightly in front at z 1.5.
            Fit(t, WallB, x - 0.75f, x + 0.75f, floor - 0.3f, ceiling + 0.6f, 1.6f, flipX: false);
            Fit(t, WallCap, x - 0.75f - 0.15f, x + 0.75f + 0.15f, floor - 0.12f,
                floor + 1.1f, 1.5f);
        }

        private static void StatueSlot(Transform parent, BossEntry boss, Vector2 pos, System.Random rng)
        {
            var slot = new GameObject("Statue " + boss.id).transform;
            slot.SetParent(parent, false);
            slot.position = new Vector3(pos.x, pos.y, 0f);
            Wash(slot, SoftGlow, new Vector3(pos.x, pos.y + 2.6f, 2.4f),
                7f, 8f, new Color(1f, 0.86f, 0.66f, 0.16f));
            HallKit.Put(slot, DoorGlowGround, new Vector3(pos.x, pos.y - 0.6f, 1f),
                0.25f, false, 0f, Align.Bottom, new Color(1f, 0.85f, 0.65f, 0.45f), false);
            SpriteRenderer plinth = HallKit.Put(slot, Plinth, new Vector3(pos.x, pos.y - 0.1f, 0.03f),
                0.8f, false, 0f, Align.Bottom, null, false);
            // Sorting order -1 puts the plinth behind pieces at the default order.
            if (plinth != null)
                plinth.sortingOrder = -1;
            // The plinth's visible top, less 0.12, is the height given to HallStatue.Create.
            // Without a plinth it falls back to 1.2 above the slot.
            float top = plinth != null ? HallKit.VisibleBounds(plinth).max.y - 0.12f : pos.y + 1.2f;
            HallStatue.Create(slot, boss, pos, top);
        }

        private static void HangingLantern(Transform t, float x, float ceiling, System.Random rng)
        {
            // Chain length is drawn from 4.0 to 5.4, so adjacent lamps hang at uneven heights.
            // These pieces use Put, not Fit, so they get no depth correction.
            HangLamp(t, x, ceiling + 0.4f, Range(rng, 4.0f, 5.4f), 0.3f);
        }

        /// <summary>
        /// A lamp on a chain hanging from the given height.
        /// </summary>
        internal static void HangLamp(Transform t, float x, float beamY, float length, float z)
        {
            float lower = HangChain(t, x, beamY, length, z + 0.1f);
            // The lamp's top starts 0.12 above the chain's lower end, so the two overlap.
            Lamp(t, new Vector3(x, lower + 0.12f, z), 0.8f);
        }

        /// <summary>
        /// The chain alone; returns the height of its lower end.
        /// </summary>
        internal static float HangChain(Transform t, float x, float topY, float length, float z)
        {
            SpriteRenderer first = HallKit.Put(t, Chain, new Vector3(x, topY, z), 0.32f, false, 0f,
                Align.Top, null, false);
            if (first == null)
                return topY - length;
            // Links are spaced at 94% of a link's height, so each overlaps the one above.
            float step = HallKit.VisibleBounds(first).size.y * 0.94f;
            int links = Mathf.Max(1, Mathf.CeilToInt(length / step));
            for (int i = 1; i < links; i++)
                HallKit.Put(t, Chain, new Vector3(x, topY - i * step, z),
                    0.32f, false, 0f, Align.Top, null, false);
            // Returns the bottom of the last link. Example: link height 1, step 0.94, length 4
            // gives 5 links and an end at topY - 4.76. A missing chain returns topY - length, so
            // the lamp still lands near its intended height.
            return topY - (links - 1) * step - HallKit.VisibleBounds(first).size.y;
        }

        private static void Lamp(Transform t, Vector3 top, float size)
        {
            SpriteRenderer lamp = HallKit.Put(t, Lantern, top, size, false, 0f, Align.Top,
                Color.white, false);
            if (lamp == null)
                return;
            var got = HallKit.VisibleBounds(lamp);
            // The bug sits 30% of the way up from the lamp's visible bottom, just in front of the
            // lamp. The glow is placed further forward at z - 0.3.
            var at = new Vector3(got.center.x, got.min.y + got.size.y * 0.3f, top.z - 0.02f);
            HallKit.Put(t, LampBug, at, size * 0.8f, false, 0f, Align.Center, null, false);
            Wash(t, Glow, new Vector3(at.x, at.y, top.z - 0.3f),
                5.6f * size, 5.6f * size, HazeLamp);
        }

        internal static void Wash(Transform t, string piece, Vector3 center, float width, float height, Color color)
        {
            SpriteRenderer wash = HallKit.Put(t, piece, center, 1, false, 0f, Align.Center, color, false);
            if (wash == null)
                return;
            // Lowers the sorting order to at most -2 and never raises it, so washes stay behind
            // default-ordered pieces.
            wash.sortingOrder = Mathf.Min(wash.sortingOrder, HallKit.BackOrder);
            Transform holder = wash.transform.parent;
            Vector3 size = wash.bounds.size;
            holder.localScale = Vector3.Scale(holder.localScale,
                new Vector3(width / Mathf.Max(size.x, 0.01f),
                            height / Mathf.Max(size.y, 0.01f), 1f));
            // Scaling moves the renderer's bounds, so the holder is shifted afterwards to land the
            // bounds centre on the requested point.
            holder.position += center - wash.bounds.center;
        }

        // ------------------------------------------------------------------
        // the shafts

        private static void BlurPlaneAt(Transform parent, float z)
        {
            var go = new GameObject("BlurPlane");
            // The object stays inactive while its components are added, so BlurPlane's Awake and
            // OnEnable run only once the mesh filter and renderer exist.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.position = new Vector3(82.5f, 48f, z);
            // Scales the unit quad to a 495 × 288 plane centred on the hall.
            go.transform.localScale = new Vector3(495f, 288f, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BlurPlane>();
            go.SetActive(true);
        }

        private static Mesh Quad()
        {
            if (quad != null)
                return quad;
            quad = new Mesh { name = "SilkenPantheon Quad" };
            quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f),
                new Vector3(-0.5f, 0.5f), new Vector3(0.5f, 0.5f)
            };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            // Clockwise winding as seen from the negative z side, which Unity treats as
            // front-facing for a camera looking along +z.
            quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            quad.RecalculateBounds();
            // Keeps the static mesh from being removed by unused-asset unloading while this field
            // still refers to it.
            quad.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return quad;
        }

        private static void Shaft(Transform t, ShaftSide side)
        {
            // Shafts run the full height, from the lowest floor (act 4) to the top ceiling (act
            // 1).
            float floor = HallLayout.FloorY(4);
            float ceiling = HallLayout.CeilingY(1);
            // The outer wall is 4 wide and lies outside Outer on the shaft's side. It is flipped
            // for shafts whose Dir is negative.
            float standX = side.Dir > 0 ? side.Outer : side.Outer - 4f;
            WallColumn(t, standX, standX + 4f, floor - 4f, ceiling + 4f, 0.05f, side.Dir < 0);
            for (int level = 1; level <= 3; level++)
            {
                // Under each landing of levels 1 to 3, a 2.4-wide wall fills the gap between that
                // floor and the ceiling of the level below.
                float inner = side.Dir > 0 ? side.Landing - 2.4f : side.Landing;
                WallColumn(t, inner, inner + 2.4f, HallLayout.CeilingY(level + 1) - 0.1f, HallLayout.FloorY(level) + 0.1f,
                    -0.12f, side.Dir > 0);
            }

            float band = side.BandMin + 2.5f;
            Post(t, band, floor - 0.5f, ceiling + 0.5f, 0.3f);
            foreach ((float left, float right, float top) in HallLayout.Ledges(side))
                Fit(t, LedgePlat, left - 0.1f, right + 0.1f, top - 1.05f,
                    top + 0.06f, 0.1f, flipX: (left + right) / 2f < band);
            Fit(t, ThinPlank, side.Min - 0.05f, side.Max + 0.05f, floor - 0.95f,
                floor + 0.08f, -0.15f);
            foreach (int act in HallLayout.Acts)
            {
                float level = HallLayout.FloorY(act);
                Wash(t, Glow, new Vector3((side.Min + side.Max) / 2f, level + 5.0f, 6f), 11f, 12f, HazeWide);
            }
            Fit(t, ThinPlank, side.Min - 0.05f, side.Max + 0.05f, ceiling - 0.08f,
                ceiling + 0.95f, -0.2f, flipY: true);
        }

        internal static void Doorway(Transform door)
        {
            Vector3 pos = door.position;
            // Pieces are placed against a plate 0.9 below the door's position. Their z steps
            // toward the camera, putting the ground glow in front, then the door glow, then the
            // bell house.
            float plate = pos.y - 0.9f;
            HallKit.Put(door, BellHouse, new Vector3(pos.x, plate - 0.4f, 0.6f),
                0.72f, false, 0f, Align.Bottom, null, false);
            HallKit.Put(door, DoorGlow, new Vector3(pos.x, plate, 0.58f),
                0.8f, false, 0f, Align.Bottom, new Color(1f, 0.86f, 0.66f, 0.3f), false);
            HallKit.Put(door, DoorGlowGround, new Vector3(pos.x, plate - 0.6f, 0.56f),
                0.3f, false, 0f, Align.Bottom,
                new Color(1f, 0.85f, 0.65f, 0.6f), false);
        }

        // ------------------------------------------------------------------
        // plain blocks

        internal static void Mass(Transform block, Vector2 size)
        {
            // Sits 0.05 behind the block's own position, in opaque near-black.
            Block(block, "Masse", block.position + new Vector3(0f, 0f, 0.05f), size, MassColor);
        }

        internal static SpriteRenderer Block(Transform parent, string name, Vector3 position, Vector2 size, Color color)
        {
            SpriteRenderer block = Sprite(parent, name, HallKit.White, position, color);
            // Scale is set directly from size, replacing any earlier scale.
            block.transform.localScale = new Vector3(size.x, size.y, 1f);
            return block;
        }

        internal static SpriteRenderer Sprite(Transform parent, string name, UnityEngine.Sprite sprite, Vector3 position, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            // Every plain sprite shares the kit's material.
            renderer.sharedMaterial = HallKit.Plain();
            renderer.color = color;
            return renderer;
        }

        private static float Range(System.Random rng, float min, float max)
        {
            // Uniform value from min up to, but not including, max.
            return min + (float)rng.NextDouble() * (max - min);
        }
    }
}
