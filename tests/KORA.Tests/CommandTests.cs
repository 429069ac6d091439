/*
 * Drives the chat command path end to end. Each test wakes a game with Harness.Awake, feeds text
 * to GameHost.Ask and checks both the returned reply and the vessel state the command changed.
 * Risky or unclear commands, such as staging or a bare RCS, leave a pending confirmation. /y runs
 * it and /n discards it, so the order of Ask calls within a test matters. Settings changed by one
 * command carry over to later commands in the same game.
 */
using System.Linq;
using KORA.Example;
using Xunit;

namespace KORA.Tests
{
    // Jobs 4 and 5: slash commands and Korean commands through the chat field.
    public class CommandTests
    {
        [Fact]
        public void SlashCommands()
        {
            GameHost game = Harness.Awake();
            Assert.Equal(CommandParser.Help, game.Ask("/help"));
            // With nothing pending, /y and /n still answer, each saying there is nothing to
            // confirm or cancel.
            Assert.Equal("확인할 명령이 없습니다.", game.Ask("/y"));
            Assert.Equal("취소할 명령이 없습니다.", game.Ask("/n"));
            Assert.Equal("설정을 바꿨습니다. 유머 30%, 정직도 100%. ...재밌네요.", game.Ask("/humor 30"));
            // Humor stays at 30 from the previous command, which shows that each setting command
            // changes one value and keeps the rest.
            Assert.Equal("설정을 바꿨습니다. 유머 30%, 정직도 80%.", game.Ask("/honesty 80"));
            Assert.StartsWith("Kerbin, 발사 대기", game.Ask("/status"));
            // A freshly woken game has the language model off, so every line here goes through
            // CommandParser.
            Assert.StartsWith("명령 모드 (LLM 꺼짐)", game.Ask("/llm"));

            Assert.StartsWith("잡담 모드를 켰습니다", game.Ask("/talk on"));
            // In talk mode a throttle command is answered but not run, so the throttle stays at
            // its starting 0.
            Assert.StartsWith("잡담 모드라 명령은 실행하지 않습니다", game.Ask("스로틀 50"));
            Assert.Equal(0f, game.Vessel.ctrlState.mainThrottle);
            // /talk with no argument switches talk mode off again.
            Assert.StartsWith("잡담 모드를 껐습니다", game.Ask("/talk"));

            // Staging is not run directly but held for confirmation.
            Assert.Equal("다음 스테이지를 실행할까요? /y 확인, /n 취소.", game.Ask("스테이지"));
            Assert.Equal("취소했습니다.", game.Ask("/n"));
            // The cancelled stage leaves the vessel at stage 2.
            Assert.Equal(2, game.Vessel.currentStage);
            // /stage skips the confirmation and fires at once, so the stage counts down from 2 to
            // 1.
            Assert.StartsWith("스테이지 활성화", game.Ask("/stage"));
            Assert.Equal(1, game.Vessel.currentStage);
            // A Korean keyboard types /y as /ㅛ.
            game.Ask("스테이지");
            // The Korean-layout /ㅛ confirms just like /y and takes the stage from 1 to 0.
            game.Ask("/ㅛ");
            Assert.Equal(0, game.Vessel.currentStage);

            game.Ask("/clear");
            // /clear empties the shared KORACore.Log.
            Assert.Empty(KORACore.Log);
        }

