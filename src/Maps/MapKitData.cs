using System;

namespace CrossverseCards.Maps
{
    /// <summary>
    /// Marks a class whose static Build() returns a MapKitMap. MapKit.Start builds and registers
    /// every marked class in this assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class MapKitDataAttribute : Attribute
    {
    }

    /// <summary>
    /// A whole map. Piece, key, spawn and layer values are world units, centres and degrees;
    /// WidthPx, HeightPx and ViewportPx are map pixels, ViewportPx being the 40 world units the
    /// camera shows top to bottom.
    /// </summary>
    internal sealed class MapKitMap
    {
        public string Key;
        public string Id;
        public string Name;
        public string DressId;
        public int WidthPx;
        public int HeightPx;
        public int ViewportPx;
        public int ObjectCount;
        public int RefObject;
        public float RefX;
        public float RefY;
        public bool HideThemeParticles;
        public MapKitPiece[] Pieces;
        public MapKitRope[] Ropes;
        public MapKitSpawn[] Spawns;
        public MapKitLayer[] Layers;
    }

    /// <summary>
    /// A map object of a MapKitKind. Keys null means a static piece; Active false loads it switched
    /// off.
    /// </summary>
    internal sealed class MapKitPiece
    {
        public int Kind;
        public float X;
        public float Y;
        public float W;
        public float H;
        public float Rot;
        public MapKitKey[] Keys;
        public bool Active;
    }

    /// <summary>
    /// A pose of a keyed piece, reached from the previous key in Seconds along the Ease code (0
    /// linear, 1 ease in, 2 ease out, 3 ease in-out). Key 0 is the piece's own pose, held for its
    /// Seconds once at the start.
    /// </summary>
    internal sealed class MapKitKey
    {
        public float X;
        public float Y;
        public float W;
        public float H;
        public float Rot;
        public float Seconds;
        public int Ease;
    }

    /// <summary>A rope; no map has one yet, so it carries no values.</summary>
    internal sealed class MapKitRope
    {
    }

    internal sealed class MapKitSpawn
    {
        public int Id;
        public int Team;
        public float X;
        public float Y;
    }

    /// <summary>
    /// A sprite of a MapKitLayerKind layer (Sprite null: a plain fill in Rgba) with a
    /// MapKitLayerKind motion. PieceIndex -1 means the layer stands alone; otherwise it follows
    /// that piece. A negative W mirrors the sprite. A, B and C feed the motion: Spin turns A
    /// degrees a second; Bob, Drift, Sway and Pulse swing by A (world units, world units, degrees,
    /// a scale fraction) over a period of B seconds; Flicker dims by up to A of its alpha over B
    /// seconds. C is a phase in seconds added to the clock.
    /// </summary>
    internal sealed class MapKitLayer
    {
        public int Kind;
        public string Sprite;
        public float X;
        public float Y;
        public float W;
        public float H;
        public float Rot;
        public int Id;
        public uint Rgba;
        public int PieceIndex;
        public int Motion;
        public float A;
        public float B;
        public float C;
    }

    /// <summary>Short builders used by the generated map files.</summary>
    internal static class MK
    {
        internal static MapKitPiece P(int kind, float x, float y, float w, float h, float rot, MapKitKey[] keys, bool active)
        {
            return new MapKitPiece { Kind = kind, X = x, Y = y, W = w, H = h, Rot = rot, Keys = keys, Active = active };
        }

        internal static MapKitKey K(float x, float y, float w, float h, float rot, float seconds, int ease)
        {
            return new MapKitKey { X = x, Y = y, W = w, H = h, Rot = rot, Seconds = seconds, Ease = ease };
        }

        internal static MapKitSpawn S(int id, int team, float x, float y)
        {
            return new MapKitSpawn { Id = id, Team = team, X = x, Y = y };
        }

        internal static MapKitLayer L(int layerKind, string sprite, float x, float y, float w, float h, float rot, int id, uint rgba, int pieceIndex, int motion, float a, float b, float c)
        {
            return new MapKitLayer
            {
                Kind = layerKind, Sprite = sprite, X = x, Y = y, W = w, H = h, Rot = rot, Id = id,
                Rgba = rgba, PieceIndex = pieceIndex, Motion = motion, A = a, B = b, C = c
            };
        }
    }
}
