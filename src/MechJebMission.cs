// Hands a node burn, an ascent or a landing to MechJeb and reports its
// progress.

using System;
using KSP.UI.Screens;
using UnityEngine;

namespace KORA
{
    /// <summary>
    /// Hands one MechJeb module, chosen by kind, through MechJebBridge. Begin sets the module up
    /// and starts it, Tick speaks status changes and decides when the job is done, and Stop lets
    /// the module go in the way that suits that kind.
    /// </summary>
    public class MechJebMission : Mission
    {
        /// <summary>
        /// The kind decides which module Begin resolves, how Tick judges completion and which call
        /// Stop makes.
        /// </summary>
        public enum Kind { Ascent, Node, Land }

        readonly Kind kind;
        /// <summary>
        /// Read only for Ascent, as the target orbit altitude in metres.
        /// </summary>
        readonly double altitude;
        /// <summary>
        /// Read only for Ascent, where it is turned into an inclination.
        /// </summary>
        readonly double heading;
        /// <summary>
        /// The resolved module object, set in Begin; every later bridge call passes it.
        /// </summary>
        object module;
        /// <summary>
        /// Last status spoken, so a steady status is announced once; Retarget also reads it to
        /// refuse changes while circularizing.
        /// </summary>
        string lastStatus;
        double startedAt;
        /// <summary>
        /// Makes the pad staging kick in Tick a one-shot.
        /// </summary>
        bool kicked;

        /// <summary>
        /// Node and Land pass 0 for altitude and heading, which those kinds never read; the base
        /// name is a display string picked from the kind.
        /// </summary>
        public MechJebMission(Vessel v, Kind kind, double altitude, double heading)
            : base(kind == Kind.Ascent ? "MechJeb 상승" : kind == Kind.Node ? "MechJeb 기동 노드 실행" : "MechJeb 착륙", v)
        {
            this.kind = kind;
            this.altitude = altitude;
            this.heading = heading;
        }

        public override void Begin()
        {
            // startedAt times the 5 s launch kick and the 1 s grace before an idle module counts
            // as finished. A module that does not resolve fails Begin before it is used, so the
            // runner reports it and keeps nothing running.
            startedAt = UT;
            // A node run is refused before any module is resolved when there is no patched conic
            // solver or it holds no maneuver node.
            if (kind == Kind.Node)
            {
                if (V.patchedConicSolver == null || V.patchedConicSolver.maneuverNodes.Count == 0)
                {
                    throw new MissionError("기동 노드가 없습니다.");
                }
                module = MechJebBridge.Module(V, "NodeExecutor") ?? throw new MissionError("MechJeb 모듈을 찾지 못했습니다.");
                MechJebBridge.TrySet(module, "autowarp", true);
                MechJebBridge.Call(module, "ExecuteOneNode", MechJebBridge.Controller);
                Say("MechJeb에 기동 노드 실행을 맡깁니다.");
            }
            else if (kind == Kind.Land)
            {
                module = MechJebBridge.Module(V, "LandingAutopilot") ?? throw new MissionError("MechJeb 모듈을 찾지 못했습니다.");
                MechJebBridge.TrySet(module, "deployGears", true);
                // Chute deployment is requested only when the body has an atmosphere.
                MechJebBridge.TrySet(module, "deployChutes", V.mainBody.atmosphere);
                MechJebBridge.Call(module, "LandUntargeted", MechJebBridge.Controller);
                Say("MechJeb 착륙 오토파일럿을 가동합니다.");
            }
            else
            {
                module = MechJebBridge.Module(V, "AscentAutopilot") ?? throw new MissionError("MechJeb 모듈을 찾지 못했습니다.");
                MechJebBridge.SetEditable(module, "desiredOrbitAltitude", altitude);
                // Inclination from the launch heading.
                double inclination = heading <= 180 ? Math.Abs(90 - heading) : 180 - Math.Abs(270 - heading);
                // Worked inclinations from the formula above: heading 90 gives 0, heading 0 or 180
                // gives 90, heading 135 gives 45, heading 225 gives 135 and heading 270 gives 180.
                // AscentGuidance is optional: when it is missing, or setting the inclination
                // throws, only a warning is logged and the ascent still starts.
                object guidance = MechJebBridge.Module(V, "AscentGuidance");
                if (guidance != null)
                {
                    try
                    {
                        MechJebBridge.SetEditable(guidance, "desiredInclination", inclination);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[KORA] inclination: " + e.Message);
                    }
                }
                MechJebBridge.TrySet(module, "autostage", true);
                // Stop reverses this with RemoveUser for the ascent kind.
                MechJebBridge.AddUser(module);
                Debug.Log("[KORA] MechJeb ascent target readback: " + MechJebBridge.GetEditable(module, "desiredOrbitAltitude"));
                Say("MechJeb 상승 오토파일럿을 가동합니다. 목표 " + Telemetry.Alt(altitude) + ".");
            }
        }

