/*
 * Fixes the hall's geometry in world units: four floors 20 units apart, a shaft against each side
 * wall and statue slots along each floor. Each shaft holds a cabin beside its landing and a band
 * of ledges toward the outer wall. ShaftSide derives every shaft edge from HallLayout constants
 * and its direction, and HallLayout turns an act number into heights, ledge steps and slots.
 */
using System.Collections.Generic;
using SilkenPantheon.Data;
using UnityEngine;

namespace SilkenPantheon.Hall
{
    // Géographie du hall : quatre étages réunis par deux conduits, à gauche et à droite.
    public readonly struct ShaftSide
    {
        /// <summary>
        /// 1 for the right shaft and -1 for the left, as in Right and Left below.
        /// </summary>
        public readonly int Dir;
        public ShaftSide(int dir)
            { Dir = dir; }

        public string Name => Dir >= 0 ? "droite" : "gauche";
        public float Landing => Dir >= 0 ? HallLayout.RightShaftLeft : HallLayout.LeftShaftRight;
        public float Outer => Dir >= 0 ? HallLayout.RightWall : HallLayout.LeftWall;
        /// <summary>
        /// Right: landing 146, cabin 146 to 152, band 152 to 157, call point 143. Left: landing 19,
        /// cabin 13 to 19, band 8 to 13, call point 22. Cabin and band together fill the 11-unit
        /// shaft.
        /// </summary>
        public float CabinMin => Dir >= 0 ? Landing : Landing - HallLayout.CabinWidth;
        public float CabinMax => CabinMin + HallLayout.CabinWidth;
        public float CabinCenter => CabinMin + HallLayout.CabinWidth / 2f;
        public float BandMin => Dir >= 0 ? CabinMax : Outer;
        public float BandMax => BandMin + HallLayout.LedgeBand;

        // Point d'appel : trois unités depuis le palier, vers l'intérieur du hall.
        public float CallX => Landing - Dir * 3f;

        public float Min => Mathf.Min(Landing, Outer);
        public float Max => Mathf.Max(Landing, Outer);
    }

    public static class HallLayout
    {
        public const float Width = 165f;
        public const float Height = 96f;
        public const float LeftWall = 8f;
        public const float RightWall = 157f;
        public const float CorridorHeight = 14f;
        public const float SlabThickness = 6f;
        public const float CabinWidth = 6f;
        public const float LedgeBand = 5f;
        public const float ShaftWidth = 11f;
        public const float RightShaftLeft = RightWall - ShaftWidth;
        public const float RightShaftRight = RightWall;
        public const float LeftShaftLeft = LeftWall;
        public const float LeftShaftRight = LeftWall + ShaftWidth;

        public const float CorridorLeft = LeftShaftRight;      // 19
        public const float CorridorRight = RightShaftLeft;     // 146
        public const float StatuesLeft = 42f;
        public const float StatuesRight = 140f;

        public const float EntranceX = CorridorLeft + 10.5f;
        public const float BenchX = CorridorLeft + 17.5f;
        public const float LedgeStep = 3.3333333f;             // six marches par étage de 20 u
        public const float LedgeWidth = 2.2f;

        /// <summary>
        /// Act 1 is the top floor, with floors at y 70, 50, 30 and 10 for acts 1 to 4. Other act
        /// numbers extend the same spacing.
        /// </summary>
        public static float FloorY(int act) => 10f + (4 - act) * 20f;
        public static float CeilingY(int act) => FloorY(act) + CorridorHeight;

        public static float CameraY(int act) => FloorY(act) + 6.6f;

        public static readonly ShaftSide Left = new ShaftSide(-1);
        public static readonly ShaftSide Right = new ShaftSide(1);
        public static readonly ShaftSide[] Shafts = { Left, Right };
        public static readonly int[] Acts = { 1, 2, 3, 4 };

        // Marches d'un conduit, du bas vers le haut, alternant entre le bord extérieur
        // et le bord intérieur de la bande.
        public static IEnumerable<(float Left, float Right, float Top)> Ledges(ShaftSide side)
        {
            // Even steps sit at the band edge nearer the cabin and odd steps at the outer wall:
            // 10.8 and 8 on the left, 152 and 154.8 on the right.
            float inner0 = side.Dir > 0 ? side.BandMin : side.BandMax - LedgeWidth;
            float outer0 = side.Dir > 0 ? side.BandMax - LedgeWidth : side.BandMin;
            // 60 units from act 4 up to act 1 at 3.333 per step gives 18 steps. Every sixth top
            // lands on a floor, and the last one at 70.
            int count = Mathf.RoundToInt((FloorY(1) - FloorY(4)) / LedgeStep);
            for (int n = 1; n <= count; n++)
            {
                float x0 = n % 2 == 0 ? inner0 : outer0;
                yield return (x0, x0 + LedgeWidth, FloorY(4) + n * LedgeStep);
            }
        }

        // Statues réparties à pas égal entre StatuesLeft et StatuesRight, au sol de l'acte.
        public static List<(BossEntry entry, Vector2 top)> StatueSlots(int act)
        {
            var entries = new List<BossEntry>(BossRegistry.ForAct(act));
            var slots = new List<(BossEntry entry, Vector2 top)>(entries.Count);

            // Max keeps the division valid for an act with no boss, which then gets no slot. With
            // four bosses, step is 24.5 and tops sit at x 54.25, 78.75, 103.25 and 127.75, each
            // centered in its share.
            float step = (StatuesRight - StatuesLeft) / Mathf.Max(1, entries.Count);
            for (int i = 0; i < entries.Count; i++)
                slots.Add((entries[i], new Vector2(StatuesLeft + step * (i + 0.5f), FloorY(act))));

            return slots;
        }
    }
}
