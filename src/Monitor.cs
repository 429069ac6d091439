/*
 * Every two seconds of real time, this checks the vessel the player can control and raises alerts
 * for low propellant, low electric charge, overheating, and a ground impact that is coming soon.
 * It also announces reaching orbit, escaping, and landing. Each alert key has its own cooldown,
 * stored in a dictionary that is cleared whenever the controlled vessel changes. Update is meant
 * to be called repeatedly and throttles itself through nextCheck. The heat scan runs only on every
 * other check.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KORA {
    // 비행 중 상황을 감시하고 경고한다. 채팅창을 여는 명령이 아니라 불쑥 들리는 경고다.
    public class Monitor {
        const float Interval = 2f;
        float nextCheck;
        /// <summary>
        /// Maps each alert key to the real time it last fired. A suppressed call does not refresh
        /// the stamp, so the cooldown counts from the last alert actually shown.
        /// </summary>
        readonly Dictionary<string, float> lastAlert = new Dictionary<string, float>();
        int tick;

        Vessel lastVessel;
        Vessel.Situations lastSituation;

        void Alert(string key, string msg, float cooldown, bool urgent) {
            float now = Time.realtimeSinceStartup;
            float last;
            // Example: "heat" has a 30 s cooldown. If it fires at t=100, a repeat at t=120 is
            // dropped and one at t=131 goes through.
            if (lastAlert.TryGetValue(key, out last) && now - last < cooldown) return;
            lastAlert[key] = now;
            KORACore.Say(msg);
            // 긴급하거나 채팅창이 닫혀 있으면 화면에도 띄운다.
            if (urgent || !KORACore.WindowVisible)
                ScreenMessages.PostScreenMessage("KORA: " + msg, 5f, ScreenMessageStyle.UPPER_LEFT);
        }

        public void Update() {
            if (!KORACore.Online) return;
            if (Time.realtimeSinceStartup < nextCheck) return;
            nextCheck = Time.realtimeSinceStartup + Interval;

            string reason;
            Vessel v = KORACore.Controllable(out reason);
            // Forgetting the vessel makes the next controllable vessel count as new. Its situation
            // is recorded silently and the cooldowns start over.
            if (v == null) { lastVessel = null; return; }
            tick++;

            // On first sight of a vessel, only its situation is recorded, so switching vessels
            // announces nothing.
            if (v != lastVessel) {
                lastVessel = v;
                lastSituation = v.situation;
                lastAlert.Clear();
            } else if (v.situation != lastSituation) {
                OnSituation(lastSituation, v.situation, v);
                lastSituation = v.situation;
            }

            // 추진제
            Dictionary<string, double[]> res = Telemetry.Resources(v);
            foreach (string name in Telemetry.Propellants) {
                double[] r;
                // Skips resources whose second element, the divisor for the percentage, is zero or
                // negative.
                if (!res.TryGetValue(name, out r) || r[1] <= 0) continue;
                int pct = Telemetry.Pct(r);
                // The 3% and 10% levels use separate keys, so a critical alert is not blocked by
                // the 300 s cooldown of an earlier low alert. Example: at pct 2 an urgent alert
                // fires every 120 s; at pct 7 a quiet one fires every 300 s.
                if (pct < 3) Alert("fuel3-" + name,
                    Lines.FuelCritical(Telemetry.ResName(name), pct), 120f, true);
                else if (pct < 10) Alert("fuel10-" + name,
                    Lines.FuelLow(Telemetry.ResName(name), pct), 300f, false);
            }
            double[] ec;
            if (res.TryGetValue("ElectricCharge", out ec) && ec[1] > 0 && ec[0] / ec[1] < 0.05)
                Alert("ec", "전력 5% 미만입니다. 태양전지판을 펴거나 장비를 꺼 주세요.", 120f, true);

            // 발열 — 대기권 안에서만
            bool atmo = v.situation == Vessel.Situations.FLYING || v.situation == Vessel.Situations.SUB_ORBITAL;
            // tick goes up once per two-second check, so the heat scan runs about every four
            // seconds.
            if (atmo && tick % 2 == 0) {
                double worst = 0;
                for (int i = 0; i < v.parts.Count; i++) {
                    Part p = v.parts[i];
                    // Both core and skin are compared to their own limits, and the worst ratio
                    // wins. The >0 guards avoid dividing by a zero limit.
                    if (p.maxTemp > 0) worst = System.Math.Max(worst, p.temperature / p.maxTemp);
                    if (p.skinMaxTemp > 0) worst = System.Math.Max(worst, p.skinTemperature / p.skinMaxTemp);
                }
                if (worst > 0.85)
                    Alert("heat", "과열 경고: 부품 온도가 한계의 " + (worst * 100).ToString("0") + "%입니다.",
                        30f, true);
            }

            // 지표 충돌 임박
            if (atmo && !MissionRunner.Busy && v.verticalSpeed < -30 &&
                v.ctrlState.mainThrottle < 0.05f) {
                // Fires only when descending faster than 30 m/s with the throttle under 5% and no
                // mission running. Example: 400 m radar altitude at -40 m/s gives 10 s, so the
                // alert fires.
                double ttg = v.radarAltitude / -v.verticalSpeed;
                if (ttg < 20) Alert("impact", "지표 충돌까지 약 " + ttg.ToString("0") + "초 남았습니다.",
                    15f, true);
            }
        }

        /// <summary>
        /// Orbit and landing are announced only when coming from FLYING or SUB_ORBITAL. Escape is
        /// always announced, and every other change stays silent.
        /// </summary>
        void OnSituation(Vessel.Situations old, Vessel.Situations now, Vessel v) {
            string body = v.mainBody.bodyName;
            bool wasFlying = old == Vessel.Situations.FLYING || old == Vessel.Situations.SUB_ORBITAL;
            if (now == Vessel.Situations.ORBITING) {
                if (wasFlying) KORACore.Say(Lines.OrbitReached(body));
                else return;
            } else if (now == Vessel.Situations.ESCAPING) {
                KORACore.Say(body + " 중력권 탈출 궤도에 올랐습니다.");
            } else if (now == Vessel.Situations.LANDED || now == Vessel.Situations.SPLASHED) {
                if (wasFlying) KORACore.Say(Lines.Landed(body, now == Vessel.Situations.SPLASHED));
                else return;
            }
        }
    }
}