        [Fact]
        public void ThrottleStageAndActionGroups()
        {
            GameHost game = Harness.Awake();
            Assert.Equal("스로틀 50%로 맞췄습니다.", game.Ask("스로틀 50"));
            Assert.Equal(0.5f, game.Vessel.ctrlState.mainThrottle);
            // The throttle is written both to the vessel's ctrlState and to
            // FlightInputHandler.state.
            Assert.Equal(0.5f, FlightInputHandler.state.mainThrottle);
            game.Ask("풀스로틀");
            // The full-throttle word sets 1 with no number given.
            Assert.Equal(1f, game.Vessel.ctrlState.mainThrottle);
            game.Ask("스로틀 250");
            // 250% is clamped to 1, not rejected.
            Assert.Equal(1f, game.Vessel.ctrlState.mainThrottle);
            // The engine-off wording is carried out as throttle 0.
            Assert.Equal("스로틀 0%로 맞췄습니다.", game.Ask("엔진 꺼"));

            game.Ask("스테이지");
            Assert.StartsWith("스테이지 활성화", game.Ask("/y"));
            // Confirmed staging ignites the engine on that stage.
            Assert.True(game.Module<ModuleEngines>().EngineIgnited);

            Assert.Equal("액션 그룹 3번을 작동했습니다.", game.Ask("액션 그룹 3"));
            // Group 3 maps to KSPActionGroup.Custom03.
            Assert.True(game.Vessel.ActionGroups[KSPActionGroup.Custom03]);
            // Only 1 to 10 are accepted, so 11 is refused with the valid range.
            Assert.Equal("액션 그룹은 1번부터 10번까지입니다.", game.Ask("액션 그룹 11"));
        }

        [Fact]
        public void PointModesEachReachTheirOwnBranch()
        {
            GameHost game = Harness.Awake();
            game.Ask("프로그레이드로 돌려");
            // Pointing in a direction also switches SAS on, since the autopilot mode is used
            // through SAS.
            Assert.Equal(VesselAutopilot.AutopilotMode.Prograde, game.Vessel.Autopilot.Mode);
            Assert.True(game.Vessel.ActionGroups[KSPActionGroup.SAS]);
            // Target-relative modes are refused while the vessel has no target.
            Assert.Contains("목표가 없습니다", game.Ask("안티타겟"));
            game.Vessel.targetObject = game.Mun;
            game.Ask("안티타겟");
            Assert.Equal(VesselAutopilot.AutopilotMode.AntiTarget, game.Vessel.Autopilot.Mode);
            // This wording selects Target mode, not AntiTarget.
            game.Ask("타겟 차단");
            Assert.Equal(VesselAutopilot.AutopilotMode.Target, game.Vessel.Autopilot.Mode);
            // Maneuver mode is refused until a maneuver node exists.
            Assert.Contains("기동 노드가 없습니다", game.Ask("기동 방향으로 돌려"));
            // Adding a node at time 100 is enough for the maneuver branch to accept.
            game.Vessel.patchedConicSolver.AddManeuverNode(100);
            game.Ask("기동 방향으로 돌려");
            Assert.Equal(VesselAutopilot.AutopilotMode.Maneuver, game.Vessel.Autopilot.Mode);
            game.Ask("역행");
            Assert.Equal(VesselAutopilot.AutopilotMode.Retrograde, game.Vessel.Autopilot.Mode);
        }

        [Fact]
        public void DevicesOnOffAndAmbiguousWordsAsk()
        {
            GameHost game = Harness.Awake();
            Assert.Equal("SAS 켰습니다.", game.Ask("SAS 켜"));
            Assert.True(game.Vessel.ActionGroups[KSPActionGroup.SAS]);
            // Lowering and raising the gear set and clear the Gear group.
            game.Ask("기어 내려");
            Assert.True(game.Vessel.ActionGroups[KSPActionGroup.Gear]);
            game.Ask("기어 올려");
            Assert.False(game.Vessel.ActionGroups[KSPActionGroup.Gear]);
            // The landing-legs wording is the gear, not a landing.
            Assert.Equal("착륙 기어 내렸습니다.", game.Ask("착륙 다리 내려"));
            Assert.True(game.Vessel.ActionGroups[KSPActionGroup.Gear]);
            game.Ask("조명 켜");
            Assert.True(game.Vessel.ActionGroups[KSPActionGroup.Light]);

            // A bare RCS has no on or off word, so it becomes a confirmation question.
            Assert.Equal("RCS 켜기를 실행할까요? /y 확인, /n 취소.", game.Ask("RCS"));
            // The group stays off until the question is confirmed.
            Assert.False(game.Vessel.ActionGroups[KSPActionGroup.RCS]);
            Assert.Equal("RCS 켰습니다.", game.Ask("/y"));
            Assert.True(game.Vessel.ActionGroups[KSPActionGroup.RCS]);

            Assert.Equal("낙하산 1개를 전개했습니다.", game.Ask("낙하산 펴"));
            // A deployed parachute stands at SEMIDEPLOYED.
            Assert.Equal(ModuleParachute.deploymentStates.SEMIDEPLOYED, game.Module<ModuleParachute>().deploymentState);
            // A second deploy finds no chute left to open, so the reply changes.
            Assert.StartsWith("전개할", game.Ask("낙하산 펴"));

            var panel = new ModuleDeployableSolarPanel();
            // The panel is added to part 0 to give the vessel something deployable.
            game.Vessel.parts[0].Modules.Add(panel);
            Assert.Equal("태양전지판 1개를 펼쳤습니다.", game.Ask("태양전지판 펴"));
            Assert.Equal(ModuleDeployablePart.DeployState.EXTENDED, panel.deployState);
            game.Ask("태양전지판 접어");
            // Folding sets the panel back to RETRACTED.
            Assert.Equal(ModuleDeployablePart.DeployState.RETRACTED, panel.deployState);
        }

