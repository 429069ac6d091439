// Launch to orbit and powered landing, as Missions.

using KSP.UI.Screens;

namespace KORA
{
    /// <summary>
    /// Flies to orbit in phases: countdown, a gravity-turn ascent until the apoapsis reaches the
    /// target, a coast through the atmosphere, then circularization by an embedded NodeBurn.
    /// </summary>
    public class Launch : Mission
    {
        enum Phase { Countdown, Ascent, Coast, Circularize }

        readonly double heading;
        /// <summary>
        /// Metres; Retarget can change it during the flight.
        /// </summary>
        double target;
        Phase phase;
        double atm;
        /// <summary>
        /// Altitude at which the pitch reaches its 2 degree floor.
        /// </summary>
        double turnEnd;
        double countdownAt;
        int count;
        /// <summary>
        /// Built only on leaving the coast; Tick delegates to it from then on.
        /// </summary>
        NodeBurn circ;

        public Launch(Vessel v, double altitudeM, double headingDeg) : base("궤도 발사", v)
        {
            target = altitudeM;
            heading = headingDeg;
        }

        public override void Begin()
        {
            CelestialBody mb = V.mainBody;
            atm = mb.atmosphere ? mb.atmosphereDepth : 0;
            // The target must be at least 5 km above the atmosphere: a 70 km atmosphere needs 75
            // km or more.
            if (atm > 0 && target < atm + 5000)
            {
                throw new MissionError("목표 고도는 대기권(" + Telemetry.Alt(atm) + ")보다 충분히 높아야 합니다.");
            }
            // Gravity turn ends at 65% of the atmosphere, or low in a vacuum.
            turnEnd = atm > 0 ? atm * 0.65 : System.Math.Min(target * 0.4, 15000);
            V.ActionGroups.SetGroup(KSPActionGroup.RCS, false);
            bool ready = V.situation == Vessel.Situations.PRELAUNCH || V.situation == Vessel.Situations.LANDED;
            // Only a vessel on the pad or landed counts down and stages; one already flying starts
            // climbing without staging.
            phase = ready ? Phase.Countdown : Phase.Ascent;
            count = 3;
            countdownAt = UT;
            Say("목표 고도 " + Telemetry.Alt(target) + ", 방위 " + heading.ToString("0") + "°로 발사합니다.");
        }

        // Moves the target altitude; refused once circularizing.
        public override string Retarget(double altitudeM)
        {
            // The same atmosphere margin as Begin applies to a new target.
            if (phase == Phase.Circularize)
            {
                return "이미 원궤도화 중입니다. 끝난 뒤에 궤도 변경으로 하시죠.";
            }
            if (atm > 0 && altitudeM < atm + 5000)
            {
                return "목표 고도는 대기권(" + Telemetry.Alt(atm) + ")보다 충분히 높아야 합니다.";
            }
            target = altitudeM;
            // Re-arm the climb only while the apoapsis is still below the target.
            if (phase == Phase.Coast && V.orbit.ApA < target)
            {
                phase = Phase.Ascent;
            }
            return "상승 목표를 " + Telemetry.Alt(target) + "로 변경했습니다."
                + (V.orbit.ApA > target ? " 원지점이 이미 " + Telemetry.Alt(V.orbit.ApA) + "라 그 근처에서 원궤도가 됩니다." : "");
        }

