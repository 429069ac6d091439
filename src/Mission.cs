/*
 * Runs long autopilot jobs that fly the vessel over many frames, with executing a maneuver node
 * and changing an orbit built on top. Mission holds the vessel along with helpers for steering,
 * throttle, staging and orbital math. A subclass sets itself up in Begin, which throws
 * MissionError when the job cannot start, and then advances one step per Tick until Tick returns
 * true. NodeBurn aligns, warps, waits and burns through a node. OrbitChange only computes and
 * places a node, then hands every Tick to an inner NodeBurn.
 */
using System;
using KSP.UI.Screens;
using UnityEngine;

namespace KORA
{
    /// <summary>
    /// Thrown for expected refusals such as an escape orbit or missing thrust; its message is a
    /// sentence meant for the user.
    /// </summary>
    public class MissionError : Exception
    {
        public MissionError(string msg) : base(msg) { }
    }

    // A long-running autopilot job.
    public abstract class Mission
    {
        /// <summary>
        /// Standard gravity, used in BurnTime to turn specific impulse in seconds into exhaust
        /// velocity.
        /// </summary>
        public const double G0 = 9.80665;
        public readonly string Name;
        protected readonly Vessel V;

        /// <summary>
        /// Time.time before which AutoStage does nothing, which limits how often it scans the
        /// engines.
        /// </summary>
        float nextStageCheck;

        protected Mission(string name, Vessel v) { Name = name; V = v; }

        public abstract void Begin();
        /// <summary>
        /// Returns true once the job is finished; false keeps it running.
        /// </summary>
        public abstract bool Tick();
        public virtual void Stop() { }

        // Missions that cannot change their target altitude mid-flight refuse.
        public virtual string Retarget(double altitudeM)
        {
            return "'" + Name + "' 중에는 목표 고도를 바꿀 수 없습니다. 끝난 뒤에 궤도 변경으로 하시죠.";
        }

        // ---- vessel control helpers ------------------------------------

        protected static double UT { get { return Planetarium.GetUniversalTime(); } }

        protected static void Say(string s) { KORACore.Say(s); }

        protected void Throttle(double t)
        {
            // Clamped to 0..1, so for example 1.7 becomes full throttle and -0.2 becomes 0.
            float cmd = Mathf.Clamp01((float)t);
            // For the active vessel the player's input throttle is set too, so both values agree.
            if (V == FlightGlobals.ActiveVessel) FlightInputHandler.state.mainThrottle = cmd;
            V.ctrlState.mainThrottle = cmd;
        }

        // Radial-out unit vector.
        protected Vector3d Up { get { return (V.CoMD - V.mainBody.position).normalized; } }

        protected double Gravity
        {
            get
            {
                double r = (V.CoMD - V.mainBody.position).magnitude;
                return V.mainBody.gravParameter / (r * r);
            }
        }

        protected double Thrust { get { return Telemetry.AvailableThrust(V); } }
        /// <summary>
        /// Thrust over total mass; near zero when nothing can thrust, which NodeBurn treats as an
        /// empty stage.
        /// </summary>
        protected double MaxAccel { get { return Thrust / V.totalMass; } }

        // Direction for a heading (0=N, 90=E) and pitch (90=straight up).
        protected Vector3d Heading(double pitchDeg, double headingDeg)
        {
            var up = Up;
            // North is the body's rotation axis with its vertical part removed, so it lies in the
            // local horizontal plane.
            var north = Vector3d.Exclude(up, (Vector3d)V.mainBody.transform.up).normalized;
            var east = Vector3d.Cross(up, north);
            // getRFrmVel gives the rotating frame's velocity at the vessel, so east is flipped to
            // follow the body's spin.
            if (Vector3d.Dot(east, V.mainBody.getRFrmVel(V.CoMD)) < 0) east = -east; // retrograde rotation

            double pitch = pitchDeg * Math.PI / 180, hdg = headingDeg * Math.PI / 180;
            var level = Math.Cos(hdg) * north + Math.Sin(hdg) * east;
            // Blends the horizontal heading with up by pitch: pitch 0 and heading 90 give due
            // east, and pitch 90 gives straight up whatever the heading.
            return (Math.Cos(pitch) * level + Math.Sin(pitch) * up).normalized;
        }