        [Fact]
        public void ReportsPersonaAndSmallTalk()
        {
            // The "humor = 0" setting keeps jokes out of the replies, so exact strings can be
            // compared.
            GameHost game = Harness.Awake("humor = 0");
            // Fuel and power are reported with percentage and amount. Power reads 150 of 150 here.
            Assert.StartsWith("전력 100% (150/150), 액체연료 100%", game.Ask("연료"));
            Assert.StartsWith("Kerbin, 발사 대기. 고도 70m, 속도 0m/s. 연료 100%, 전력 100%. 스로틀 0%, 스테이지 2.", game.Ask("상태 보고"));
            Assert.Equal("안녕하세요. 명령을 기다리겠습니다.", game.Ask("안녕"));
            // The setting words also work without the slash.
            Assert.Equal("설정을 바꿨습니다. 유머 50%, 정직도 100%.", game.Ask("유머 50"));
            // Without a number the humor command asks for a percentage instead of changing
            // anything.
            Assert.Equal("몇 %로 할까요? 예: 유머 50", game.Ask("유머"));
            Assert.StartsWith("KORA", game.Ask("너 누구야"));
            Assert.Equal(CommandParser.Help, game.Ask("도움말"));
            // Text that matches no command ends with a pointer to /help.
            Assert.EndsWith("전체 목록은 /help.", game.Ask("블라블라"));
        }

        [Fact]
        public void NoControllableCoreIsRefusedWithTheReason()
        {
            GameHost game = Harness.Awake();
            game.Vessel.IsControllable = false;
            // The refusal from a vessel that cannot be controlled gives its reason.
            Assert.StartsWith("기체를 조종할 수 없습니다", game.Ask("스로틀 50"));
            game.Vessel.IsControllable = true;
            // Removing part 0 removes the KORA core, which produces a different refusal.
            game.Vessel.parts.RemoveAt(0);
            Assert.Equal("이 기체에는 KORA 코어가 없습니다.", game.Ask("스로틀 50"));
            // Neither refusal touched the throttle.
            Assert.Equal(0f, game.Vessel.ctrlState.mainThrottle);
        }

        [Fact]
        public void LooksLikeActionTellsCommandsFromChat()
        {
            Assert.True(CommandParser.LooksLikeAction("스로틀 50"));
            Assert.True(CommandParser.LooksLikeAction("기어 내려"));
            Assert.True(CommandParser.LooksLikeAction("프로그레이드로 돌려"));
            Assert.True(CommandParser.LooksLikeAction("80km 궤도로 발사"));
            Assert.True(CommandParser.LooksLikeAction("액션 그룹 2"));
            Assert.True(CommandParser.LooksLikeAction("엔진 꺼"));
            // Plain greetings and questions are not actions.
            Assert.False(CommandParser.LooksLikeAction("안녕하세요"));
            Assert.False(CommandParser.LooksLikeAction("SAS가 뭐야"));
            // A command phrase that ends as a question is treated as chat, not as something to
            // run.
            Assert.False(CommandParser.LooksLikeAction("스로틀 50 돼?"));
        }
    }
}
