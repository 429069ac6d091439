/*
 * Covers how KORA starts up and shuts down. Harness.Start runs the example without waking KORA,
 * while Harness.Awake wakes it. game.Input presses a button or part-menu entry named by its
 * bracketed label. The tests check that chat and settings are kept and come back, that a scene
 * change drops everything, and that the part menu, toolbar button and input lock work. They also
 * check the docking and undocking messages and how a split core copies its memory.
 */
using System.IO;
using System.Linq;
using KORA.Example;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace KORA.Tests
{
    // Jobs 1, 2, 3, 13 and the example's start.
    public class StartTests
    {
        [Fact]
        public void ExampleStartsTheModAndASecondRunRestoresTheChat()
        {
            GameHost game = Harness.Start();
            game.Input("[Wake KORA]");
            game.Input("상태 어때");
            game.Input("스로틀 50");
            // Finish ends the run. Harness.Printed holds the console lines, with "나>" for the user
            // and "KORA>" for the replies.
            game.Finish();
            Assert.Contains(Harness.Printed, l => l.StartsWith("KORA> KORA"));
            Assert.Contains("나> 상태 어때", Harness.Printed);
            Assert.Contains(Harness.Printed, l => l.StartsWith("KORA> Kerbin, 발사 대기. 고도 70m"));
            Assert.Contains("KORA> 스로틀 50%로 맞췄습니다.", Harness.Printed);
            string root = KSPUtil.ApplicationRootPath;
            var first = Harness.Printed.ToList();

            Harness.Open(root);
            // Reopening from the same root prints the same chat again, so it was saved there.
            Assert.Equal(first, Harness.Printed);
        }

        [Fact]
        public void SettingsComeBackAndASceneChangeDropsEverything()
        {
            GameHost game = Harness.Awake("humor = 20");
            Assert.Equal(20, KORACore.Humor);
            game.Ask("/humor 70");
            KORACore.Humor = 0;
            // LoadSettings reads back 70, which shows that /humor saved the value.
            KORACore.LoadSettings();
            Assert.Equal(70, KORACore.Humor);

            game.Ask("스테이지");
            game.Input("[설정]");
            // A pending stage confirmation and both windows are open before the scene change.
            Assert.True(Confirm.Has && SettingsWindow.Visible && KORACore.WindowVisible);
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.SPACECENTER);
            // The scene change sets KORA offline, closes both windows and drops the pending
            // confirmation.
            Assert.False(KORACore.Online || KORACore.WindowVisible || Confirm.Has || SettingsWindow.Visible);
        }

        [Fact]
        public void PartMenuWakesSleepsAndTogglesTheWindow()
        {
            GameHost game = Harness.Start();
            var core = game.Module<ModuleKORA>();
            Assert.True(core.Events["WakeKORA"].active);
            // Before waking, only the wake event is offered.
            Assert.False(core.Events["SleepKORA"].active);
            game.Input("[Wake KORA]");
            Assert.True(KORACore.Online && KORACore.WindowVisible);
            Assert.Equal("Online", core.status);
            // Waking shows the window, sets the status and enables sleep and window toggling.
            Assert.True(core.Events["SleepKORA"].active && core.Events["ToggleWindow"].active);
            game.Input("[Show/Hide KORA window]");
            Assert.False(KORACore.WindowVisible);
            game.Input("[Sleep KORA]");
            Assert.False(KORACore.Online);
            Assert.Equal("Offline", core.status);

            // Auto wake acts on the active vessel only.
            core.autoWake = true;
            core.OnStart(PartModule.StartState.PreLaunch);
            // autoWake wakes KORA in OnStart because this is the active vessel.
            Assert.True(KORACore.Online);
        }

        [Fact]
        public void ChatWindowButtonFieldAndInputLock()
        {
            GameHost game = Harness.Start();
            ApplicationLauncher.Instance.Buttons[0].Click();
            game.Frame();
            Assert.True(KORACore.WindowVisible);
            Assert.Contains("button: Wake KORA", GUI.Drawn);
            // Before waking, the window shows only the wake button and no input field.
            Assert.DoesNotContain(GUI.Drawn, l => l.StartsWith("field KORAInput"));
            game.Input("[Wake KORA]");
            Assert.True(KORACore.Online);

            GUI.Type("KORAInput", "연료");
            game.Frames(2);
            // Typing into the field takes the KORA_TextInput lock.
            Assert.True(InputLockManager.lockStack.ContainsKey("KORA_TextInput"));
            game.Input("[전송]");
            // Send logs the user's text and then the reply, so the text is second to last.
            Assert.Equal("연료", KORACore.Log[KORACore.Log.Count - 2].Text);
            Assert.StartsWith("전력 100%", KORACore.Log.Last().Text);
            game.Input("[×]");
            game.Frame();
            Assert.False(InputLockManager.lockStack.ContainsKey("KORA_TextInput"));
            // Closing with × releases the lock and turns the toolbar button off.
            Assert.Equal(UIRadioButton.State.False, ApplicationLauncher.Instance.Buttons[0].toggleButton.CurrentState);
        }

        [Fact]
        public void DockingAndUndockingAreAnnounced()
        {
            GameHost game = Harness.Awake();
            var other = new Vessel { vesselName = "정거장" };
            var port = new Part { vessel = other };
            other.parts.Add(port);
            GameEvents.onPartCouple.Fire(new GameEvents.FromToAction<Part, Part>(port, game.Vessel.parts[0]));
            game.Frame();
            // The docking message names the other vessel and counts the cores now aboard.
            Assert.StartsWith("정거장와 도킹 완료. 이 기체에 KORA 코어가 1개", KORACore.Log.Last().Text);

            var split = new Vessel();
            var core = new Part { vessel = split };
            core.Modules.Add(new ModuleKORA());
            split.parts.Add(core);
            // The undocking message appears as soon as the event fires, with no frame needed.
            GameEvents.onVesselsUndocking.Fire(game.Vessel, split);
            Assert.StartsWith("분리 완료", KORACore.Log.Last().Text);
        }

        [Fact]
        public void SplitCoreForksTheMemory()
        {
            GameHost game = Harness.Awake();
            var keeper = game.Module<ModuleKORA>();
            string home = keeper.homeId;
            // The split vessel must be loaded and in VesselsLoaded for the second core to see it.
            var split = new Vessel { loaded = true };
            var part = new Part { vessel = split, partInfo = new AvailablePart { title = "코어 2" } };
            var second = new ModuleKORA { homeId = home };
            part.Modules.Add(second);
            split.parts.Add(part);
            FlightGlobals.VesselsLoaded.Add(split);
            // A core whose homeId matches the first core's, on another vessel, is moved to a new
            // home.
            second.Update();
            // The new home is the split vessel's id in "N" format, 32 hex digits with no hyphens.
            Assert.Equal(split.id.ToString("N"), second.homeId);
            // The new home starts with a copy of the old log.
            Assert.Equal(KORACore.LogFor(home).Select(e => e.Text), KORACore.LogFor(second.homeId).Select(e => e.Text));
            // The original core keeps its home.
            Assert.Equal(home, keeper.homeId);
        }
    }
}
