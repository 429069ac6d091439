/*
 * Builds a one-line situation report for the LLM from a fixed list of sections: maneuver node,
 * target, next patch, orbit times, atmosphere, descent, crew, stage, Δv budget and CommNet. Each
 * section is a delegate that Section runs inside a try/catch, so one section that throws is left
 * out with a logged warning and the others still appear. A section returning null or an empty
 * string is skipped, so the report holds only what fits the vessel's current state.
 */
using System;
using System.Text;
using UnityEngine;

namespace KORA
{
    // LLM에 넘길 맥락 SITREP. 항목별로 조립한다.
    public static class Context
    {
        public static string Build(Vessel v)
        {
            var sb = new StringBuilder();
            // One timestamp is shared by the node and patch sections so both count down from the
            // same moment.
            double now = Planetarium.GetUniversalTime();
            Section(sb, "Node", Node(v, now));
            Section(sb, "Target", Target(v));
            Section(sb, "Next", Patch(v, now));
            Section(sb, "Orbit", OrbitTimes(v));
            Section(sb, "Atmo", Atmosphere(v));
            Section(sb, "Descent", Descent(v));
            Section(sb, "Crew", Crew(v));
            Section(sb, "Stage", Stage(v));
            Section(sb, "Budget", Budget(v));
            Section(sb, "Comm", Comm(v)); // 통신·중계
            return sb.ToString();
        }

        // 교신 상태와 중계 안테나 수
        static Func<string> Comm(Vessel v) => () =>
        {
            // Returns nothing when there is no current game or CommNet is disabled in the
            // difficulty settings.
            if (HighLogic.CurrentGame == null || !HighLogic.CurrentGame.Parameters.Difficulty.EnableCommNet) return null;
            var c = v.Connection;
            if (c == null) return null;
            int relays = 0, mine = 0;
            for (int i = 0; i < v.parts.Count; i++)
            {
                var mods = v.parts[i].Modules.GetModules<ModuleDataTransmitter>();
                for (int m = 0; m < mods.Count; m++)
                    if (mods[m].antennaType == AntennaType.RELAY) relays++;
                if (v.parts[i].partInfo != null && v.parts[i].partInfo.name == "KORAlink") mine++;
            }
            // SignalStrength 0.83 is shown as "83%".
            string line = !c.IsConnected ? "신호 없음 (통제 불가 가능)"
                : $"신호 {c.SignalStrength * 100:0}%" + (c.IsConnectedHome ? ", KSC 연결" : ", 중계망만 연결");
            return relays > 0 ? line + $", 중계 안테나 {relays}개" + (mine > 0 ? $" (KORA-L1 {mine}개)" : "") : line;
        };

        // "이 연료로 어디 갈 수 있나?" — LLM은 이 숫자를 인용해서 목적지를 추천한다
        static Func<string> Budget(Vessel v) => () =>
        {
            // Reported only on the ground or in water, where the question of which destination to
            // fly to next comes up.
            if (!v.LandedOrSplashed) return null;
            var d = v.VesselDeltaV;
            if (d == null || !d.IsReady) return null;
            double available = d.TotalDeltaVActual;
            double ascent = AscentDv(v.mainBody);
            // Remaining Δv is clamped at zero: with 3000 m/s available against 3400 needed the
            // text shows 0.
            return v.mainBody.bodyName + " 지상→저궤도 약 " + ascent.ToString("0")
                   + "m/s 필요, 궤도 도착 후 남는 Δv 약 " + Math.Max(0, available - ascent).ToString("0")
                   + "m/s (이 값으로 다음 목적지를 판단)";
        };

        /// <summary>
        /// Bodies not in the table fall back to circular orbital speed sqrt(GM/R), multiplied by
        /// 1.5 with an atmosphere or 1.1 without.
        /// </summary>
        static double AscentDv(CelestialBody b)
        {
            switch (b.bodyName)
            {
                case "Kerbin": return 3400;
                case "Eve": return 8000;
                case "Duna": return 1450;
                case "Laythe": return 2900;
                case "Mun": return 580;
                case "Minmus": return 180;
                case "Tylo": return 2270;
            }
            double vOrbit = Math.Sqrt(b.gravParameter / b.Radius);
            return vOrbit * (b.atmosphere ? 1.5 : 1.1);
        }

        static void Section(StringBuilder sb, string name, Func<string> part)
        {
            string body;
            try { body = part(); }
            catch (Exception e) { Debug.LogWarning("[KORA] context " + name + ": " + e.Message); return; }
            // Each section is written as " [Name] text", giving a single line.
            if (!string.IsNullOrEmpty(body))
                sb.Append(" [").Append(name).Append("] ").Append(body);
        }

        /// <summary>
        /// Negative times are clamped to zero, so a node whose time has passed shows T-0.
        /// </summary>
        static string T(double seconds) => KSPUtil.PrintTimeCompact(Math.Max(0, seconds), false);

