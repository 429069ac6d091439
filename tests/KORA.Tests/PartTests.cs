/*
 * Checks the flight monitor's warnings and the modules on the core part. ModuleKORA holds back an
 * engine until its own stage, ModuleCommand adjusts to crew and ModuleKORASolar charges in
 * sunlight. The monitor and the crew check run on real-time intervals. So the tests sleep before a
 * Frame, and that Frame picks up the change.
 */
using System.Linq;
using System.Threading;
using KORA.Example;
using KSP.UI.Screens;
using Xunit;

namespace KORA.Tests
{
    // Jobs 8, 14, 15 and 16: the flight monitor and the core part's modules.
    public class PartTests
    {
        /// <summary>
        /// Returns the first resource with that name across all parts, and throws if none has it.
        /// </summary>
        static PartResource Res(GameHost game, string name)
        {
            return game.Vessel.parts.SelectMany(p => p.Resources).First(r => r.resourceName == name);
        }

        [Fact]
        public void MonitorWarnsOnceAndAnnouncesTheOrbit()
        {
            GameHost game = Harness.Awake("humor = 0");
            Vessel v = game.Vessel;
            Res(game, "LiquidFuel").amount = 9;
            // 3 units of the 150 capacity are 2%, under the 5% warning.
            Res(game, "ElectricCharge").amount = 3;
            // 1900 reads as 95% of the limit, so the limit here is 2000.
            v.parts[0].temperature = 1900;
            v.situation = Vessel.Situations.FLYING;
            // 600 m at 40 m/s downward gives the 15 s to impact.
            v.radarAltitude = 600;
            v.verticalSpeed = -40;
            // The monitor checks every two real seconds.
            Thread.Sleep(2100);
            game.Frame();
            var said = KORACore.Log.Select(e => e.Text).ToList();
            Assert.Contains("주의: 액체연료 5% 남았습니다.", said);
            Assert.Contains("전력 5% 미만입니다. 태양전지판을 펴거나 장비를 꺼 주세요.", said);
            Assert.Contains("과열 경고: 부품 온도가 한계의 95%입니다.", said);
            Assert.Contains("지표 충돌까지 약 15초 남았습니다.", said);

            v.situation = Vessel.Situations.ORBITING;
            Thread.Sleep(2100);
            game.Frame();
            // The orbit is announced when the situation changes.
            Assert.Equal("Kerbin 궤도 진입을 확인했습니다.", KORACore.Log.Last().Text);
            // The fuel warning is spoken only once, though fuel is still low on the second check.
            Assert.Single(KORACore.Log, e => e.Text.StartsWith("주의: 액체연료"));
        }

        [Fact]
        public void EngineOnTheCorePartWaitsForItsOwnStage()
        {
            GameHost game = Harness.Awake();
            // The part's own stage is 0 while the vessel stands at stage 2.
            var part = new Part { vessel = game.Vessel, inverseStage = 0, partInfo = new AvailablePart { title = "코어 엔진" } };
            var core = new ModuleKORA();
            var engine = new ModuleEngines { maxThrust = 20, realIsp = 300 };
            part.Modules.Add(core);
            part.Modules.Add(engine);
            game.Vessel.parts.Add(part);
            // OnStart runs before OnActive, as it does in the game.
            core.OnStart(PartModule.StartState.PreLaunch);

            // The part is activated at stage 2, before its own stage 0.
            core.OnActive();
            engine.Activate();
            game.Frame();
            Assert.False(engine.EngineIgnited);
            // The engine stays enabled but unlit, and the hold is recorded.
            Assert.True(engine.isEnabled && core.engineHeld);

            // Lit anyway, it is shut down when the next early stage fires.
            engine.Activate();
            StageManager.ActivateNextStage();
            game.Frame();
            // The hold survives staging to 1, which is still before the part's stage.
            Assert.False(engine.EngineIgnited);
            Assert.True(core.engineHeld);

            StageManager.ActivateNextStage();
            game.Frame();
            Assert.True(engine.EngineIgnited);
            // Reaching stage 0 lights the engine and releases the hold.
            Assert.False(core.engineHeld);
        }

        [Fact]
        public void CrewedCoreNeedsOneCrewAndDrawsNoPower()
        {
            GameHost game = Harness.Awake();
            var command = game.Module<ModuleCommand>();
            Assert.Equal(0, command.minimumCrew);
            // Without crew, no crew is needed and the command part draws 0.02 of its first input
            // resource.
            Assert.Equal(0.02, command.resHandler.inputResources[0].rate);
            bool fired = false;
            GameEvents.onVesselCrewWasModified.Add(v => fired = true);

            game.Vessel.parts[0].protoModuleCrew.Add(new ProtoCrewMember { name = "Jebediah Kerman" });
            // The 550 ms wait comes before the frame that sees the crew change.
            Thread.Sleep(550);
            game.Frame();
            Assert.Equal(1, command.minimumCrew);
            Assert.Equal(0, command.resHandler.inputResources[0].rate);
            // The crew change also fires onVesselCrewWasModified.
            Assert.True(fired);

            game.Vessel.parts[0].protoModuleCrew.Clear();
            Thread.Sleep(550);
            game.Frame();
            Assert.Equal(0, command.minimumCrew);
            // With the crew gone, the original values come back.
            Assert.Equal(0.02, command.resHandler.inputResources[0].rate);
        }

        [Fact]
        public void SolarCellsChargeInSunlightOnly()
        {
            // Harness.Start does not wake KORA, so charging works while it sleeps.
            GameHost game = Harness.Start();
            var solar = game.Module<ModuleKORASolar>();
            PartResource ec = Res(game, "ElectricCharge");
            ec.amount = 100;
            game.Frame();
            // One frame adds 0.02 at 1/s, so one harness frame lasts 0.02 s.
            Assert.Equal(100.02, ec.amount, 6);
            Assert.Equal("발전 중 1/s", solar.solarStatus);
            game.Vessel.directSunlight = false;
            game.Frame();
            // In shadow the charge stays where it was.
            Assert.Equal(100.02, ec.amount, 6);
            Assert.Equal("그늘", solar.solarStatus);
        }
    }
}
