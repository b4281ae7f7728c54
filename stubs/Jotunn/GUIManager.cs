// Stand-in for Jotunn's GUIManager: builds the UI elements the mod asks for under one front canvas, and counts input blocks.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager s_instance;
        private static GameObject s_front;
        private static int s_blocks;

        public static GUIManager Instance => s_instance ?? (s_instance = new GUIManager());

        // Stand-in only: set by the host to run as a headless server.
        public static bool Headless { get; set; }

        // Stand-in only: whether any BlockInput(true) is still outstanding.
        public static bool InputBlocked => s_blocks > 0;

        public static bool IsHeadless() => Headless;

        public static void BlockInput(bool block) => s_blocks = block ? s_blocks + 1 : Math.Max(0, s_blocks - 1);

        public static GameObject CustomGUIFront
        {
            get
            {
                if (Headless) return null;
                if (s_front == null) s_front = new GameObject("CustomGUIFront", typeof(RectTransform));
                return s_front;
            }
        }

        private Font m_font;

        /// <summary>
        /// Only a new, empty Font bearing that name is made here, whereas Jotunn hands back the
        /// game's own font.
        /// </summary>
        public Font AveriaSerifBold => m_font != null ? m_font : m_font = new Font("AveriaSerifLibre-Bold");

        public Color ValheimOrange => new Color(1f, 0.631f, 0.235f, 1f);

        /// <summary>
        /// The draggable argument is ignored here. Jotunn makes the panel draggable when it is
        /// true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable) =>
            Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        /// <summary>
        /// addContentSizeFitter is ignored here, whereas Jotunn adds a ContentSizeFitter to the
        /// text when it is true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Element("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text label = go.GetComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            GameObject go = Element("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, 0f, 0f, false)
                .GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var middle = new Vector2(0.5f, 0.5f);
            return Element("Toggle", parent, middle, middle, Vector2.zero, width, height, typeof(Image), typeof(Toggle));
        }

        public static void Reset()
        {
            if (s_front != null) Object.DestroyImmediate(s_front);
            s_front = null;
            s_blocks = 0;
            Headless = false;
            s_instance = null;
        }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
