// Stand-in for the engine's input, textures, sprites, fonts, attributes and log.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None, Escape }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_next = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        // Stand-in only: the host presses a key, which reads as down during the next frame.
        public static void Press(KeyCode key) => s_next.Add(key);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        internal static void BeginFrame()
        {
            s_down.Clear();
            s_down.UnionWith(s_next);
            s_next.Clear();
        }

        internal static void EndFrame() => s_down.Clear();
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Texture2D : Object
    {
        private Color[] m_pixels;

        public int width { get; }
        public int height { get; }
        public bool isReadable { get; private set; } = true;
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// The format and mipChain arguments are ignored, and no mipmaps are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            if (colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels needs width x height colours");
            m_pixels = (Color[])colors.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Apply only marks the texture unreadable here. The engine also uploads the pixels to
            // the graphics card.
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// pixelsPerUnit is ignored and not stored, whereas the engine's sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name ?? string.Empty };
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip) { this.tooltip = tooltip; }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }
}