        protected void Point(Vector3d dir)
        {
            // SAS is switched on in stability assist, then locked to the shortest turn that
            // carries the vessel's reference up axis onto dir, applied to its current rotation.
            V.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            if (V.Autopilot.Mode != VesselAutopilot.AutopilotMode.StabilityAssist)
                V.Autopilot.SetMode(VesselAutopilot.AutopilotMode.StabilityAssist);
            var refT = V.ReferenceTransform;
            var rot = Quaternion.FromToRotation(refT.up, (Vector3)dir) * refT.rotation;
            V.Autopilot.SAS.LockRotation(rot);
        }

        protected double AngleTo(Vector3d dir)
        {
            // Angle in degrees, compared against the 3 and 10 degree thresholds in NodeBurn.
            return Vector3.Angle(V.ReferenceTransform.up, (Vector3)dir);
        }

        protected bool AutoStage()
        {
            // Does nothing during the wait window or when no stages remain.
            if (Time.time < nextStageCheck || V.currentStage <= 0) return false;
            nextStageCheck = Time.time + 0.5f;

            bool demand = false;
            for (int i = 0; i < V.parts.Count && !demand; i++)
            {
                var mods = V.parts[i].Modules.GetModules<ModuleEngines>();
                for (int j = 0; j < mods.Count; j++)
                    if (mods[j].EngineIgnited && mods[j].flameout) demand = true;
            }
            // Stages only if some ignited engine has flamed out or available thrust is at most
            // 0.01, so a spent booster beside a running core still triggers it.
            if (Thrust > 0.01 && !demand) return false;

            Say("스테이지를 분리했습니다.");
            StageManager.ActivateNextStage();
            nextStageCheck = Time.time + 1f; // let the new stage spool up
            return true;
        }

        // ---- shared orbital math ---------------------------------------

        // Burn time for a velocity change from the ignited engines' thrust
        // and isp, using the rocket equation.
        protected double BurnTime(double dv)
        {
            double thrust = 0, mdot = 0;
            for (int i = 0; i < V.parts.Count; i++)
            {
                var mods = V.parts[i].Modules.GetModules<ModuleEngines>();
                for (int j = 0; j < mods.Count; j++)
                {
                    var e = mods[j];
                    // Engines that are off, not operational or without isp are skipped; each
                    // counted engine adds its limiter-scaled maximum thrust and a mass flow of
                    // F/(isp·G0).
                    if (!e.EngineIgnited || !e.isOperational || e.realIsp <= 0) continue;
                    double f = e.maxThrust * e.thrustPercentage / 100.0;
                    thrust += f;
                    mdot += f / (e.realIsp * G0);
                }
            }
            // With no counted engine the result is infinity, which NodeBurn.Begin rejects.
            if (thrust <= 0) return double.PositiveInfinity;
            // Total thrust over total mass flow is the combined effective exhaust velocity.
            double ve = thrust / mdot;
            double m0 = V.totalMass;
            // Burn time at constant thrust as mass falls: m0(1−e^(−dv/ve))·ve/F. For example, m0
            // 10, ve 3000, F 100 and dv 300 give about 28.5 s.
            return m0 * (1 - Math.Exp(-dv / ve)) * ve / thrust;
        }

        protected static double VisViva(double mu, double r, double a)
        {
            // Orbital speed at radius r on an orbit with semi-major axis a.
            return Math.Sqrt(mu * (2 / r - 1 / a));
        }

        protected ManeuverNode AddNode(double ut, double prograde)
        {
            var solver = V.patchedConicSolver;
            if (solver == null) throw new MissionError("기동 노드를 만들 수 없습니다 (추적소 업그레이드가 필요합니다).");
            var n = solver.AddManeuverNode(ut);
            n.DeltaV = new Vector3d(0, 0, prograde); // node frame: x=radial, y=normal, z=prograde
            // Refreshes the flight plan so the node's effect on the orbit is computed at once.
            solver.UpdateFlightPlan();
            return n;
        }

