/*
 * Runs autopilot missions by asking for them in chat, confirming with /y and then calling
 * game.Frame or Frames so MissionRunner steps the current mission. Each result is read from the
 * newest KORACore.Log entry. The tests move apoapsis, situation, radar altitude or universal time
 * by hand to push a mission into its next phase. With "mechjeb = True" the same commands are
 * handed to MechJeb modules that MechJebBridge looks up. The tests then end those phases by
 * turning a module off or setting the situation. While a mission is busy, other control commands
 * are refused, and abort clears it.
 */
using System.Collections.Generic;
using KORA.Example;
using MuMech;
using Xunit;

namespace KORA.Tests
{
    // Jobs 6, 7 and 12: autopilot missions, the MechJeb hand-off and navigation.
    public class MissionTests
    {
        [Fact]
        public void LaunchCountsDownIgnitesRetargetsAndAborts()
        {
            GameHost game = Harness.Awake();
            // Saying east gives a heading of 90°, and a missing heading would give the same, as
            // later tests show.
            Assert.Equal("80km 궤도 발사를 실행할까요? /y 확인, /n 취소.", game.Ask("동쪽으로 80km 궤도로 발사"));
            Assert.Equal("목표 고도 80.0km, 방위 90°로 발사합니다.", game.Ask("/y"));
            Assert.IsType<Launch>(MissionRunner.Current);
            // 200 frames cover the whole countdown and the ignition.
            game.Frames(200);
            Assert.Contains(KORACore.Log, e => e.Text == "3...");
            Assert.Equal("점화. 리프트오프.", KORACore.Log[KORACore.Log.Count - 1].Text);
            // Ignition stages once, from 2 to 1, at full throttle.
            Assert.Equal(1, game.Vessel.currentStage);
            Assert.Equal(1f, game.Vessel.ctrlState.mainThrottle);

            // Asking again for a launch during the ascent changes its target instead of starting a
            // new mission.
            Assert.Equal("상승 목표를 100.0km로 변경했습니다.", game.Ask("100km 궤도로 발사"));
            // Other control commands are refused and the running mission is named.
            Assert.StartsWith("'궤도 발사' 수행 중입니다.", game.Ask("스로틀 50"));
            Assert.StartsWith("'궤도 발사' 수행 중입니다.", game.Ask("원궤도화"));
            // Once apoapsis reaches the new 100 km target, the ascent cuts the throttle and
            // reports it.
            game.Vessel.orbit.ApA = 100000;
            game.Frame();
            Assert.StartsWith("원지점 100.0km 도달", KORACore.Log[KORACore.Log.Count - 1].Text);
            Assert.Equal(0f, game.Vessel.ctrlState.mainThrottle);

            // Abort sets the throttle to 0 and leaves MissionRunner idle.
            Assert.Equal("임무를 중단했습니다. 스로틀 0.", game.Ask("임무 중단해"));
            Assert.False(MissionRunner.Busy);
        }

        [Fact]
        public void CircularizeBurnsTheNodeAndRefusalsAreSpoken()
        {
            GameHost game = Harness.Awake();
            // Executing a node fails when the mission starts, because there is no node.
            Assert.StartsWith("임무 시작 실패: 기동 노드가 없습니다", game.Ask("기동 노드 실행"));
            game.InOrbit(100000, 80000);
            // Circularizing creates its own node. The same reply also reports a staging and the
            // start of execution.
            string said = game.Ask("원궤도화");
            Assert.Contains("원지점에서 원궤도화합니다.", said);
            Assert.Contains("스테이지를 분리했습니다.", said);
            ManeuverNode node = game.Vessel.patchedConicSolver.maneuverNodes[0];
            // The node's burn is along z with 1 to 100 m/s.
            Assert.InRange(node.DeltaV.z, 1, 100);
            Assert.Contains("기동 실행: Δv", said);

            game.Frame();
            // The first frame warps toward the burn time.
            Assert.Equal("연소 시점까지 시간을 가속합니다.", KORACore.Log[KORACore.Log.Count - 1].Text);
            // The game's warp: time jumps to the target the mission asked for.
            Planetarium.UT = TimeWarp.fetch.warpTarget + 20;
            game.Frames(3);
            // After the warp and three frames, the burn is under way.
            Assert.True(game.Vessel.ctrlState.mainThrottle > 0);
            node.DeltaV = new Vector3d(0, 0, 0.1);
            game.Frame();
            // When the node's remaining Δv drops to 0.1 m/s, the burn ends and that remainder is
            // reported as the error.
            Assert.Equal("기동 완료. 오차 0.1 m/s입니다.", KORACore.Log[KORACore.Log.Count - 1].Text);
            Assert.False(MissionRunner.Busy);
            // A finished burn removes its node.
            Assert.Empty(game.Vessel.patchedConicSolver.maneuverNodes);

            // A 50 km periapsis target is refused at start because it lies inside the atmosphere.
            Assert.StartsWith("임무 시작 실패: 목표 고도 50.0km는 대기권 안", game.Ask("근지점 50km"));
            game.Ask("원지점 250km");
            Assert.True(MissionRunner.Busy);
            game.Vessel.IsControllable = false;
            game.Frame();
            // Losing control during a mission aborts it on the next frame.
            Assert.Equal("KORA 코어 신호를 잃었습니다. 임무를 중단합니다.", KORACore.Log[KORACore.Log.Count - 1].Text);
            Assert.False(MissionRunner.Busy);
        }

