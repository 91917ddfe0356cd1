/*
 * Plain data types that the shelf and shuffle code share: floor bays, shelf lights and their blink
 * modes, shelf placement plans, item spots and seasonal themes, plus a static holder for the
 * host's hooks. None of these types has any behaviour, and the structs and enums take their zero
 * values until they are filled in, so an unset blink mode reads as Steady and an unset layer reads
 * as Solid.
 */
using System;
using UnityEngine;

namespace ExtraShopItems
{
    // A free stretch of floor along a wall, measured on the column it belongs to.
    internal struct Bay
    {
        public int Column;
        public float Z0;
        public float Z1;
        public float Y0;
        public float Y1;
    }

    internal enum Blinky
    {
        Steady = 0,
        Chase = 1,
        Twinkle = 2,
        Wave = 3,
        Flame = 4,
        Burst = 5,
    }

    internal enum Layer
    {
        Solid = 0,
        Shiny = 1,
        Glow = 2,
        Blink = 3,
        Blink2 = 4,
    }

    // One light on a shelf: where it sits, how big it is and how it blinks.
    internal struct LightDot
    {
        public Vector3 Pos;
        public float Size;
        public Color Color;
        public Blinky Mode;
        public int Index;
        public float Phase;
        public float Stretch;
        public float Speed;
        public Color Color2;
    }

    internal enum Motion
    {
        None = 0,
        Twinkle = 1,
        Flicker = 2,
        Pulse = 3,
        Marquee = 4,
    }

    // Hooks the host plugin sets for logging and for shelves being taken away.
    internal static class ShelfEnv
    {
        /// <summary>
        /// Each hook stays null until the host assigns it, and invoking a null delegate throws, so
        /// callers must check for null first.
        /// </summary>
        internal static Action<string> Log;
        internal static Action<string> Warn;
        internal static Action<Shelf> Removed;
    }

    internal struct ShelfPlan
    {
        public Vector3 Pos;
        public float Yaw;
        public string Id;
        public string Layout;
        public int Clear;
    }

    /// <summary>
    /// This is the only public type here, and Auto is 0, so a ShelfTheme field that was never set
    /// reads as Auto.
    /// </summary>
    public enum ShelfTheme
    {
        Auto = 0,
        Classic = 1,
        Christmas = 2,
        Halloween = 3,
        Spring = 4,
        Easter = 5,
        NewYear = 6,
    }

    internal struct SpotDef
    {
        public SemiFunc.itemVolume Type;
        public Vector3 Pos;
        public float Yaw;
        public int Column;
    }
}
