/*
 * Holds the plain data a shelf is drawn from: palette colours, one named animation piece, and
 * ShelfLook. ShelfLook carries a shelf's theme, amount, glow and switches, and answers whether an
 * animation is on and how many of something to make.
 */
using System;
using UnityEngine;

namespace ExtraShopItems
{
    internal sealed class Palette
    {
        public Color Frame, Board, Back, Trim, Header, Strip, Lamp, Accent;
    }

    /// <summary>One foldable animation on a shelf, named the way the config shows it.</summary>
    internal sealed class Piece
    {
        public ShelfTheme Theme;
        public string Id, Label, Description;
        public string Key { get { return Theme + "." + Id; } }
        public string ConfigName { get { return Themes.Title(Theme) + " - " + Label; } }
    }

    /// <summary>How much of each theme a shelf has. The per-animation switches still apply on top of it.</summary>
    internal sealed class ShelfLook
    {
        internal static readonly float[] Amounts = { 0f, 0.5f, 1f, 1.6f };
        public ShelfTheme Theme;
        public bool Log;
        public int Variant;
        public bool Lamps = true;
        public bool Animate = true;
        /// <summary>Which animations survive it. Null is everything on.</summary>
        public Func<Piece, bool> PieceOn;

        /// <summary>
        /// Any piece that Themes.Find does not know is treated as on, and so is every piece when
        /// PieceOn is null.
        /// </summary>
        internal bool On(ShelfTheme t, string id)
        {
            // Amount 0 is every animation off at once.
            if (Amount <= 0f) return false;
            var p = Themes.Find(t, id);
            return p == null || PieceOn == null || PieceOn(p);
        }

        public float Amount = 1f;
        public float Glow = 1.6f;

        /// <summary>Counts scale with the amount, never below one.</summary>
        internal int Count(int normal) { return Mathf.Max(1, Mathf.RoundToInt(normal * Amount)); }
    }
}