        protected ManeuverNode CircularizeNode(bool atApoapsis)
        {
            var o = V.orbit;
            if (o.eccentricity >= 1) throw new MissionError("탈출 궤도라 원지점이 없습니다.");
            double r = atApoapsis ? o.ApR : o.PeR;
            double t = UT + (atApoapsis ? o.timeToAp : o.timeToPe);
            double mu = V.mainBody.gravParameter;

            // Circular speed at r minus current speed there: positive at apoapsis, negative at the
            // periapsis of an eccentric orbit, which gives a retrograde node.
            return AddNode(t, Math.Sqrt(mu / r) - VisViva(mu, r, o.semiMajorAxis));
        }
    }

    // ---- execute first maneuver node ------------------------------------

    public class NodeBurn : Mission
    {
        enum Phase { Align, Warp, Wait, Burn }

        ManeuverNode node;
        Phase phase;
        /// <summary>
        /// burnStart centres the burn on the node time; best is the smallest remaining Δv seen so
        /// far.
        /// </summary>
        double burnStart, burnTime, best;

        public NodeBurn(Vessel v, ManeuverNode n) : base("기동 노드 실행", v) { node = n; }

        public override void Begin()
        {
            var solver = V.patchedConicSolver;
            if (node == null)
            {
                if (solver == null || solver.maneuverNodes.Count == 0)
                    throw new MissionError("기동 노드가 없습니다. 지도에서 먼저 만들어 주세요.");
                // A null node passed in means the first planned node is used.
                node = solver.maneuverNodes[0];
            }
            // When nothing is thrusting, one staging attempt is made before the burn time is
            // computed.
            if (Thrust < 0.01) AutoStage();
            var dv = node.GetBurnVector(V.orbit);
            double dvMag = dv.magnitude;
            burnTime = BurnTime(dvMag);
            if (double.IsInfinity(burnTime))
                throw new MissionError("가용 추력이 없습니다. 엔진을 확인해 주세요.");

            // For example, a 40 s burn for a node at UT 1000 starts at 980.
            burnStart = node.UT - burnTime / 2;
            best = dvMag;
            phase = Phase.Align;
            Say("기동 실행: Δv " + dvMag.ToString("0") + " m/s, 예상 연소 " + burnTime.ToString("0") + "초입니다.");
        }

        public override bool Tick()
        {
            // The burn vector is recomputed every tick from the current orbit, so it shrinks as
            // the burn proceeds.
            var dv = node.GetBurnVector(V.orbit);
            double mag = dv.magnitude;

            switch (phase)
            {
                case Phase.Align:
                    Point(dv);
                    // Alignment within 3 degrees comes first, so the vessel is already pointed
                    // before any warp.
                    if (AngleTo(dv) < 3)
                    {
                        // Warps only when more than 30 s remain, and stops 15 s before the burn
                        // start.
                        if (burnStart - UT > 30)
                        {
                            Say("연소 시점까지 시간을 가속합니다.");
                            TimeWarp.fetch.WarpTo(burnStart - 15, 8, 2.5);
                            phase = Phase.Warp;
                        }
                        else phase = Phase.Wait;
                    }
                    break;

                case Phase.Warp:
                    // Leaves Warp once the rate is back to normal and the start is within 20 s.
                    if (TimeWarp.CurrentRate <= 1f && UT >= burnStart - 20)
                        phase = Phase.Wait;
                    break;

                case Phase.Wait:
                    Point(dv);
                    if (UT >= burnStart) phase = Phase.Burn;
                    break;

                case Phase.Burn:
                    Point(dv);
                    // Ends when less than 0.3 m/s remains, or when the remainder has grown more
                    // than 1 m/s above best, meaning the burn has passed its closest point.
                    if (mag < 0.3 || mag > best + 1d)
                    {
                        Throttle(0);
                        node.RemoveSelf();
                        Say("기동 완료. 오차 " + mag.ToString("0.0") + " m/s입니다.");
                        return true;
                    }
                    best = Math.Min(best, mag);
                    if (MaxAccel < 0.01)
                    {
                        Throttle(0);
                        // If AutoStage declines while stages remain, for example inside its wait
                        // window, the next tick tries again.
                        if (!AutoStage() && V.currentStage <= 0)
                            throw new MissionError("연료가 떨어졌습니다. 남은 Δv " + mag.ToString("0") + " m/s.");
                    }
                    else
                    {
                        double align = AngleTo(dv);
                        // Throttle is cut while more than 10 degrees off; otherwise it is set to
                        // finish in about two seconds, within 0.05..1. For example, 20 m/s at 5
                        // m/s² gives 2, clamped to 1.
                        Throttle(align > 10 ? 0 : Math.Max(0.05, Math.Min(1, mag / MaxAccel / 2)));
                        AutoStage();
                    }
                    break;
            }
            return false;
        }
    }

