/*
 * Builds status text for the active vessel straight from live game data each time it is asked,
 * with no caching: per-resource totals summed over parts, the lowest propellant percentage, engine
 * thrust and situation names. Brief gives a one-line display string, while Report and
 * ResourceReport give spoken-style reports, and each call walks every part again. Orbit figures
 * appear only when InFlight judges the vessel to be in flight, and fuel shows as "-" or is left
 * out when no propellant capacity exists.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace KORA
{
    /// <summary>
    /// 상황 보고 / TM. 숫자는 바뀌는 그대로 엮으므로 캐시가 없습니다.
    /// 목표 없이 발사하면 궤도 숫자는 오히려 어지러울 뿐이니, 돌 때만 적습니다(비행 시).
    /// </summary>
    public static class Telemetry
    {
        /// <summary>
        /// Only these resources count toward FuelPct; electric charge, ore and ablator never affect
        /// the fuel figure.
        /// </summary>
        public static readonly string[] Propellants = {
            "LiquidFuel", "Oxidizer", "SolidFuel", "MonoPropellant",
            "LqdHydrogen", "LqdMethane", "XenonGas" };

        // 자원 이름은 게임의 내부 이름입니다.
        // 화면에서만 바꾸고 게임 호출에는 원래 이름을 씁니다.
        public static readonly Dictionary<string, string> KoreanNames = new Dictionary<string, string> {
            { "LiquidFuel", "액체연료" },
            { "Oxidizer", "산화제" },
            { "SolidFuel", "고체연료" },
            { "MonoPropellant", "모노프로펠런트" },
            { "ElectricCharge", "전력" },
            { "XenonGas", "제논" },
            { "LqdHydrogen", "액체수소" },
            { "LqdMethane", "액체메탄" },
            { "Ore", "광석" },
            { "Ablator", "삭마재" },
        };

        // ---- 자원 ------------------------------------------------------

        public static string ResName(string name)
        {
            // Names without a Korean entry are returned unchanged.
            string ko;
            return KoreanNames.TryGetValue(name, out ko) ? ko : name;
        }

        /// <summary>
        /// 자원별 [합, 최대] 를 파츠마다 직접 셉니다.
        /// </summary>
        public static Dictionary<string, double[]> Resources(Vessel v)
        {
            // Each entry holds [0] the current amount and [1] the capacity, summed over all parts;
            // a resource appears even if its total capacity is zero.
            var total = new Dictionary<string, double[]>();
            for (int i = 0; i < v.parts.Count; i++)
            {
                PartResourceList list = v.parts[i].Resources;
                for (int k = 0; k < list.Count; k++)
                {
                    PartResource r = list[k];
                    double[] t;
                    if (!total.TryGetValue(r.resourceName, out t))
                        total[r.resourceName] = t = new double[2];

                    t[0] += r.amount;
                    t[1] += r.maxAmount;
                }
            }
            return total;
        }

        public static int Pct(double[] r)
        {
            // Zero capacity gives 0 instead of dividing by zero; 250 of 400 is 62.5, which
            // Math.Round rounds to even, giving 62.
            return r[1] > 0 ? (int)Math.Round(100.0 * r[0] / r[1]) : 0;
        }

        public static int FuelPct(Vessel v)
        {
            Dictionary<string, double[]> r = Resources(v);
            // worst stays -1 when no propellant has capacity; with liquid fuel at 80% and oxidizer
            // at 30% the result is 30.
            int worst = -1;

            // '연료' 하나가 아니라, 추진제가 실제로 있는 것 중 가장 비는 쪽입니다.
            // 최대량이 0인 것은 건너뜁니다.
            for (int i = 0; i < Propellants.Length; i++)
            {
                double[] t;
                if (!r.TryGetValue(Propellants[i], out t) || t[1] <= 0) continue;

                int p = Pct(t);
                if (worst < 0 || p < worst) worst = p;
            }
            return worst;
        }

        public static double AvailableThrust(Vessel v)
        {
            double kn = 0;
            for (int i = 0; i < v.parts.Count; i++)
            {
                List<ModuleEngines> list = v.parts[i].Modules.GetModules<ModuleEngines>();
                for (int k = 0; k < list.Count; k++)
                {
                    ModuleEngines e = list[k];
                    // Only ignited, operational engines count, each adding maxThrust scaled by its
                    // thrust limiter, so 200 at 50% adds 100.
                    if (e.EngineIgnited && e.isOperational)
                        kn += e.maxThrust * e.thrustPercentage / 100.0;
                }
            }
            return kn;
        }

        // ---- 상황 ------------------------------------------------------

        public static string Alt(double m)
        {
            // Values of 1000 m or more in either direction switch to kilometres with one decimal:
            // 12345 gives 12.3km, -1500 gives -1.5km and 999 gives 999m.
            return Math.Abs(m) >= 1000 ? (m / 1000.0).ToString("0.0") + "km" : m.ToString("0") + "m";
        }

        public static string Situation(Vessel v)
        {
            switch (v.situation)
            {
                case Vessel.Situations.PRELAUNCH: return "발사 대기";
                case Vessel.Situations.LANDED: return "착륙 상태";
                case Vessel.Situations.SPLASHED: return "착수 상태";
                case Vessel.Situations.FLYING: return "대기권 비행";
                case Vessel.Situations.SUB_ORBITAL: return "준궤도 비행";
                case Vessel.Situations.ORBITING: return "궤도 비행";
                case Vessel.Situations.ESCAPING: return "탈출 궤도";
                case Vessel.Situations.DOCKED: return "도킹 상태";
                default: return v.situation.ToString();
            }
        }

        public static bool InFlight(Vessel v)
        {
            // Atmospheric flight counts only once apoapsis exceeds 10,000 m, so a low hop gets no
            // orbit figures; landed, splashed, prelaunch and docked vessels never do.
            return v.situation == Vessel.Situations.ORBITING
                || v.situation == Vessel.Situations.ESCAPING
                || v.situation == Vessel.Situations.SUB_ORBITAL
                || (v.situation == Vessel.Situations.FLYING && v.orbit.ApA > 10000);
        }

        /// <summary>화면 표시용 한 줄.</summary>
        public static string Brief(Vessel v)
        {
            int fuel = FuelPct(v);
            StringBuilder sb = new StringBuilder();
            sb.Append(v.mainBody.bodyName).Append(' ').Append(Alt(v.altitude));
            sb.Append(" | ").Append(v.srfSpeed.ToString("0")).Append("m/s");
            if (InFlight(v)) sb.Append(" | Ap ").Append(Alt(v.orbit.ApA)).Append(" Pe ").Append(Alt(v.orbit.PeA));
            // A fuel value of -1 means no propellant tank and is shown as "-".
            sb.Append(" | 연료 ").Append(fuel < 0 ? "-" : fuel + "%");
            if (MissionRunner.Busy) sb.Append(" | ▶ ").Append(MissionRunner.Current.Name);
            return sb.ToString();
        }

        /// <summary>"상황 보고"가 불러 주는 말.</summary>
        public static string Report(Vessel v)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(v.mainBody.bodyName).Append(", ").Append(Situation(v)).Append(". ");
            sb.Append("고도 ").Append(Alt(v.altitude));
            // Height above the ground is added only in atmospheric or sub-orbital flight, where it
            // differs usefully from altitude.
            if (v.situation == Vessel.Situations.FLYING || v.situation == Vessel.Situations.SUB_ORBITAL)
                sb.Append("(지면 위 ").Append(Alt(v.radarAltitude)).Append(")");

            sb.Append(", 속도 ").Append(v.srfSpeed.ToString("0")).Append("m/s");
            if (v.situation == Vessel.Situations.FLYING || v.situation == Vessel.Situations.SUB_ORBITAL)
                sb.Append(", 수직 ").Append(v.verticalSpeed.ToString("+0;-0")).Append("m/s");
            sb.Append(". ");

            if (InFlight(v))
            {
                sb.Append("원지점 ").Append(Alt(v.orbit.ApA))
                  .Append(", 근지점 ").Append(Alt(v.orbit.PeA))
                  .Append(", 경사 ").Append(v.orbit.inclination.ToString("0.0")).Append("°. ");
            }

            int fuel = FuelPct(v);
            if (fuel >= 0) sb.Append("연료 ").Append(fuel).Append("%");

            Dictionary<string, double[]> r = Resources(v);
            double[] ec;
            // The separating comma is written only when a fuel figure came before it.
            if (r.TryGetValue("ElectricCharge", out ec) && ec[1] > 0)
                sb.Append(fuel >= 0 ? ", " : "").Append("전력 ").Append(Pct(ec)).Append("%");

            // mainThrottle runs from 0 to 1 and is scaled to a percentage.
            sb.Append(". 스로틀 ").Append((v.ctrlState.mainThrottle * 100f).ToString("0")).Append("%");
            sb.Append(", 스테이지 ").Append(v.currentStage).Append('.');

            // Remaining delta-v is added only once the vessel's calculator exists and reports
            // ready.
            if (v.VesselDeltaV != null && v.VesselDeltaV.IsReady)
                sb.Append(" 남은 Δv ").Append(v.VesselDeltaV.TotalDeltaVActual.ToString("0")).Append("m/s.");

            return sb.ToString();
        }

        /// <summary>"자원 보고"가 불러 주는 말. 전력도 자원입니다.</summary>
        public static string ResourceReport(Vessel v)
        {
            Dictionary<string, double[]> r = Resources(v);
            List<string> parts = new List<string>();

            foreach (var kv in r)
            {
                if (kv.Value[1] <= 0) continue;   // 담을 수 없는 것은 뺍니다.

                // Each entry reads as name, percent, then amount over capacity with at most one
                // decimal, so 270.25 of 360 shows as 75% (270.3/360).
                parts.Add(ResName(kv.Key) + " " + Pct(kv.Value) + "% ("
                    + kv.Value[0].ToString("0.#") + "/" + kv.Value[1].ToString("0.#") + ")");
            }

            // With no resource that has capacity, a fixed sentence is returned instead of an empty
            // string.
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) + "." : "탑재 자원이 없습니다.";
        }
    }
}