        [Fact]
        public void LandingDeorbitsDeploysChutesAndBrakes()
        {
            GameHost game = Harness.Awake();
            game.Ask("착륙해");
            // Landing on the ground is refused only after /y, when the mission tries to start.
            Assert.Equal("임무 시작 실패: 이미 지상에 있습니다.", game.Ask("/y"));

            game.InOrbit(100000, 80000);
            game.Vessel.obt_velocity = new Vector3d(2200, 0, 0);
            Assert.Equal("Kerbin 자동 착륙을 실행할까요? /y 확인, /n 취소.", game.Ask("착륙해"));
            Assert.Equal("궤도 이탈 연소를 위해 역방향으로 정렬합니다.", game.Ask("/y"));
            // A periapsis of 20 km completes the deorbit phase.
            game.Vessel.orbit.PeA = 20000;
            game.Frame();
            Assert.Equal("궤도 이탈 완료. 하강 중입니다.", KORACore.Log[KORACore.Log.Count - 1].Text);

            Vessel v = game.Vessel;
            v.situation = Vessel.Situations.FLYING;
            v.radarAltitude = 1500;
            v.srfSpeed = 200;
            v.verticalSpeed = -150;
            v.srf_velocity = new Vector3d(0, -150, 0);
            // At 1500 m, 200 m/s and 150 m/s downward, two frames are enough to lower the gear,
            // open the chute and ignite the engine.
            game.Frames(2);
            Assert.True(v.ActionGroups[KSPActionGroup.Gear]);
            Assert.Contains(KORACore.Log, e => e.Text == "낙하산 1개를 전개했습니다.");
            Assert.True(game.Module<ModuleEngines>().EngineIgnited);

            v.radarAltitude = 600;
            v.srfSpeed = 250;
            game.Frame();
            // At 600 m and 250 m/s the braking burn starts at full throttle.
            Assert.Contains(KORACore.Log, e => e.Text == "감속 연소를 시작합니다.");
            Assert.Equal(1f, v.ctrlState.mainThrottle);

            v.situation = Vessel.Situations.LANDED;
            game.Frame();
            // LANDED ends the mission with a status report on the vessel.
            Assert.Equal("착륙 완료. Kerbin 표면, 기체 이상 없습니다.", KORACore.Log[KORACore.Log.Count - 1].Text);
            Assert.False(MissionRunner.Busy);
        }

        [Fact]
        public void MechJebAscentHasTheTargetAndAUserUntilAbort()
        {
            GameHost game = Harness.Awake("mechjeb = True");
            Assert.Equal("80km 궤도 발사를 (MechJeb) 실행할까요? /y 확인, /n 취소.", game.Ask("80km 궤도로 발사"));
            game.Ask("/y");
            var ascent = (MechJebModuleAscentAutopilot)MechJebBridge.Module(game.Vessel, "AscentAutopilot");
            // The requested 80 km goes to MechJeb as 80000 m.
            Assert.Equal(80000, ascent.desiredOrbitAltitude.val);
            // KORA registers its controller as a user of the autopilot, turns it on and lets it
            // stage.
            Assert.True(ascent.users.Contains(MechJebBridge.Controller) && ascent.enabled && ascent.autostage);
            game.Frames(300);
            // KORA's own countdown and ignition still run, and MechJeb's mode is also logged.
            Assert.Contains(KORACore.Log, e => e.Text == "[MechJeb] Ascent");
            Assert.Contains(KORACore.Log, e => e.Text == "점화. 리프트오프.");
            Assert.Equal(1, game.Vessel.currentStage);

            game.Ask("중단");
            // Abort removes the user, switches the autopilot off and frees the runner.
            Assert.False(ascent.users.Contains(MechJebBridge.Controller) || ascent.enabled || MissionRunner.Busy);
        }

