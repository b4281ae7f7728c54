/*
 * Builds one in-game window, the first time it is needed, with GUIManager's helpers, and points
 * every button and toggle at a Request call on whichever camp is on show. Show builds the window
 * if needed, records the camp in Current, blocks game input and fills the widgets. After that, a
 * MonoBehaviour on the window root refreshes it every half second and closes it when the camp is
 * no longer valid, on Escape, or when the local player is more than 12 m away. The s_syncing flag
 * stops Refresh's own toggle writes from being sent back to the camp as requests. OnDestroy clears
 * the shared static state, so the next Show rebuilds the window.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace LumberCampMod
{
    /// <summary>
    /// The camp's panel: one woodpanel, built once with Jotunn's GUIManager so the game's own
    /// window frame, buttons, toggles and fonts are reused. It is constructed lazily, and not
    /// at all on a headless server.
    /// </summary>
    internal static class CampPanel
    {
        /// <summary>
        /// The camp on show; set only by Show and cleared by Hide and OnDestroy, so it is non-null
        /// exactly while the panel is open for a camp.
        /// </summary>
        public static LumberCamp Current { get; private set; }

        private const float Width = 480f;
        /// <summary>
        /// Vertical distance between two button rows in the layout.
        /// </summary>
        private const float RowStep = 36f;

        /// <summary>
        /// Colour for labels of disabled toggles and for the gate note.
        /// </summary>
        private static readonly Color Greyed = new Color(0.55f, 0.52f, 0.47f, 0.7f);

        /// <summary>
        /// Null until EnsureBuilt succeeds and again after the root is destroyed; EnsureBuilt
        /// rebuilds whenever it is null.
        /// </summary>
        private static GameObject s_root;
        private static Text s_status;
        private static Text s_gateNote;
        private static Text s_pauseLabel;
        private static Text s_radiusLabel;
        private static Control s_replant;
        /// <summary>
        /// One toggle per family id in TreeFamilies.All, filled by EnsureBuilt and read by Refresh.
        /// </summary>
        private static readonly Dictionary<string, Control> s_families = new Dictionary<string, Control>();
        /// <summary>
        /// True while Refresh writes isOn; changing isOn fires onValueChanged, and without this
        /// guard the handlers would echo each value back to the camp as a request.
        /// </summary>
        private static bool s_syncing;
        /// <summary>
        /// Time.time at or after which Update calls Refresh again.
        /// </summary>
        private static float s_refreshAt;

        /// <summary>
        /// Pairs a toggle with its separate label so both can be greyed out together.
        /// </summary>
        private sealed class Control
        {
            public Toggle Widget;
            public Text Label;

            /// <summary>
            /// Enabled makes the toggle clickable with an orange label; disabled blocks clicks and
            /// uses Greyed. Either widget may be null if AddToggle did not find it.
            /// </summary>
            public void SetEnabled(bool enabled)
            {
                if (Widget != null) Widget.interactable = enabled;
                if (Label != null) Label.color = enabled
                    ? GUIManager.Instance.ValheimOrange
                    : Greyed;
            }
        }

        /// <summary>
        /// Does nothing for a null camp or on a headless server. If the GUI is not ready, it logs a
        /// warning and leaves Current unchanged. Called while already open, it switches the panel
        /// to the new camp.
        /// </summary>
        public static void Show(LumberCamp camp)
        {
            if (camp == null || GUIManager.IsHeadless()) return;

            EnsureBuilt();
            if (s_root == null)
            {
                LumberCampPlugin.Log.LogWarning("Camp panel could not be built; Jotunn's GUI is not ready.");
                return;
            }

            Current = camp;
            s_root.SetActive(true);
            GUIManager.BlockInput(true);
            Refresh();
        }

        /// <summary>
        /// Input is released only if a camp was being shown, so a Hide with nothing open makes no
        /// BlockInput call.
        /// </summary>
        public static void Hide()
        {
            if (s_root != null) s_root.SetActive(false);
            if (Current != null)
            {
                Current = null;
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>
        /// Copies the camp's state into the widgets and schedules the next refresh 0.5 s later. A
        /// family whose boss is not defeated is shown off and greyed, whatever the camp has
        /// checked, and is queued for the gate note as (display name, boss name).
        /// </summary>
        private static void Refresh()
        {
            if (Current == null || s_root == null) return;
            s_refreshAt = Time.time + 0.5f;

            s_status.text = Current.StatusSummary();
            s_pauseLabel.text = Current.Paused ? "Resume work" : "Pause work";
            s_radiusLabel.text = string.Format("Radius: {0:0} m", Current.Radius);

            s_syncing = true;
            s_replant.Widget.isOn = Current.Replant;

            var locked = new List<KeyValuePair<string, string>>();
            foreach (var pair in s_families)
            {
                bool defeated = LumberCampConfig.BossDefeated(pair.Key);
                pair.Value.Widget.isOn = defeated && Current.IsFamilyChecked(pair.Key);
                pair.Value.SetEnabled(defeated);
                if (!defeated) locked.Add(new KeyValuePair<string, string>(
                    TreeFamilies.DisplayName(pair.Key),
                    LumberCampConfig.BossName(LumberCampConfig.BossFor(pair.Key))));
            }
            s_syncing = false;

            s_gateNote.text = GateNote(locked);
        }

        /// <summary>
        /// Returns an empty string when nothing is locked. For locked pairs (A, X), (B, X), (C, Y)
        /// the result is "A, B wait on X.  C waits on Y.", with bosses in first-seen order and two
        /// spaces between sentences.
        /// </summary>
        private static string GateNote(List<KeyValuePair<string, string>> locked)
        {
            if (locked.Count == 0) return string.Empty;

            // Group the locked families by the boss they are waiting on, so the note holds
            // one sentence per boss.
            var bosses = new List<string>();
            // The separate bosses list keeps first-seen order, which the dictionary's enumeration
            // does not promise.
            var familiesByBoss = new Dictionary<string, List<string>>();
            foreach (var pair in locked)
            {
                List<string> families;
                if (!familiesByBoss.TryGetValue(pair.Value, out families))
                {
                    families = new List<string>();
                    familiesByBoss[pair.Value] = families;
                    bosses.Add(pair.Value);
                }
                families.Add(pair.Key);
            }

            var note = new StringBuilder();
            foreach (string boss in bosses)
            {
                if (note.Length > 0) note.Append("  ");
                var families = familiesByBoss[boss];
                note.Append(string.Join(", ", families.ToArray()) + " " + (families.Count == 1 ? "waits" : "wait") + " on " + boss + ".");
            }
            return note.ToString();
        }

        /// <summary>
        /// Returns early if already built, and leaves s_root null if GUIManager or its front canvas
        /// is missing, which Show treats as failure. Lays widgets out top-down with y as a negative
        /// offset from the top edge, then resizes the panel to fit; the height of 100 passed here
        /// is replaced at the end.
        /// </summary>
        private static void EnsureBuilt()
        {
            if (s_root != null) return;
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;

            s_root = GUIManager.Instance.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                Width, 100f, true);

            // Kept hidden until Show; the behaviour's Update runs only while the root is active.
            s_root.SetActive(false);
            s_root.AddComponent<PanelBehaviour>();

            var parent = s_root.transform;
            // Drops entries left over from an earlier build.
            s_families.Clear();

            float y = -34f;
            AddText(parent, "Lumber Camp", 0f, y, 440f, 30f, 22, TextAnchor.MiddleCenter);
            y -= 40f;

            // Place centres the text on the given point, so y - 44 with height 110 puts its top 11
            // above y.
            s_status = AddText(parent, string.Empty, 0f, y - 44f, 430f, 110f, 14, TextAnchor.UpperLeft);
            y -= 118f;

            Section(parent, "Lumberjacks", ref y);
            // The button's Text is kept so Refresh can switch it between Pause work and Resume
            // work.
            s_pauseLabel = AddButton(parent, "Pause work", -110f, y, 205f, 30f,
                () => { if (Current != null) Current.RequestSetPaused(!Current.Paused); });
            AddButton(parent, "Hire a lumberjack", 110f, y, 205f, 30f,
                () => { if (Current != null) Current.RequestAddWorker(); });
            y -= RowStep;
            AddButton(parent, "Send one home", -110f, y, 205f, 30f,
                () => { if (Current != null) Current.RequestRemoveWorker(); });
            AddButton(parent, "Store wood now", 110f, y, 205f, 30f,
                () => { if (Current != null) Current.RequestDepositNow(); });
            y -= RowStep;

            Section(parent, "Storage", ref y);
            AddButton(parent, "Add nearest chest", -110f, y, 205f, 30f,
                () => { if (Current != null) Current.RequestAddChest(); });
            AddButton(parent, "Clear chests", 110f, y, 205f, 30f,
                () => { if (Current != null) Current.RequestClearChests(); });
            y -= RowStep;

            Section(parent, "Work area", ref y);
            AddButton(parent, "-", -150f, y, 44f, 30f, () => Adjust(-10f));
            s_radiusLabel = AddText(parent, string.Empty, 0f, y, 200f, 30f, 15, TextAnchor.MiddleCenter);
            AddButton(parent, "+", 150f, y, 44f, 30f, () => Adjust(+10f));
            y -= RowStep;

            s_replant = AddToggle(parent, "Replant a sapling after clearing a stump",
                -206f, y, on => { if (!s_syncing && Current != null) Current.RequestSetReplant(on); });
            y -= RowStep;

            Section(parent, "Trees to cut", ref y);
            int rows = 0;
            // Three columns 150 apart starting at x = -206; for example i = 4 gives column 1, row
            // 1, at x = -56 and y - 30. Seven families give rows = 3, so y then drops by 94.
            for (int i = 0; i < TreeFamilies.All.Length; i++)
            {
                // Declared inside the loop, so each toggle's lambda captures its own family.
                string family = TreeFamilies.All[i];
                int column = i % 3;
                int row = i / 3;
                rows = Mathf.Max(rows, row + 1);

                float familyX = -206f + column * 150f;
                float familyY = y - row * 30f;
                s_families[family] = AddToggle(parent, TreeFamilies.DisplayName(family),
                    familyX, familyY, on => { if (!s_syncing && Current != null) Current.RequestSetFamily(family, on); });
            }
            y -= rows * 30f + 4f;

            s_gateNote = AddText(parent, string.Empty, 0f, y - 14f, 430f, 54f, 13, TextAnchor.UpperLeft);
            s_gateNote.color = Greyed;
            y -= 64f;

            AddButton(parent, "Close", 0f, y, 205f, 30f, Hide);
            y -= 42f;

            // y is negative after the layout, so -y is the total height used.
            s_root.GetComponent<RectTransform>().sizeDelta = new Vector2(Width, -y);
        }

        /// <summary>
        /// Requests the current radius plus delta; no bound is applied here.
        /// </summary>
        private static void Adjust(float delta)
        {
            if (Current != null) Current.RequestSetRadius(Current.Radius + delta);
        }

        /// <summary>
        /// Adds a 4-unit gap, a centred title, and moves y 30 further down.
        /// </summary>
        private static void Section(Transform parent, string title, ref float y)
        {
            y -= 4f;
            AddText(parent, title, 0f, y, 440f, 24f, 16, TextAnchor.MiddleCenter);
            y -= 30f;
        }

        /// <summary>
        /// Anchors to the parent's top centre, so x is measured from the centre and y from the top
        /// edge. This overrides whatever position the GUIManager call set.
        /// </summary>
        private static void Place(GameObject go, float x, float y, float width, float height, Vector2 pivot)
        {
            var rect = go.GetComponent<RectTransform>();
            if (rect == null) return;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = pivot;
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static Text AddText(Transform parent, string text, float x, float y, float width, float height, int size, TextAnchor alignment)
        {
            var gui = GUIManager.Instance;
            var go = gui.CreateText(
                text, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(x, y),
                gui.AveriaSerifBold, size, gui.ValheimOrange, true, Color.black,
                width, height, false);

            var label = go.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.alignment = alignment;
                // Text wraps across the given width and may spill below the box instead of being
                // cut off.
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Overflow;
            }
            Place(go, x, y, width, height, new Vector2(0.5f, 0.5f));
            return label;
        }

        private static Text AddButton(Transform parent, string label, float x, float y, float width, float height, UnityEngine.Events.UnityAction action)
        {
            var go = GUIManager.Instance.CreateButton(
                label, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(x, y),
                width, height);
            Place(go, x, y, width, height, new Vector2(0.5f, 0.5f));

            var button = go.GetComponentInChildren<Button>(true);
            if (button != null) button.onClick.AddListener(action);
            return go.GetComponentInChildren<Text>(true);
        }

        private static Control AddToggle(Transform parent, string label, float x, float y, UnityEngine.Events.UnityAction<bool> onChanged)
        {
            const float box = 26f;
            var toggle = GUIManager.Instance.CreateToggle(parent, box, box);
            Place(toggle, x, y, box, box, new Vector2(0.5f, 0.5f));

            var toggleWidget = toggle.GetComponentInChildren<Toggle>(true);
            if (toggleWidget != null) toggleWidget.onValueChanged.AddListener(onChanged);

            var gui = GUIManager.Instance;
            var text = gui.CreateText(
                label, parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(x + 18f, y),
                gui.AveriaSerifBold, 13, gui.ValheimOrange, true, Color.black,
                400f, 26f, false);
            var labelWidget = text.GetComponentInChildren<Text>(true);
            if (labelWidget != null)
            {
                labelWidget.alignment = TextAnchor.MiddleLeft;
                // Labels do not wrap, so a long label stays on one line.
                labelWidget.horizontalOverflow = HorizontalWrapMode.Overflow;
            }
            Place(text, x + 18f, y, 400f, 26f, new Vector2(0f, 0.5f));

            return new Control { Widget = toggleWidget, Label = labelWidget };
        }

        /// <summary>
        /// Lives on s_root, so it runs only while the panel is active and is destroyed with it.
        /// </summary>
        private sealed class PanelBehaviour : MonoBehaviour
        {
            private void Update()
            {
                if (Current == null) return;

                // Close the panel when its camp is gone, on Escape, or once the player walks away.
                if (!Current.IsValid || Input.GetKeyDown(KeyCode.Escape))
                {
                    Hide();
                    return;
                }

                // A missing local player also closes the panel.
                var player = Player.m_localPlayer;
                if (player == null
                    || Vector3.Distance(player.transform.position, Current.transform.position) > 12f)
                {
                    Hide();
                    return;
                }

                // Throttles Refresh to the interval set in Refresh.
                if (Time.time >= s_refreshAt) Refresh();
            }

            /// <summary>
            /// Releases input if a camp was open, then resets the static state so the next Show
            /// builds a fresh panel.
            /// </summary>
            private void OnDestroy()
            {
                if (Current != null) GUIManager.BlockInput(false);
                Current = null;
                s_root = null;
                s_families.Clear();
            }
        }
    }
}
