/*
 * Finds a celestial body in free text by its English name or a Korean alias. It plans moon
 * transfers and returns to the parent planet with a single prograde maneuver node, and it drives
 * time warp to orbital events. PlanTransfer checks the request, clears any existing nodes, picks a
 * target arrival periapsis, then runs a search. Each search calls Grid, Grid calls Score for every
 * sample, and Score moves the shared node through Apply and reads the resulting patch through
 * Arrival. The search leaves the node at its last sample, so the final Apply puts it back on the
 * best point.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using KSP.UI.Screens;
using UnityEngine;

namespace KORA {
    // 등속 원운동 가정에 1차 근지점 보정을 얹은 계획이다.
    public static class Navigation {
        /// <summary>
        /// Score for "no encounter". It is far above the 1e8 penalty for a periapsis below the
        /// surface, so any encounter beats none.
        /// </summary>
        const double Miss = 1e12;

        /// <summary>
        /// The first column is a regex alternation and the second is the bodyName it resolves to.
        /// Rows are tried in order and the first match wins.
        /// </summary>
        static readonly string[,] Aliases = {
            {"뮨|머운", "Mun"}, {"민무스|미너스", "Minmus"}, {"커빈|케르빈", "Kerbin"},
            {"듀나", "Duna"}, {"이크", "Ike"}, {"이브", "Eve"}, {"길리", "Gilly"},
            {"모호", "Moho"}, {"드레스", "Dres"}, {"쥴", "Jool"}, {"라이스|레이스", "Laythe"},
            {"틸로|타일로", "Tylo"}, {"일루|이루", "Eeloo"}, {"사르누스", "Sarnus"},
            {"우를룸", "Urlum"}, {"네이돈", "Neidon"}, {"플록", "Plock"}
        };

        /// <summary>
        /// Tried only when no entry in Aliases matches. These must be followed by a directional
        /// particle, "궤도" or "영향권", so a bare "달" at the end of the text does not match.
        /// </summary>
        static readonly string[,] ShortAliases = {
            {"달|문", "Mun"}, {"줄", "Jool"}, {"발", "Vall"}, {"팝", "Bop"}, {"폴", "Pol"}
        };

        public static CelestialBody FindBody(string text) {
            if (string.IsNullOrEmpty(text)) return null;
            string low = text.ToLowerInvariant();
            List<CelestialBody> bodies = FlightGlobals.Bodies;
            for (int i = 0; i < bodies.Count; i++)
                if (Regex.IsMatch(low, "(?<![a-z])" + Regex.Escape(bodies[i].bodyName.ToLowerInvariant()) + "(?![a-z])"))
                    return bodies[i];
            string name = AliasFromText(text);
            if (name == null) return null;
            for (int i = 0; i < bodies.Count; i++)
                if (bodies[i].bodyName == name) return bodies[i];
            return null;
        }

        public static string AliasFromText(string text) {
            // The lookbehind forbids a Hangul syllable just before the alias. The lookahead
            // requires a particle, whitespace, punctuation or the end of the text, so "뮨으로 가자"
            // gives Mun.
            return AliasName(text, Aliases, @"으로|로|에|에서|까지|의|이|가|은|는|을|를|\s|$|[?.!,]")
                ?? AliasName(text, ShortAliases, @"으로|로|에\s|에$|에서|까지|\s?궤도|\s?영향권");
        }

        static string AliasName(string text, string[,] table, string after) {
            for (int i = 0; i < table.GetLength(0); i++)
                if (Regex.IsMatch(text, @"(?<![가-힣])(" + table[i, 0] + @")(?=" + after + ")"))
                    return table[i, 1];
            return null;
        }

        public static string PlanTransfer(Vessel v, string bodyName) {
            CelestialBody target = FindBody(bodyName);
            // With no body named in the text, the vessel's current target is used if it is a
            // celestial body.
            if (target == null && v.targetObject is CelestialBody) target = (CelestialBody)v.targetObject;
            if (target == null) return "어느 천체로 갈지 알려 주세요. 예: Mun 전이 계획.";
            if (target == v.mainBody) return "이미 " + target.bodyName + " 영향권 안에 있습니다.";
            if (v.situation != Vessel.Situations.ORBITING)
                return "먼저 안정 궤도에 올라야 합니다 (지금: " + Telemetry.Situation(v) + ").";
            PatchedConicSolver solver = v.patchedConicSolver;
            if (solver == null) return "기동 노드를 만들 수 없습니다 (추적소 업그레이드가 필요합니다).";

            // Only two cases are handled. In a moon transfer the target orbits the current body;
            // in a return the target is the current body's parent, as long as that parent is not
            // the Sun.
            bool moon = target.referenceBody == v.mainBody;
            bool ret = target == v.mainBody.referenceBody && target != Planetarium.fetch.Sun;
            if (!moon && !ret)
                return target.bodyName + "까지는 행성 간 이동이라 발사 창 계산이 필요합니다. "
                    + "아직은 지원하지 않습니다. MechJeb 기동 계획기의 행성 간 전이를 써 주세요.";
            // This check also means the vessel's semi-major axis is below the moon's, so wCurr >
            // wMoon later on.
            if (moon && v.orbit.ApR > target.orbit.semiMajorAxis * 0.9)
                return "현재 궤도가 " + target.bodyName + " 궤도만큼 높습니다. "
                    + "더 낮은 원궤도에서 계획해야 합니다.";

            // Clearing every node makes the search node the only one, so its patch chain alone
            // decides the result. old is kept only for the reply.
            int old = solver.maneuverNodes.Count;
            while (solver.maneuverNodes.Count > 0) solver.maneuverNodes[0].RemoveSelf();

            double desired = DesiredPeriapsis(target, ret);
            double now = Planetarium.GetUniversalTime();
            // The time here is a placeholder, because the search overwrites it.
            ManeuverNode node = solver.AddManeuverNode(now + 120);
            double bestUT, bestDv, best;
            if (moon)
                SearchMoonTransfer(v, solver, node, target, desired, now, out bestUT, out bestDv, out best);
            else
                SearchReturn(v, solver, node, target, desired, now, out bestUT, out bestDv, out best);
            Apply(solver, node, bestUT, bestDv);

            string pre = old > 0 ? "기존 노드 " + old + "개를 지우고 " : "";
            // If no sample met the target, the node stays at the initial estimates, and the reply
            // says no encounter was found.
            if (best >= Miss)
                return pre + target.bodyName + " 전이 노드를 만들었지만 조우를 찾지 못했습니다 (Δv "
                    + bestDv.ToString("0") + "m/s). 지도에서 노드를 조금 조정해 주세요.";
            // Reports the real arrival periapsis and falls back to the desired value if the patch
            // is missing.
            Orbit after = Arrival(node, target);
            return pre + target.bodyName + " 전이 노드를 만들었습니다. T-"
                + KSPUtil.PrintTimeCompact(bestUT - now, false)
                + ", Δv " + bestDv.ToString("0") + "m/s, 도착 근지점 "
                + Telemetry.Alt(after != null ? after.PeA : desired)
                + ". '노드 실행'이라고 하시면 연소합니다.";
        }

        /// <summary>
        /// Example: a return to a body with a 70,000 m atmosphere aims for 31,500 m. An airless
        /// moon of radius 200,000 m aims for max(10000, 30000) = 30,000 m.
        /// </summary>
        static double DesiredPeriapsis(CelestialBody b, bool reentry) {
            if (reentry) return b.atmosphere ? b.atmosphereDepth * 0.45
                : Math.Max(10000, b.Radius * 0.10);
            return b.atmosphere ? b.atmosphereDepth + 10000 : Math.Max(10000, b.Radius * 0.15);
        }

        static void Apply(PatchedConicSolver s, ManeuverNode n, double ut, double prograde) {
            // Only the z component is set, as the prograde burn; the other two stay zero.
            // UpdateFlightPlan recomputes the patches that Arrival reads.
            n.UT = ut; n.DeltaV = new Vector3d(0, 0, prograde); s.UpdateFlightPlan();
        }

        static Orbit Arrival(ManeuverNode n, CelestialBody target) {
            Orbit p = n.nextPatch;
            // Walks at most six patches after the node and stops early at a FINAL or INITIAL
            // transition.
            for (int i = 0; p != null && i < 6; p = p.nextPatch, i++) {
                if (p.referenceBody == target) return p;
                if (p.patchEndTransition == Orbit.PatchTransitionType.FINAL ||
                    p.patchEndTransition == Orbit.PatchTransitionType.INITIAL) break;
            }
            return null;
        }

        static double Score(PatchedConicSolver s, ManeuverNode n, CelestialBody target,
                            double desired, double ut, double dv) {
            Apply(s, n, ut, dv);
            Orbit arr = Arrival(n, target);
            if (arr == null) return Miss;
            double pe = arr.PeA;
            // Example: desired 30,000 and pe 40,000 score 10,000. pe -5,000 scores 35,000 + 1e8.
            return Math.Abs(pe - desired) + (pe < 0 ? 1e8 : 0);
        }

        static void Grid(PatchedConicSolver s, ManeuverNode n, CelestialBody target, double desired,
                       double ut0, double utSpan, int utSteps, double dv0, double dvSpan, int dvSteps,
                       ref double bestUT, ref double bestDv, ref double best) {
            for (int ui = 0; ui <= utSteps; ui++) {
                // Samples utSteps+1 evenly spaced times from ut0-utSpan to ut0+utSpan inclusive.
                // Each sample recomputes the flight plan, so the first moon pass costs 13×11 = 143
                // updates.
                double ut = ut0 - utSpan + (2 * utSpan * ui / Math.Max(1, utSteps));
                // Skips burns less than 60 s in the future.
                if (ut < Planetarium.GetUniversalTime() + 60) continue;
                for (int di = 0; di <= dvSteps; di++) {
                    double dv = dv0 - dvSpan + (2 * dvSpan * di / Math.Max(1, dvSteps));
                    if (dv <= 0) continue;
                    double sc = Score(s, n, target, desired, ut, dv);
                    // The strict < keeps the earliest sample among equal scores.
                    if (sc < best) { best = sc; bestUT = ut; bestDv = dv; }
                }
            }
        }

        static void SearchMoonTransfer(Vessel v, PatchedConicSolver s, ManeuverNode n,
                                       CelestialBody target, double desired, double now,
                                       out double bestUT, out double bestDv, out double best) {
            Orbit curr = v.orbit, tgt = target.orbit;
            double mu = v.mainBody.gravParameter, r1 = curr.semiMajorAxis, r2 = tgt.semiMajorAxis;
            // Hohmann estimate that treats both orbits as circles with radii equal to their
            // semi-major axes. tof is half the period of the transfer ellipse.
            double dv = Math.Sqrt(mu / r1) * (Math.Sqrt(2 * r2 / (r1 + r2)) - 1);
            double tof = Math.PI * Math.Sqrt(Math.Pow((r1 + r2) / 2, 3) / mu);
            double wCurr = 2 * Math.PI / curr.period, wMoon = 2 * Math.PI / tgt.period;
            // At departure the moon must lead by π minus what it moves during tof, so it arrives
            // opposite the burn point.
            double desiredAngle = Norm(Math.PI - wMoon * tof);
            Vector3d pos = curr.getRelativePositionAtUT(now), vel = curr.getOrbitalVelocityAtUT(now);
            Vector3d moon = tgt.getRelativePositionAtUT(now);
            Vector3d normal = Vector3d.Cross(pos, vel).normalized;
            Vector3d planar = Vector3d.Exclude(normal, moon);
            // The moon is projected into the vessel's orbital plane, and the signed angle from
            // vessel to moon is measured around the orbit normal and normalized to [0, 2π).
            double angle = Norm(Math.Atan2(Vector3d.Dot(Vector3d.Cross(pos.normalized, planar.normalized), normal),
                Vector3d.Dot(pos.normalized, planar.normalized)));
            // The phase angle closes at wCurr - wMoon, which is positive because of the altitude
            // check in PlanTransfer.
            double initial = Norm(angle - desiredAngle) / (wCurr - wMoon);
            // If the window is less than 120 s away, the next synodic period is used instead.
            if (initial < 120) initial += 2 * Math.PI / (wCurr - wMoon);
            double bu = now + initial;
            bestUT = bu; bestDv = dv; best = Miss;
            // The search widens in steps. First ±6% of a period with a Δv span of max(25, 4%).
            // Then ±20% with max(60, 10%). Then a sweep over a whole orbit from now+120. After any
            // hit it refines by ±1% of a period and ±3 m/s.
            Grid(s, n, target, desired, bu, curr.period * 0.06, 12, dv, Math.Max(25, dv * 0.04), 10, ref bestUT, ref bestDv, ref best);
            if (best >= Miss) Grid(s, n, target, desired, bu, curr.period * 0.20, 20, dv, Math.Max(60, dv * 0.10), 12, ref bestUT, ref bestDv, ref best);
            if (best >= Miss) Grid(s, n, target, desired, now + 120 + curr.period / 2, curr.period / 2, 36, dv, Math.Max(60, dv * 0.10), 8, ref bestUT, ref bestDv, ref best);
            if (best < Miss) Grid(s, n, target, desired, bestUT, curr.period * 0.01, 8, bestDv, 3, 6, ref bestUT, ref bestDv, ref best);
        }

        static void SearchReturn(Vessel v, PatchedConicSolver s, ManeuverNode n, CelestialBody target,
                                 double desired, double now, out double bestUT, out double bestDv, out double best) {
            Orbit curr = v.orbit;
            double mu = v.mainBody.gravParameter, a = curr.semiMajorAxis;
            // Escape speed minus circular speed at a, which is (√2−1)√(μ/a). The grid is centred
            // on 1.25× this, ±30%, covering 0.95× to 1.55×.
            double dv = Math.Sqrt(2 * mu / a) - Math.Sqrt(mu / a);
            bestUT = now + curr.period / 2; bestDv = dv * 1.15; best = Miss;
            Grid(s, n, target, desired, now + 120 + curr.period / 2, curr.period / 2, 24, dv * 1.25, dv * 0.30, 10, ref bestUT, ref bestDv, ref best);
            // Refines within ±1/48 of a period and ±3% of the Δv estimate.
            if (best < Miss) Grid(s, n, target, desired, bestUT, curr.period / 48, 8, bestDv, dv * 0.03, 8, ref bestUT, ref bestDv, ref best);
        }

        /// <summary>
        /// Maps any angle to [0, 2π): -π/2 becomes 3π/2.
        /// </summary>
        static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }

        public static readonly string[] WarpTargets = {
            "apoapsis", "periapsis", "node", "soi", "time", "stop"
        };

        public static string WarpTo(Vessel v, string to, double seconds) {
            TimeWarp tw = TimeWarp.fetch;
            if (tw == null) return "지금은 시간 가속을 쓸 수 없습니다.";
            if (to == "stop") { tw.CancelAutoWarp(); TimeWarp.SetRate(0, true, true); return "시간 가속을 멈췄습니다."; }

            double now = Planetarium.GetUniversalTime();
            Orbit o = v.orbit;
            double target;
            string label;
            switch (to) {
                case "apoapsis":
                    if (!Telemetry.InFlight(v) || o.eccentricity >= 1) return "지금 궤도에는 원지점이 없습니다.";
                    // The target is 60 s before the event. A hyperbolic orbit has no apoapsis.
                    target = now + o.timeToAp - 60; label = "원지점 1분 전"; break;
                case "periapsis":
                    if (!Telemetry.InFlight(v)) return "지금은 근지점까지 워프할 수 없습니다.";
                    target = now + o.timeToPe - 60; label = "근지점 1분 전"; break;
                case "node": {
                    PatchedConicSolver s = v.patchedConicSolver;
                    if (s == null || s.maneuverNodes.Count == 0) return "기동 노드가 없습니다.";
                    ManeuverNode n = s.maneuverNodes[0];
                    double thrust = Telemetry.AvailableThrust(v), accel = thrust / Math.Max(0.001, v.totalMass);
                    // Half the burn time is subtracted so the burn can straddle the node. Example:
                    // 300 m/s at 10 m/s² is 30 s, halved to 15, so warp ends at n.UT-75.
                    double burn = accel > 0.001 ? n.GetBurnVector(o).magnitude / accel / 2 : 0;
                    target = n.UT - burn - 60; label = "노드 연소 1분 전"; break;
                }
                case "soi":
                    if (o.patchEndTransition != Orbit.PatchTransitionType.ENCOUNTER &&
                        o.patchEndTransition != Orbit.PatchTransitionType.ESCAPE)
                        return "영향권이 바뀌는 궤도가 아닙니다.";
                    // Ends 30 s after the current patch ends, inside the next sphere of influence.
                    target = o.EndUT + 30;
                    label = (o.nextPatch != null ? o.nextPatch.referenceBody.bodyName : "다음") + " 영향권 진입 직후"; break;
                case "time":
                    if (seconds <= 0) return "몇 초 후까지 가속할지 알려 주세요.";
                    target = now + seconds; label = KSPUtil.PrintTimeCompact(seconds, false) + " 후"; break;
                default:
                    return "워프 대상은 " + string.Join(", ", WarpTargets) + " 중 하나여야 합니다.";
            }
            // Also catches events closer than the 60 s lead, where target falls before now.
            if (target - now < 10) return label + "까지 거의 다 와서 가속할 필요가 없습니다.";
            // Refused while inside an atmosphere, unless landed or splashed down.
            if (v.mainBody.atmosphere && v.altitude < v.mainBody.atmosphereDepth && !v.LandedOrSplashed)
                return "대기권 안에서는 고배율 시간 가속을 할 수 없습니다.";
            tw.WarpTo(target, 8, 2.5);
            return label + "까지 시간을 가속합니다 (약 " + KSPUtil.PrintTimeCompact(target - now, false) + ").";
        }
    }
}