        public override bool Tick()
        {
            double alt = V.altitude;
            switch (phase)
            {
                case Phase.Countdown:
                    Point(Up);
                    // Counts 3, 2, 1 one second apart starting at once, then goes full throttle
                    // and stages on the next due tick.
                    if (UT >= countdownAt)
                    {
                        if (count > 0)
                        {
                            Say(count + "...");
                            count--;
                            countdownAt = UT + 1;
                        }
                        else
                        {
                            Throttle(1);
                            StageManager.ActivateNextStage();
                            Say("점화. 리프트오프.");
                            phase = Phase.Ascent;
                        }
                    }
                    break;

                case Phase.Ascent:
                    // Straight up until 250 m, then 90 times (1 minus the square root of the turn
                    // fraction), floored at 2 degrees. With turnEnd 45.5 km, 11,562.5 m gives a
                    // fraction of 0.25 and a pitch of 45 degrees.
                    double pitch = 90;
                    if (alt > 250)
                    {
                        double frac = System.Math.Min(1, (alt - 250) / (turnEnd - 250));
                        pitch = System.Math.Max(2, 90 * (1 - System.Math.Sqrt(frac)));
                    }
                    Point(Heading(pitch, heading));
                    AutoStage();
                    if (V.orbit.ApA >= target)
                    {
                        Throttle(0);
                        Say("원지점 " + Telemetry.Alt(target) + " 도달. 엔진을 끄고 관성 비행합니다.");
                        phase = Phase.Coast;
                    }
                    else
                    {
                        // The throttle falls to 25% once the apoapsis passes 95% of the target.
                        Throttle(V.orbit.ApA > target * 0.95 ? 0.25 : 1);
                    }
                    break;

                case Phase.Coast:
                    // Hold prograde through the atmosphere, topping up the apoapsis.
                    if (atm > 0 && alt < atm)
                    {
                        Point(V.obt_velocity.normalized);
                        // A 10% burn tops the apoapsis up whenever it drops below 99.5% of the
                        // target.
                        Throttle(V.orbit.ApA < target * 0.995 ? 0.1 : 0);
                    }
                    else
                    {
                        Throttle(0);
                        // Without an atmosphere this runs on the first coast tick.
                        circ = new NodeBurn(V, CircularizeNode(true));
                        circ.Begin();
                        phase = Phase.Circularize;
                    }
                    break;

                case Phase.Circularize:
                    // The launch ends when the circularization burn reports done.
                    if (circ.Tick())
                    {
                        Say("궤도 진입 완료. 근지점 " + Telemetry.Alt(V.orbit.PeA) + ", 원지점 " + Telemetry.Alt(V.orbit.ApA) + "입니다.");
                        return true;
                    }
                    break;
            }
            return false;
        }
    }

    /// <summary>
    /// Lands under power: a retrograde burn lowers the periapsis when the vessel is in orbit, then
    /// the descent lowers gear, opens chutes once, coasts under open chutes, brakes, and settles at
    /// a controlled sink rate.
    /// </summary>
    public class Landing : Mission
    {
        enum Phase { Deorbit, Descent }

        Phase phase;
        double atm;
        double targetPe;
        /// <summary>
        /// Latched once the braking throttle first exceeds 0.9; until then the engine stays off.
        /// </summary>
        bool burning;
        bool warnedLate;
        /// <summary>
        /// Parachute deployment is tried only once per landing.
        /// </summary>
        bool chutesDone;
        // The chute descent is announced once.
        bool chuteNoted;

        public Landing(Vessel v) : base("착륙", v) { }