    // ---- circularize or change apoapsis / periapsis ---------------------

    public class OrbitChange : Mission
    {
        /// <summary>
        /// Only the circularize constructor sets this; the other leaves it false.
        /// </summary>
        readonly bool circularize;
        readonly bool targetApoapsis;
        /// <summary>
        /// Target altitude above the surface in metres; unused when circularizing.
        /// </summary>
        readonly double altitude;
        NodeBurn burn;

        public OrbitChange(Vessel v, bool atApoapsis) : base("원궤도화", v)
        {
            circularize = true;
            targetApoapsis = atApoapsis;
        }

        public OrbitChange(Vessel v, bool apoapsis, double altitudeM)
            : base(apoapsis ? "원지점 변경" : "근지점 변경", v)
        {
            targetApoapsis = apoapsis;
            altitude = altitudeM;
        }

        public override void Begin()
        {
            var o = V.orbit;
            var b = V.mainBody;
            // Atmosphere height, or 0 for an airless body, used as the floor in both modes.
            double atmo = b.atmosphere ? b.atmosphereDepth : 0;
            if (o.eccentricity >= 1) throw new MissionError("탈출 궤도에서는 할 수 없습니다.");

            string which = targetApoapsis ? "원지점" : "근지점";
            ManeuverNode n;
            if (circularize)
            {
                double alt = targetApoapsis ? o.ApA : o.PeA;
                // The chosen apsis must clear the atmosphere by 1000 m.
                if (alt < atmo + 1000)
                    throw new MissionError(which + "(" + Telemetry.Alt(alt) + ")이 대기권(" + Telemetry.Alt(atmo) +
                        ") 안이라 원궤도가 성립하지 않습니다. 궤도 진입은 '궤도 발사'로 이어서 상승하세요.");
                n = CircularizeNode(targetApoapsis);
                Say(which + "에서 원궤도화합니다.");
            }
            else
            {
                if (o.PeA < atmo)
                    throw new MissionError("아직 안정 궤도가 아닙니다 (근지점 " + Telemetry.Alt(o.PeA) +
                        "). 궤도 진입은 '궤도 발사'로 이어서 상승하세요.");
                // The target must be at least 1000 m above the atmosphere; on an airless body any
                // positive altitude passes instead.
                if (altitude < atmo + 1000 && !(atmo == 0 && altitude > 0))
                    throw new MissionError("목표 고도 " + Telemetry.Alt(altitude) + "는 " +
                        (atmo > 0 ? "대기권 안" : "지표 아래") + "입니다.");

                // Burn at the opposite apsis; its radius stays in the new orbit.
                double r = targetApoapsis ? o.PeR : o.ApR;
                double t = UT + (targetApoapsis ? o.timeToPe : o.timeToAp);
                double mu = V.mainBody.gravParameter;
                // New semi-major axis from the fixed burn radius and the target radius: r 700 km,
                // body radius 600 km and a 200 km target give (700+600+200)/2 = 750 km.
                double sma = (r + V.mainBody.Radius + altitude) / 2;
                n = AddNode(t, VisViva(mu, r, sma) - VisViva(mu, r, o.semiMajorAxis));
                Say(which + "을 " + Telemetry.Alt(altitude) + "로 변경합니다.");
            }
            // The inner burn starts immediately, so its Begin errors are thrown out of this Begin.
            burn = new NodeBurn(V, n);
            burn.Begin();
        }

        public override bool Tick() { return burn.Tick(); }
    }
}