        public override string Retarget(double altitudeM)
        {
            if (kind != Kind.Ascent)
            {
                return base.Retarget(altitudeM);
            }
            // For an ascent, a status beginning with "Circulariz" means the climb is over, so the
            // new altitude is refused.
            if (lastStatus != null && lastStatus.StartsWith("Circulariz"))
            {
                return "이미 원궤도화 중입니다. 끝난 뒤에 궤도 변경으로 하시죠.";
            }
            try
            {
                // A failed write is logged and returned as spoken text, so Retarget never throws
                // to its caller.
                MechJebBridge.SetEditable(module, "desiredOrbitAltitude", altitudeM);
                Debug.Log("[KORA] MechJeb ascent retarget readback: " + MechJebBridge.GetEditable(module, "desiredOrbitAltitude"));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return "MechJeb 목표 변경 실패: " + e.Message;
            }
            return "MechJeb 상승 목표를 " + Telemetry.Alt(altitudeM) + "로 변경했습니다."
                + (V.orbit.ApA > altitudeM ? " 원지점이 이미 " + Telemetry.Alt(V.orbit.ApA) + "라 MechJeb이 맞춰 조정합니다." : "");
        }

        public override bool Tick()
        {
            // The status is polled every tick; only a non-empty status that differs from the last
            // one is spoken.
            string s = MechJebBridge.Status(module);
            if (!string.IsNullOrEmpty(s) && s != lastStatus)
            {
                lastStatus = s;
                Say("[MechJeb] " + s);
            }

            // Still on the pad a few seconds in: fire the first stage.
            if (kind == Kind.Ascent && !kicked && UT - startedAt > 5 && V.situation == Vessel.Situations.PRELAUNCH)
            {
                // The kick comes more than 5 s after Begin and only while the vessel is still
                // PRELAUNCH, so a vessel that has already left the pad is never staged.
                kicked = true;
                StageManager.ActivateNextStage();
                Say("점화. 리프트오프.");
            }

            if (kind == Kind.Land)
            {
                // Landing is judged by situation before the idle-module check below, so a
                // touchdown reports success even after the module has switched itself off.
                if (V.situation == Vessel.Situations.LANDED || V.situation == Vessel.Situations.SPLASHED)
                {
                    Say("착륙 완료. " + V.mainBody.bodyName + " 표면입니다.");
                    return true;
                }
            }

            // After a 1 s grace from Begin, a module that is no longer enabled ends the mission.
            // For Land this branch means the module went off before touchdown. Returning true
            // makes the runner call Stop and zero the throttle.
            if (UT - startedAt > 1 && !MechJebBridge.IsEnabled(module))
            {
                if (kind == Kind.Ascent)
                {
                    Say("상승 완료. 근지점 " + Telemetry.Alt(V.orbit.PeA) + ", 원지점 " + Telemetry.Alt(V.orbit.ApA) + "입니다.");
                }
                else if (kind == Kind.Node)
                {
                    Say("기동을 완료했습니다.");
                }
                else
                {
                    Say("MechJeb 착륙 모듈이 꺼졌습니다. 아직 착륙 전입니다.");
                }
                return true;
            }
            return false;
        }

        public override void Stop()
        {
            // Failures are logged and swallowed so the runner's Finish still goes on to zero the
            // throttle and speak.
            try
            {
                if (kind == Kind.Node)
                {
                    MechJebBridge.Call(module, "Abort");
                }
                else if (kind == Kind.Land)
                {
                    MechJebBridge.Call(module, "StopLanding");
                }
                else
                {
                    MechJebBridge.RemoveUser(module);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