        [Fact]
        public void MechJebExecutesTheNode()
        {
            GameHost game = Harness.Awake("mechjeb = True");
            game.InOrbit(100000, 80000);
            game.Vessel.patchedConicSolver.AddManeuverNode(Planetarium.UT + 300).DeltaV = new Vector3d(0, 0, 50);
            Assert.Contains("MechJeb에 기동 노드 실행을 맡깁니다.", game.Ask("기동 노드 실행"));
            var executor = (MechJebModuleNodeExecutor)MechJebBridge.Module(game.Vessel, "NodeExecutor");
            // The node executor is switched on with autowarp.
            Assert.True(executor.enabled && executor.autowarp);
            // MechJeb switches the executor off when the node is done.
            executor.enabled = false;
            game.Frames(60);
            // When KORA sees the executor switched off, it reports the maneuver as done.
            Assert.Equal("기동을 완료했습니다.", KORACore.Log[KORACore.Log.Count - 1].Text);
            Assert.False(MissionRunner.Busy);
        }

        [Fact]
        public void MechJebLandsAndReportsTheTouchdown()
        {
            GameHost game = Harness.Awake("mechjeb = True");
            game.InOrbit(100000, 80000);
            Assert.Equal("Kerbin 자동 착륙을 (MechJeb) 실행할까요? /y 확인, /n 취소.", game.Ask("착륙해"));
            game.Ask("/y");
            var landing = (MechJebModuleLandingAutopilot)MechJebBridge.Module(game.Vessel, "LandingAutopilot");
            // The landing autopilot is started with gear and chute deployment.
            Assert.True(landing.enabled && landing.deployGears && landing.deployChutes);
            game.Vessel.situation = Vessel.Situations.LANDED;
            game.Frame();
            // The MechJeb landing report leaves out the vessel check of KORA's own landing.
            Assert.Equal("착륙 완료. Kerbin 표면입니다.", KORACore.Log[KORACore.Log.Count - 1].Text);
            Assert.False(MissionRunner.Busy);
        }

        [Fact]
        public void TransferNodeAndWarp()
        {
            GameHost game = Harness.Awake();
            var mun = new Dictionary<string, object> { { "body", "Mun" } };
            // From the ground a transfer becomes a confirmation to reach an 80 km orbit first.
            Assert.StartsWith("needs_confirm: 먼저 80km 궤도에 오른 뒤 전이를 계획하겠습니다.", LlmTools.Execute("plan_transfer", mun));
            // The pending question is cancelled so it does not catch the next command.
            Confirm.Cancel();

            game.InOrbit(100000, 100000);
            // In orbit a node is created, though the reply qualifies it.
            Assert.StartsWith("Mun 전이 노드를 만들었지만", LlmTools.Execute("plan_transfer", mun));
            // A Hohmann transfer from a 100 km orbit to the Mun's.
            Assert.InRange(game.Vessel.patchedConicSolver.maneuverNodes[0].DeltaV.z, 835, 850);
            // FindBody finds a body from Korean names or nicknames in a sentence, and from
            // lowercase English.
            Assert.Same(game.Mun, Navigation.FindBody("뮨으로 가자"));
            Assert.Same(game.Mun, Navigation.FindBody("달에 가자"));
            Assert.Same(game.Minmus, Navigation.FindBody("minmus"));

            double now = Planetarium.GetUniversalTime();
            Assert.StartsWith("원지점 1분 전까지 시간을 가속합니다",
                LlmTools.Execute("warp_to", new Dictionary<string, object> { { "to", "apoapsis" } }));
            // The target is one minute before apoapsis, so now + 540 means apoapsis lies 600 s
            // ahead in this game.
            Assert.Equal(now + 540, TimeWarp.fetch.warpTarget, 3);
            Assert.Equal("시간 가속을 멈췄습니다.", LlmTools.Execute("warp_to", new Dictionary<string, object> { { "to", "stop" } }));
            // Stopping the warp resets warpTarget to -1.
            Assert.Equal(-1, TimeWarp.fetch.warpTarget);
        }
    }
}