        // Any parachute semi- or fully deployed.
        bool ChutesOpen()
        {
            for (int i = 0; i < V.parts.Count; i++)
            {
                var ms = V.parts[i].Modules.GetModules<ModuleParachute>();
                for (int j = 0; j < ms.Count; j++)
                {
                    var s = ms[j].deploymentState;
                    if (s == ModuleParachute.deploymentStates.SEMIDEPLOYED || s == ModuleParachute.deploymentStates.DEPLOYED)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public override void Begin()
        {
            if (V.situation == Vessel.Situations.LANDED || V.situation == Vessel.Situations.SPLASHED
                || V.situation == Vessel.Situations.PRELAUNCH)
            {
                // A vessel already on the ground or in water is refused.
                throw new MissionError("이미 지상에 있습니다.");
            }

            CelestialBody mb = V.mainBody;
            atm = mb.atmosphere ? mb.atmosphereDepth : 0;

            // A periapsis above the surface counts as being in orbit; otherwise the descent starts
            // straight away.
            if (V.orbit.PeA > 0)
            {
                // In orbit: retrograde deorbit burn first.
                targetPe = atm > 0 ? atm * 0.4 : -0.25 * mb.Radius;
                // Target periapsis is 40% of the atmosphere depth, 28 km for a 70 km atmosphere,
                // or without air a quarter radius below the surface, for example -50 km for a 200
                // km radius.
                phase = Phase.Deorbit;
                Say("궤도 이탈 연소를 위해 역방향으로 정렬합니다.");
            }
            else
            {
                phase = Phase.Descent;
            }
        }

        public override bool Tick()
        {
            if (phase == Phase.Deorbit)
            {
                Vector3d retro = -V.obt_velocity.normalized;
                Point(retro);
                if (V.orbit.PeA <= targetPe)
                {
                    Throttle(0);
                    Say("궤도 이탈 완료. 하강 중입니다.");
                    phase = Phase.Descent;
                    return false;
                }
                // With no usable thrust, a failed AutoStage ends the mission with an error.
                if (MaxAccel < 0.01 && !AutoStage())
                {
                    throw new MissionError("이탈 연소 중 추력을 잃었습니다.");
                }
                // Thrust is applied only within 5 degrees of retrograde.
                Throttle(AngleTo(retro) < 5 ? 1 : 0);
                return false;
            }

            // Descent.
            if (V.situation == Vessel.Situations.LANDED || V.situation == Vessel.Situations.SPLASHED)
            {
                Throttle(0);
                V.Autopilot.SetMode(VesselAutopilot.AutopilotMode.StabilityAssist);
                Say("착륙 완료. " + V.mainBody.bodyName + " 표면, 기체 이상 없습니다.");
                return true;
            }

            double ra = V.radarAltitude;
            double speed = V.srfSpeed;
            double vsp = V.verticalSpeed;
            double lateral = V.horizontalSrfSpeed;
            double g = Gravity;

            // Gear goes down below 2000 m radar altitude if it is not already down.
            if (ra < 2000 && !V.ActionGroups[KSPActionGroup.Gear])
            {
                V.ActionGroups.SetGroup(KSPActionGroup.Gear, true);
                Say("착륙 기어를 내립니다.");
            }
            // Parachutes are deployed once, low and slow enough.
            if (!chutesDone && atm > 0 && ra < 5000 && speed < 300)
            {
                chutesDone = true;
                string msg = Controls.SetDevice(V, Device.Parachutes, true);
                // A reply starting with the checked prefix is not spoken; any other reply is.
                if (!msg.StartsWith("전개할"))
                {
                    Say(msg);
                }
            }

            // Chutes alone are trusted while the vessel sinks slower than 12 m/s; a faster drop
            // falls through to the engine logic below.
            if (ChutesOpen() && vsp > -12)
            {
                // Under open chutes and descending slowly: no engine.
                Throttle(0);
                if (!chuteNoted)
                {
                    chuteNoted = true;
                    V.Autopilot.SetMode(VesselAutopilot.AutopilotMode.StabilityAssist);
                    V.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
                    Say("낙하산 하강 중입니다. 엔진은 쓰지 않습니다.");
                }
                return false;
            }

            // Nose up once stopped, otherwise keep retrograde.
            Point(ra < 120 && lateral < 3 ? Up : -V.srf_velocity.normalized);

            // The vessel turns nose-up below 120 m with under 3 m/s of sideways speed; otherwise
            // it holds surface retrograde.
            double available = MaxAccel;
            if (available < 0.01)
            {
                // With no thrust it coasts and tries staging on each tick.
                Throttle(0);
                AutoStage();
                return false;
            }

            if (ra < 60 && speed < 15)
            {
                // Final touchdown: a soft, steady descent.
                double targetVs = -System.Math.Max(1.5, System.Math.Min(8, ra * 0.15));
                // The target sink rate is 15% of the height, clamped to 1.5 to 8 m/s: at 40 m that
                // is -6 m/s. A hover throttle is corrected by 0.3 per m/s of error, so falling at
                // -8 adds 0.6.
                Throttle(g / available + (targetVs - vsp) * 0.3);
            }
            else
            {
                // Brake so speed reaches ~0 over the remaining height.
                double decel = speed * speed / (2 * System.Math.Max(ra - 15, 1)) + g;
                // The braking deceleration stops the vessel 15 m above the ground, plus gravity.
                // At 100 m/s and 515 m with g 9.81 it is 19.81; with 25 m/s² available the
                // throttle is 0.79, still below the 0.9 that starts the burn.
                double throttle = decel / available;
                if (!burning && throttle > 0.9)
                {
                    burning = true;
                    Say("감속 연소를 시작합니다.");
                }
                if (throttle > 1.05 && !warnedLate)
                {
                    warnedLate = true;
                    Say("감속이 늦었습니다. 전력으로 연소합니다. 꽉 잡으세요.");
                }
                // Once braking has started it never switches off again before touchdown; before
                // that the engine stays at zero.
                Throttle(burning ? throttle : 0);
            }
            return false;
        }
    }
}
