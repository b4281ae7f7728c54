/*
 * Exercises the camp panel the way a player does: it opens the panel through Player.Interact,
 * finds controls by their visible text, presses them, then checks the camp's state and the
 * player's last message. Label, Press, Toggle and StatusText search GUIManager.CustomGUIFront
 * again on every call, so each one sees the panel as it stands after the latest step rather than a
 * copy held from earlier. Several tests check that opening the panel blocks input and that each
 * way of closing it gives that block back.
 */
using System.Linq;
using Jotunn.Managers;
using LumberCampMod;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LumberCampTests
{
    public class PanelTests : CampTest
    {
        /// <summary>
        /// Single throws if no Text, or more than one, carries exactly this string, so every label
        /// a test presses or reads must be unique on the panel at that moment.
        /// </summary>
        private static Text Label(string text) =>
            GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Single(t => t.text == text);

        /// <summary>
        /// The Button is found by walking up from the label, so this only works while each label
        /// sits somewhere under its own button.
        /// </summary>
        private static void Press(string label) => Label(label).GetComponentInParent<Button>().Press();

        // The replant toggle comes first, then one per tree family in TreeFamilies.All's order.
        private static Toggle Toggle(int index) => GUIManager.CustomGUIFront.GetComponentsInChildren<Toggle>()[index];

        /// <summary>
        /// The status line is picked out by its first word; First throws if the camp shows neither
        /// "Working" nor "Paused".
        /// </summary>
        private static string StatusText => GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().First(t => t.text.StartsWith("Working") || t.text.StartsWith("Paused")).text;

        [Fact]
        public void HoverAndUse_ShowTheCampAndOpenThePanel_NotOnAHeldKey()
        {
            // The hover text has three lines: the name, the status summary (40 m is the starting
            // radius that the radius buttons below change), and the use-key hint.
            Assert.Equal("Lumber Camp\nWorking · Lumberjacks: 1 · Chests: 0 · Radius: 40 m\n[<color=yellow><b>E</b></color>] Open camp",
                Camp.GetHoverText());
            // The first bool marks the held-key case, and a held key must not open the panel.
            Player.Interact(Camp.gameObject, true, false);
            Assert.Null(CampPanel.Current);

            Player.Interact(Camp.gameObject, false, false);
            Assert.Same(Camp, CampPanel.Current);
            // An open panel holds an input block, which Close, Escape and the other closing paths
            // must give back.
            Assert.True(GUIManager.InputBlocked);
            Assert.Equal(Camp.StatusSummary(), StatusText);
            Assert.Equal("Radius: 40 m", Label("Radius: 40 m").text);
        }

        [Fact]
        public void Headless_TheCampOpensNoPanel()
        {
            // In headless mode Interact still reports success, but no panel is built and input
            // stays free. The flag is reset at the end so that later panel tests build a GUI.
            GUIManager.Headless = true;
            Assert.True(Camp.Interact(Player, false, false));
            Assert.Null(CampPanel.Current);
            Assert.False(GUIManager.InputBlocked);
            GUIManager.Headless = false;
        }

        [Fact]
        public void Controls_EachChangeTheCampThroughItsRequest()
        {
            Player.Interact(Camp.gameObject, false, false);

            Press("Pause work");
            Assert.True(Camp.Paused);
            // The test steps 0.6 s before it looks up "Resume work", the same wait the toggle test
            // below uses for the panel to show a change.
            Step(0.6f);
            Press("Resume work");
            Assert.False(Camp.Paused);

            // The camp starts with one lumberjack, so the second hire succeeds and the third is
            // refused at this camp's limit of 2.
            Press("Hire a lumberjack");
            Assert.Equal(2, Camp.WorkerCount);
            Press("Hire a lumberjack");
            Assert.Equal("This camp employs at most 2 lumberjacks", Player.m_messages.Last());
            Press("Send one home");
            Assert.Equal(1, Camp.WorkerCount);
            Assert.Equal("Lumberjack sent home (1 left). It dropped what it carried.", Player.m_messages.Last());

            // DepositRequest is a counter, so the test compares it with its value before the press
            // instead of a fixed number.
            int request = Camp.DepositRequest;
            Press("Store wood now");
            Assert.Equal(request + 1, Camp.DepositRequest);

            // The chest at (-14, 0, -16) lies about 21.3 m out (√452), just past the 20 m reach.
            // The one at (4, 0, 3) lies 5 m out. After the near chest is taken, the only chest
            // left is the far one, so a second press finds nothing.
            Press("Add nearest chest");
            Assert.Equal("No unassigned chest within 20 m of the camp", Player.m_messages.Last());
            PlaceChest(new Vector3(-14f, 0f, -16f));
            Container near = PlaceChest(new Vector3(4f, 0f, 3f));
            Press("Add nearest chest");
            Assert.Equal(near.transform.position, Camp.ChestPositions().Single());
            Press("Add nearest chest");
            Assert.Equal("No unassigned chest within 20 m of the camp", Player.m_messages.Last());
            Press("Clear chests");
            Assert.Equal(0, Camp.ChestCount);

            // Each press moves the radius by 10 m. From 50, six presses of "-" would reach -10,
            // but the radius stops at 10, and the message reports the value it was clamped to.
            Press("+");
            Assert.Equal(50f, Camp.Radius);
            for (int i = 0; i < 6; i++) Press("-");
            Assert.Equal(10f, Camp.Radius);
            Assert.Equal("Work radius set to 10 m", Player.m_messages.Last());

            // Toggle(0) is replant. Toggle(1) is the first entry of TreeFamilies.All, which this
            // test expects to be Beech. Checked and enabled are read through two separate camp
            // queries.
            Toggle(0).Press();
            Assert.False(Camp.Replant);
            Toggle(1).Press();
            Assert.False(Camp.IsFamilyChecked("Beech"));
            Toggle(1).Press();
            Assert.True(Camp.IsFamilyEnabled("Beech"));

            Press("Close");
            Assert.Null(CampPanel.Current);
            Assert.False(GUIManager.InputBlocked);
        }

        [Fact]
        public void Hire_IsRefusedPastTheWorldLimit_AndSendHomeWithNobodyLeft()
        {
            // With the world limit at 1 and one lumberjack already hired, the refusal names the
            // world limit rather than the camp's.
            LumberCampConfig.MaxWorkersTotal.Value = 1;
            Camp.RequestAddWorker();
            Assert.Equal("Every lumberjack in the world is already hired", Player.m_messages.Last());
            Camp.RequestRemoveWorker();
            // The step lets the first removal go through before the second request, which then
            // finds nobody and reports it.
            Step(0.1f);
            Camp.RequestRemoveWorker();
            Assert.Equal("No lumberjack to send home", Player.m_messages.Last());
        }

        [Fact]
        public void FamilyToggles_ALockedFamilyIsUntickedGreyedAndNamedInTheNote()
        {
            Player.Interact(Camp.gameObject, false, false);
            // The offset of 1 skips the replant toggle at index 0.
            Toggle oak = Toggle(1 + System.Array.IndexOf(TreeFamilies.All, "Oak"));
            Assert.False(oak.isOn);
            Assert.False(oak.interactable);
            Assert.Contains(GUIManager.CustomGUIFront.GetComponentsInChildren<Text>(), t => t.text.Contains("Oak, Ancient (swamp) wait on The Elder."));
            // A greyed toggle ignores the press and stays unticked.
            oak.Press();
            Assert.False(oak.isOn);

            // Setting the global key unlocks Oak. After 0.6 s the panel ticks and enables its
            // toggle and drops the boss from the note.
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            Step(0.6f);
            Assert.True(oak.isOn);
            Assert.True(oak.interactable);
            Assert.DoesNotContain(GUIManager.CustomGUIFront.GetComponentsInChildren<Text>(), t => t.text.Contains("The Elder"));
        }

        [Fact]
        public void Panel_ClosesOnEscape_WhenThePlayerWalksAway_AndWhenTheCampGoes_ReleasingInputOnce()
        {
            // Another window holds input too: each close gives back only the camp panel's block.
            GUIManager.BlockInput(true);
            Player.Interact(Camp.gameObject, false, false);
            // Escape closes the panel, but input stays blocked because the other window's block
            // from the start of the test is still held.
            Input.Press(KeyCode.Escape);
            Step(0.1f);
            Assert.Null(CampPanel.Current);
            Assert.True(GUIManager.InputBlocked);

            Player.Interact(Camp.gameObject, false, false);
            // Walking 13 m away along z is far enough to close the open panel.
            Player.transform.position = new Vector3(0f, 0f, 13f);
            Step(0.1f);
            Assert.Null(CampPanel.Current);

            Player.transform.position = new Vector3(0f, 0f, -5f);
            Player.Interact(Camp.gameObject, false, false);
            // Removing the camp piece also closes the panel. The block is still held afterwards,
            // and only the outer BlockInput(false) frees it, so no close path released more than
            // its own block.
            Player.RemovePiece(Camp.GetComponent<Piece>());
            Step(0.2f);
            Assert.Null(CampPanel.Current);
            Assert.True(GUIManager.InputBlocked);
            GUIManager.BlockInput(false);
            Assert.False(GUIManager.InputBlocked);
        }
    }
}