        static Func<string> Node(Vessel v, double now) => () =>
        {
            var solver = v.patchedConicSolver;
            if (solver == null || solver.maneuverNodes.Count == 0) return null;
            var n = solver.maneuverNodes[0];
            Vector3d dv = n.GetBurnVector(v.orbit);
            // Acceleration is thrust divided by mass, with the mass floored to avoid dividing by
            // zero; 300 m/s at 10 m/s² gives a burn of about 30 s.
            double burn = Telemetry.AvailableThrust(v) / Math.Max(0.001, v.totalMass);
            string burnText = burn > 0.001 ? ", 연소 약 " + T(dv.magnitude / burn) : ", 가용 추력 없음";
            // Only the first node is described; the count notes when more are queued.
            string which = solver.maneuverNodes.Count > 1 ? solver.maneuverNodes.Count + "개 중 첫 노드" : "노드";
            return which + " T-" + T(n.UT - now) + ", Δv " + dv.magnitude.ToString("0") + "m/s" + burnText;
        };

        static Func<string> Target(Vessel v) => () =>
        {
            var t = v.targetObject;
            if (t == null) return null;
            Vector3d rel = t.GetTransform().position - v.GetWorldPos3D();
            Vector3d tv = v.obt_velocity - t.GetObtVelocity();
            return t.GetName() + ", 거리 " + Telemetry.Alt(rel.magnitude) + ", 상대속도 " + tv.magnitude.ToString("0.0") + "m/s";
        };

        static Func<string> Patch(Vessel v, double now) => () =>
        {
            var o = v.orbit;
            if (o == null) return null;
            // Only encounter and escape transitions are reported; other patch ends return nothing.
            if (o.patchEndTransition == Orbit.PatchTransitionType.ENCOUNTER && o.nextPatch != null)
                return o.nextPatch.referenceBody.bodyName + " 조우까지 " + T(o.EndUT - now)
                       + ", 그곳 근지점 " + Telemetry.Alt(o.nextPatch.PeA);
            if (o.patchEndTransition == Orbit.PatchTransitionType.ESCAPE && o.nextPatch != null)
                return v.mainBody.bodyName + " 영향권 이탈까지 " + T(o.EndUT - now) + " (이후 " + o.nextPatch.referenceBody.bodyName + " 궤도)";
            return null;
        };

        static Func<string> OrbitTimes(Vessel v) => () =>
        {
            if (v.situation != Vessel.Situations.ORBITING && v.situation != Vessel.Situations.SUB_ORBITAL) return null;
            var o = v.orbit;
            // Hyperbolic orbits have no apoapsis time, so only the label is returned.
            if (o.eccentricity >= 1.0) return "탈출 궤도";
            string s = "원지점까지 " + T(o.timeToAp);
            // Time to periapsis is left out when periapsis is below the surface.
            if (o.PeA > 0) s += ", 근지점까지 " + T(o.timeToPe);
            if (v.situation == Vessel.Situations.ORBITING) s += ", 주기 " + T(o.period);
            return s;
        };

        static Func<string> Atmosphere(Vessel v) => () =>
        {
            var b = v.mainBody;
            // Shown only while flying inside an atmosphere; vacuum bodies, higher altitudes and
            // landed vessels return nothing.
            if (!b.atmosphere || v.altitude > b.atmosphereDepth || v.LandedOrSplashed) return null;
            return "동압 " + v.dynamicPressurekPa.ToString("0.0") + "kPa, 마하 " + v.mach.ToString("0.00");
        };

        static Func<string> Descent(Vessel v) => () =>
        {
            if (v.LandedOrSplashed) return "지표 위치: " + Biome(v);
            // Needs a descent faster than 1 m/s and a radar altitude of at most 30 km.
            if (v.verticalSpeed > -1 || v.radarAltitude > 30000) return null;
            // 3000 m above ground while dropping at 50 m/s gives 60 s to impact, which is shown
            // because it is under 600 s.
            double impact = v.radarAltitude / -v.verticalSpeed;
            string s = "지면 " + Telemetry.Alt(v.radarAltitude) + ", 하강 " + (-v.verticalSpeed).ToString("0") + "m/s";
            if (impact < 600) s += ", 충돌까지 약 " + T(impact);
            return s + ", 아래 " + Biome(v);
        };

        static string Biome(Vessel v)
        {
            string b = ScienceUtil.GetExperimentBiome(v.mainBody, v.latitude, v.longitude);
            return string.IsNullOrEmpty(b) ? v.mainBody.bodyName : v.mainBody.bodyName + " " + b;
        }

        static Func<string> Crew(Vessel v) => () =>
        {
            var crew = v.GetVesselCrew();
            if (crew == null || crew.Count == 0) return "무인";
            var names = new StringBuilder();
            // At most six names are listed; with eight crew the text ends "외 2명".
            for (int i = 0; i < crew.Count && i < 6; i++)
                names.Append(i > 0 ? ", " : "").Append(crew[i].name);
            if (crew.Count > 6) names.Append(" 외 ").Append(crew.Count - 6).Append("명");
            return crew.Count + "명 (" + names + ")";
        };

        static Func<string> Stage(Vessel v) => () =>
        {
            var d = v.VesselDeltaV;
            if (d == null || !d.IsReady) return null;
            // Reads the stage the vessel is currently on, which DeltaV may not have calculated
            // yet, so null is handled.
            var si = d.GetStage(v.currentStage);
            if (si == null) return null;
            return "현재 스테이지 " + v.currentStage + ": Δv " + si.deltaVActual.ToString("0")
                   + "m/s, TWR " + si.TWRActual.ToString("0.00");
        };
    }
}
